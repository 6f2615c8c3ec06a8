/*
 * Stand-in for the engine's rendering objects (UnityEngine, UnityEngine.Rendering): meshes,
 * renderers, cameras, reflection probes, shaders, materials, textures, LoadImage and asset
 * bundles. Nothing is drawn: values are kept as set, and the frame loop and the scene report read
 * them. An asset bundle here is a text file, one asset a line: "Shader <name> <property>..." or
 * "Cubemap <name>" ('#' starts a comment line).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17, BC7 = 25 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Mesh : Object
    {
        private Vector3[] v = Array.Empty<Vector3>(), n = Array.Empty<Vector3>();
        private Vector2[] uvs = Array.Empty<Vector2>();
        private Color[] cores = Array.Empty<Color>();
        private readonly List<int[]> subs = new() { Array.Empty<int>() };
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => v.Length;

        // Como no motor, trocar os vertices recalcula os limites.
        public Il2CppStructArray<Vector3> vertices { get => v.ToArray(); set { v = ((Vector3[])value).ToArray(); RecalculateBounds(); } }
        public Il2CppStructArray<Vector3> normals { get => n.ToArray(); set => n = ((Vector3[])value).ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => uvs.ToArray(); set => uvs = ((Vector2[])value).ToArray(); }
        public Il2CppStructArray<Color> colors { get => cores.ToArray(); set => cores = ((Color[])value).ToArray(); }
        public Il2CppStructArray<int> triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // No index is checked against the vertex count, whereas Unity refuses triangles that
            // point past the vertices and logs an error.
            set { subs.Clear(); subs.Add(((int[])value).ToArray()); }
        }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(Array.Empty<int>()); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public void SetTriangles(Il2CppStructArray<int> t, int sub) => subs[sub] = ((int[])t).ToArray();

        public void RecalculateBounds() => bounds = v.Length == 0 ? new Bounds() : Envolver(v);

        /// <summary>A menor caixa alinhada aos eixos que contem os pontos.</summary>
        internal static Bounds Envolver(IEnumerable<Vector3> pontos)
        {
            Vector3 a = new(float.MaxValue, float.MaxValue, float.MaxValue), b = -a;
            foreach (var p in pontos)
            {
                a = new Vector3(Math.Min(a.x, p.x), Math.Min(a.y, p.y), Math.Min(a.z, p.z));
                b = new Vector3(Math.Max(b.x, p.x), Math.Max(b.y, p.y), Math.Max(b.z, p.z));
            }
            return new Bounds((a + b) * 0.5f, b - a);
        }
        public void RecalculateTangents() { }
        /// <summary>
        /// Only the flag changes: vertices and the other arrays stay readable here, while Unity
        /// gives an error on reading them from a mesh that is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void MarkDynamic() { }
        /// <summary>Vertices com cor de alfa maior que zero (para o relatorio).</summary>
        public int VisiveisPorCor => cores.Count(c => c.a > 0f);
        public bool TemCores => cores.Length > 0;
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        private Material[] mats = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => mats.ToArray(); set => mats = ((Material[])value).ToArray(); }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public bool HasPropertyBlock() => false;   // o stand-in nao tem MaterialPropertyBlock

        internal virtual Mesh Malha => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds => Malha?.bounds ?? new Bounds();
        /// <summary>A caixa do mundo que contem a caixa da malha passada pelo transform.</summary>
        public Bounds bounds
        {
            get
            {
                var l = localBounds;
                return Mesh.Envolver(Enumerable.Range(0, 8).Select(i => transform.TransformPoint(
                    l.center + Vector3.Scale(new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1), l.extents))));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// With no mesh, this renderer's bounds are a zero-size box at its transform, while Unity's
    /// enclose the particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { internal override Mesh Malha => null; }
    public class LODGroup : Component { public bool enabled { get; set; } = true; }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new(10, 10, 10);
        public Vector3 center { get; set; }
        public int importance { get; set; } = 1;
        public float blendDistance { get; set; } = 1f;
        public float intensity { get; set; } = 1f;
        public Texture customBakedTexture { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RegistroRender UltimoRender { get; internal set; }
        /// <summary>
        /// Tags are ignored: Unity's main is the first enabled camera tagged MainCamera, and this
        /// one is the first active and enabled camera of any tag.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> feitos = new();
        private static readonly Dictionary<string, string[]> doMotor = new()
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Smoothness", "_Metallic", "_BumpMap", "_Cutoff", "_AlphaClip", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
        };
        internal readonly HashSet<string> Propriedades;
        /// <summary>
        /// Always true here; Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Um shader feito pelo jogo ou por um bundle; Find passa a conhece-lo.</summary>
        public Shader(string nome, IEnumerable<string> propriedades)
        {
            name = nome;
            Propriedades = new HashSet<string>(propriedades);
            feitos[nome] = this;
        }

        public static Shader Find(string nome)
        {
            if (feitos.TryGetValue(nome, out var s) && s != null) return s;
            // Only the three names above and shaders already made are found, while Unity finds any
            // shader in the build.
            return doMotor.TryGetValue(nome, out var props) ? new Shader(nome, props) : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> valores;
        private readonly HashSet<string> palavras;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader s) { shader = s; valores = new(); palavras = new(); }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue;
            valores = new(m.valores); palavras = new(m.palavras);
        }

        public bool HasProperty(string n) => shader != null && shader.Propriedades.Contains(n);
        public void SetFloat(string n, float v) => valores[n] = v;
        public void SetColor(string n, Color v) => valores[n] = v;
        public void SetTexture(string n, Texture v) => valores[n] = v;
        /// <summary>
        /// Unset properties give 0 and white here, rather than the defaults the shader declares,
        /// which Unity would return.
        /// </summary>
        public float GetFloat(string n) => valores.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public Color GetColor(string n) => valores.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public Texture GetTexture(string n) => valores.TryGetValue(n, out var v) ? v as Texture : null;
        public IReadOnlyDictionary<string, object> Valores => valores;

        public void EnableKeyword(string k) => palavras.Add(k);
        public void DisableKeyword(string k) => palavras.Remove(k);
        public Il2CppStringArray shaderKeywords { get => palavras.ToArray(); set { palavras.Clear(); palavras.UnionWith((string[])value); } }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; } = true;
        protected static int Mips(int w, int h) => (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(w, h)))) + 1;
    }

    public class Texture2D : Texture
    {
        private readonly bool cadeia;
        private Color32[] pixels;
        public TextureFormat format { get; }
        public bool Linear { get; }
        public byte[] Dados { get; private set; }
        public int loadedMipmapLevel => 0;
        public bool ignoreMipmapLimit { get; set; }

        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear) : this(w, h, f, mipChain ? -1 : 1, linear) { }
        public Texture2D(int w, int h, TextureFormat f, int mipCount, bool linear)
        {
            width = w; height = h; format = f; Linear = linear;
            cadeia = mipCount != 1;
            mipmapCount = mipCount < 1 ? Mips(w, h) : mipCount;
            pixels = new Color32[w * h];
        }

        public void SetPixels32(Il2CppStructArray<Color32> px) => pixels = ((Color32[])px).ToArray();
        public Il2CppStructArray<Color32> GetPixels32() => pixels.ToArray();
        /// <summary>
        /// The size is not checked against width, height and format, as Unity does.
        /// </summary>
        public void LoadRawTextureData(IntPtr dados, int tamanho)
        {
            Dados = new byte[tamanho];
            Marshal.Copy(dados, Dados, 0, tamanho);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// No mipmaps are made and nothing is uploaded; only the readable flag can change.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>LoadImage troca o tamanho pelo da imagem.</summary>
        internal void Redimensionar(int w, int h)
        {
            width = w; height = h;
            pixels = new Color32[w * h];
            if (cadeia) mipmapCount = Mips(w, h);
        }
    }

    public class Cubemap : Texture
    {
        public Cubemap(int lado, TextureFormat f, bool mipChain) { width = height = lado; mipmapCount = mipChain ? Mips(lado, lado) : 1; }
        /// <summary>
        /// Empty body: the pixels are dropped, unlike Unity, which stores them until Apply.
        /// </summary>
        public void SetPixels(Il2CppStructArray<Color> px, CubemapFace face, int mip) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        // Le so o cabecalho: o PNG (IHDR) ou o JPEG (marcador SOF) da o tamanho; o resto e recusado.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> dados, bool markNonReadable)
        {
            byte[] d = dados;
            int w = 0, h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                w = Grande(d, 16, 4); h = Grande(d, 20, 4);
            }
            else if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                for (int i = 2; i + 9 < d.Length && d[i] == 0xFF;)
                {
                    byte m = d[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = Grande(d, i + 5, 2); w = Grande(d, i + 7, 2); break; }
                    i += 2 + Grande(d, i + 2, 2);
                }
            }
            if (w <= 0 || h <= 0) return false;
            // The pixels stay all default after a load, since nothing is decoded, while Unity
            // fills them from the image.
            tex.Redimensionar(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        private static int Grande(byte[] d, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[i + k]; return v; }
    }

    public class AssetBundleCreateRequest { public AssetBundle assetBundle { get; internal set; } }
    public class AssetBundleRequest { public Il2CppReferenceArray<Object> allAssets { get; internal set; } }

    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new();

        /// <summary>
        /// The request is complete on return, while Unity's loads over later frames.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string caminho) => new() { assetBundle = Ler(caminho) };

        private static AssetBundle Ler(string caminho)
        {
            string[] linhas;
            try { linhas = File.ReadAllLines(caminho); }
            catch (IOException) { return null; }
            var lidos = new List<string[]>();
            foreach (var l in linhas)
            {
                var p = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#")) continue;
                if (p.Length < 2 || p[0] != "Shader" && p[0] != "Cubemap") return null;
                lidos.Add(p);
            }
            if (lidos.Count == 0) return null;
            var b = new AssetBundle { name = Path.GetFileName(caminho) };
            foreach (var p in lidos)
                b.assets.Add(p[0] == "Shader" ? new Shader(p[1], p.Skip(2)) : new Cubemap(64, TextureFormat.RGBAHalf, true) { name = p[1] });
            return b;
        }

        public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type tipo) =>
            new() { allAssets = assets.Where(a => tipo.Gerenciado.IsInstanceOfType(a)).ToArray() };

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in assets) Destroy(a);
            assets.Clear();
            Destroy(this);
        }
    }
}
