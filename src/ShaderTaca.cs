/*
 * Loads the mod's own metal shader, and optionally a studio cubemap, from a bundle next to the
 * plugin. Loading happens once, on the first read of Pronto while the switch is on. Criar uses the
 * loaded shader directly, so callers must check Pronto first. Ajustar pushes per-model and global
 * values into a material and can be called again later. Reflexo uses EhNosso to skip its probe on
 * materials made here.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace Trophy3D
{
    // O shader próprio da taça, lido de um asset bundle ao lado do plugin.
    internal static class ShaderTaca
    {
        public const string NomeShader = "FMObretix/TrophyMetal";
        private const string Arquivo = "fmtt_trophy.bundle";
        private static Shader shader;
        private static Cubemap estudio;
        /// <summary>
        /// Set before any work, so a missing or broken bundle is tried only once per session.
        /// </summary>
        private static bool tentou;

        public static bool Pronto
        {
            get
            {
                // With the switch off, this returns false without touching the disk.
                if (!Plugin.ShaderTacaLigado.Value) return false;
                if (!tentou) Carregar();
                return shader != null;
            }
        }

        public static bool EhNosso(Material m)
        {
            // Materials are recognised by shader name alone.
            return m != null && m.shader != null && m.shader.name == NomeShader;
        }

        private static void Carregar()
        {
            tentou = true;
            string caminho = Path.Combine(Plugin.Raiz, Arquivo);
            if (!File.Exists(caminho))
            {
                Plugin.L.LogWarning($"taca: {caminho} nao encontrado; usando o material do FM");
                return;
            }
            try
            {
                // Reading .assetBundle on the request waits for the load to finish, so this call
                // blocks.
                AssetBundle bundle = AssetBundle.LoadFromFileAsync(caminho).assetBundle;
                if (bundle == null)
                {
                    Plugin.L.LogWarning("taca: bundle ilegivel; usando o material do FM");
                    return;
                }
                try
                {
                    // The last shader with the expected name wins; for cubemaps, any one is
                    // accepted and the last found is kept.
                    foreach (UnityEngine.Object o in bundle.LoadAllAssetsAsync(Il2CppType.Of<Shader>()).allAssets)
                    {
                        Shader s = o?.TryCast<Shader>();
                        if (s != null && s.name == NomeShader) shader = s;
                    }
                    foreach (UnityEngine.Object o in bundle.LoadAllAssetsAsync(Il2CppType.Of<Cubemap>()).allAssets)
                    {
                        Cubemap c = o?.TryCast<Cubemap>();
                        if (c != null) estudio = c;
                    }
                }
                finally
                {
                    // Unload(false) releases the bundle but keeps the shader and cubemap already
                    // loaded from it.
                    bundle.Unload(false);
                }

                // A shader the graphics card cannot run is dropped, so Pronto reports false.
                if (shader != null && !shader.isSupported)
                {
                    Plugin.L.LogWarning("taca: shader nao suportado nesta placa; usando o material do FM");
                    shader = null;
                }
                // The flag keeps the assets loaded after the bundle is gone.
                if (shader != null) shader.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (estudio != null) estudio.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // A missing studio cube is only a warning; Criar then leaves _StudioCube unset.
                if (shader == null || estudio == null)
                    Plugin.L.LogWarning($"taca: shader {(shader != null ? "ok" : "AUSENTE")}, estudio {(estudio != null ? "ok" : "AUSENTE")}");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("taca: bundle: " + e.Message);
                // A failure clears only the shader, and Pronto becomes false.
                shader = null;
            }
        }

        public static Material Criar(Modelo3D m3, Material3D mt, Texture2D lisa)
        {
            // This needs a loaded shader, so Pronto must have returned true.
            Material m = new Material(shader) { name = "3DTrophy_" + m3.Tipo + "_" + mt.Nome };
            if (mt.TexBase != null) m.SetTexture("_BaseMap", mt.TexBase);
            if (mt.TexMos != null) m.SetTexture("_MOS", mt.TexMos);
            // _Normals is always filled; the supplied flat texture stands in when the material has
            // no normal map.
            m.SetTexture("_Normals", mt.TexNormals != null ? mt.TexNormals : lisa);
            if (estudio != null) m.SetTexture("_StudioCube", estudio);
            Ajustar(m, m3);
            return m;
        }

        public static void Ajustar(Material m, Modelo3D m3)
        {
            m.SetColor("_BaseColor", new Color(m3.Brilho, m3.Brilho, m3.Brilho, 1f));
            m.SetFloat("_Smoothness", m3.Reflexo);
            // Three factors multiply, e.g. 1 × 0.8 × 0.5 = 0.4; a negative global strength counts
            // as 0.
            m.SetFloat("_StudioIntensity", m3.ReflexoIntensidade * Mathf.Max(0f, Plugin.ReflexoForca.Value) * Plugin.TacaEstudio.Value);
            // Null per-model values fall back to the global settings.
            m.SetFloat("_SceneReflection", m3.ReflexoEstadio ?? Plugin.TacaEstadio.Value);
            m.SetFloat("_MinReflection", m3.ReflexoPiso ?? Plugin.TacaPiso.Value);
            m.SetFloat("_StudioRotation", m3.ReflexoGiro ?? Plugin.TacaGiro.Value);
            // The bool becomes 1 or 0 for the shader.
            m.SetFloat("_StudioViewSpace", (m3.ReflexoCamera ?? Plugin.TacaCamera.Value) ? 1f : 0f);
        }
    }
}
