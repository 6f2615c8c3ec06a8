/*
 * Drives the package lifecycle through a match and the trophy ceremony. It covers choosing and
 * reusing a package, its delayed release after leaving, team choice from goals, restoring the
 * game's objects when the ceremony ends and unloading packages no longer chosen. Timings are
 * measured in the seconds passed to Quadros.
 */
using System.Linq;
using FM.Graphics.Props;
using Trophy3D;
using UnityEngine;
using Xunit;

namespace Testes;

public class PartidaTests : Base
{
    [Fact]
    public void APartidaEscolheOPacoteReusaOMesmoIdESaiDepoisDaPartida()
    {
        Pacote();
        Iniciar();
        var c = Exemplo.Cena.Partida(1234);
        var p = Vigia.Atual;
        Assert.Equal("Copa", p?.Nome);
        // Asking again for 1234 keeps the same package and writes no second log line for it.
        new BallManager().LoadBallAssets(1234);
        Assert.Same(p, Vigia.Atual);
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("competition 1234"));
        Quadros(2f);
        c.SairDaPartida();
        // After leaving, the package is still current 19 s later and gone by 23 s.
        Quadros(19f);
        Assert.Same(p, Vigia.Atual);
        Quadros(4f);
        Assert.Null(Vigia.Atual);
    }

    [Fact]
    public void OGolDoTimeEscolheOEscudoEAsCoresDoCampeao()
    {
        Pacote();
        var c = Cerimonia(2f, time: 0);
        var crest = Componente<MeshRenderer>("3DTrophy_stage").sharedMaterials[1];
        Assert.Equal("crest_home", crest.GetTexture("_BaseMap").name);
        // Team 0 gives the home crest in slot 1 of the stage renderer and confetti whose minimum
        // start red is above 0.8.
        Assert.True(c.Confete.main.startColor.m_ColorMin.r > 0.8f);
        // Um time fora de 0..1 ou um estado sem evento nao mudam o time do gol.
        c.Gol(5);
        Assert.Equal(FM.Match.Cutscene.CutsceneEvents.GoalCelebration, Plugin.UltimoEvento);
        c.Cutscene.CalculateCutsceneEvent(Il2CppInterop.Runtime.Il2CppType.Of<int>(), false, out _, out _);
        Assert.Equal(FM.Match.Cutscene.CutsceneEvents.None, Plugin.UltimoEvento);
        Assert.Equal(0, Plugin.TimeDaCena);
    }

    [Fact]
    public void OFimDaCerimoniaDevolveTudoEOPacoteTrocadoSaiDaMemoria()
    {
        Pacote();
        Pacote(99);
        var c = Cerimonia(12f);
        var p = Vigia.Atual;
        c.TerminarCerimonia();
        Quadros(1f / 30);
        // Ending the ceremony re-enables the game's trophy, podium, divider and decal and removes
        // every renderer named with 3DTrophy_.
        Assert.True(c.Taca.GetComponent<MeshRenderer>().enabled && c.Taca.GetComponent<LODGroup>().enabled);
        Assert.True(c.Podio.GetComponent<MeshRenderer>().enabled && c.Divisoria.GetComponent<MeshRenderer>().enabled);
        Assert.True(c.Podio.GetComponentInChildren<Exemplo.DecalProjector>().enabled);
        Assert.DoesNotContain(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), r => r.name.StartsWith("3DTrophy_"));

        new BallManager().LoadBallAssets(99);
        // After switching to package 99, the old stage mesh is still held 4 s later and freed by 6
        // s, when the old package is no longer ready.
        Quadros(4f);
        Assert.NotNull(p.Palco.Malha);
        Quadros(2f);
        Assert.Null(p.Palco.Malha);
        Assert.False(p.Pronto);
    }

    [Fact]
    public void UmPacoteEscolhidoDeNovoNaFilaNaoSaiDaMemoriaENadaSaiDuranteACerimonia()
    {
        Pacote();
        Pacote(99);
        var c = Cerimonia(3f);
        var p = Vigia.Atual;
        new BallManager().LoadBallAssets(99);
        // Choosing 99 during the ceremony frees nothing: the current package is still ready 8 s
        // later.
        Quadros(8f);
        Assert.True(p.Pronto);
        new BallManager().LoadBallAssets(1234);
        // Choosing 1234 again before the ceremony ends keeps it current and loaded, while 99 is
        // not ready.
        c.TerminarCerimonia();
        Quadros(8f);
        Assert.Same(p, Vigia.Atual);
        Assert.True(p.Pronto);
        Assert.False(Pacotes.Da(99).Pronto);
    }
}
