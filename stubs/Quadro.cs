/*
 * Stand-in for the engine's frame loop (UnityEngine Time, Input, RenderPipelineManager). Motor is
 * the host's side only: one Quadro(dt) call is one frame of dt seconds, in Unity's order: Update,
 * the playing directors, LateUpdate, then each enabled camera renders between its begin and end
 * events, leaving a render record on the camera.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode { None = 0, F9 = 290 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, Reflection = 16 }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Baixadas = new(), Pedidas = new();
        public static bool GetKeyDown(KeyCode k) => Baixadas.Contains(k);
    }

    /// <summary>O que uma camera desenhou no seu ultimo render.</summary>
    public class RegistroRender
    {
        public int Quadro;
        public Vector3 Posicao;
        public Quaternion Rotacao;
        public readonly List<Renderer> Desenhados = new(), Pulados = new();
    }

    /// <summary>O lado do motor: so o hospedeiro (exemplo, testes) chama.</summary>
    public static class Motor
    {
        /// <summary>A tecla vale como apertada durante o proximo quadro.</summary>
        public static void Apertar(KeyCode k) => Input.Pedidas.Add(k);

        public static void Quadro(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            (Input.Baixadas, Input.Pedidas) = (Input.Pedidas, new HashSet<KeyCode>());

            foreach (var mb in Ativos<MonoBehaviour>()) if (mb.isActiveAndEnabled) mb.Chamar("Update");
            foreach (var pd in Ativos<PlayableDirector>()) if (pd.isActiveAndEnabled) pd.Avancar(dt);
            foreach (var mb in Ativos<MonoBehaviour>()) if (mb.isActiveAndEnabled) mb.Chamar("LateUpdate");

            foreach (var cam in Ativos<Camera>())
            {
                if (!cam.isActiveAndEnabled) continue;
                var ctx = new ScriptableRenderContext();
                RenderPipelineManager.Comecar(ctx, cam);
                var reg = new RegistroRender { Quadro = Time.frameCount, Posicao = cam.transform.position, Rotacao = cam.transform.rotation };
                foreach (var r in Ativos<Renderer>())
                    if (r.enabled)
                        (r.forceRenderingOff ? reg.Pulados : reg.Desenhados).Add(r);
                cam.UltimoRender = reg;
                RenderPipelineManager.Terminar(ctx, cam);
            }
            Input.Baixadas.Clear();
        }

        /// <summary>Destroi todos os GameObjects, tambem os persistentes, como num jogo aberto de novo;
        /// os assets (malhas, materiais, texturas, shaders) ficam e o tempo continua.</summary>
        public static void Zerar()
        {
            foreach (var o in Object.Vivos.OfType<GameObject>().ToList()) Object.Destroy(o);
        }

        // Copia da lista: o que nasce durante o quadro so entra no proximo.
        private static List<T> Ativos<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).ToList();
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;
        internal static void Comecar(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void Terminar(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
    }
}
