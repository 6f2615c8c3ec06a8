/*
 * Stand-in for the game's own types that the plugin reads or patches (FM.*, SI.Anim). Only what
 * the plugin touches, plus the fields the game itself would fill (Portuguese names). Patched
 * methods are ordinary, non-inlined methods, so Harmony patches them for real.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FM.Graphics.Props
{
    public class BallManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBallAssets(int competitionId) { }
    }
}

namespace FM.Match
{
    /// <summary>Stands for the namespace FM.Match, imported by src but not called.</summary>
    public class MarcaDoNamespace { }
}

namespace FM.Graphics.Character
{
    /// <summary>Stands for the namespace FM.Graphics.Character, imported by src but not called.</summary>
    public class MarcaDoNamespace { }
}

namespace FM.Match.Cutscene
{
    public enum CutsceneEvents { None, GoalCelebration, TrophyCelebration }

    /// <summary>O estado do jogo depois de um gol.</summary>
    public class GoalCelebrationState { }

    public class MatchCutscenePlaybackComponent : MonoBehaviour
    {
        public bool IsCutscenePlaying { get; set; }
        public Il2CppSystem.Collections.Generic.List<ValueTuple<GameObject, int>> m_cutsceneTrophies { get; } = new();
        /// <summary>O time (0 casa, 1 fora) que o jogo marcou como autor do gol.</summary>
        public int TimeDoGol { get; set; }

        /// <summary>O evento sai do nome do estado ("GoalCelebrationState" da GoalCelebration);
        /// um estado sem evento devolve false.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CalculateCutsceneEvent(Il2CppSystem.Type stateMachineState, bool loopingState, out CutsceneEvents cutsceneEvent, out int successTeamIndex)
        {
            successTeamIndex = -1;
            var nome = stateMachineState.Name;
            if (!nome.EndsWith("State") || !Enum.TryParse(nome[..^5], out cutsceneEvent) || cutsceneEvent == CutsceneEvents.None)
            {
                cutsceneEvent = CutsceneEvents.None;
                return false;
            }
            if (cutsceneEvent == CutsceneEvents.GoalCelebration) successTeamIndex = TimeDoGol;
            return true;
        }
    }
}

namespace FM.Graphics.Environment
{
    public class TeamColours : Il2CppSystem.Object
    {
        public Color BackgroundColour { get; set; }
        public Color ForegroundColour { get; set; }
    }

    public class TeamLogo
    {
        private readonly Texture textura;
        internal TeamLogo(Texture t) { textura = t; }
        public Texture GetTexture() => textura;
    }

    public class StadiumRecolouring : MonoBehaviour
    {
        public enum TeamType { Home = 0, Away = 1, Visitor = Away }

        public static StadiumRecolouring s_instance;
        public Il2CppReferenceArray<TeamColours> m_teams { get; set; }
        /// <summary>Os escudos que o jogo pos, por indice de time.</summary>
        public Texture[] Escudos { get; } = new Texture[2];

        public int GetTeamIndex(TeamType t) => (int)t;
        public TeamLogo GetTeamLogo(TeamType t) => new(Escudos[(int)t]);
    }
}

namespace SI.Anim
{
    public class Character : MonoBehaviour
    {
        public Transform RootTransform { get; set; }
    }
}
