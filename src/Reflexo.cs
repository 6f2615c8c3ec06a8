/*
 * Gives a trophy a studio-style reflection without changing its material. It adds a child
 * ReflectionProbe in Custom mode whose baked texture is a cubemap painted in code. Por builds the
 * probe and makes the trophy's renderer sample it. The public Ajustar re-applies the switch,
 * intensity and cubemap, and falls back to Por when no probe exists yet. When the renderer already
 * uses the shader checked by ShaderTaca.EhNosso, no probe is used. There is one static cubemap per
 * flip setting, painted once and shared by every trophy that asks for that flip.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Trophy3D
{
    // O reflexo da taça, sem tocar no material: uma sonda de reflexo própria, presa à taça,
    // que mostra um cubemap de estúdio gerado aqui em vez da cena.
    internal static class Reflexo
    {
        /// <summary>
        /// Face width in pixels; the pixel buffer below holds 128 × 128 = 16384 colours and is
        /// reused for all six faces.
        /// </summary>
        private const int Lado = 128;
        /// <summary>
        /// The cached cubes, unflipped and flipped; each is kept, since probes may still show it.
        /// </summary>
        private static Cubemap estudio, estudioVirado;

        public static void Por(GameObject taca, Modelo3D m3)
        {
            // Both the per-model switch and the global switch must be on, otherwise nothing is
            // added.
            if (taca == null || m3 == null || !m3.ReflexoLigado || !Plugin.ReflexoLigado.Value) return;
            try
            {
                MeshRenderer mr = taca.GetComponent<MeshRenderer>();
                // Com o shader próprio o estúdio vem no material e a sonda sobra.
                if (mr != null && ShaderTaca.EhNosso(mr.sharedMaterial)) return;

                // The probe object copies the trophy's layer and stays as its child, so it moves
                // with the trophy.
                GameObject go = new GameObject("3DTrophy_reflection") { layer = taca.layer };
                go.transform.SetParent(taca.transform, false);
                // Without a renderer, a fixed fallback box is used; the probe is placed at the
                // centre of the local bounds.
                Bounds local = mr != null ? mr.localBounds : new Bounds(new Vector3(0f, 0.35f, 0f), Vector3.one * 0.8f);
                go.transform.localPosition = local.center;

                ReflectionProbe rp = go.AddComponent<ReflectionProbe>();
                rp.mode = ReflectionProbeMode.Custom;
                rp.boxProjection = false;
                // The size comes from world-space bounds (mr.bounds) with 0.1 of margin, e.g.
                // bounds of (0.5, 1, 0.5) give a probe of (0.6, 1.1, 0.6).
                Vector3 tamanho = mr != null ? mr.bounds.size : local.size;
                rp.size = tamanho + Vector3.one * 0.1f;
                rp.center = Vector3.zero;
                // The high importance and zero blend distance make Unity prefer this probe over
                // overlapping scene probes, with no blending at its edge.
                rp.importance = 1000;
                rp.blendDistance = 0f;
                Ajustar(rp, m3);

                if (mr != null)
                {
                    // Anchoring the renderer to the probe's transform makes the probe lookup
                    // happen at the trophy's centre.
                    mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                    mr.probeAnchor = go.transform;
                }
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the trophy is left as it was.
                Plugin.L.LogWarning("reflexo: " + e.Message);
            }
        }

        public static void Ajustar(GameObject taca, Modelo3D m3)
        {
            // The search includes inactive children, so a probe that was disabled earlier is still
            // found and reused.
            ReflectionProbe rp = taca != null ? taca.GetComponentInChildren<ReflectionProbe>(true) : null;
            MeshRenderer mr = taca != null ? taca.GetComponent<MeshRenderer>() : null;
            // With the own shader, the studio comes from the material, so an existing probe is
            // switched off instead of removed.
            if (mr != null && ShaderTaca.EhNosso(mr.sharedMaterial))
            {
                if (rp != null) rp.enabled = false;
                return;
            }
            // With no probe yet, Por decides everything, including doing nothing when a switch is
            // off.
            if (rp == null)
            {
                Por(taca, m3);
                return;
            }
            // From here m3 is dereferenced, so it must not be null once a probe exists.
            rp.enabled = m3.ReflexoLigado && Plugin.ReflexoLigado.Value;
            Ajustar(rp, m3);
        }

        private static void Ajustar(ReflectionProbe rp, Modelo3D m3)
        {
            // The intensity is the model value times the global strength clamped at zero, e.g. 1.5
            // × 0.8 = 1.2, while a negative global gives 0.
            rp.intensity = m3.ReflexoIntensidade * Mathf.Max(0f, Plugin.ReflexoForca.Value);
            rp.customBakedTexture = Estudio(m3.ReflexoVirar);
        }

        // Tira os renderers do objeto das sondas de reflexo.
        public static void Isolar(GameObject obj)
        {
            if (obj == null) return;
            try
            {
                foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
                    r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("reflexo: " + e.Message);
            }
        }

        // O cubemap do estúdio, gerado uma vez por inversão e cacheado.
        private static Cubemap Estudio(bool virar)
        {
            // Cache hit: the same cube serves every trophy that asks for the same flip.
            Cubemap feito = virar ? estudioVirado : estudio;
            if (feito != null) return feito;

            // A half-float format keeps values above 1 (bands, top and lamps reach several units),
            // and mipmaps are enabled.
            Cubemap cubo = new Cubemap(Lado, TextureFormat.RGBAHalf, true) { name = "3DTrophy_studio" };
            Color[] px = new Color[Lado * Lado];
            foreach (CubemapFace face in new[] { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY, CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ })
            {
                for (int y = 0; y < Lado; y++)
                    for (int x = 0; x < Lado; x++)
                    {
                        // Maps the pixel centre to -1..1: x = 0 gives u = 2 × 0.5 / 128 − 1 ≈
                        // −0.992, and y = 0 gives v ≈ +0.992, so row 0 is the top.
                        float u = 2f * (x + 0.5f) / Lado - 1f;
                        float v = 1f - 2f * (y + 0.5f) / Lado;
                        // The flip mirrors every face vertically, turning the whole studio upside
                        // down.
                        if (virar) v = -v;
                        px[y * Lado + x] = Cor(DeFace(face, u, v).normalized);
                    }
                // The managed array is wrapped in an Il2CppStructArray for the IL2CPP SetPixels
                // call.
                cubo.SetPixels(new Il2CppStructArray<Color>(px), face, 0);
            }
            // Apply(true, false) builds the mip chain and keeps the texture readable.
            cubo.Apply(true, false);
            // The flag keeps the cube alive through unused-asset unloads, since only this static
            // refers to it.
            cubo.hideFlags = HideFlags.DontUnloadUnusedAsset;

            if (virar) estudioVirado = cubo;
            else estudio = cubo;
            return cubo;
        }

        /// <summary>
        /// Turns a face and its (u, v) into a view direction; the centre of PositiveX (u = v = 0)
        /// gives (1, 0, 0), and every PositiveY pixel points up with y = 1.
        /// </summary>
        private static Vector3 DeFace(CubemapFace f, float u, float v)
        {
            switch (f)
            {
                case CubemapFace.PositiveX: return new Vector3(1f, -v, -u);
                case CubemapFace.NegativeX: return new Vector3(-1f, -v, u);
                case CubemapFace.PositiveY: return new Vector3(u, 1f, v);
                case CubemapFace.NegativeY: return new Vector3(u, -1f, -v);
                case CubemapFace.PositiveZ: return new Vector3(u, -v, 1f);
                default: return new Vector3(-u, -v, -1f);
            }
        }

        // Céu em gradiente, faixas claras verticais em alguns rumos, um topo aceso e três pontos de luz.
        private static Color Cor(Vector3 d)
        {
            // Base brightness follows height: straight up gives 0.8, a height of 0.5 gives 0.45 +
            // 0.35 × 0.5^0.6 ≈ 0.68, and the floor falls to 0.3 straight down.
            float alt = d.y;
            float luz = alt > 0f
                ? Mathf.Lerp(0.45f, 0.8f, Mathf.Pow(alt, 0.6f))
                : Mathf.Lerp(0.45f, 0.3f, Mathf.Pow(-alt, 0.5f));
            // Azimuth in degrees around the vertical, 0 along +Z and 90 along +X.
            float rumo = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

            // Each entry is a centre angle, a half-width in degrees and the brightness it adds at
            // its centre.
            var faixas = new (float angulo, float largura, float forca)[]
            {
                (65f, 9f, 2f), (-65f, 9f, 2f), (180f, 14f, 1.2f),
                (20f, 25f, 0.5f), (-20f, 25f, 0.5f), (120f, 30f, 0.6f), (-120f, 30f, 0.6f)
            };
            foreach (var (angulo, largura, forca) in faixas)
            {
                // DeltaAngle wraps, so 180 and −180 match. A band at half its width (ratio 0.5)
                // adds half its strength, e.g. +1.0 for strength 2, and bands only light heights
                // between −0.25 and 0.85.
                float dist = Mathf.Abs(Mathf.DeltaAngle(rumo, angulo));
                if (dist < largura && alt > -0.25f && alt < 0.85f)
                    luz += forca * Mathf.SmoothStep(1f, 0f, dist / largura);
            }

            // The top ramps from nothing at a height of 0.88 to the full +1.4 at 0.94 and above.
            if (alt > 0.88f)
                luz += 1.4f * Mathf.SmoothStep(0f, 1f, (alt - 0.88f) / 0.06f);

            // Three small lamps light a spot within about 5.7° of each direction (dot above
            // 0.995), adding up to +3 at the exact centre.
            foreach (Vector3 fonte in new[] { new Vector3(0.6f, 0.55f, 0.58f), new Vector3(-0.7f, 0.45f, 0.55f), new Vector3(0.1f, 0.35f, -0.93f) })
            {
                float dot = Vector3.Dot(d, fonte.normalized);
                if (dot > 0.995f)
                    luz += 3f * Mathf.SmoothStep(0f, 1f, (dot - 0.995f) / 0.005f);
            }

            // Blue is raised by 2% for a slightly cool tint; the result is not clamped.
            return new Color(luz, luz, luz * 1.02f, 1f);
        }
    }
}
