/*
 * Runs a fireworks display, scheduled and drawn entirely by hand into one dynamic mesh. Atualizar
 * decides, from the celebration time in Pessoas, when to launch rockets; Lancar queues a rocket
 * aimed at a point in the sky ahead of the camera. Desenhar advances its own clock, turns rockets
 * whose flight has ended into bursts of sparks, and rewrites every quad in the shared vertex and
 * colour buffers. Criar and Material build the mesh, object and additive round-dot material on
 * first launch, and any failure disables fireworks for the session. Limpar hides everything and
 * resets the schedule so the next celebration starts again with the opening salvo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Trophy3D
{
    // Fogos de artifício renderizados à mão: milhares de partículas (estilhaços) numa única malha,
    // desenhada por um MeshRenderer próprio na camada da cena festiva, e não com partículas do jogo.
    internal static class Fogos
    {
        private const int Max = 1800; // partículas vivas ao mesmo tempo
        /// <summary>
        /// Parallel per-spark arrays indexed by slot: start position, initial velocity, birth time
        /// on relogio, lifetime, drag, gravity, width and colour.
        /// </summary>
        private static readonly Vector3[] c0 = new Vector3[Max], v0 = new Vector3[Max];
        private static readonly float[] nasc = new float[Max], vida = new float[Max],
                                        freio = new float[Max], grav = new float[Max], larg = new float[Max];
        private static readonly Color[] cor = new Color[Max];
        /// <summary>
        /// Next slot to write; it wraps, so past 1800 live sparks the oldest are overwritten.
        /// </summary>
        private static int prox;

        /// <summary>
        /// De is the launch point near the ground and Para the burst point; Duas makes the burst
        /// alternate colours A and B.
        /// </summary>
        private struct Foguete { public Vector3 De, Para; public float Inicio, Dur; public Color A, B; public bool Duas; }
        private static readonly List<Foguete> foguetes = new List<Foguete>();
        private static float relogio; // tempo de jogo, contínuo ao longo da festa inteira

        private static readonly System.Random rnd = new System.Random();
        private static GameObject go;
        private static Mesh malha;
        private static Material mat;
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> verts;
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color> cols;
        /// <summary>
        /// falhou stays set until the process ends, because Limpar never resets it.
        /// </summary>
        private static bool comecou, falhou;
        /// <summary>
        /// Next launch time, measured on Pessoas.Tempo rather than on relogio.
        /// </summary>
        private static float proxSalva;
        private static Texture2D ponto;

        private static float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

        internal static void Atualizar()
        {
            if (falhou) return;
            // A negative time means no celebration is running, so nothing is scheduled.
            float t = Pessoas.Tempo;
            if (t < 0f) return;
            // Without a "p3" phase, fireworks start at 22 s; without a positive duration, they
            // stop at 52 s.
            float inicio = Pessoas.InicioFase("p3") ?? 22f;
            float fim = Pessoas.Duracao, tudo = fim > 0f ? fim - 3f : 52f; // os últimos 3 s ficam sem fogos
            if (t < inicio || t > tudo) return;
            if (!comecou)
            {
                // SALVA INICIAL: 5 foguetes seguidos em menos de 1 s.
                comecou = true;
                // Delays of 0, 0.18, 0.36, 0.54 and 0.72 s, so all five leave within 0.72 s.
                for (int i = 0; i < 5; i++) Lancar(i * 0.18f);
                proxSalva = t + R(0.9f, 1.4f);
                return;
            }
            if (t >= proxSalva)
            {
                // For the first 17 s after the start, launches come every 0.5 to 1 s, with a 45%
                // chance of a paired second rocket; after that, one rocket every 1 to 1.8 s.
                bool abre = t < inicio + 17f;
                Lancar(0f);
                if (abre && rnd.NextDouble() < 0.45) Lancar(R(0.1f, 0.35f)); // de vez em quando um par
                proxSalva = t + (abre ? R(0.5f, 1f) : R(1f, 1.8f));
            }
        }

        private static Camera Cam()
        {
            Camera cam = Cameras.Ultima;
            // Falls back to the main camera when the last recorded one is gone or disabled.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            return cam;
        }

        // Um foguete: sobe até um ponto no céu à frente da câmara e estoura; de vez em quando
        // estoura com duas cores.
        private static void Lancar(float atraso)
        {
            Camera cam = Cam();
            if (cam == null) return;
            // The mesh and object are built lazily on the first launch; if building fails, falhou
            // also stops later calls in Atualizar.
            if (go == null && !Criar(cam)) return;
            // After Limpar deactivated the object, its layer is recomputed, since the stage may
            // have changed.
            if (!go.activeSelf) { Camada(); go.SetActive(true); }
            Transform ct = cam.transform;
            Vector3 frente = ct.forward; frente.y = 0f;
            // When the camera looks almost straight up or down, its flattened forward is near
            // zero, so world forward is used instead.
            if (frente.sqrMagnitude < 0.01f) frente = Vector3.forward;
            frente.Normalize();
            // Example: a 60° view gives 0.67, clamped to 0.8; a 20° zoom gives 2; anything below
            // about 13° caps at 3. The floor of 5 keeps a tiny field of view from dividing toward
            // infinity.
            float fator = Mathf.Clamp(40f / Mathf.Max(5f, cam.fieldOfView), 0.8f, 3f); // campo largo → mais longe e mais alto
            // Spreads rockets up to 26° left or right of the view direction.
            Vector3 lado = Quaternion.AngleAxis(R(-26f, 26f), Vector3.up) * frente;
            Vector3 alvo = ct.position + lado * (R(55f, 85f) * fator);
            // Ground height comes first from the stage, then from 1.5 m below the trophy, then
            // from 2 m below the camera.
            float chao = Pessoas.PalcoAtual != null ? Pessoas.PalcoAtual.position.y
                       : (Pessoas.Taca != null ? Pessoas.Taca.position.y - 1.5f : ct.position.y - 2f);
            // Burst height is 24 to 40 m above ground, scaled by at most 1.6 so that zoomed views
            // do not push bursts out of frame.
            Vector3 estouro = new Vector3(alvo.x, chao + R(24f, 40f) * Mathf.Min(fator, 1.6f), alvo.z);
            Vector3 saida = new Vector3(estouro.x + R(-2f, 2f), chao + 2f, estouro.z + R(-2f, 2f));
            // r < 0.45 or r ≥ 0.8 gives a first-colour burst (65%), the middle band gives the
            // second colour (35%), and r ≥ 0.8 (20%) also alternates with the second colour.
            double r = rnd.NextDouble();
            // Só tons CHEIOS, vivos (Viva()): sem isto, cores escuras davam uma nódoa preta no céu.
            Color corA = Viva((r < 0.45 || r >= 0.8) ? Festa.Cor1 : Festa.Cor2);
            Color corB = Viva(Festa.Cor2);
            foguetes.Add(new Foguete { De = saida, Para = estouro, Inicio = relogio + atraso,
                                       Dur = R(0.9f, 1.2f), A = corA, B = corB, Duas = r >= 0.8 });
        }

        // Uma cor "cheia de luz": preto/cinza-escuro nem entra — substitui-se por âmbar-ouro, que
        // casa com o dourado da Taça. Mantém as cores visíveis, em vivo.
        internal static Color Viva(Color c)
        {
            // Colours that Festa.Luz rates below 0.12 are replaced by amber before any boosting.
            if (Festa.Luz(c) < 0.12f) c = new Color(1f, 0.78f, 0.3f);
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Only colours that already carry some saturation are pushed to at least 0.75, so
            // whites and greys stay neutral.
            if (s > 0.15f) s = Mathf.Max(s, 0.75f);
            v = Mathf.Max(v, 0.85f);
            Color n = Color.HSVToRGB(h, s, v);
            // Multiplying by 2.2 gives channel values above 1, which a bloom pass picks up as
            // glow.
            return new Color(n.r * 2.2f, n.g * 2.2f, n.b * 2.2f, 1f); // HDR → bloom
        }

        private static void Faisca(Vector3 c, Vector3 v, float t0, float vd, float k, float g, float w, Color co)
        {
            // Ring-buffer write: slot i is claimed whatever it held, even if that spark was still
            // alive.
            int i = prox; prox = (prox + 1) % Max;
            c0[i] = c; v0[i] = v; nasc[i] = t0; vida[i] = vd; freio[i] = k; grav[i] = g; larg[i] = w; cor[i] = co;
        }

        // O estoiro de um foguete: esfera cheia de raios a brotar do ponto central (queda lenta, o
        // que faz a bola), numa ou duas cores, + um clarão branco curto.
        private static void Estourar(in Foguete f, float t0)
        {
            // Next's upper bound is exclusive, so 95 to 129 sparks per burst.
            int n = rnd.Next(95, 130);
            float v = R(13f, 17f);
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // In a two-colour burst, odd sparks take B and even sparks take A, splitting the
                // sphere evenly.
                Color co = (f.Duas && (i & 1) == 1) ? f.B : f.A;
                if (rnd.NextDouble() < 0.08) co = new Color(2.4f, 2.3f, 2.1f, 1f); // uns quantos raios brancos
                // Each spark gets speed 13–17 m/s times 0.9–1, a life of 1.7–2.5 s, drag 1.5 and
                // gravity -3.5.
                Faisca(f.Para, dir * v * R(0.9f, 1f), t0, R(1.7f, 2.5f), 1.5f, -3.5f, 0.2f, co);
            }
            // Zero drag and zero gravity are what Desenhar uses to recognise this flash, so no
            // real spark may use both.
            Faisca(f.Para, Vector3.zero, t0, 0.25f, 0f, 0f, 3.5f, new Color(2.5f, 2.3f, 2f, 1f));
        }

        internal static void Desenhar()
        {
            if (go == null || malha == null || !go.activeSelf) return;
            // The clock only advances while the object is active, so rockets and sparks freeze
            // while it is hidden.
            relogio += Time.deltaTime;
            for (int i = foguetes.Count - 1; i >= 0; i--)
            {
                Foguete f = foguetes[i];
                // The burst is stamped with the planned burst time rather than the current time,
                // so a late frame still ages the sparks correctly. Walking backwards keeps
                // RemoveAt from skipping entries.
                if (relogio >= f.Inicio + f.Dur) { Estourar(in f, f.Inicio + f.Dur); foguetes.RemoveAt(i); }
            }

            Camera cam = Cam();
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            Vector3 dirCam = cam.transform.right; // fallback do plano do quad
            int q = 0;

            foreach (Foguete f in foguetes) // o rasto a subir
            {
                float u = (relogio - f.Inicio) / f.Dur;
                // Rockets launched with a delay are not drawn until their start time arrives.
                if (u < 0f) continue;
                // Ease-out climb: at u = 0.5 the rocket has covered 0.75 of the path. The velocity
                // below is the derivative, 2(1−u)/Dur times the path, which reaches zero at the
                // burst.
                float e = 1f - (1f - u) * (1f - u);
                Vector3 p = Vector3.Lerp(f.De, f.Para, e);
                Vector3 vel = (f.Para - f.De) * (2f * (1f - u) / f.Dur);
                if (q < Max) Quad(ref q, p, vel, 0.16f, new Color(2f, 1.6f, 1f, 1f), cp, dirCam);
            }

            // Closed-form motion from birth time, so sparks need no stored per-frame state.
            for (int i = 0; i < Max; i++) // as faíscas: queda com arrasto (e não com a gravidade toda) + brilho decrescente
            {
                float rel = relogio - nasc[i];
                // A lifetime of zero marks a slot that was never used or was cleared by Limpar.
                if (vida[i] <= 0f || rel < 0f || rel > vida[i]) continue;
                float k = freio[i];
                float E = k > 0f ? Mathf.Exp(-k * rel) : 1f; // arrasto exponencial
                // With drag k, the outward travel tends toward v0/k: at speed 15 and k = 1.5,
                // about 7.8 m after 1 s and never more than 10 m. Gravity then adds −1.75·rel², or
                // −7 m at 2 s.
                Vector3 p = c0[i] + (k > 0f ? v0[i] * ((1f - E) / k) : v0[i] * rel)
                                  + Vector3.up * (0.5f * grav[i] * rel * rel);
                Vector3 vel = v0[i] * E + Vector3.up * (grav[i] * rel);
                float e = rel / vida[i];                                         // 0 → 1
                // Full brightness for the first 55% of life, then a quadratic fade: at e = 0.775,
                // alpha is 0.25.
                float a = e < 0.55f ? 1f : Mathf.Pow(1f - (e - 0.55f) / 0.45f, 2f);
                // Mixing the slot index with a 30 Hz frame count dims roughly a third of the older
                // sparks on each tick, and the choice changes over time.
                if (e > 0.6f && (i * 7919 + (int)(relogio * 30f)) % 3 == 0) a *= 0.35f; // cintilação, sem aleatoriedade
                Color co = cor[i]; co *= a; co.a = a;
                // The flash fades linearly over its 0.25 s instead of following the spark curve.
                if (freio[i] == 0f && grav[i] == 0f) { co = cor[i] * (1f - e); co.a = 1f - e; } // clarão: some
                Quad(ref q, p, vel, larg[i], co, cp, dirCam);
                if (q >= Max) break;
            }

            // Quads this frame did not fill are collapsed to the camera position and made
            // transparent. Quads whose head and tail alpha are already zero are skipped to save
            // writes.
            for (int i = q; i < Max; i++) // anula o resto do buffer
            {
                int b = i * 4;
                if (cols[b].a != 0f || cols[b + 2].a != 0f)
                {
                    for (int j = 0; j < 4; j++) { verts[b + j] = cp; cols[b + j] = Color.clear; }
                }
            }
            malha.vertices = verts;
            malha.colors = cols;
            // Huge bounds centred on the camera keep Unity from culling the mesh while sparks
            // spread across the sky.
            malha.bounds = new Bounds(cp, Vector3.one * 4000f);
        }

        // Quad com cabeça brilhante + cauda a desvanecer.
        private static void Quad(ref int q, Vector3 p, Vector3 v, float w, Color co, Vector3 cp, Vector3 dirCam)
        {
            // The quad stretches along the motion: with w = 0.2 and speed 15, its length is
            // max(0.3, 1.05) = 1.05 behind the head.
            float rapidez = v.magnitude;
            Vector3 d = rapidez > 0.01f ? v / rapidez : Vector3.up;
            float comp = Mathf.Max(w * 1.5f, rapidez * 0.07f);
            Vector3 para = p - cp;
            // The cross product of motion and view direction gives a side vector perpendicular to
            // both, so the strip faces the camera. It degenerates when a spark moves straight
            // toward or away from the camera, hence the camera-right fallback.
            Vector3 n = Vector3.Cross(d, para);
            if (n.sqrMagnitude < 1e-6f) n = dirCam;
            n = n.normalized * (w * 0.5f);
            Vector3 cabeca = p + d * (w * 0.5f), cauda = p - d * comp;
            int i = q * 4;
            // The vertex order matches the UVs and the two triangles set up in Criar: tail edge
            // first, then head edge.
            verts[i] = cauda - n; verts[i + 1] = cauda + n; verts[i + 2] = cabeca + n; verts[i + 3] = cabeca - n;
            // The tail vertices carry 15% of the head alpha, so the streak fades toward its tail.
            cols[i] = cols[i + 1] = new Color(co.r, co.g, co.b, co.a * 0.15f);
            cols[i + 2] = cols[i + 3] = co;
            q++;
        }

        // GameObject + malha em buffer fixo (7200 vértices) + material com textura de ponto ARREDONDADO.
        private static bool Criar(Camera cam)
        {
            try
            {
                mat = Material();
                if (mat == null)
                {
                    // Sem material → sem fogos nesta sessão, e fica registado.
                    falhou = true;
                    Plugin.L.LogWarning("festa: fogos sem material de particula (desligados nesta sessao)");
                    return false;
                }
                malha = new Mesh { name = "FMObretix_fireworks" };
                malha.MarkDynamic();
                // 1800 quads need 7200 vertices and 10800 indices; 7200 fits the default 16-bit
                // index format.
                verts = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(Max * 4L);
                cols = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>(Max * 4L);
                var uvs = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(Max * 4L);
                var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(Max * 6L);
                for (int i = 0; i < Max; i++)
                {
                    int b = i * 4, t = i * 6;
                    uvs[b] = new Vector2(0f, 0f); uvs[b + 1] = new Vector2(1f, 0f); uvs[b + 2] = new Vector2(1f, 1f); uvs[b + 3] = new Vector2(0f, 1f);
                    // Each quad is split into two triangles, (b, b+1, b+2) and (b, b+2, b+3).
                    tris[t] = b; tris[t + 1] = b + 1; tris[t + 2] = b + 2; tris[t + 3] = b; tris[t + 4] = b + 2; tris[t + 5] = b + 3;
                }
                Vector3 cp = cam.transform.position;
                for (int i = 0; i < Max * 4; i++) { verts[i] = cp; cols[i] = Color.clear; } // tudo escondido até haver fogos
                malha.vertices = verts;
                malha.colors = cols;
                malha.uv = uvs;
                malha.triangles = tris;

                go = new GameObject("FMObretix_fireworks") { hideFlags = HideFlags.DontUnloadUnusedAsset };
                // The object persists across scene loads; only Limpar hides it.
                UnityEngine.Object.DontDestroyOnLoad(go);
                Camada();
                go.AddComponent<MeshFilter>().sharedMesh = malha;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                return true;
            }
            catch (Exception e) { falhou = true; Plugin.L.LogWarning("festa: fogos: " + e); return false; }
        }

        // A camada dos fogos segue o palco principal, ou a da taça.
        private static void Camada()
        {
            // Using the stage's or trophy's layer keeps the fireworks visible to whichever cameras
            // render the celebration. If neither exists, the layer stays as it was.
            if (Pessoas.PalcoAtual != null) go.layer = Pessoas.PalcoAtual.gameObject.layer;
            else if (Pessoas.Taca != null) go.layer = Pessoas.Taca.gameObject.layer;
        }

        // Material com a textura branca de ponto arredondado: primeiro os shaders pedidos por nome
        // (partículas do URP, depois Sprites/Default), senão copiado das partículas do jogo.
        private static Material Material()
        {
            // The dot texture is built once and reused by any later material.
            if (ponto == null)
            {
                var buf = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(32 * 32);
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = (x + 0.5f) / 32f * 2f - 1f, dy = (y + 0.5f) / 32f * 2f - 1f;
                        // Alpha falls off with the square of the distance from the centre: a pixel
                        // halfway out gets about 63, and the corners get 0.
                        float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        buf[y * 32 + x] = new Color32(255, 255, 255, (byte)(d * d * 255f));
                    }
                }
                ponto = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "FMObretix_spark" };
                ponto.wrapMode = TextureWrapMode.Clamp;
                ponto.hideFlags = HideFlags.DontUnloadUnusedAsset;
                ponto.SetPixels32(buf);
                ponto.Apply();
            }
            Material m = null;
            // The first shader found wins; this shader search is tried before any particle
            // material is copied.
            foreach (string sh in new[] { "Universal Render Pipeline/Particles/Unlit", "Sprites/Default" })
            {
                Shader s = Shader.Find(sh);
                if (s == null) continue;
                m = new Material(s);
                break;
            }
            if (m == null)
            {
                // fallback: copiar o material das partículas do jogo (sabemos que desenha lá)
                foreach (ParticleSystemRenderer r in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
                {
                    if (r != null && r.sharedMaterial != null)
                    {
                        // This copies the first particle material found in the scene, which the
                        // code assumes the game can already draw.
                        m = new Material(r.sharedMaterial);
                        break;
                    }
                }
            }
            if (m == null) return null; // falta o material das partículas
            m.name = "FMObretix_fireworks";
            // Texture and tint are set only on the properties the chosen shader actually has, so
            // one code path serves all three sources.
            foreach (string prop in new[] { "_BaseMap", "_MainTex" })
                if (m.HasProperty(prop)) m.SetTexture(prop, ponto);
            foreach (string prop in new[] { "_BaseColor", "_Color", "_TintColor" })
                if (m.HasProperty(prop)) m.SetColor(prop, Color.white);
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);      // Transparent (URP)
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f);          // Additive
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);    // SrcAlpha
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 1f);    // One
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);            // sem CULL: desenha-se de qualquer lado
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Unity's standard transparent queue is 3000, so the sparks draw after ordinary
            // transparent objects.
            m.renderQueue = 3100;                                           // a seguir ao transparente
            return m;
        }

        // Desliga os fogos e esconde o que estava a desenhar.
        internal static void Limpar()
        {
            if (go != null && go.activeSelf)
            {
                go.SetActive(false);
                // Collapsing the vertices also keeps stale sparks from flashing for a frame when
                // the object is reactivated.
                if (verts != null && Cam() != null)
                {
                    Vector3 cp = Cam().transform.position;
                    for (int i = 0; i < Max * 4; i++) { verts[i] = cp; cols[i] = Color.clear; }
                    malha.vertices = verts;
                    malha.colors = cols;
                }
            }
            foguetes.Clear();
            // Clearing lifetimes marks every slot unused, so old sparks cannot reappear once the
            // clock restarts at zero.
            Array.Clear(vida, 0, Max);
            prox = 0;
            relogio = 0f;
            // With comecou reset, the next celebration opens again with the five-rocket salvo.
            comecou = false;
            proxSalva = 0f;
        }
    }
}
