/*
 * The game's part, shared by the example and the tests: the stadium recolouring with two teams and
 * their crests, a match of one competition (its ball assets load), a goal, and the trophy ceremony
 * that the game's own timeline animates. It knows nothing of the plugin.
 */
using System;
using System.Collections.Generic;
using FM.Graphics.Environment;
using FM.Graphics.Props;
using FM.Match.Cutscene;
using Il2CppInterop.Runtime;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.VFX;
using Object = UnityEngine.Object;

namespace Exemplo;

/// <summary>Um decalque do jogo no podio.</summary>
public class DecalProjector : MonoBehaviour { }

public class Cena
{
    public const float Fps = 30f;
    /// <summary>Onde a taca descansa no podio do jogo e onde o capitao a ergue.</summary>
    public static readonly Vector3 Descanso = new(0f, 0.4f, 0f), Capitao = new(0f, 0f, -0.7f), Erguida = new(0f, 2f, -0.7f);
    public StadiumRecolouring Cores;
    public MatchCutscenePlaybackComponent Cutscene;
    public GameObject Cerimonia, Podio, Divisoria, Taca, Camera;
    public readonly List<GameObject> Elenco = new();
    public PlayableDirector Diretor;
    public ParticleSystem Confete;
    public VisualEffect Fogo;

