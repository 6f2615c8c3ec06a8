/*
 * Loads one 3D model (stage, trophy or entrance) from its source F. It builds Unity meshes,
 * textures and materials from that data and destroys them again when the model is dropped. Loading
 * runs in numbered steps: Passo(0) reads the json settings and the main mesh, and for the stage
 * also keeps the collision triangles and builds the walkable floor; Passo(1) reads the extra and
 * part meshes; each later step loads one of the three textures of one material. Materiais3D turns
 * the loaded textures into materials, Conferir checks a renderer against them and can restore the
 * base map, and Descarregar frees everything. Textures are cached per file in F.Texturas, so
 * materials share them and they are released together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace Trophy3D;

/// <summary>O modelo 3D de um estádio ou da taça.</summary>
internal class Modelo3D
{
    public string Tipo;   // "stage", "trophy" ou "entrance"
    public Fonte F;
    public Vector3 Posicao, Rotacao;
    public float Escala = 1f;
    public Mesh Malha, MalhaExtra;
    public bool Extras, EsconderPodio = true;
    public float FolgaLados = 1f; // margem do pessoal dos lados
    public readonly List<Material3D> Materiais = new();
    /// <summary>
    /// Every material made by Materiais3D is added here so that Descarregar can destroy it; the
    /// list grows with each call to Materiais3D.
    /// </summary>
    private readonly List<Material> criados = new();
    /// <summary>Descarrega tudo o que este modelo pôs na memória: texturas, malhas e materiais,
    /// e esquece o chão lido do estádio.</summary>
    public void Descarregar()
    {
        // Holds the instance IDs already destroyed, so an object reached through several fields,
        // such as a texture held both by a material and by F.Texturas, is destroyed only once.
        var vistos = new HashSet<int>();
        void Matar(UnityEngine.Object o)
        {
            if (o == null) return;
            try { if (!vistos.Add(o.GetInstanceID())) return; UnityEngine.Object.Destroy(o); }
            catch { } // já pode ter sido destruído pelo FM
        }
        Matar(Malha); Matar(MalhaExtra);
        foreach (var p in Partes) { Matar(p.Malha); p.Malha = null; }
        foreach (var m in Materiais) { Matar(m.TexBase); Matar(m.TexMos); Matar(m.TexNormals); m.TexBase = m.TexMos = m.TexNormals = null; }
        foreach (var t in F.Texturas.Values) Matar(t);
        // Emptying the cache makes the next load read the files again instead of finding destroyed
        // entries.
        F.Texturas.Clear();
        foreach (var m in criados) Matar(m);
        criados.Clear();
        Malha = MalhaExtra = null;
        // The floor and collision data come from the stage mesh, so they are cleared together with
        // it.
        Chao = null;
        vChao = null; tChao = null;
        vAnda = null; tAnda = null;
        // An empty list also drops Passos back to 2, and it lets the next LerAjustes read the
        // materials from the json again.
        Materiais.Clear();
    }

    /// <summary>
    /// Scene names the model is shown in; LerAjustes refills the list on each read and falls back
    /// to three default states when the json gives none.
    /// </summary>
    public readonly List<string> Cenas = new();
    public string Ancora = "pitch";

    public readonly List<Parte> Partes = new();
    public float PisoMaxAltura = 1.2f, PisoMinTamanho = 1.5f, PisoFm = 0.43f;
    public float Rampa = 0.6f; // inclinação mínima para o passeio ser chão (0…1)
    public Superficie Chao;
    public float Brilho = 1f;         // multiplica a cor base do material
    public float Reflexo = 1f;        // multiplica o smoothness
    // O reflexo da taça (secção "reflection" do json); só a taça o liga.
    public bool ReflexoLigado = true;
    public float ReflexoIntensidade = 1f;  // quanto da cor vai à taça (0…1)
    public bool ReflexoVirar;              // virar o reflexo em Y
    /// <summary>
    /// These are nullable so that a key missing from the json stays null, which is not the same as
    /// an explicit zero.
    /// </summary>
    public float? ReflexoEstadio, ReflexoPiso, ReflexoGiro;
    public bool? ReflexoCamera;
    private Vector3[] vAnda;               // o chão por onde o jogador anda: stage_walk.mesh
    private int[] tAnda;
    private Vector3[] vChao;               // a mesh de colisão com os topos ((x,z) -> y)
    private int[] tChao;

    // As pessoas do estádio, lidas do json do estádio.
    public Pessoas.Config Gente;

    /// <summary>O topo da mesh do estádio abaixo de yMax em (x, z).
    /// null se o ponto cair fora da mesh.</summary>
    public float? TopoAbaixo(float x, float z, float yMax) => LeitorMalha.Topo(vChao, tChao, x, z, yMax);

    /// <summary>
    /// Joins a file name to the source folder F.Caminho without checking that the file exists.
    /// </summary>
    public string Arquivo(string n) => System.IO.Path.Combine(F.Caminho, n);

    /// <summary>O modelo existe se a fonte trouxer o json e a mesh (a entrada só precisa do json).</summary>
    public bool Existe
    {
        get
        {
            // The source is opened only for this check and is closed in finally even if Tem
            // throws; an entrance needs only its json, while stage and trophy also need Tipo.mesh.
            F.Abrir();
            try { return F.Tem(Tipo + ".json") && (F.Tem(Tipo + ".mesh") || Tipo == "entrance"); }
            finally { F.Fechar(); }
        }
    }

    /// <summary>Lê o json do modelo: escala, posição, taça, reflexo, chão, partes, cenas e materiais.</summary>
    public void LerAjustes()
    {
        // Parse throws on malformed text, so a broken json stops the load step. The cast gives
        // null for a non-object root, and every read below uses ?. so that case falls back to the
        // defaults.
        var j = JsonNode.Parse(F.Texto(Tipo + ".json")) as JsonObject;
        // Only the stage passes through Ajustes.Aplicar, and it runs before any key is read here.
        if (Tipo == "stage") Ajustes.Aplicar(F.Nome, j);

        TacaParada = Vetor(j?["trophyRestOffset"]);
        TacaMao = Vetor(j?["trophyHeldOffset"]);
        // Casting a JsonNode to a nullable type gives null for a missing key, which ?? turns into
        // the default; a key present with a value of the wrong kind throws instead.
        Escala = (float?)j?["scale"] ?? 1f;
        Posicao = Vetor(j?["position"]);
        Rotacao = Vetor(j?["rotation"]);
        Extras = (bool?)j?["extras"] ?? false;
        EsconderPodio = (bool?)j?["hideFmPodium"] ?? true;
        FolgaLados = (float?)j?["sidePeopleMargin"] ?? 1f;
        TacaEmCima = (bool?)j?["trophyOnTop"] ?? true;
        PosicaoTaca = Vetor(j?["trophyPosition"]);
        AlturaLevantada = (float?)j?["liftHeight"] ?? 1.8f;
        Brilho = (float?)j?["brightness"] ?? 1f;
        Reflexo = (float?)j?["smoothnessMultiplier"] ?? 1f;
        // O reflexo é da taça, não do estádio.
        var refl = j?["reflection"] as JsonObject;
        // Enabled defaults to true, but the Tipo test keeps it false for stages and entrances
        // whatever the json says.
        ReflexoLigado = Tipo == "trophy" && ((bool?)refl?["enabled"] ?? true);
        ReflexoIntensidade = (float?)refl?["intensity"] ?? 1f;
        ReflexoVirar = (bool?)refl?["flipY"] ?? false;
        ReflexoEstadio = (float?)refl?["scene"];
        ReflexoPiso = (float?)refl?["floor"];
        ReflexoGiro = (float?)refl?["rotation"];
        ReflexoCamera = (bool?)refl?["followCamera"];
        if (Tipo == "stage") Gente = Pessoas.Config.De(j);
        PisoMaxAltura = (float?)j?["floorMaxHeight"] ?? 1.2f;
        PisoMinTamanho = (float?)j?["floorMinSize"] ?? 1.5f;
        // The slope is clamped from below: 0.1 in the json becomes 0.3, while 0.8 stays 0.8.
        Rampa = Math.Max(0.3f, (float?)j?["floorRampSlope"] ?? 0.6f);
        PisoFm = (float?)j?["fmFloorHeight"] ?? 0.43f;
        // Passo(0) sets vAnda only after this method returns, so on the first load this branch is
        // skipped and Passo builds the floor itself. A later re-read reuses the stored walk mesh
        // with the new limits. The base height is in mesh units: position y −0.5 with scale 2
        // gives 0.25.
        if (Tipo == "stage" && vAnda != null)
            Chao = Superficie.De(vAnda, tAnda, Escala > 0 ? -Posicao.y / Escala : 0f, PisoMaxAltura, PisoMinTamanho, Rampa);
        Ancora = ((string)j?["anchor"] ?? "pitch").ToLowerInvariant();

        var partes = j?["parts"] as JsonArray;
        if (partes != null)
            foreach (var item in partes)
                if (item is JsonObject p)
                {
                    // Parts are matched by name, so a re-read updates an existing part and keeps
                    // its loaded mesh; the file name is taken only when the part is created. Two
                    // entries with the same name, or two without a name, end up as one part.
                    var nome = (string)p["name"] ?? "";
                    var e = Partes.Find(x => x.Nome == nome);
                    if (e == null) { e = new Parte { Nome = nome, Arquivo = (string)p["mesh"] }; Partes.Add(e); }
                    e.Posicao = Vetor(p["position"]);
                    e.Rotacao = Vetor(p["rotation"]);
                    e.Mostrar = (bool?)p["show"] ?? true;
                    // Parts default to the anchor "scene", while the model itself defaults to
                    // "pitch".
                    e.Ancora = ((string)p["anchor"] ?? "scene").ToLowerInvariant();
                }

        Cenas.Clear();
        if (j?["scenes"] is JsonArray cs)
            foreach (var c in cs) if (c != null) Cenas.Add((string)c);

        // Sem "scenes" (ou sem esta secção), usa as cenas por defeito
        if (Cenas.Count == 0)
            Cenas.AddRange(new[] { "TeamLineupState", "KickOffState", "WarmUpState" });

        // Materials are read only while the list is empty, so a re-read keeps the textures already
        // loaded for them.
        if (Materiais.Count == 0 && j?["materials"] is JsonArray ms)
            foreach (var m in ms)
                Materiais.Add(new Material3D
                {
                    Nome = (string)m?["name"], BaseMap = (string)m?["baseMap"],
                    Mos = (string)m?["mos"], Normals = (string)m?["normals"],
                    Recorte = (bool?)m?["alphaClip"] ?? false,
                    TeamLogo = (string)m?["teamLogo"],
                });
    }

    // A taça: em cima ou não, a posição, a altura a que se levanta e os offsets
    public bool TacaEmCima = true;
    public Vector3 PosicaoTaca;
    public float AlturaLevantada = 1.8f;
    public Vector3 TacaParada, TacaMao;   // a taça parada e na mão

    private static Vector3 Vetor(JsonNode n)
    {
        // Returns zero for a missing node, a non-array or fewer than three items; items beyond the
        // third are ignored, and a non-numeric item throws in the cast.
        if (n is not JsonArray a || a.Count < 3) return Vector3.zero;
        return new Vector3((float)a[0], (float)a[1], (float)a[2]);
    }

    /// <summary>Número de passos de Passo(): ler o json e a mesh, os extras e as partes,
    /// e três texturas por cada material.</summary>
    public int Passos => 2 + 3 * Materiais.Count;

    /// <summary>
    /// Steps must start at 0 and run in order, because step 0 reads the json that fills Materiais
    /// and Partes, which the later steps index. For i ≥ 2 the step picks material (i−2)/3 and
    /// texture (i−2)%3: i = 7 gives material 1 and texture 2, the normals.
    /// </summary>
    public void Passo(int i)
    {
        if (i == 0)
        {
            LerAjustes();
            var malha = F.Bytes(Tipo + ".mesh");
            // Without a main mesh, Malha stays null and no collision or floor data is made.
            if (malha != null)
            {
                // No estádio a mesh de colisão fica guardada para TopoAbaixo.
                Malha = LerMalha(malha, Tipo, Tipo == "stage",
                    out var todosV, out var todosT);
                // O chão por onde o jogador anda: stage_walk.mesh, se o estádio o trouxer
                if (Tipo == "stage")
                {
                    vChao = todosV; tChao = todosT;
                    vAnda = vChao; tAnda = tChao; // sem stage_walk o chão vale para os dois
                    var aw = F.Bytes("stage_walk.mesh");
                    // A walk mesh that fails to parse falls back to the collision mesh and only
                    // logs a warning, so the stage still loads.
                    if (aw != null)
                        try { LeitorMalha.Ler(aw, "stage_walk", true, out vAnda, out _, out _, out _, out tAnda, out _); }
                        catch (Exception x) { vAnda = vChao; tAnda = tChao; Plugin.L?.LogWarning($"stage_walk.mesh: {x.Message}"); }
                    // The floor is built here rather than in LerAjustes because the walk triangles
                    // exist only from this point.
                    Chao = Superficie.De(vAnda, tAnda, Escala > 0 ? -Posicao.y / Escala : 0f, PisoMaxAltura, PisoMinTamanho, Rampa);
                }
            }
            return;
        }
        if (i == 1)
        {
            var extra = F.Bytes(Tipo + "_extra.mesh");
            // Extra and part meshes never hand out their raw triangles; only the main stage mesh
            // feeds the collision lookup.
            if (extra != null) MalhaExtra = LerMalha(extra, Tipo + "_extra", false, out _, out _);
            foreach (var p in Partes)
                if (p.Arquivo != null)
                {
                    var b = F.Bytes(p.Arquivo);
                    // A part whose file is missing keeps a null mesh; the mesh is named after the
                    // file without its extension.
                    if (b != null) p.Malha = LerMalha(b, System.IO.Path.GetFileNameWithoutExtension(p.Arquivo), false, out _, out _);
                }
            return;
        }
        int k = (i - 2) / 3, p2 = (i - 2) % 3;
        var m = Materiais[k];
        // The base map is loaded as sRGB colour and the mask and normals as linear data; an empty
        // file name leaves the slot null.
        if (p2 == 0) m.TexBase = Textura(m.BaseMap, false);
        else if (p2 == 1) m.TexMos = Textura(m.Mos, true);
        else m.TexNormals = Textura(m.Normals, true);
    }

    /// <summary>
    /// Builds a Unity mesh from the bytes parsed by LeitorMalha.Ler. The mesh gets one submesh per
    /// index up to the highest key in subs, and gaps get empty lists so submesh i still lines up
    /// with material i: keys {0, 2} give three submeshes, with submesh 1 empty.
    /// </summary>
    static Mesh LerMalha(byte[] d, string nome, bool guardarTudo,
        out Vector3[] todosV, out int[] todosT)
    {
        todosV = null; todosT = null;
        LeitorMalha.Ler(d, nome, guardarTudo, out var vert, out var normais, out var uvs, out var subs, out var tris, out _);
        int ultimo = 0; foreach (var s in subs.Keys) ultimo = Math.Max(ultimo, s);
        // 32-bit indices let a mesh have more than 65535 vertices.
        var m = new Mesh { name = "3DTrophy_" + nome, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.vertices = new Il2CppStructArray<Vector3>(vert);
        m.normals = new Il2CppStructArray<Vector3>(normais);
        m.uv = new Il2CppStructArray<Vector2>(uvs);
        m.subMeshCount = ultimo + 1;
        for (int s = 0; s <= ultimo; s++)
            m.SetTriangles(new Il2CppStructArray<int>(subs.TryGetValue(s, out var t) ? t : Array.Empty<int>()), s);
        // Tangents and bounds are computed while the CPU copy still exists; UploadMeshData(true)
        // then frees that copy, so scripts can no longer read or edit the mesh.
        m.RecalculateTangents();
        m.RecalculateBounds();
        // The raw arrays are handed out only on request, for the stage collision mesh.
        if (guardarTudo) { todosV = vert; todosT = tris; }
        m.UploadMeshData(true);
        // Keeps Unity's cleanup of unused assets from unloading the mesh; Descarregar destroys it.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>
    /// A shared normal map, made on first use and kept for the whole session; Descarregar does not
    /// destroy it because none of the lists it walks holds it.
    /// </summary>
    private static Texture2D lisa;
    internal static Texture2D Lisa
    {
        get
        {
            if (lisa != null) return lisa;
            // Linear and without mips, so its texels are read as raw vector data rather than as
            // colour.
            lisa = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "3DTrophy_flat_normals" };
            var px = new Il2CppStructArray<Color32>(16);
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 128, 128, 128);
            lisa.SetPixels32(px);
            // Makes no mips and frees the CPU copy after upload.
            lisa.Apply(false, true);
            lisa.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return lisa;
        }
    }

    /// <summary>A textura de um material. Cada ficheiro distinto é carregado uma vez e
    /// partilhado por todos os materiais que o usam.
    /// <paramref name="linear"/> nas de dados (máscara, normais).</summary>
    private Texture2D Textura(string nome, bool linear)
    {
        if (string.IsNullOrEmpty(nome)) return null;
        // The key includes the colour space, so one file used as both colour and data gives two
        // textures: "a.png|S" and "a.png|L".
        string chave = nome + (linear ? "|L" : "|S");
        // A cached entry that Unity reports as null, such as one already destroyed, is loaded
        // again.
        if (F.Texturas.TryGetValue(chave, out var pedida) && pedida != null) return pedida;

        // Se houver um .dds com o mesmo nome, usa-se esse em vez do original.
        string arq = nome;
        // A DDS next to the named file takes its place: for "wood.png", "wood.dds" is loaded if
        // the source has it.
        if (!nome.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
        {
            string dds = System.IO.Path.ChangeExtension(nome, ".dds");
            if (F.Tem(dds)) arq = dds;
        }

        var bytes = F.Bytes(arq);
        // A missing file only logs a warning and returns null, so the material gets nothing in
        // that slot.
        if (bytes == null) { Plugin.L.LogWarning($"{Tipo}: falta {nome} em {F.Nome}"); return null; }

        var t = arq.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
            ? TexturaDds(bytes, arq, linear) : TexturaPng(bytes, arq, linear);
        // Failed decodes are not cached, so the next call tries the file again.
        if (t == null) return null;

        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        F.Texturas[chave] = t;
        return t;
    }

    private Texture2D TexturaPng(byte[] b, string arq, bool linear)
    {
        // LoadImage replaces the 2x2 size with the image's own size.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "3DTrophy_" + arq };
        t.wrapMode = TextureWrapMode.Repeat;
        t.anisoLevel = 4;
        // A textura fica isenta do limite de mips do jogo, para o mip 0 ser sempre carregado.
        if (!ImageConversion.LoadImage(t, b, false))
            Plugin.L.LogWarning($"{Tipo}: {arq} ilegivel em {F.Nome} (LoadImage falhou)");
        // A failure to set this is only logged, and the texture is still used.
        try { t.ignoreMipmapLimit = true; }
        catch (Exception x) { Plugin.L.LogWarning($"{Tipo}: {arq}: ignoreMipmapLimit: {x.Message}"); }
        // Rebuilds the mip chain from the decoded image, then frees the CPU copy.
        t.Apply(true, true);
        return t;
    }

    /// <summary>Textura DDS em BC7 (DXGI 98 ou 99). Lê-se o cabeçalho à mão: 128 bytes de DDS e
    /// 20 de DX10, com o formato DXGI no byte 128. O tamanho dos dados tem de bater com os mips
    /// declarados (16 bytes por bloco de 4x4, mip a mip), e os dados vão direitos do array fixado
    /// para LoadRawTextureData, sem cópia.</summary>
    private Texture2D TexturaDds(byte[] b, string arq, bool linear)
    {
        void Aviso(string o) => Plugin.L.LogWarning($"{Tipo}: {arq} em {F.Nome}: {o}");
        // Rejects anything that is not at least 148 bytes with the magic, a header size of 124 and
        // the DX10 FourCC; a DDS without the DX10 extension is therefore refused.
        if (b.Length < 148 || BitConverter.ToUInt32(b, 0) != 0x20534444 || // "DDS "
            BitConverter.ToInt32(b, 4) != 124 || BitConverter.ToUInt32(b, 84) != 0x30315844) // cabeçalho, "DX10"
        { Aviso("cabecalho DDS/DX10 invalido"); return null; }
        // The DDS header stores the height before the width, which is why the reads come in this
        // order.
        int alto = BitConverter.ToInt32(b, 12), largo = BitConverter.ToInt32(b, 16);
        // A mip count of 0 is treated as one level.
        int mips = Math.Max(1, BitConverter.ToInt32(b, 28));
        uint formato = BitConverter.ToUInt32(b, 128);
        if (formato != 98 && formato != 99) { Aviso($"formato DXGI {formato} nao e BC7"); return null; }
        // At most 16384 per side, the whole BC7 chain stays well below the int range that
        // LoadRawTextureData takes as its length.
        if (largo < 1 || alto < 1 || largo > 16384 || alto > 16384) { Aviso($"tamanho {largo}x{alto} invalido"); return null; }
        long esperado = 0;
        // Each level is rounded up to whole 4x4 blocks: 10x6 with 2 mips needs 3x2 blocks (96
        // bytes) plus, at 5x3, 2x1 blocks (32 bytes), 128 in all.
        for (int m = 0; m < mips; m++)
            esperado += (long)((Math.Max(1, largo >> m) + 3) / 4) * ((Math.Max(1, alto >> m) + 3) / 4) * 16;
        // The size must match exactly, so both trailing bytes and a truncated file reject the
        // texture.
        if (b.Length - 148 != esperado) { Aviso($"dados DDS com {b.Length - 148} bytes, esperado {esperado} ({largo}x{alto}, {mips} mips)"); return null; }

        // The mip count here must match the data, because the raw load takes the whole chain laid
        // out level by level.
        var t = new Texture2D(largo, alto, TextureFormat.BC7, mips, linear) { name = "3DTrophy_" + arq };
        t.wrapMode = TextureWrapMode.Repeat;
        t.anisoLevel = 4;
        // A mesma isenção do limite de mips que na textura png.
        try { t.ignoreMipmapLimit = true; }
        catch (Exception x) { Aviso($"ignoreMipmapLimit: {x.Message}"); }

        // Pinning stops the garbage collector from moving the array while native code reads it
        // through the address; the handle is freed even if loading throws.
        var pin = GCHandle.Alloc(b, GCHandleType.Pinned);
        try { t.LoadRawTextureData(Marshal.UnsafeAddrOfPinnedArrayElement(b, 148), (int)esperado); }
        finally { pin.Free(); }
        // Mips are not regenerated because they come from the file; the CPU copy is freed after
        // upload.
        t.Apply(false, true);
        return t;
    }

    /// <summary>Os materiais do modelo 3D: na taça, o shader próprio quando está pronto; senão
    /// um clone do modelo (ou URP/Lit) com as texturas do modelo.</summary>
    public Material[] Materiais3D(Material modelo)
    {
        // One material per entry of Materiais, in the same order, so material i goes with submesh
        // i.
        var novos = new Material[Materiais.Count];
        for (int i = 0; i < novos.Length; i++)
        {
            var m = Materiais[i];
            // ShaderTaca is used only for trophy materials without a team logo, and only once that
            // shader is ready; every other material takes the clone path.
            if (Tipo == "trophy" && m.TeamLogo == null && ShaderTaca.Pronto)
            {
                var c = ShaderTaca.Criar(this, m, Lisa);
                if (m.Recorte) Recortar(c);
                novos[i] = c; criados.Add(c);
            }
            else
            {
                // A clone keeps the shader and settings of the given material; without one, URP
                // Lit is looked up by name.
                var c = modelo != null ? new Material(modelo) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
                c.name = "3DTrophy_" + Tipo + "_" + m.Nome;
                // Layering is turned off both by keyword and by property, whichever the shader
                // uses.
                c.DisableKeyword("_IS_LAYERED_ON");
                if (c.HasProperty("_IS_LAYERED")) c.SetFloat("_IS_LAYERED", 0f);
                AplicarAjustes(c);
                // _MainTex gets the same texture when the shader has it, so shaders that read
                // either name see the base map.
                if (m.TexBase != null) { c.SetTexture("_BaseMap", m.TexBase); if (c.HasProperty("_MainTex")) c.SetTexture("_MainTex", m.TexBase); }
                if (m.TexMos != null) c.SetTexture("_MOS", m.TexMos);
                // Without a normals file the flat map is set, so the clone does not keep the
                // normal map copied from the source material.
                if (m.TexNormals != null) c.SetTexture("_Normals", m.TexNormals);
                else if (c.HasProperty("_Normals")) c.SetTexture("_Normals", Lisa);
                if (m.Recorte) Recortar(c);
                novos[i] = c; criados.Add(c);
            }
        }
        return novos;
    }

    private static string Mip(Texture2D t)
    {
        // Any exception while reading the level becomes "?", so the report is still built.
        try { return t.loadedMipmapLevel.ToString(); }
        catch { return "?"; }
    }

    /// <summary>Confere os materiais de um renderer com os do modelo e devolve o que não bate
    /// (vazio se tudo estiver certo). Com <paramref name="corrigir"/> repõe a textura base.</summary>
    public string Conferir(Renderer r, bool corrigir)
    {
        // Each finding is appended as text that ends in ';'.
        var sb = new StringBuilder();
        var mats = r.sharedMaterials;
        if (mats.Length != Materiais.Count)
            sb.Append($" {mats.Length} materiais no renderer (esperados {Materiais.Count});");
        try { if (r.HasPropertyBlock()) sb.Append(" renderer com MaterialPropertyBlock;"); }
        catch { }
        // Only slots present on both sides are compared; a count mismatch has already been
        // reported once above.
        for (int i = 0; i < Materiais.Count && i < mats.Length; i++)
        {
            var m = Materiais[i];
            var mat = mats[i];
            if (mat == null) { sb.Append($" [{i}] sem material;"); continue; }
            // Team-logo slots are not checked at all.
            if (m.TeamLogo != null) continue;
            // Names given by Materiais3D start with this prefix, so any other name means the
            // renderer holds a different material.
            if (!mat.name.StartsWith("3DTrophy_"))
                sb.Append($" [{i}] material trocado por '{mat.name}' ({mat.shader?.name});");
            if (m.TexBase == null)
            {
                if (m.BaseMap != null) sb.Append($" [{i}] textura {m.BaseMap} perdida;");
                continue;
            }
            var t = mat.GetTexture("_BaseMap");
            // Textures are compared by instance ID, so a copy that looks the same still counts as
            // replaced.
            if (t == null || t.GetInstanceID() != m.TexBase.GetInstanceID())
            {
                sb.Append($" [{i}] _BaseMap = {(t == null ? "nada" : "'" + t.name + "'")};");
                // The repair writes the model's base map into whatever material the renderer
                // holds, even one without the prefix.
                if (corrigir)
                {
                    mat.SetTexture("_BaseMap", m.TexBase);
                    if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", m.TexBase);
                }
            }
            // Slot 0 always gets a diagnostic summary inserted at the front once it passes the
            // checks above, so the result is not empty even when nothing is wrong.
            if (i == 0)
                sb.Insert(0, $" [0] {mat.shader?.name}, _BaseMap {m.TexBase.width}x{m.TexBase.height} ({m.TexBase.mipmapCount} mips, carregado o mip {Mip(m.TexBase)}), _BaseColor {(mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor").ToString() : "-")}, palavras '{string.Join(" ", (string[])mat.shaderKeywords)}';");
        }
        return sb.ToString();
    }

    /// <summary>Liga o recorte por alfa nas propriedades que o shader tiver, com o limite 0.5,
    /// e põe o material na fila 2450.</summary>
    public static void Recortar(Material m)
    {
        // Each property is set only if the shader declares it, so one call covers shaders that use
        // different names for the clip switch and threshold.
        try
        {
            foreach (var flag in new[] { "_AlphaClip", "_AlphaCutoff" })
                if (m.HasProperty(flag)) m.SetFloat(flag, 1f);
            foreach (var limiar in new[] { "_Cutoff", "_AlphaClipThreshold", "_Alpha_Clip_Threshold" })
                if (m.HasProperty(limiar)) m.SetFloat(limiar, 0.5f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.renderQueue = 2450;
        }
        catch (Exception e) { Plugin.L.LogWarning("recorte do material: " + e.Message); }
    }

    /// <summary>Aplica o brilho e o reflexo do json ao material; os da taça ficam com o ShaderTaca.</summary>
    public void AplicarAjustes(Material m)
    {
        try
        {
            // Materials made by ShaderTaca get their settings through ShaderTaca.Ajustar and skip
            // the generic properties below.
            if (ShaderTaca.EhNosso(m)) { ShaderTaca.Ajustar(m, this); return; }
            // Brilho scales all three colour channels equally and keeps alpha at 1: 1.2 gives
            // (1.2, 1.2, 1.2, 1), which is above 1.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(Brilho, Brilho, Brilho, 1f));
            if (m.HasProperty("_SmoothnessMultiplier")) m.SetFloat("_SmoothnessMultiplier", Reflexo);
        }
        catch (Exception e) { Plugin.L.LogWarning($"{Tipo}: ajustes do material: {e.Message}"); }
    }
}
