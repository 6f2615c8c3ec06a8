/*
 * Recolours celebration particle systems and VFX Graph effects in the match team's colours and
 * puts the originals back afterwards. Atualizar, called every frame, searches once per second of
 * unscaled time. Cores gets two colours from StadiumRecolouring through Usar, and then Recolorir
 * paints every ParticleSystem or VisualEffect whose hierarchy path or asset name matches the
 * configured regex. Original values are kept in three lists, and vistos makes sure each object is
 * examined once. Limpar writes the originals back, resets the colours and search state, and clears
 * Fogos.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FM.Graphics.Environment;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine; // Renderer, textura legivel para ler o escudo
using UnityEngine.VFX; // Efeito visual do pacote VFX Graphs, o dos fogos
using Object = UnityEngine.Object;
using PSMain = UnityEngine.ParticleSystem.MainModule;
using PSMinMaxGradient = UnityEngine.ParticleSystem.MinMaxGradient;

namespace Trophy3D;

// Troca a cor dos fogos pela do time da partida. Le as cores do proprio jogo
// (StadiumRecolouring). Nas particulas muda so a cor inicial (startColor); nos efeitos
// VFX, as propriedades de cor expostas. O lado claro sai de Clara.
// Roda por Atualizar: particulas e efeitos visuais surgem no frame de uma celebracao, depois
// de a troca de cena ja ter passado. A busca de objetos roda de tempos em tempos e cada
// objeto so e pintado uma vez, sem pintar em cima da pintura.
// As opcoes da config da cena (FestaCores, FestaFogos) tem preferencia; quando vem nulas,
// vale a do mod.
internal static class Festa
{
    /// <summary>
    /// Instance ids of every object already examined, whether it matched or not, so nothing is
    /// tested again or painted over its own paint.
    /// </summary>
    static readonly HashSet<int> vistos = new();
    /// <summary>
    /// Original start colour for each painted system, restored by Limpar.
    /// </summary>
    static readonly List<(ParticleSystem, PSMinMaxGradient)> particulas = new();
    /// <summary>
    /// Original Vector4 colour values for each VFX property that was changed.
    /// </summary>
    static readonly List<(VisualEffect, string, Vector4)> vetores = new();
    static readonly List<(VisualEffect, string, Gradient)> gradientes = new();

    /// <summary>
    /// Also set when Cores throws, which stops further attempts and leaves the ceremony colours in
    /// use.
    /// </summary>
    internal static bool TemCores; // Achou as cores; a partir dai para de buscar.
    internal static Color Cor1 = new(1f, 0.82f, 0.3f); // Cerimonia: dourado da taca.
    internal static Color Cor2 = Color.white;

    static float proxBusca; // Entre buscas os fogos ficam como estao, sem recolorir a cada frame.

    /// <summary>
    /// The scene value applies only when a model with Gente exists and the value is not null;
    /// otherwise the plugin setting decides.
    /// </summary>
    static bool Ligado(Func<Pessoas.Config, bool?> doPalco, bool cfg)
    {
        bool? v = Pessoas.ModeloAtual?.Gente is { } cena ? doPalco(cena) : null;
        return v ?? cfg;
    }
    internal static bool CoresLigadas => Ligado(c => c.FestaCores, Plugin.FestaCores.Value);
    internal static bool FogosLigados => Ligado(c => c.FestaFogos, Plugin.FestaFogos.Value);

    internal static void Atualizar()
    {
        // Unscaled time keeps the one-second interval the same while the game is paused or slowed.
        float t = Time.unscaledTime;
        if (t >= proxBusca)
        {
            proxBusca = t + 1f;
            if (!TemCores) Cores();
            if (TemCores && CoresLigadas) Recolorir();
        }
        // Fogos proprios do mod, quando ligados.
        if (FogosLigados) Fogos.Atualizar();
    }

    // Cores da partida: o time da cena sai da StadiumRecolouring. Se der erro,
    // fica com as cores da cerimonia e para de buscar.
    static void Cores()
    {
        try
        {
            var rc = StadiumRecolouring.s_instance;
            if (rc == null) return;
            // O jogo decide qual linha e cada lado.
            if (rc.m_teams == null || rc.m_teams.Length == 0) return;
            // Time do evento. GetTeamIndex pode falhar fora da partida.
            int i = Plugin.TimeDaCena;
            try
            {
                // TimeDaCena 1 asks for the away team; any other value asks for the home team.
                i = rc.GetTeamIndex(
                    Plugin.TimeDaCena == 1 ? StadiumRecolouring.TeamType.Away : StadiumRecolouring.TeamType.Home);
            }
            catch { }
            if (i < 0 || i >= rc.m_teams.Length) i = Mathf.Clamp(Plugin.TimeDaCena, 0, rc.m_teams.Length - 1);
            var td = rc.m_teams[i];
            Usar(td.BackgroundColour, td.ForegroundColour, $"time {i} da partida");
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("festa: cores: " + ex.Message);
            TemCores = true;
        }
    }

    static void Usar(Color a, Color b, string de)
    {
        a.a = 1f; b.a = 1f;
        // Se as duas cores sao quase iguais, a segunda vira dourado ou branco.
        if (Dist(a, b) < 0.15f) b = Luz(a) > 0.7f ? new Color(1f, 0.8f, 0.25f) : Color.white;
        Cor1 = a; Cor2 = b; TemCores = true;
    }

    // Lado claro do efeito: a mesma cor, clareada sem perder o tom; preto cai num
    // dourado da cerimonia.
    internal static Color Clara(Color c)
    {
        if (Luz(c) < 0.06f) return new Color(1f, 0.78f, 0.3f, c.a); // preto vira dourado da cerimonia
        Color.RGBToHSV(c, out float h, out float s, out float v);
        // Only the HSV value is raised to at least 0.85, keeping hue and saturation. Example: dark
        // green (0,0.3,0) becomes (0,0.85,0).
        var o = Color.HSVToRGB(h, s, Mathf.Max(v, 0.85f)); // clareia a cor sem sumir
        o.a = c.a;
        return o;
    }

    /// <summary>
    /// Rec. 709 luma weights, used to judge how bright a colour looks.
    /// </summary>
    internal static float Luz(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
    static float Dist(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);

    // Escudo do time: a cor da textura em RGB444 que mais aparece forma a cor base e a
    // primeira a mais de 0.45 de distancia faz a segunda. Le no maximo uns 20 mil pixels.
    static bool DoEscudo(Texture2D tex, out Color a, out Color b)
    {
        a = b = Color.white;
        if (!tex.isReadable) return false;
        var px = tex.GetPixels32();
        var contagem = new Dictionary<int, int>();
        int passo = Math.Max(1, px.Length / 20_000);
        // Samples every passo-th pixel. Example: a 1024x1024 texture gives passo 52, about 20,165
        // samples.
        for (int i = 0; i < px.Length; i += passo)
        {
            var c = px[i];
            if (c.a < 128) continue; // Fundo transparente nao pinta.
            // Each channel keeps its top 4 bits, packed as 0xRGB. Example: pixel (255,128,0)
            // becomes (15,8,0), key 0xF80.
            int chave = ((c.r >> 4) << 8) | ((c.g >> 4) << 4) | (c.b >> 4);
            contagem[chave] = contagem.GetValueOrDefault(chave) + 1;
        }
        if (contagem.Count == 0) return false;
        var ordenado = new List<KeyValuePair<int, int>>(contagem);
        ordenado.Sort((x, y) => y.Value.CompareTo(x.Value));
        Color De(int r) => new((r >> 8 & 15) / 15f, (r >> 4 & 15) / 15f, (r & 15) / 15f);
        a = De(ordenado[0].Key);
        b = a;
        // Walks colours from most to least frequent; if none is more than 0.45 away from the base,
        // b stays equal to a.
        foreach (var par in ordenado)
        {
            var bruta = De(par.Key);
            if (Dist(a, bruta) > 0.45f) { b = bruta; break; }
        }
        return true;
    }

    static Regex filtro;
    static string filtroTexto;

    /// <summary>
    /// The regex is rebuilt only when the config text changes. An invalid pattern logs once and is
    /// replaced by a built-in fire/confetti pattern until the text changes again.
    /// </summary>
    static Regex Filtro()
    {
        string texto = Plugin.FestaFiltro.Value ?? "";
        if (filtro == null || texto != filtroTexto)
        {
            filtroTexto = texto;
            try { filtro = new Regex(texto, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
            catch (Exception e)
            {
                Plugin.L.LogWarning("festa: [Party] EffectFilter invalido: " + e.Message);
                filtro = new Regex("firework|confett", RegexOptions.IgnoreCase);
            }
        }
        return filtro;
    }

    static void Recolorir()
    {
        var re = Filtro();

        foreach (var ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
        {
            // A false result from Add means the object was already examined in an earlier search.
            if (ps == null || !vistos.Add(ps.GetInstanceID())) continue;
            string caminho = Caminho(ps.transform);
            bool combina = re.IsMatch(caminho);
            try
            {
                PSMain main = ps.main;
                var startColor = main.startColor;
                if (!combina) continue; // Fora do filtro: fica como esta.
                // Alternates on the count of painted systems, so successive systems lead with
                // different colours; the first one (count 0) gets Cor1 as its minimum.
                bool invertido = (particulas.Count & 1) == 1;
                float a = startColor.mode == ParticleSystemGradientMode.TwoColors
                    ? startColor.m_ColorMax.a : startColor.color.a;
                Color c1 = Clara(invertido ? Cor2 : Cor1), c2 = Clara(invertido ? Cor1 : Cor2);
                // Keeps the original alpha; a zero or negative alpha becomes fully opaque.
                c1.a = c2.a = a <= 0f ? 1f : a;
                var nova = new PSMinMaxGradient(c1);
                // TwoColors makes each particle start with a random colour between the two.
                nova.m_Mode = ParticleSystemGradientMode.TwoColors; // Sorteia entre as duas cores.
                nova.m_ColorMin = c1; nova.m_ColorMax = c2;
                main.startColor = nova;
                particulas.Add((ps, startColor));
            }
            catch (Exception e) { Plugin.L.LogWarning($"festa: '{caminho}': {e.Message}"); }
        }

        // Efeitos VFX: pinta as propriedades de cor expostas na instancia, nao no asset.
        foreach (var vfx in Object.FindObjectsByType<VisualEffect>(FindObjectsSortMode.None))
        {
            if (vfx == null || !vistos.Add(vfx.GetInstanceID())) continue;
            string caminho = Caminho(vfx.transform);
            bool combina = re.IsMatch(caminho)
                || re.IsMatch(vfx.visualEffectAsset != null ? vfx.visualEffectAsset.name : "");
            try
            {
                // The exposed property names come from the asset, but the values are set on this
                // instance only.
                var props = new Il2CppSystem.Collections.Generic.List<VFXExposedProperty>();
                vfx.visualEffectAsset?.GetExposedProperties(props);
                int colidas = 0;
                for (int i = 0; i < props.Count; i++)
                {
                    string nome = props[i].name;
                    if (!combina) continue;
                    // Only names containing "col" are painted, taking Cor1 and Cor2 in turn among
                    // the matching properties.
                    if (nome == null || nome.IndexOf("col", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Color c = Clara((colidas++ & 1) == 0 ? Cor1 : Cor2);
                    if (vfx.HasVector4(nome))
                    {
                        var v = vfx.GetVector4(nome);
                        float pico = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
                        // Mantem o brilho (HDR) do valor original.
                        float maior = Mathf.Max(0.001f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
                        // Scales the new colour so its largest channel equals the original peak,
                        // keeping HDR intensity. Example: original (4,2,0) with new colour
                        // (1,0.5,0.2) gives (4,2,0.8); w is kept.
                        float fator = pico > 0f ? pico / maior : 1f;
                        vfx.SetVector4(nome, new Vector4(c.r * fator, c.g * fator, c.b * fator, v.w));
                        vetores.Add((vfx, nome, v));
                    }
                    else if (vfx.HasGradient(nome))
                    {
                        var g = vfx.GetGradient(nome);
                        var nova = new Gradient();
                        var cores = new Il2CppStructArray<GradientColorKey>(
                            new[] { new GradientColorKey(Clara(Cor1), 0f), new GradientColorKey(Clara(Cor2), 1f) });
                        // The colour keys become Clara(Cor1) at 0 and Clara(Cor2) at 1, while the
                        // original alpha keys are kept.
                        nova.SetKeys(cores, g.alphaKeys);
                        vfx.SetGradient(nome, nova);
                        gradientes.Add((vfx, nome, g));
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning($"festa: vfx '{caminho}': {e.Message}"); }
        }
    }

    internal static void Limpar()
    {
        // Each restore has its own try, so one destroyed or failing object does not stop the
        // others.
        foreach (var (ps, cor) in particulas)
            try { if (ps != null) { var main = ps.main; main.startColor = cor; } } catch { }
        foreach (var (vfx, nome, v) in vetores)
            try { if (vfx != null) vfx.SetVector4(nome, v); } catch { }
        foreach (var (vfx, nome, cor) in gradientes)
            try { if (vfx != null) vfx.SetGradient(nome, cor); } catch { }
        particulas.Clear(); vetores.Clear(); gradientes.Clear(); vistos.Clear();
        // Resetting proxBusca to 0 makes the next Atualizar search at once.
        TemCores = false; proxBusca = 0f;
        Cor1 = new Color(1f, 0.82f, 0.3f);
        Cor2 = Color.white;
        Fogos.Limpar();
    }

    /// <summary>
    /// Builds "root/.../name" from the top parent down; this string is what the filter regex is
    /// matched against.
    /// </summary>
    internal static string Caminho(Transform t)
    {
        string s = t.name;
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }
}