    /// <summary>Uma partida: as cores dos dois times com os escudos, a bola da competicao e o
    /// componente das cenas.</summary>
    public static Cena Partida(int competicao)
    {
        var c = new Cena();
        c.Cores = StadiumRecolouring.s_instance = new GameObject("StadiumRecolouring").AddComponent<StadiumRecolouring>();
        c.Cores.m_teams = new[]
        {
            new TeamColours { BackgroundColour = new Color(0.75f, 0.1f, 0.12f), ForegroundColour = Color.white },
            new TeamColours { BackgroundColour = new Color(0.1f, 0.2f, 0.7f), ForegroundColour = new Color(1f, 0.85f, 0.1f) },
        };
        c.Cores.Escudos[0] = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "crest_home" };
        c.Cores.Escudos[1] = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "crest_away" };
        new BallManager().LoadBallAssets(competicao);
        c.Cutscene = new GameObject("MatchCutscene").AddComponent<MatchCutscenePlaybackComponent>();
        return c;
    }

    /// <summary>Um gol do time (0 casa, 1 fora): o jogo calcula o evento da cena.</summary>
    public bool Gol(int time)
    {
        Cutscene.TimeDoGol = time;
        return Cutscene.CalculateCutsceneEvent(Il2CppType.Of<GoalCelebrationState>(), false, out _, out _);
    }

    /// <summary>A cena da entrega da taca, e a cutscene a tocar.</summary>
    public void ComecarCerimonia()
    {
        var lit = Shader.Find("FM/Lit") ?? new Shader("FM/Lit", new[] { "_BaseMap", "_BaseColor", "_MOS", "_Normals", "_IS_LAYERED", "_SmoothnessMultiplier", "_Cutoff", "_AlphaClip" });
        Material Mat(string nome) => new(lit) { name = nome };
        var podioMat = Mat("M_GenericPodium");
        podioMat.SetTexture("_BaseMap", new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "T_GenericPodium_D" });

        Cerimonia = new GameObject("TrophyCeremony");
        var props = Filho("CeremonyProps", Cerimonia);
        Podio = Caixa("GenericPodium01", props, new Vector3(1.2f, 0.4f, 0.8f), podioMat);
        Filho("PodiumDecal", Podio).AddComponent<DecalProjector>();
        Divisoria = Caixa("QueueDivider_01", props, new Vector3(3f, 1f, 0.1f), Mat("M_QueueDivider"));
        Divisoria.transform.localPosition = new Vector3(0f, 0f, 3f);

        Taca = Caixa("NationalCup_01", Cerimonia, new Vector3(0.3f, 0.6f, 0.3f), Mat("M_NationalCup"));
        Taca.AddComponent<LODGroup>();
        Cutscene.m_cutsceneTrophies.Add((Taca, 0));

        foreach (var nome in new[] { "Player3D_0", "Player3D_1", "Player3D_2", "Player3D_3", "Manager_0", "Referee_0" })
        {
            var p = Filho(nome, Cerimonia);
            p.AddComponent<SI.Anim.Character>().RootTransform = p.transform;
            Caixa("Body", p, new Vector3(0.5f, 1.8f, 0.3f), Mat("M_Kit"));
            Elenco.Add(p);
        }

        var tl = new TimelineAsset { name = "TrophyCeremony" };
        var cenas = new TrackAsset { name = "Scene" };
        foreach (var (nome, de, ate) in new[] { ("p1", 0d, 8d), ("p2", 8d, 16d), ("p3", 16d, 30d) })
            cenas.clips.Add(new TimelineClip { displayName = nome, start = de, duration = ate - de });
        tl.tracks.Add(cenas);
        var dir = Filho("CeremonyDirector", Cerimonia);
        Diretor = dir.AddComponent<PlayableDirector>();
        Diretor.playableAsset = tl;
        dir.AddComponent<Animacao>().C = this;

        Camera = Filho("Main Camera", Cerimonia);
        Camera.AddComponent<Camera>();
        Camera.AddComponent<CinemachineBrain>();
        Camera.transform.SetPositionAndRotation(new Vector3(0f, 0.3f, -6f), Quaternion.LookRotation(new Vector3(0f, 0.7f, 6f), Vector3.up));
        Filho("CM_Podium_Wide", Cerimonia).AddComponent<CinemachineCamera>().Priority = 10;

        var fx = Filho("CeremonyFX", Cerimonia);
        var confete = Filho("Confetti_Burst", fx);
        Confete = confete.AddComponent<ParticleSystem>();
        var main = Confete.main;
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.3f));
        confete.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "M_Confetti" };
        var asset = new VisualEffectAsset { name = "FireworkBurst" };
        var rasto = new Gradient();
        rasto.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.6f, 0.2f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        asset.Expostas["MainColor"] = new Vector4(4f, 2f, 0.5f, 1f);
        asset.Expostas["TrailColour"] = rasto;
        asset.Expostas["Size"] = 1f;
        Fogo = Filho("Fireworks_Sky", fx).AddComponent<VisualEffect>();
        Fogo.visualEffectAsset = asset;

        Diretor.Play();
        Cutscene.IsCutscenePlaying = true;
    }

    public void TerminarCerimonia() => Cutscene.IsCutscenePlaying = false;

    /// <summary>Fim da partida: a cena da cerimonia e o componente das cenas somem.</summary>
    public void SairDaPartida()
    {
        Object.Destroy(Cerimonia);
        Object.Destroy(Cutscene.gameObject);
    }

    public static void Quadros(float segundos)
    {
        for (int i = 0, n = (int)Math.Round(segundos * Fps); i < n; i++) Motor.Quadro(1f / Fps);
    }

    private static GameObject Filho(string nome, GameObject pai)
    {
        var go = new GameObject(nome);
        go.transform.SetParent(pai.transform, false);
        return go;
    }

    /// <summary>Os triangulos das seis faces de uma caixa de Cantos.</summary>
    public static readonly int[] Faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

    /// <summary>Os 8 cantos de uma caixa de tamanho t com o centro da base em b.</summary>
    public static Vector3[] Cantos(Vector3 t, Vector3 b = default)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = b + new Vector3(((i & 1) - 0.5f) * t.x, (i >> 1 & 1) * t.y, ((i >> 2 & 1) - 0.5f) * t.z);
        return v;
    }

    /// <summary>Uma caixa com a base no pivo.</summary>
    private static GameObject Caixa(string nome, GameObject pai, Vector3 t, Material mat)
    {
        var go = Filho(nome, pai);
        var m = new Mesh { name = nome + "_mesh" };
        m.vertices = Cantos(t);
        m.triangles = Faces;
        go.AddComponent<MeshFilter>().sharedMesh = m;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>A animacao do jogo: a cada quadro poe a taca e o elenco onde a timeline manda.</summary>
    private class Animacao : MonoBehaviour
    {
        public Cena C;

        private void Update()
        {
            float t = (float)C.Diretor.time;
            C.Taca.transform.position = t < 10f ? Descanso : Vector3.Lerp(Descanso, Erguida, t - 10f);
            for (int i = 0; i < C.Elenco.Count; i++)
            {
                var fila = i < 4 ? new Vector3(-0.6f + 0.6f * i, 0f, 1.5f) : i == 4 ? new Vector3(0.1f, 0f, -3f) : new Vector3(4.5f, 0f, 1.5f);
                C.Elenco[i].transform.position = i == 0 && t >= 8f ? Vector3.Lerp(fila, Capitao, (t - 8f) / 2f) : fila;
            }
        }
    }
}
