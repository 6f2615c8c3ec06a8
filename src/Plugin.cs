/*
 * Plugin entry point: Load sets the log and root folder, creates the model folders, carries
 * settings over from the old config name, reads Ajustes, binds every config entry and lists the
 * packages. It then patches two game methods and adds the Vigia component. The BallManager postfix
 * receives the competition id when a match loads and picks its package through Escolher and
 * Vigia.Preparar. The cutscene postfix stores the last event and the team of the last goal
 * celebration in static fields. SaiuDaPartida clears the competition so that the next match uses
 * the game's own models.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using FM.Match;
using FM.Match.Cutscene;
using HarmonyLib;
using UnityEngine;

namespace Trophy3D;

[BepInPlugin(Guid, "FM Obretix Trophies", Versao)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.fmobretix.trophies";
    /// <summary>the plugin's first GUID; config is migrated from it on first run (1.0.1)</summary>
    public const string GuidAntigo = "dorbeno.3dtrophy";
    public const string Versao = "1.0.1";
    internal static ManualLogSource L = null!;
    /// <summary>
    /// Zero means no competition is chosen: SaiuDaPartida resets to it, and Escolher then hands
    /// Vigia a null package.
    /// </summary>
    internal static int Competicao;                 // competitionId of the match in progress
    internal static string Raiz = "";               // the plugin's folder
    internal const bool Depurar = false;
    internal static bool EmPartida;
    internal static ConfigEntry<bool> CamLigada = null!;
    internal static ConfigEntry<float> CamAltura = null!;
    internal static ConfigEntry<float> CamPerto = null!;
    internal static ConfigEntry<bool> CamFrente = null!;
    internal static ConfigEntry<float> CamFrenteDist = null!;
    internal static ConfigEntry<float> ReflexoForca = null!;
    internal static ConfigEntry<bool> ReflexoLigado = null!;
    internal static ConfigEntry<bool> ShaderTacaLigado = null!;
    internal static ConfigEntry<bool> TacaCamera = null!;
    internal static ConfigEntry<float> TacaEstudio = null!, TacaEstadio = null!, TacaPiso = null!, TacaGiro = null!;
    internal static ConfigEntry<bool> FestaCores = null!;
    internal static ConfigEntry<bool> FestaFogos = null!;
    internal static ConfigEntry<string> FestaFiltro = null!;

    /// <summary>
    /// Because of the Conditional attribute, calls to Dbg and Info are dropped unless T3D_SO_TESTE
    /// is defined, so their interpolated arguments are not even built.
    /// </summary>
    [System.Diagnostics.Conditional("T3D_SO_TESTE")]
    internal static void Dbg(string s) { }   // debug messages, only in test builds
    [System.Diagnostics.Conditional("T3D_SO_TESTE")]
    internal static void Info(string s) { }  // replacement reports, only in test builds

    /// <summary>team (0 home/1 away) of the last celebrated goal</summary>
    internal static int TimeDaCena;
    /// <summary>last event of the cutscene</summary>
    internal static CutsceneEvents UltimoEvento;

    public override void Load()
    {
        L = Log;
        // Falls back to the BepInEx plugin path when the assembly location yields no directory.
        Raiz = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? Paths.PluginPath;
        foreach (var s in new[] { "Trophies", "Stages" })   // model folders
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Raiz, s));
        // Runs before Ajustes.Ler and the Config.Bind calls, so the entries bound afterwards read
        // the copied settings.
        MigrarCfg();
        Ajustes.Ler();
        // Each Bind reads the entry under its section and key, and its default applies when the
        // file does not hold one.
        CamLigada = Config.Bind("Camera", "Enabled", true,
            "Ceremony camera fix on our stages: cameras go up to MinHeight above the stage floor and people closer than HideNear are not drawn. Stages with \"camera\" in stage.json use their own values.");
        CamAltura = Config.Bind("Camera", "MinHeight", 1.4f,
            "Default minimum camera height above the stage floor (m); 0 = off.");
        CamPerto = Config.Bind("Camera", "HideNear", 1.0f,
            "Default distance (m): people closer than this to the camera are not drawn; 0 = off.");
        CamFrente = Config.Bind("Camera", "HideBlockingTrophy", true,
            "On our stages, people standing between the camera and the trophy (close to the camera) are not drawn, except the captain holding it.");
        CamFrenteDist = Config.Bind("Camera", "BlockingMaxDistance", 5.0f,
            "HideBlockingTrophy only hides people up to this distance (m) from the camera.");
        ReflexoLigado = Config.Bind("Reflection", "Enabled", true,
            "Studio reflection on the trophy (a reflection probe around it). false = the trophy reflects the stadium like the game does.");
        ReflexoForca = Config.Bind("Reflection", "Intensity", 1.0f,
            "Multiplies the studio reflection on the trophy (trophy.json \"reflection\": \"intensity\"). Lower = less shiny; F9 reloads.");
        ShaderTacaLigado = Config.Bind("TrophyShader", "Enabled", true,
            "Our metal shader on the trophy (fmtt_trophy.bundle): photo studio reflection, never black sides. false = the game's material with the reflection probe ([Reflection]).");
        TacaEstudio = Config.Bind("TrophyShader", "Studio", 0.6f, "Studio reflection strength (also multiplied by [Reflection] Intensity and trophy.json \"reflection\": \"intensity\"). F9 reloads.");
        TacaEstadio = Config.Bind("TrophyShader", "Stadium", 0.25f, "How much of the real stadium reflection is added on top of the studio (trophy.json \"reflection\": \"scene\").");
        TacaPiso = Config.Bind("TrophyShader", "MinReflection", 0.12f, "Minimum reflection brightness, so the metal never goes black (trophy.json \"reflection\": \"floor\").");
        TacaGiro = Config.Bind("TrophyShader", "StudioRotation", 0f, "Turns the studio around the trophy, degrees (trophy.json \"reflection\": \"rotation\").");
        TacaCamera = Config.Bind("TrophyShader", "StudioFollowsCamera", true, "true = the studio lights stay around the camera (the side we see is always lit); false = fixed in the world (trophy.json \"reflection\": \"followCamera\").");
        FestaCores = Config.Bind("Party", "ClubColours", true,
            "The ceremony effects of the game (confetti, fireworks...) use the colours of the champion club. Stages can override with \"party\" in stage.json.");
        FestaFogos = Config.Bind("Party", "Fireworks", true,
            "Fireworks in the sky from the trophy lift to the end of the ceremony, in the champion's colours.");
        FestaFiltro = Config.Bind("Party", "EffectFilter", "firework|confett|pyro|spark|streamer|ticker|flare|celebrat|tinsel|glitter|ribbon",
            "Regular expression (case-insensitive) on the object path of the game's effects that get the champion's colours.");
        // Packages are listed before the patches are applied, so the first competition load
        // already finds its package.
        Pacotes.Listar();
        var h = new Harmony(Guid);
        // Harmony binds the hook's competitionId parameter by name to the argument of the patched
        // LoadBallAssets.
        Gancho(h, typeof(FM.Graphics.Props.BallManager), "LoadBallAssets", nameof(CompeticaoCarregada), true);
        Gancho(h, typeof(MatchCutscenePlaybackComponent), "CalculateCutsceneEvent", nameof(EventoDaCena), true);
        AddComponent<Vigia>();
        L.LogInfo($"FM Obretix Trophies {Versao}: {Pacotes.Quantos} competition(s) in {Raiz}");
    }

    /// <summary>1.0.0 stored its settings in dorbeno.3dtrophy.cfg (same form): copied to the new name on
    /// first run of the renamed plugin so the adjustments are kept.</summary>
    private void MigrarCfg()
    {
        try
        {
            var de = System.IO.Path.Combine(Paths.ConfigPath, GuidAntigo + ".cfg");
            var para = System.IO.Path.Combine(Paths.ConfigPath, Guid + ".cfg");
            // Copies only when the old file exists and the new one does not, so an existing file
            // is never overwritten; renaming the old one to .migrado stops it from being copied
            // again.
            if (!System.IO.File.Exists(de) || System.IO.File.Exists(para)) return;
            System.IO.File.Copy(de, para);
            System.IO.File.Move(de, de + ".migrado");
            // Reload brings the copied values into Config; a failure here is only logged, and the
            // copied file stays.
            try { Config.Reload(); } catch (Exception e) { L.LogWarning("config reload: " + e.Message); }
            L.LogInfo($"Settings migrated from {GuidAntigo}.cfg to {Guid}.cfg");
        }
        catch (Exception e) { L.LogWarning("config migration failed: " + e.Message); }
    }
    /// <summary>patches a method of the game (depois = postfix, else prefix) to know when things happened there</summary>
    private static void Gancho(Harmony h, Type tipo, string metodo, string gancho, bool depois)
    {
        try
        {
            // A method that is not found only logs a warning and stays unpatched, and the rest of
            // Load continues.
            var m = AccessTools.Method(tipo, metodo);
            if (m == null)
            {
                L.LogWarning($"{tipo.Name}.{metodo} nao existe");
                return;
            }
            // The hook is looked up by name on Plugin, so gancho must name a static method of this
            // class; the callers pass nameof for that.
            var g = new HarmonyMethod(typeof(Plugin), gancho);
            if (depois) h.Patch(m, postfix: g);
            else h.Patch(m, prefix: g);
        }
        catch (Exception e) { L.LogError($"{tipo.Name}.{metodo} nao vigiado: {e.Message}"); }
    }

    /// <summary>the competition/final ended: next match is normal</summary>
    internal static void SaiuDaPartida()
    {
        // When the value is already zero there is nothing to undo, so Vigia is not prepared again.
        if (Competicao == 0) return;
        Competicao = 0;
        Escolher();
    }

    /// <summary>set Vigia's replacements to match the competition in progress</summary>
    internal static void Escolher()
    {
        // When Competicao is zero or has no package, p is null and that null goes to
        // Vigia.Preparar; the log line is written only for a real competition.
        var p = Pacotes.Da(Competicao);
        if (Competicao != 0)
            L.LogInfo($"competition {Competicao}: " + (p != null ? $"'{p.Nome}'{(p.Taca != null ? " trophy" : "")}{(p.Palco != null ? " stage" : "")}" : "game's own trophy and podium"));
        Vigia.Preparar(p);
    }

    private static void CompeticaoCarregada(int competitionId)
    {
        try
        {
            EmPartida = true;
            // Example: when two matches of competition 42 load in a row, the second call only sets
            // EmPartida and keeps the package already chosen; EmPartida is set before this check
            // so that it is set in both cases.
            if (competitionId == Competicao) return;   // several matches from the same competition: reuse
            Competicao = competitionId;
            Escolher();
        }
        catch (Exception e) { L.LogWarning("competicao: " + e.Message); }
    }

    /// <summary>CalculateCutsceneEvent returns the event and sets successTeamIndex (0/1): remembers the team
    /// of a goal celebration and the last event</summary>
    private static void EventoDaCena(Il2CppSystem.Type stateMachineState, bool loopingState, ref CutsceneEvents cutsceneEvent, ref int successTeamIndex, ref bool __result)
    {
        // Harmony matches these parameters by name to the arguments of CalculateCutsceneEvent, and
        // ref lets the postfix read the values that the original wrote, including __result.
        try
        {
            // TimeDaCena changes only for a successful GoalCelebration with index 0 or 1; other
            // events and indices outside that range keep the previous team.
            if (__result && cutsceneEvent == CutsceneEvents.GoalCelebration
                && successTeamIndex >= 0 && successTeamIndex <= 1) TimeDaCena = successTeamIndex;
            // When the original returned false, UltimoEvento becomes None rather than whatever
            // cutsceneEvent held.
            UltimoEvento = __result ? cutsceneEvent : CutsceneEvents.None;
        }
        catch (Exception e) { L.LogWarning("cena: " + e.Message); }
    }
}
