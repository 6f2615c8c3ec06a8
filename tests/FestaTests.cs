/*
 * Checks the party effects. The colour helpers Festa.Clara and Fogos.Viva are tested on fixed
 * inputs. A full ceremony then checks how confetti, the fireworks VFX and the firework mesh
 * respond to a bad effect filter, near-equal team colours, stage.json switches and a timeline
 * without P3.
 */
using System.IO;
using System.Linq;
using FM.Graphics.Environment;
using Trophy3D;
using UnityEngine;
using UnityEngine.Timeline;
using Xunit;
using Object = UnityEngine.Object;

namespace Testes;

public class FestaTests : Base
{
    /// <summary>
    /// Sums the absolute differences of all four channels, so the colours must match within 0.01 in
    /// total, alpha included.
    /// </summary>
    private static void Perto(Color a, Color b) => Assert.True(Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.01f, $"{a} != {b}");

    [Fact]
    public void AsCoresClarasEVivasGuardamOTom()
    {
        // Clara keeps alpha and lifts dark colours: black becomes (1,0.78,0.3) and a 0.3 green
        // becomes 0.85. White is unchanged.
        Perto(new Color(1f, 0.78f, 0.3f, 0.5f), Festa.Clara(new Color(0f, 0f, 0f, 0.5f)));
        Perto(new Color(0f, 0.85f, 0f, 0.5f), Festa.Clara(new Color(0f, 0.3f, 0f, 0.5f)));
        Perto(Color.white, Festa.Clara(Color.white));
        // Viva: o preto vira ambar, o cinza fica neutro, e tudo sai em HDR (x 2.2) e opaco.
        var ambar = Fogos.Viva(Color.black);
        Assert.True(ambar.r > ambar.g && ambar.g > ambar.b && ambar.r > 2f);
        Perto(new Color(0.85f * 2.2f, 0.85f * 2.2f, 0.85f * 2.2f), Fogos.Viva(new Color(0.5f, 0.5f, 0.5f, 0.3f)));
        // For (0.2,0.3,0.8) the peak channel becomes 0.85 × 2.2, and red keeps its share 0.2 / 0.8
        // = 0.25 of it.
        var azul = Fogos.Viva(new Color(0.2f, 0.3f, 0.8f));
        Assert.Equal(0.85f * 2.2f, azul.b, 3);
        Assert.Equal(0.85f * 0.25f * 2.2f, azul.r, 3);
    }

    [Fact]
    public void OFiltroInvalidoCaiNoPadraoOsSistemasAlternamECoresIguaisGanhamBranco()
    {
        Pacote();
        // This cfg has an EffectFilter that cannot be parsed, and the log must say so. Confetti
        // under the effects parent is still coloured.
        File.WriteAllText(Path.Combine(Configs, Plugin.Guid + ".cfg"), "[Party]\nEffectFilter = ([\n");
        var c = Cerimonia(0f);
        // Team 1's foreground nearly equals its background, so one end of each gradient turns
        // white. Confetti and Confetti_Extra under the same parent get the ends swapped, and Dust,
        // outside that parent, keeps one colour.
        c.Cores.m_teams[1] = new TeamColours { BackgroundColour = new Color(0.1f, 0.2f, 0.7f), ForegroundColour = new Color(0.12f, 0.2f, 0.72f) };
        var fx = c.Confete.transform.parent;
        var extra = new GameObject("Confetti_Extra").AddComponent<ParticleSystem>();
        extra.transform.SetParent(fx, false);
        var poeira = new GameObject("Dust").AddComponent<ParticleSystem>();
        Quadros(2f);
        Assert.Contains("festa: [Party] EffectFilter invalido", Log.ToString());
        var azul = Festa.Clara(new Color(0.1f, 0.2f, 0.7f));
        Perto(azul, c.Confete.main.startColor.m_ColorMin);
        Perto(Color.white, c.Confete.main.startColor.m_ColorMax);
        Perto(Color.white, extra.main.startColor.m_ColorMin);
        Perto(azul, extra.main.startColor.m_ColorMax);
        Assert.Equal(ParticleSystemGradientMode.Color, poeira.main.startColor.mode);
    }

    [Fact]
    public void OPalcoDesligaAsCoresDoClubeEOsFogos()
    {
        // With clubColours and fireworks both false, after 20 s the confetti and VFX keep the
        // game's colours and no firework mesh exists.
        Pacote(palcoJson: """{"party":{"clubColours":false,"fireworks":false}}""");
        var c = Cerimonia(20f);
        Assert.Equal(ParticleSystemGradientMode.Color, c.Confete.main.startColor.mode);
        Assert.Equal(new Vector4(4f, 2f, 0.5f, 1f).ToString(), c.Fogo.GetVector4("MainColor").ToString());
        Assert.DoesNotContain(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "FMObretix_fireworks");
    }

    [Fact]
    public void SemP3OsFogosComecamAos22S()
    {
        Pacote();
        var c = Cerimonia(0f);
        ((TimelineAsset)c.Diretor.playableAsset).tracks[0].clips[2].displayName = "finale";
        Quadros(21f);
        Assert.DoesNotContain(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "FMObretix_fireworks");
        Quadros(2f);
        var malha = Componente<MeshFilter>("FMObretix_fireworks").sharedMesh;
        Assert.Contains((Color[])malha.colors, k => k.a > 0f);
    }
}
