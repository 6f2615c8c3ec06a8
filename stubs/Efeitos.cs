/*
 * Stand-in for the engine's particles, VFX Graph, Timeline and Cinemachine (UnityEngine,
 * UnityEngine.VFX, UnityEngine.Playables, UnityEngine.Timeline, Unity.Cinemachine): colour values
 * kept per system or per effect instance, directors that play a timeline's length, and the brain's
 * active camera by priority. Nothing is simulated or drawn.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color c, float t) { color = c; time = t; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float a, float t) { alpha = a; time = t; }
    }

    public class Gradient
    {
        /// <summary>
        /// Both getters hand out the stored wrapper itself, so edits made through it change the
        /// gradient. Unity returns a fresh copy on each read.
        /// </summary>
        public Il2CppStructArray<GradientColorKey> colorKeys { get; private set; } = new GradientColorKey[0];
        public Il2CppStructArray<GradientAlphaKey> alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(Il2CppStructArray<GradientColorKey> cores, Il2CppStructArray<GradientAlphaKey> alfas)
        {
            colorKeys = ((GradientColorKey[])cores).ToArray();
            alphaKeys = ((GradientAlphaKey[])alfas).ToArray();
        }
    }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient CorInicial = new(Color.white);
        public MainModule main => new(this);

        // Como no motor, o modulo e um atalho: escrever nele escreve no sistema.
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem p) { ps = p; }
            public MinMaxGradient startColor { get => ps.CorInicial; set => ps.CorInicial = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode m_Mode;
            public Color m_ColorMin, m_ColorMax;
            public MinMaxGradient(Color c) { m_Mode = ParticleSystemGradientMode.Color; m_ColorMin = Color.black; m_ColorMax = c; }
            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
        }
    }
}

namespace UnityEngine.VFX
{
    public struct VFXExposedProperty { public string name; public System.Type type; }

    public class VisualEffectAsset : Object
    {
        /// <summary>As propriedades expostas e os seus valores por defeito (Vector4 ou Gradient).</summary>
        public readonly Dictionary<string, object> Expostas = new();
        public void GetExposedProperties(Il2CppSystem.Collections.Generic.List<VFXExposedProperty> lista)
        {
            foreach (var (n, v) in Expostas) lista.Add(new VFXExposedProperty { name = n, type = v.GetType() });
        }
    }

    public class VisualEffect : Behaviour
    {
        private VisualEffectAsset asset;
        private readonly Dictionary<string, object> valores = new();
        public VisualEffectAsset visualEffectAsset
        {
            get => asset;
            // Setting the asset resets every stored value to the asset's defaults in Expostas. Any
            // values set before are lost.
            set { asset = value; valores.Clear(); if (value != null) foreach (var (n, v) in value.Expostas) valores[n] = v; }
        }
        public IReadOnlyDictionary<string, object> Valores => valores;
        public bool HasVector4(string n) => valores.TryGetValue(n, out var v) && v is Vector4;
        public Vector4 GetVector4(string n) => valores.TryGetValue(n, out var v) && v is Vector4 x ? x : default;
        public void SetVector4(string n, Vector4 v) => valores[n] = v;
        public bool HasGradient(string n) => valores.TryGetValue(n, out var v) && v is Gradient;
        public Gradient GetGradient(string n) => valores.TryGetValue(n, out var v) ? v as Gradient : null;
        public void SetGradient(string n, Gradient g) => valores[n] = g;
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public class PlayableAsset : Object { }

    public class PlayableDirector : Behaviour
    {
        public PlayableAsset playableAsset { get; set; }
        public PlayState state { get; private set; }
        public double time { get; set; }
        public double duration => playableAsset is Timeline.TimelineAsset t ? t.duration : 0d;
        public void Play() { state = PlayState.Playing; time = 0d; }

        // Avanca um quadro; no fim do asset para.
        internal void Avancar(float dt)
        {
            if (state != PlayState.Playing) return;
            time += dt;
            if (time < duration) return;
            time = duration;
            state = PlayState.Paused;
        }
    }
}

namespace UnityEngine.Timeline
{
    public class TimelineClip
    {
        public string displayName { get; set; }
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
    }

    public class TrackAsset : Object
    {
        public List<TimelineClip> clips { get; } = new();
    }

    public class TimelineAsset : Playables.PlayableAsset
    {
        public List<TrackAsset> tracks { get; } = new();
        public int outputTrackCount => tracks.Count;
        public TrackAsset GetOutputTrack(int i) => tracks[i];
        public double duration => tracks.SelectMany(t => t.clips).Select(c => c.end).DefaultIfEmpty(0d).Max();
    }
}

namespace Unity.Cinemachine
{
    using UnityEngine;

    public interface ICinemachineCamera { string Name { get; } }

    public class CinemachineCamera : MonoBehaviour, ICinemachineCamera
    {
        public int Priority { get; set; }
        public string Name => name;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        // A camera virtual ligada de maior prioridade; no empate, a mais antiga.
        public ICinemachineCamera ActiveVirtualCamera =>
            FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderByDescending(c => c.Priority).FirstOrDefault();
    }
}
