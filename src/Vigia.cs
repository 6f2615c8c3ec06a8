/*
 * Watches for the match cutscene every frame and, while it plays, swaps each game trophy and the
 * podium for the current package's meshes. The original renderers are hidden, not destroyed.
 * Update looks up the cutscene component, then during playback searches for trophies four times a
 * second, places the pedestal, computes the trophy's seat offset and drives the celebration;
 * LateUpdate moves people and draws fireworks after animation. All swap state is static and keyed
 * by instance ID, so Limpar must run when playback stops to re-enable the originals and reset
 * every timer and weight. Replaced packages wait in a queue and are unloaded only after playback
 * plus a grace period. F9 re-reads the settings and the models' json and re-applies them.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Trophy3D;

public class Vigia : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop wraps the native object through this pointer constructor; Unity then calls
    /// Update and LateUpdate on the instance.
    /// </summary>
    public Vigia(IntPtr ptr) : base(ptr) { }

    static Pacote? atual;
    static FM.Match.Cutscene.MatchCutscenePlaybackComponent? cena;
    /// <summary>
    /// Next-action times in unscaled seconds. proxErro is shared by every log site, so at most one
    /// warning per 10 seconds gets through.
    /// </summary>
    float proxBusca, proxCena, proxErro;
    /// <summary>
    /// tocando holds the last observed IsCutscenePlaying; viuCena records whether the previous
    /// lookup found the component.
    /// </summary>
    static bool tocando, viuCena;
    /// <summary>
    /// proxLod limits the LODGroup fallback scan to once per second; tacaPorLod latches once that
    /// scan finds a trophy, so it is not repeated until Limpar.
    /// </summary>
    static float proxLod;
    static bool tacaPorLod;

    internal static bool Tocando => tocando;
    internal static Pacote? Atual => atual;

    // Pacote trocado so e descarregado uns segundos depois, e nunca
    // enquanto a cerimonia estiver tocando.
    static readonly List<(Pacote pacote, float t)> descartar = new();

    /// <summary>
    /// Makes p current and queues the previous package. Its deadline is now+5 s, or float.MaxValue
    /// during playback, which Limpar later rewrites to now+5. Removing p from the queue first means
    /// re-selecting a package that is waiting to be discarded rescues it. The Exists check keeps
    /// one entry per package.
    /// </summary>
    internal static void Preparar(Pacote p)
    {
        var anterior = atual;
        atual = p;
        descartar.RemoveAll(x => x.pacote == p);
        if (anterior == null || anterior == p) return;
        if (!descartar.Exists(x => x.pacote == anterior))
            descartar.Add((anterior, tocando ? float.MaxValue : Time.unscaledTime + 5));
    }

    static void Descartar(float t)
    {
        // Walks backwards so RemoveAt never shifts an entry not yet visited. An entry that became
        // current again is dropped without unloading. An unload that throws is still removed, so
        // it is never retried.
        for (int i = descartar.Count - 1; i >= 0; i--)
        {
            var (pacote, ate) = descartar[i];
            if (pacote == atual) { descartar.RemoveAt(i); continue; }
            if (tocando || t < ate) continue;
            descartar.RemoveAt(i);
            try { pacote.Descarregar(); }
            catch (Exception e) { Plugin.L.LogWarning($"memoria: descarregar '{pacote.Nome}': {e.Message}"); }
        }
    }

    // Aviso na tela so nos builds de teste; fora deles as chamadas somem.
    [System.Diagnostics.Conditional("T3D_SO_TESTE")]
    internal static void Avisar(string s, float segundos = 4f)
    {
    }

    /// <summary>
    /// Instance IDs whose swap threw or found the package unready; Procurar skips them until Limpar
    /// clears the set, so a failure costs one attempt per ceremony, not one per frame.
    /// </summary>
    static readonly HashSet<int> falhas = new();

    /// <summary>
    /// sumiuEm is when the cutscene component was lost, -1 when nothing is pending. SaiuEm seconds
    /// later SaiuDaPartida fires once.
    /// </summary>
    static float sumiuEm = -1f;
    const float SaiuEm = 20f;

    void Update()
    {
        try
        {
            // Advances an unfinished package load by one step per frame, spreading the work across
            // frames.
            if (atual is { Pronto: false, Falhou: false }) atual.Passo();

            var t = Time.unscaledTime;
            // The lookup runs only while no component is cached: every second inside a match,
            // every 10 s outside.
            if (cena == null && t >= proxCena)
            {
                proxCena = t + (Plugin.EmPartida ? 1f : 10f);
                cena = UnityEngine.Object.FindFirstObjectByType<FM.Match.Cutscene.MatchCutscenePlaybackComponent>();
                if (cena != null)
                {
                    viuCena = Plugin.EmPartida = true;
                    sumiuEm = -1;
                }
                else if (viuCena)
                {
                    viuCena = Plugin.EmPartida = false;
                    sumiuEm = t;
                }
                else if (sumiuEm >= 0 && t - sumiuEm >= SaiuEm)
                {
                    sumiuEm = -1;
                    Plugin.SaiuDaPartida();
                }
            }

            var toca = false;
            if (cena != null)
            {
                // Reading the property on a destroyed native object can throw; dropping the cache
                // makes the next lookup search again.
                try { toca = cena.IsCutscenePlaying; }
                catch { cena = null; }
            }
            // The assignment inside the condition updates tocando, and Limpar runs only on the
            // playing-to-stopped transition.
            if (toca != tocando)
            {
                if (!(tocando = toca)) Limpar();
            }

            Cameras.Ativa = toca;
            if (toca) Cameras.Ligar();
            if (Input.GetKeyDown(KeyCode.F9)) Recarregar();

            // The search is throttled to every 0.25 s, while pedestal, seating and celebration run
            // every frame. Each has its own try, so one failing does not stop the others.
            if (toca && t >= proxBusca) { proxBusca = t + 0.25f; Procurar(); }
            if (toca) PorPedestal(t);
            if (toca)
                try { Assentar(); }
                catch (Exception e) { if (t >= proxErro) { proxErro = t + 10f; Plugin.L.LogWarning("assentar: " + e); } }
            if (toca)
                try { Festa.Atualizar(); }
                catch (Exception e) { if (t >= proxErro) { proxErro = t + 10f; Plugin.L.LogWarning("festa: " + e); } }
            // Runs outside playback too; that is the only time queued unloads can happen.
            Descartar(t);
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= proxErro) { proxErro = Time.unscaledTime + 10; Plugin.L.LogWarning("vigia: " + e); }
            // A cena pode ter ido embora durante o update; recomeca do find.
            cena = null;
        }
    }

    /// <summary>
    /// F9: le de novo a config, o adjust.json e o json dos modelos ja carregados, e reaplica os
    /// ajustes nos materiais e na sonda de cada troca.
    /// </summary>
    static void Recarregar()
    {
        try
        {
            Plugin.CamLigada.ConfigFile.Reload();
            Ajustes.Ler();
            if (atual is { Pronto: true })
                foreach (var m in new[] { atual.Taca, atual.Palco, atual.Pedestal }) m?.LerAjustes();
            foreach (var x in trocas.Values)
            {
                Reaplicar(x.Nossa, x.Modelo);
                Reaplicar(x.Pedestal, atual?.Pedestal);
                if (x.Modelo.Tipo == "trophy") Reflexo.Ajustar(x.Nossa, x.Modelo);
            }
            Plugin.L.LogInfo("F9: ajustes lidos de novo");
        }
        catch (Exception e) { Plugin.L.LogWarning("F9: " + e.Message); }
    }

    static void Reaplicar(GameObject? go, Modelo3D? m3)
    {
        var mr = go != null ? go.GetComponent<MeshRenderer>() : null;
        if (mr == null || m3 == null) return;
        foreach (var mat in mr.sharedMaterials) m3.AplicarAjustes(mat);
    }

    /// <summary>
    /// Reused between searches to avoid allocating a list four times a second.
    /// </summary>
    static readonly List<GameObject> tacasAchadas = new();

    /// <summary>
    /// Name prefixes for the LODGroup fallback, used only when the cutscene's own trophy list
    /// yields nothing; matched with ordinal StartsWith.
    /// </summary>
    static readonly string[] nomesFM =
    {
        "SilverPlate_01", "NationalCup_0", "NationalChampionship_0", "InternationalCup_0", "ContinentalCup_0",
        "ChampionsLeagueTrophy_01", "EuropaLeagueTrophy_01", "ConferenceLeagueTrophy_01", "SuperCupTrophy_01",
        "SM_PRPL_FIFA_WorldCup_Trophy_SML", "SM_PRPL_FIFA_ClubWorldCup_Trophy_SML", "SM_PRPL_FIFA_WomensWorldCup_Trophy_SML",
        "WomenChampionsLeagueTrophy_01", "UWCLTrophy_01", "PremierLeague_trophy",
    };

    /// <summary>
    /// Name prefixes of podium siblings that TrocarPodio hides for the ceremony.
    /// </summary>
    static readonly string[] PropsFora = { "QueueDivider", "BroadcastingLargeCase" };

    /// <summary>
    /// The first check runs 1 s after swaps appear, later ones every 5 s. ultimaConferencia keeps
    /// the last result per model type.
    /// </summary>
    static float proxConferir;
    static int conferencias;
    static readonly Dictionary<string, string> ultimaConferencia = new();

    void Procurar()
    {
        Pessoas.GarantirDiretor();
        var ts = tacasAchadas;
        ts.Clear();

        // An exception from the cutscene list keeps whatever was collected; an empty result falls
        // through to the LODGroup scan.
        try
        {
            var lista = cena!.m_cutsceneTrophies;
            if (lista != null)
                for (int i = 0; i < lista.Count; i++)
                {
                    var g = lista[i].Item1;
                    if (g != null) ts.Add(g);
                }
        }
        catch { }
        if (ts.Count == 0 && !tacaPorLod && Time.unscaledTime >= proxLod)
        {
            proxLod = Time.unscaledTime + 1f;
            foreach (var lod in UnityEngine.Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
            {
                var g = lod.gameObject;
                foreach (var nome in nomesFM)
                    if (g.name.StartsWith(nome, StringComparison.Ordinal)) { ts.Add(g); break; }
            }
            tacaPorLod = ts.Count > 0;
        }

        // Every trophy's ID goes into vistas, even when no swap happens. Already swapped or failed
        // IDs are skipped.
        foreach (var taca in ts)
        {
            int id = taca.GetInstanceID();
            vistas.Add(id);
            if (atual?.Taca == null) continue;
            if (trocas.ContainsKey(id) || falhas.Contains(id)) continue;
            // Pronto() can finish loading synchronously in this frame; it returns false only when
            // loading failed.
            if (!Pronto() || atual.Taca.Malha == null)
            {
                // Falha de verdade nao pode ser repetida todo frame. Sem a
                // troca o original continua visivel; melhor assim do que travar.
                falhas.Add(id);
                Plugin.L.LogWarning($"cerimonia: taca de '{atual?.Nome}' nao esta pronta (pronto {atual?.Pronto}, falhou {atual?.Falhou})");
                continue;
            }
            try { TrocarTaca(taca, id); }
            catch (Exception e) { falhas.Add(id); Plugin.L.LogError("cerimonia: erro ao trocar a taca: " + e); }
        }

        // O podio da FM so e trocado enquanto ainda nao houver palco nosso.
        bool temPalco = false;
        foreach (var x in trocas.Values)
            if (x.Modelo.Tipo == "stage") { temPalco = true; break; }
        // Until a stage swap exists, every search scans all MeshRenderers for active objects named
        // with the podium prefix.
        if (!temPalco && atual?.Palco != null)
            foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                var g = mr.gameObject;
                if (!g.name.StartsWith(PodioFM, StringComparison.Ordinal) || !g.activeInHierarchy) continue;
                int id = g.GetInstanceID();
                vistas.Add(id);
                if (atual?.Palco == null) continue;
                if (trocas.ContainsKey(id) || falhas.Contains(id)) continue;
                if (!Pronto() || atual.Palco.Malha == null)
                {
                    falhas.Add(id);
                    Plugin.L.LogWarning($"cerimonia: palco de '{atual?.Nome}' nao esta pronto (pronto {atual?.Pronto}, falhou {atual?.Falhou})");
                    continue;
                }
                try { TrocarPodio(g, id); }
                catch (Exception e) { falhas.Add(id); Plugin.L.LogError("cerimonia: erro ao trocar o podio: " + e); }
            }

        try
        {
            foreach (var x in trocas.Values)
                if (x.Modelo.Tipo == "stage" && x.Nossa != null)
                    Pessoas.Atualizar(x.Nossa.transform, x.Modelo);
        }
        catch (Exception e) { Plugin.L.LogWarning("cerimonia: pessoas: " + e.Message); }

        Escudos();

        // Conferencia do que cada modelo ficou na cena. So guarda quando muda.
        if (trocas.Count > 0 && Time.unscaledTime >= proxConferir)
        {
            // Post-increment: the first pass schedules the next check in 1 s (conferencias 0),
            // later passes in 5 s.
            proxConferir = Time.unscaledTime + (conferencias++ == 0 ? 1f : 5f);
            foreach (var x in trocas.Values)
            {
                var nossa = x.Nossa != null ? x.Nossa.GetComponent<MeshRenderer>() : null;
                if (nossa == null) continue;
                try
                {
                    var s = x.Modelo.Conferir(nossa, true);
                    // The key is prefixed with the type, so equal reports from different models
                    // never compare equal.
                    var chave = x.Modelo.Tipo + s;
                    if (chave != ultimaConferencia.GetValueOrDefault(x.Modelo.Tipo))
                        ultimaConferencia[x.Modelo.Tipo] = chave;
                }
                catch (Exception e) { Plugin.L.LogWarning($"cerimonia: conferir {x.Modelo.Tipo}: {e.Message}"); }
            }
        }
    }

    /// <summary>
    /// Needs atual non-null; callers check it first. A ready but incomplete package is reloaded,
    /// then stepped in a loop until ready or failed, which can stall this frame for a whole load.
    /// </summary>
    static bool Pronto()
    {
        // Pacote pronto mas incompleto: o jogo descartou as pecas da
        // memoria. Recarregar traz de novo.
        if (atual!.Pronto && !atual.Inteiro())
        {
            Plugin.L.LogWarning($"'{atual.Nome}': o jogo descartou pecas da memoria; lendo de novo");
            atual.Recarregar();
        }
        while (!atual.Pronto && !atual.Falhou) atual.Passo();
        return atual.Pronto;
    }


    /// <summary>
    /// One swap. Original stays in the scene. Escondidos, Props and Desligados hold only components
    /// that were enabled and that this code turned off, so restoring them never enables something
    /// the game had off. EscudosProntos stays false while a crest material still shows the blank
    /// texture.
    /// </summary>
    class Troca
    {
        public GameObject Original = null!, Nossa = null!;
        public GameObject? Extra, Pedestal;
        public Modelo3D Modelo = null!;
        public LODGroup? Lod;
        public Material[]? Mats;
        public readonly List<Renderer> Escondidos = new();
        public readonly List<Renderer> Props = new();
        public readonly List<Behaviour> Desligados = new();
        public bool EscudosProntos = true;
    }
    /// <summary>
    /// trocas is keyed by the original object's instance ID, the same key used by falhas and
    /// vistas.
    /// </summary>
    static readonly Dictionary<int, Troca> trocas = new();
    static readonly HashSet<int> vistas = new();

    /// <summary>
    /// The first renderer with a material supplies the material template and the light settings for
    /// Criar. Every enabled renderer is hidden and its LODGroup disabled. The new mesh is parented
    /// to the trophy, so it follows the trophy as it is carried. Pedestal timing restarts from this
    /// moment.
    /// </summary>
    static void TrocarTaca(GameObject taca, int id)
    {
        var m3 = atual!.Taca!;
        var troca = new Troca { Original = taca, Modelo = m3, Lod = taca.GetComponent<LODGroup>() };
        // Guardada antes de mexer no original: se a troca falhar no meio, o Limpar devolve tudo.
        trocas[id] = troca;

        // O primeiro renderer com material serve de modelo.
        Renderer? modelo = null;
        foreach (var r in taca.GetComponentsInChildren<Renderer>(true))
        {
            if (modelo == null && r.sharedMaterial != null) modelo = r;
            if (r.enabled) { r.enabled = false; troca.Escondidos.Add(r); }
        }
        if (troca.Lod != null) troca.Lod.enabled = false;

        modeloTaca = modelo?.sharedMaterial;
        tacaVistaEm = Time.unscaledTime;
        paradaDesde = 0;
        ultimaPosTaca = taca.transform.position;

        troca.Nossa = Criar("3DTrophy_trophy", taca.transform, m3, m3.Malha!, m3.Materiais3D(modeloTaca), modelo, taca.layer);
        Reflexo.Por(troca.Nossa, m3);
        Pessoas.Taca = taca.transform;
    }

    const string PodioFM = "GenericPodium01";
    static Material? modeloTaca;
    /// <summary>
    /// Latches once the pedestal is shown, so PorPedestal places it only once per ceremony.
    /// </summary>
    static bool pedestalPosto;
    static float tacaVistaEm;
    static float paradaDesde;       // desde quando a taca parou de se mexer
    static float palcoEm;           // quando o podio da FM apareceu
    static Vector3 ultimaPosTaca;

    /// <summary>
    /// The original renderers are always recorded but hidden only when EsconderPodio is set. The
    /// stage and extra meshes become siblings of the podium under its parent. The pedestal is a
    /// child of the stage, so its local coordinates are stage space, matching the
    /// InverseTransformPoint in PorPedestal.
    /// </summary>
    static void TrocarPodio(GameObject podio, int id)
    {
        var m3 = atual!.Palco!;
        var troca = new Troca { Original = podio, Modelo = m3 };
        // Guardada antes de mexer no original: se a troca falhar no meio, o Limpar devolve tudo.
        trocas[id] = troca;
        var mrOrig = podio.GetComponent<MeshRenderer>();
        Material? origMat = mrOrig != null ? mrOrig.sharedMaterial : null;

        // Todos os renderers do podio, tambem os dos filhos.
        foreach (var r in podio.GetComponentsInChildren<Renderer>(true))
            if (r.enabled)
            {
                troca.Escondidos.Add(r);
                if (m3.EsconderPodio) r.enabled = false;
            }

        // Behaviours de decalque do original ficam desligados durante a troca.
        foreach (var b in podio.GetComponentsInChildren<Behaviour>(true))
            if (b.enabled && b.GetIl2CppType().Name.Contains("Decal"))
            { b.enabled = false; troca.Desligados.Add(b); }

        // Props vizinhos do podio que ficam de fora da cerimonia.
        var pai = podio.transform.parent;
        if (pai != null)
        {
            for (int i = 0; i < pai.childCount; i++)
            {
                var irmao = pai.GetChild(i);
                if (irmao == null || irmao == podio.transform) continue;
                bool prop = false;
                foreach (var p in PropsFora)
                {
                    if (irmao.name.StartsWith(p, StringComparison.Ordinal)) { prop = true; break; }
                }
                if (!prop) continue;
                foreach (var r in irmao.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; troca.Props.Add(r); }
            }
        }

        var mats = m3.Materiais3D(origMat);

        // Materiais com escudo de time comecam vazios; o logo entra depois
        // em Escudos, assim que o jogo o tiver.
        for (int i = 0; i < mats.Length && i < m3.Materiais.Count; i++)
            if (m3.Materiais[i].TeamLogo != null)
            {
                // Each crest material starts blank and clips, so nothing shows until Escudos
                // supplies the real logo.
                Textura(mats[i], Vazia);
                Modelo3D.Recortar(mats[i]);
                troca.EscudosProntos = false;
            }

        troca.Mats = mats;
        troca.Nossa = Criar("3DTrophy_stage", pai, m3, m3.Malha!, mats, mrOrig, podio.layer);

        if (m3.MalhaExtra != null)
        {
            troca.Extra = Criar("3DTrophy_stage_extra", pai, m3, m3.MalhaExtra, mats, mrOrig, podio.layer);
            // The extra mesh shares the stage's material array, so crests applied later reach
            // both.
            troca.Extra.SetActive(m3.Extras);
        }

        // Pedestal escondido; so aparece quando a taca chega a ele.
        var pd = atual.Pedestal;
        if (pd?.Malha != null)
        {
            troca.Pedestal = Criar("3DTrophy_pedestal", troca.Nossa.transform, pd, pd.Malha, pd.Materiais3D(origMat), mrOrig, podio.layer);
            troca.Pedestal.SetActive(false);
            Reflexo.Isolar(troca.Pedestal);
        }
        pedestalPosto = false;
        palcoEm = Time.unscaledTime;
    }

    internal static void Textura(Material m, Texture t)
    {
        // Sets the URP base map, plus _MainTex when the shader has that property, so either kind
        // of shader shows the texture.
        m.SetTexture("_BaseMap", t);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
    }

    // Textura transparente usada enquanto o escudo nao chega.
    static Texture2D? vazia;
    /// <summary>
    /// Built lazily and kept for all ceremonies: four default Color32 pixels, all fields zero and
    /// so fully transparent. Apply(false, true) drops the CPU copy, and DontUnloadUnusedAsset keeps
    /// unused-asset sweeps from freeing it.
    /// </summary>
    internal static Texture2D Vazia
    {
        get
        {
            if (vazia != null) return vazia;
            vazia = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "3DTrophy_empty" };
            var pixels = new Color32[4];
            vazia.SetPixels32(new Il2CppStructArray<Color32>(pixels));
            vazia.Apply(false, true);
            vazia.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return vazia;
        }
    }

    // Poe o escudo de cada time nos materiais pendentes, pegando do
    // recoloridor do estadio; tenta de novo enquanto faltar algum.
    static void Escudos()
    {
        foreach (var x in trocas.Values)
        {
            if (x.EscudosProntos || x.Mats == null) continue;
            var rc = FM.Graphics.Environment.StadiumRecolouring.s_instance;
            // With no recolouring instance yet, every pending swap waits for a later search.
            if (rc == null) return;
            bool todos = true;
            for (int i = 0; i < x.Mats.Length && i < x.Modelo.Materiais.Count; i++)
            {
                var papel = x.Modelo.Materiais[i].TeamLogo;
                if (papel == null) continue;
                // "away" always takes the visitor crest; "winner" takes it only when TimeDaCena is
                // 1. Example: "winner" with TimeDaCena 0 uses the home crest.
                bool away = papel == "away"
                    || (papel == "winner" && Plugin.TimeDaCena == 1);
                Texture? esc = null;
                try { esc = rc.GetTeamLogo(away ? FM.Graphics.Environment.StadiumRecolouring.TeamType.Visitor
                    : FM.Graphics.Environment.StadiumRecolouring.TeamType.Home)?.GetTexture(); }
                catch (Exception e) { Plugin.L.LogWarning("cerimonia: escudo: " + e.Message); }
                if (esc == null) { todos = false; continue; }
                Textura(x.Mats[i], esc);
            }
            // Any missing logo keeps the flag false, so the next search retries the whole swap.
            x.EscudosProntos = todos;
        }
    }

    static Vector3 assentoAlvo = Vector3.zero, assentoPosAnt = Vector3.zero;
    static bool assentoMedido, assentoAcabou;
    static float assentoParada;                     // segundos sem a taca se mexer
    static float assentoPeso;                       // 0..1, entrada e saida suaves
    const float Acaba = 0.5f;                       // segundos pra desenhar/apagar
    static float manualPeso;                        // ajuste manual com a taca parada
    static float maoPeso;                           // ajuste com a taca na mao do capitao

    /// <summary>
    /// With no stage or trophy swap, the seat offset is zero. The trophy position has our own
    /// applied offset subtracted, so our shift never counts as movement. The threshold 0.000009 is
    /// a squared distance, 3 mm per frame.
    /// </summary>
    static void Assentar()
    {
        Troca? palco = null, taca = null;
        foreach (var x in trocas.Values)
            if (x.Modelo.Tipo == "stage") palco = x;
            else if (x.Modelo.Tipo == "trophy") taca = x;
        if (palco?.Nossa == null || taca?.Original == null || taca.Nossa == null)
        {
            Pessoas.AssentoTaca = Vector3.zero;
            return;
        }

        float dt = Time.deltaTime;
        var posTaca = taca.Original.transform.position - Pessoas.TacaAplicado;
        bool mexeu = (posTaca - assentoPosAnt).sqrMagnitude > 0.000009f;
        assentoPosAnt = posTaca;
        assentoParada = mexeu ? 0f : assentoParada + dt;

        var ts = palco.Nossa.transform;

        // Sem pedestal, mede uma vez onde a taca parada deve assentar no palco.
        if (palco.Pedestal == null && !assentoAcabou && !assentoMedido && assentoParada > 0.3f && !Pessoas.TemCapitao && dt > 0)
        {
            assentoMedido = true;
            MedirAssento(palco, taca, ts);
        }

        bool pousada = !mexeu && !Pessoas.TemCapitao;
        if (!assentoAcabou)
        {
            // The weight moves 1/Acaba per second. Example: at 60 fps each step is 0.033, so a
            // full fade takes 30 frames. Once it returns to 0 after the trophy moves,
            // assentoAcabou latches and the measured offset is never used again this ceremony.
            assentoPeso = Mathf.MoveTowards(assentoPeso, assentoMedido && pousada ? 1f : 0f, dt / Acaba);
            if (assentoMedido && assentoPeso == 0 && !pousada && assentoAlvo != Vector3.zero)
                assentoAcabou = true;
        }

        var m3 = palco.Modelo;
        manualPeso = Mathf.MoveTowards(manualPeso, pousada && assentoParada > 0.3f ? 1f : 0f, dt / Acaba);
        maoPeso = Mathf.MoveTowards(maoPeso, Pessoas.TemCapitao ? 1f : 0f, dt / Acaba);
        var aj = Vector3.zero;
        // TacaParada and TacaMao are stage-local offsets, turned into world vectors with the
        // stage's rotation and scale, then weighted by their own fades.
        if (m3.TacaParada != Vector3.zero) aj += ts.TransformVector(m3.TacaParada) * manualPeso;
        if (m3.TacaMao != Vector3.zero) aj += ts.TransformVector(m3.TacaMao) * maoPeso;
        Pessoas.AssentoTaca = (assentoAcabou ? Vector3.zero : assentoAlvo * assentoPeso) + aj;
    }

    /// <summary>
    /// Expressed in world units and divided by the stage's Y scale to get local units. Example: a
    /// scale of 2 gives 0.125 local.
    /// </summary>
    const float Abaixo = 0.25f;

    static void MedirAssento(Troca palco, Troca taca, Transform st)
    {
        var tr = taca.Nossa.GetComponent<MeshRenderer>();
        if (tr == null) return;
        var o = tr.bounds;
        // Bottom centre of our trophy's bounds, minus the offset already applied, is where its
        // foot would rest unshifted.
        var pe = new Vector3(o.center.x, o.min.y, o.center.z) - Pessoas.TacaAplicado;

        var local = st.InverseTransformPoint(pe);
        // Raises the query height by Abaixo so a foot already sunk into the stage still reaches
        // the top it sits in.
        float de = local.y + Abaixo / Mathf.Max(0.01f, st.lossyScale.y);
        var topo = palco.Modelo.TopoAbaixo(local.x, local.z, de);
        if (topo == null) return;

        var alvo = st.TransformPoint(new Vector3(local.x, topo.Value, local.z));
        float afunda = pe.y - alvo.y;            // quanto a taca afunda na malha

        // So corrige um afundamento ou folga pequenos.
        if (Mathf.Abs(afunda) < 0.02f || afunda > 1.2f || afunda < -0.25f) return;

        assentoAlvo = new Vector3(0, -afunda, 0);
    }

    // Quando a taca para, a altura dela acima do chao vira a altura do
    // pedestal; sem parada valida, o pedestal entra na posicao fixa.
    static void PorPedestal(float t)
    {
        if (pedestalPosto) return;
        Troca? palco = null, taca = null;
        foreach (var x in trocas.Values)
            if (x.Pedestal != null) palco = x;
            else if (x.Modelo.Tipo == "trophy") taca = x;
        if (palco?.Pedestal == null || palco.Nossa == null || atual?.Pedestal == null) return;
        var pd = atual.Pedestal;
        var tr = palco.Pedestal!.transform;

        if (taca?.Original != null)
        {
            var tc = taca.Original.transform.position;
            if ((tc - ultimaPosTaca).sqrMagnitude < 0.000025f) { if (paradaDesde == 0) paradaDesde = t; }
            else paradaDesde = 0;
            ultimaPosTaca = tc;
            if (paradaDesde > 0 && t - paradaDesde > 0.3f && t - tacaVistaEm > 0.4f)
            {
                var local = palco.Nossa.transform.InverseTransformPoint(tc);
                // O pedestal sai do ponto do chao abaixo da taca.
                float ch = palco.Modelo.Chao?.Altura(local.x, local.z) ?? 0f;
                float h = local.y - ch;
                // The pedestal's own trophy height. Values up to 0.1 fall back to 1 so the scale
                // division cannot blow up.
                float alt = pd.PosicaoTaca.y > 0.1f ? pd.PosicaoTaca.y : 1f;
                if (h > 0.3f && h < 2f)
                {
                    tr.localPosition = new Vector3(local.x, ch, local.z);
                    tr.localRotation = Quaternion.Euler(pd.Rotacao);
                    // Scales the pedestal so its top meets the trophy. Example: Escala 1, h 0.9,
                    // PosicaoTaca.y 1.2 gives scale 0.75.
                    tr.localScale = Vector3.one * (pd.Escala * h / alt);
                    palco.Pedestal.SetActive(true);
                    pedestalPosto = true;
                    return;
                }
                // The fixed position is the fallback after 4 s resting at a height outside 0.3–2,
                // or after 6 s without resting. With no game trophy at all, it comes 6 s after the
                // podium swap.
                if (t - tacaVistaEm > 4)
                {
                    Fixo(palco, pd, $"taca parada a {h:F2} m do piso, fora da altura de pedestal");
                    return;
                }
            }
            if (t - tacaVistaEm > 6) { Fixo(palco, pd, "a taca do jogo nao parou"); return; }
        }
        // Sem taca da FM na cena: pedestal fixo.
        else if (t - palcoEm > 6) Fixo(palco, pd, "sem taca do jogo na cena");
    }

    static void Fixo(Troca palco, Modelo3D pd, string motivo)
    {
        // Uses the pedestal model's configured local transform instead of the measured one, then
        // latches pedestalPosto.
        Posicionar(palco.Pedestal!.transform, pd);
        palco.Pedestal.SetActive(true);
        pedestalPosto = true;
    }

    // Pessoas e fogos depois das animacoes do quadro.
    void LateUpdate()
    {
        // People and fireworks run only during playback, after this frame's animation has posed
        // the scene.
        if (!tocando) return;
        try { Pessoas.Aplicar(); }
        catch (Exception e)
        {
            if (Time.unscaledTime >= proxErro) { proxErro = Time.unscaledTime + 10; Plugin.L.LogWarning("cerimonia: mover pessoas: " + e); }
        }
        try { Fogos.Desenhar(); }
        catch (Exception e)
        {
            if (Time.unscaledTime >= proxErro) { proxErro = Time.unscaledTime + 10; Plugin.L.LogWarning("festa: fogos: " + e); }
        }
    }


    /// <summary>
    /// Takes the source renderer's layer when one is given. worldPositionStays false makes
    /// Posicionar's values relative to the parent. Shadows default to on, then the lighting, shadow
    /// and probe settings are copied from the source, each in its own try so one failing property
    /// does not abort the rest.
    /// </summary>
    static GameObject Criar(string nome, Transform? pai, Modelo3D m3, Mesh malha, Material[] mats, Renderer? origem, int camada)
    {
        var go = new GameObject(nome) { layer = origem != null ? origem.gameObject.layer : camada };
        go.transform.SetParent(pai, false);
        Posicionar(go.transform, m3);

        go.AddComponent<MeshFilter>().sharedMesh = malha;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;
        mr.shadowCastingMode = ShadowCastingMode.On;

        if (origem != null)
        {
            try { mr.renderingLayerMask = origem.renderingLayerMask; }
            catch (Exception e) { Plugin.L.LogWarning($"{nome}: camadas de luz: {e.Message}"); }
            try { mr.shadowCastingMode = origem.shadowCastingMode; mr.receiveShadows = origem.receiveShadows; }
            catch (Exception e) { Plugin.L.LogWarning($"{nome}: sombras: {e.Message}"); }
            try { mr.lightProbeUsage = origem.lightProbeUsage; mr.reflectionProbeUsage = origem.reflectionProbeUsage; }
            catch (Exception e) { Plugin.L.LogWarning($"{nome}: sondas: {e.Message}"); }
            try { if (origem.probeAnchor != null) mr.probeAnchor = origem.probeAnchor; }
            catch (Exception e) { Plugin.L.LogWarning($"{nome}: ancora: {e.Message}"); }
        }
        return go;
    }

    static string Camadas(Renderer? r)
    {
        // Returns the rendering layer mask as text, "-" for no renderer, or the error message.
        try { return r != null ? r.renderingLayerMask.ToString() : "-"; }
        catch (Exception e) { return "erro " + e.Message; }
    }

    static void Posicionar(Transform t, Modelo3D m3)
    {
        t.localPosition = m3.Posicao;
        t.localRotation = Quaternion.Euler(m3.Rotacao);
        t.localScale = Vector3.one * m3.Escala;
    }

    /// <summary>
    /// Destroying the stage also removes its pedestal child. Null checks cover originals the game
    /// has already destroyed. Every timer, latch and weight is reset so the next ceremony starts
    /// fresh.
    /// </summary>
    static void Limpar()
    {
        foreach (var x in trocas.Values)
        {
            if (x.Nossa != null) Destroy(x.Nossa);
            if (x.Extra != null) Destroy(x.Extra);
            foreach (var r in x.Escondidos)
                if (r != null) r.enabled = true;
            foreach (var r in x.Props)
                if (r != null) r.enabled = true;
            foreach (var b in x.Desligados)
                if (b != null) b.enabled = true;
            if (x.Lod != null) x.Lod.enabled = true;
        }
        trocas.Clear();
        vistas.Clear();
        conferencias = 0; proxConferir = 0;
        ultimaConferencia.Clear();
        tacaPorLod = false; proxLod = 0;
        falhas.Clear();
        try { Pessoas.Limpar(); }
        catch (Exception e) { Plugin.L.LogWarning("cerimonia: devolver pessoas: " + e.Message); }
        Cameras.Limpar();
        try { Festa.Limpar(); }
        catch (Exception e) { Plugin.L.LogWarning("festa: limpar: " + e.Message); }
        pedestalPosto = false;
        paradaDesde = 0;
        assentoMedido = assentoAcabou = false;
        assentoAlvo = Vector3.zero;
        maoPeso = manualPeso = assentoPeso = assentoParada = 0;
        assentoPosAnt = Vector3.zero;

        // Replaces the float.MaxValue deadlines set during playback with now+5, letting Descartar
        // unload them.
        for (int i = 0; i < descartar.Count; i++)
            descartar[i] = (descartar[i].pacote, Time.unscaledTime + 5);
        // Forces a fresh component lookup, because the next cutscene may use a new object.
        cena = null;
    }

    static string Caminho(Transform t)
    {
        var s = t.name;
        // Prepends each ancestor's name, giving "root/…/name".
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }
}
