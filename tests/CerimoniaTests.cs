/*
 * Runs the plugin through a match ceremony built by the Base helpers and checks the scene it
 * leaves. The game's trophy and podium props are hidden, and the plugin's trophy, stage, extra and
 * pedestal appear with their materials, probe and positions; the camera, party colours, fireworks
 * and F9 reload are checked too. Each test writes a package with Pacote, then calls Cerimonia to
 * start the plugin, score a goal and run the ceremony for some seconds, and only then finds
 * objects by name. Later Quadros calls advance the same scene, so assertions after them see later
 * moments of the ceremony.
 */
using System.IO;
using System.Linq;
using Trophy3D;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;
using Object = UnityEngine.Object;

namespace Testes;

public class CerimoniaTests : Base
{
    /// <summary>
    /// Compares by distance, not equality, so float drift up to one centimetre from transforms and
    /// scaling still passes. On failure the message shows both vectors.
    /// </summary>
    private static void Perto(Vector3 esperado, Vector3 visto, float tolerancia = 0.01f) =>
        Assert.True((esperado - visto).magnitude < tolerancia, $"esperado {esperado}, visto {visto}");

    [Fact]
    public void ATacaDoJogoSomeEANossaApareceComOsNossosMateriaisEASonda()
    {
        Pacote();
        var c = Cerimonia(1f);
        // The game's trophy object stays in the scene with its renderer and LOD group switched
        // off.
        Assert.False(c.Taca.GetComponent<MeshRenderer>().enabled);
        Assert.False(c.Taca.GetComponent<LODGroup>().enabled);
        var nossa = Componente<MeshRenderer>("3DTrophy_trophy");
        // Because the replacement is a child of the game's trophy, it follows the cup wherever the
        // ceremony moves it.
        Assert.Same(c.Taca.transform, nossa.transform.parent);
        var mats = nossa.sharedMaterials;
        // In this package 'plate' has a teamLogo and no baseMap and ends on FM/Lit, while 'gold'
        // has a baseMap and ends on ShaderTaca.NomeShader. Slots follow the order of trophy.json,
        // and every name gets the 3DTrophy_ prefix.
        Assert.Equal(("3DTrophy_trophy_plate", "FM/Lit"), (mats[0].name, mats[0].shader.name));
        Assert.Equal(("3DTrophy_trophy_gold", ShaderTaca.NomeShader), (mats[1].name, mats[1].shader.name));
        Assert.Equal("3DTrophy_gold.png", mats[1].GetTexture("_BaseMap").name);
        var sonda = nossa.GetComponentInChildren<ReflectionProbe>();
        // The intensity 0.8 is reflection.intensity from TacaJson. The renderer's probeAnchor is
        // the probe's own transform.
        Assert.Equal((0.8f, "3DTrophy_studio"), (sonda.intensity, sonda.customBakedTexture.name));
        Assert.Same(sonda.transform, nossa.probeAnchor);
    }

    [Fact]
    public void OPodioSomeComOsPropsEOPalcoEntraComEscudosEPedestal()
    {
        Pacote();
        var c = Cerimonia(6f);
        // After 6 s the game's podium, its divider and the decal projector under the podium are
        // all hidden.
        Assert.False(c.Podio.GetComponent<MeshRenderer>().enabled);
        Assert.False(c.Divisoria.GetComponent<MeshRenderer>().enabled);
        Assert.False(c.Podio.GetComponentInChildren<Exemplo.DecalProjector>().enabled);
        var palco = Componente<MeshRenderer>("3DTrophy_stage");
        Assert.True(palco.enabled && Componente<MeshRenderer>("3DTrophy_stage_extra").enabled);
        // Slot 1 of the stage is 'crest' with teamLogo 'winner'. With the default Cerimonia goal
        // by team 1, the texture it gets is crest_away.
        Assert.Equal("crest_away", palco.sharedMaterials[1].GetTexture("_BaseMap").name);
        // The pedestal is a child of the stage, so its localPosition and localScale are in stage
        // space.
        var pedestal = Componente<MeshRenderer>("3DTrophy_pedestal").transform;
        Assert.Same(palco.transform, pedestal.parent);
        // A taca parou a 0.4 m do chao do palco: o pedestal de 1.2 m fica com escala 1/3.
        Perto(new Vector3(0f, 0f, 0f), pedestal.localPosition);
        // pedestal.mesh is a 1.2 m box with trophyPosition [0,1.2,0]; scaling y by 0.4 / 1.2 ≈
        // 0.333 puts that point at 0.4 m, checked to two decimals.
        Assert.Equal(0.4f / 1.2f, pedestal.localScale.y, 2);
    }

    [Fact]
    public void ATacaAssentaNoPalcoEVaiComOsAjustesParadaENaMao()
    {
        // The floor block is 0.3 m tall with its base at -0.3, so its top is at 0, and a 1 × 0.35
        // × 1 table stands on it. trophyRestOffset moves the cup 0.1 forward and trophyHeldOffset
        // lifts it 0.2, and no pedestal is written.
        Pacote(palcoJson: """{"trophyRestOffset":[0,0,0.1],"trophyHeldOffset":[0,0.2,0]}""", pedestal: false,
            palco: T3dm(Bloco(10f, 0.3f, 5f, -0.3f), Bloco(1f, 0.35f, 1f)));
        var c = Cerimonia(7f);
        // A base da nossa taca afundava 5 cm na mesa de 0.35 m.
        Perto(new Vector3(0f, 0.35f, 0.1f), c.Taca.transform.position);
        // Six more seconds reach the lift, where the 0.2 m of trophyHeldOffset is added to the
        // game's raised spot, Exemplo.Cena.Erguida.
        Quadros(6f);
        Perto(Exemplo.Cena.Erguida + new Vector3(0f, 0.2f, 0f), c.Taca.transform.position);
    }

    [Fact]
    public void AsPessoasVaoParaOChaoDoPalcoComAsRegrasEACapitaoLevaATaca()
    {
        // The stage is one 0.5 m slab with its base at -0.3, so its top is at 0.2, the height
        // people on it are expected at.
        Pacote(palcoJson: """{"peopleRules":[{"who":"players#2","offset":[0,0,9]}]}""", palco: T3dm(Bloco(10f, 0.5f, 5f, -0.3f)));
        // adjust.json is keyed by the folder name '1234 - Copa'. Its players#2 rule with z 0.5
        // wins over the stage.json rule with z 9, since no expected position carries a 9 m shift.
        File.WriteAllText(Path.Combine(Raiz, "adjust.json"), """{"1234 - Copa":{"peopleRules":[{"who":"players#2","offset":[0,0,0.5]}],"peopleHeight":{"managers":0.1}}}""");
        var c = Cerimonia(6f);
        Perto(new Vector3(-0.6f, 0.2f, 1.5f), c.Elenco[0].transform.position);
        Perto(new Vector3(0f, 0.2f, 2f), c.Elenco[1].transform.position);
        // Elenco[4] ends at y 0.1 instead of the 0.2 floor top, matching the managers entry of
        // peopleHeight in adjust.json.
        Perto(new Vector3(0.1f, 0.1f, -3f), c.Elenco[4].transform.position);
        // O arbitro, ao lado, sai para fora do palco: 4.5 + (5 - 3.4 + 1).
        Perto(new Vector3(7.1f, 0f, 1.5f), c.Elenco[5].transform.position);
        Quadros(8f);
        // After the lift the captain, Elenco[0], stands at the game's captain spot raised by the
        // 0.2 floor top. The trophy is at the raised spot plus the same 0.2, since this stage has
        // no held offset.
        Perto(Exemplo.Cena.Capitao + new Vector3(0f, 0.2f, 0f), c.Elenco[0].transform.position);
        Perto(Exemplo.Cena.Erguida + new Vector3(0f, 0.2f, 0f), c.Taca.transform.position);
    }

    [Fact]
    public void ACameraSobeAcimaDoPalcoEEscondeQuemTapaATacaSoNoRender()
    {
        // The global camera settings are minHeight 1 and hideNear 0. The 'podium' shot overrides
        // minHeight with 2, the height the render is then expected at.
        Pacote(palcoJson: """{"camera":{"minHeight":1.0,"hideNear":0,"shots":[{"name":"podium","minHeight":2.0}]}}""");
        var c = Cerimonia(3f);
        var cam = c.Camera.GetComponent<Camera>();
        // UltimoRender records the position, rotation and skipped renderers of the last render, so
        // they can differ from the camera's transform.
        var reg = cam.UltimoRender;
        Assert.Equal(2f, reg.Posicao.y, 3);
        // Ainda olha para a taca (a 0.4 m, 6 m a frente).
        Assert.True((reg.Rotacao * Vector3.forward).y < 0f);
        // The transform stays at 0.3 m, so the lift holds only while rendering. In the same way,
        // the hidden body is skipped in that render yet keeps forceRenderingOff false.
        Assert.Equal(0.3f, cam.transform.position.y, 3);
        var corpo = c.Elenco[4].GetComponentInChildren<MeshRenderer>();
        Assert.Contains(corpo, reg.Pulados);
        Assert.False(corpo.forceRenderingOff);
        Assert.DoesNotContain(c.Elenco[1].GetComponentInChildren<MeshRenderer>(), reg.Pulados);
    }

    [Fact]
    public void AsParticulasEOsEfeitosDaFestaTomamAsCoresDoClubeEVoltamDepois()
    {
        Pacote();
        var c = Cerimonia(2f);
        // Confetti startColor becomes a two-colour gradient of the winner's colours brightened by
        // Festa.Clara, blue (0.1,0.2,0.7) and yellow (1,0.85,0.1).
        var cor = c.Confete.main.startColor;
        Assert.Equal(ParticleSystemGradientMode.TwoColors, cor.mode);
        Assert.Equal(Festa.Clara(new Color(0.1f, 0.2f, 0.7f)), cor.m_ColorMin);
        Assert.Equal(Festa.Clara(new Color(1f, 0.85f, 0.1f)), cor.m_ColorMax);
        // The VFX MainColor keeps z at 4, with x < y < z. The first key of the trail gradient is
        // the brightened blue.
        var v = c.Fogo.GetVector4("MainColor");
        Assert.Equal(4f, v.z, 3);
        Assert.True(v.x < v.y && v.y < v.z);
        Assert.Equal(Festa.Clara(new Color(0.1f, 0.2f, 0.7f)), c.Fogo.GetGradient("TrailColour").colorKeys[0].color);
        // After TerminarCerimonia and one frame at 30 fps, confetti is back to a single colour,
        // the VFX MainColor is (4,2,0.5,1) and the trail is white.
        c.TerminarCerimonia();
        Quadros(1f / 30);
        Assert.Equal(ParticleSystemGradientMode.Color, c.Confete.main.startColor.mode);
        Assert.Equal(new Vector4(4f, 2f, 0.5f, 1f).ToString(), c.Fogo.GetVector4("MainColor").ToString());
        Assert.Equal(Color.white, c.Fogo.GetGradient("TrailColour").colorKeys[0].color);
    }

    [Fact]
    public void OsFogosSobemDoP3AteOFimNasCoresDoCampeao()
    {
        Pacote();
        // At 15 s the FMObretix_fireworks mesh does not exist yet; it exists four seconds later.
        var c = Cerimonia(15f);
        Assert.DoesNotContain(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "FMObretix_fireworks");
        Quadros(4f);
        var malha = Componente<MeshFilter>("FMObretix_fireworks").sharedMesh;
        // Only vertices with alpha above 0.5 count as live sparks, and their colours must be
        // bluish, not the other team's red.
        var vivas = ((Color[])malha.colors).Where(k => k.a > 0.5f).ToList();
        Assert.NotEmpty(vivas);
        // Faiscas azuis (o campeao), e nenhuma no vermelho do outro time.
        Assert.Contains(vivas, k => k.b > k.r && k.b > k.g);
        Assert.DoesNotContain(vivas, k => k.r > 2f * k.g && k.r > 2f * k.b);
        // Fourteen more seconds end the show, and every vertex alpha in the mesh is back to 0.
        Quadros(14f);
        Assert.Equal(0, ((Color[])malha.colors).Count(k => k.a > 0f));
    }

    [Fact]
    public void OsMateriaisSaoConferidosEReparadosNaCerimonia()
    {
        Pacote();
        Cerimonia(2f);
        var mat = Componente<MeshRenderer>("3DTrophy_trophy").sharedMaterials[1];
        var nossa = mat.GetTexture("_BaseMap");
        // A different 4x4 texture is put into the gold material's base map. Six seconds later the
        // plugin's own texture object is back on that same material.
        mat.SetTexture("_BaseMap", new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "do_jogo" });
        Quadros(6f);
        Assert.Same(nossa, mat.GetTexture("_BaseMap"));
    }

    [Fact]
    public void F9LeDeNovoAConfigOAdjustEOJsonDosModelos()
    {
        var dir = Pacote();
        var c = Cerimonia(3f);
        var cfg = Path.Combine(Configs, Plugin.Guid + ".cfg");
        // The cfg on disk halves Intensity, trophy.json gets reflection intensity 0.4 and
        // brightness 1.5, and adjust.json moves Player3D_3 forward 1 m.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Intensity = 1", "Intensity = 0.5"));
        File.WriteAllText(Path.Combine(dir, "trophy.json"), TacaJson.Replace("0.8", "0.4").Replace("\"reflection\"", "\"brightness\":1.5,\"reflection\""));
        File.WriteAllText(Path.Combine(Raiz, "adjust.json"), """{"1234 - Copa":{"peopleRules":[{"who":"Player3D_3","offset":[0,0,1]}]}}""");
        // After F9 and 2 s the checks use the new values: _BaseColor is 1.5 grey, _StudioIntensity
        // is 0.4 × 0.5 × 0.6 = 0.12, and the probe is 0.4 × 0.5 = 0.2. The Player3D_3 rule moves
        // Elenco[3].
        Motor.Apertar(KeyCode.F9);
        Quadros(2f);
        var nossa = Componente<MeshRenderer>("3DTrophy_trophy");
        Assert.Equal(new Color(1.5f, 1.5f, 1.5f), nossa.sharedMaterials[1].GetColor("_BaseColor"));
        Assert.Equal(0.4f * 0.5f * 0.6f, nossa.sharedMaterials[1].GetFloat("_StudioIntensity"), 4);
        Assert.Equal(0.2f, nossa.GetComponentInChildren<ReflectionProbe>().intensity, 4);
        Perto(new Vector3(1.2f, 0.5f, 2.5f), c.Elenco[3].transform.position);
    }
}

/// <summary>
/// Covers the ceremony's edge cases: which cameras the height rule touches, a package that fails to
/// load, two trophies with their own probes, and where the pedestal goes without a usable trophy
/// height.
/// </summary>
public class CerimoniaRegrasTests : Base
{
    [Fact]
    public void ACameraSoMexeNasDeJogoComACorrecaoLigadaEATomadaSoMudaOQueTraz()
    {
        Pacote(palcoJson: """{"camera":{"minHeight":1.0,"hideNear":0,"shots":[{"name":"podium","hideNear":4}]}}""");
        var c = Cerimonia(0.5f);
        // With CamFrente off, the game camera still renders at the global minHeight of 1, because
        // the podium shot overrides only hideNear. It still hides Elenco[4] but not Elenco[1].
        Plugin.CamFrente.Value = false;
        var reflexo = new GameObject("Reflexo").AddComponent<Camera>();
        reflexo.cameraType = CameraType.Reflection;
        reflexo.transform.position = new Vector3(0f, 0.3f, -6f);
        Quadros(1f);
        var reg = c.Camera.GetComponent<Camera>().UltimoRender;
        Assert.Equal(1f, reg.Posicao.y, 3);
        Assert.Contains(c.Elenco[4].GetComponentInChildren<MeshRenderer>(), reg.Pulados);
        Assert.DoesNotContain(c.Elenco[1].GetComponentInChildren<MeshRenderer>(), reg.Pulados);
        // The Reflection-type camera renders where it stands and skips nothing. Turning CamLigada
        // off then leaves the game camera at its own 0.3 m.
        Assert.Equal(0.3f, reflexo.UltimoRender.Posicao.y, 3);
        Assert.Empty(reflexo.UltimoRender.Pulados);
        Plugin.CamLigada.Value = false;
        Quadros(1f / 30);
        Assert.Equal(0.3f, c.Camera.GetComponent<Camera>().UltimoRender.Posicao.y, 3);
    }

    [Fact]
    public void UmaTrocaQueFalhaNaoERepetidaEATacaDoJogoFica()
    {
        // Following the T3dm layout, this mesh holds only the magic, version 1 and one block
        // count, with no block data after it.
        Competicao("1234 - Quebrada", ("trophy.json", "{}"), ("trophy.mesh", "T3DM\u0001\0\0\0\u0001\0\0\0"));
        var c = Cerimonia(3f);
        Assert.True(c.Taca.GetComponent<MeshRenderer>().enabled);
        // Exactly one matching log line over 3 s shows the failed swap, with falhou True, is not
        // retried, and the game's trophy stays visible.
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("cerimonia: taca de 'Quebrada' nao esta pronta (pronto False, falhou True)"));
    }

    [Fact]
    public void DuasTacasComReflexosVirarDiferentesGuardamCadaUmOSeuCubo()
    {
        Pacote();
        // Package 99 swaps the reflection intensity for flipY, so its reflection settings differ
        // from those of 1234.
        Pacote(99, tacaJson: TacaJson.Replace("\"intensity\":0.8", "\"flipY\":true"));
        var c = Cerimonia(1f);
        // Loading ball assets for 99 and adding a second trophy to the cutscene list gives two
        // trophies. Each one ends with its own probe and a baked cube.
        new FM.Graphics.Props.BallManager().LoadBallAssets(99);
        var outra = new GameObject("NationalCup_02");
        outra.AddComponent<MeshRenderer>().sharedMaterial = c.Taca.GetComponent<MeshRenderer>().sharedMaterial;
        c.Cutscene.m_cutsceneTrophies.Add((outra, 0));
        Quadros(1f);
        var sondas = Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None);
        Assert.Equal(2, sondas.Length);
        Assert.All(sondas, s => Assert.True(s.customBakedTexture != null));
    }

    [Fact]
    public void OPedestalVaiAoLugarFixoQuandoATacaParaForaDaAltura()
    {
        // The floor rises to 0.3 m, and pedestal.json gives a fixed position [1,0,0.5] and scale
        // 0.5 instead of trophyPosition. The pedestal is absent at 3 s and appears with exactly
        // those values 2 s later.
        Pacote(palco: T3dm(Bloco(10f, 0.3f, 5f)));
        File.WriteAllText(Path.Combine(Raiz, "competitions", "1234 - Copa", "pedestal.json"), """{"position":[1,0,0.5],"scale":0.5}""");
        Cerimonia(3f);
        var pedestal = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).FirstOrDefault(r => r.name == "3DTrophy_pedestal");
        Assert.Null(pedestal);
        Quadros(2f);
        pedestal = Componente<MeshRenderer>("3DTrophy_pedestal");
        Assert.Equal((new Vector3(1f, 0f, 0.5f), 0.5f), (pedestal.transform.localPosition, pedestal.transform.localScale.x));
    }

    [Fact]
    public void SemTacaDoJogoOPedestalVaiAoLugarFixoDepoisDe6S()
    {
        Pacote();
        var c = Cerimonia(0f);
        // With the game's trophy destroyed at once, there is still no pedestal at 5 s, and at 7 s
        // it appears at scale one.
        Object.Destroy(c.Taca);
        Quadros(5f);
        Assert.DoesNotContain(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), r => r.name == "3DTrophy_pedestal");
        Quadros(2f);
        Assert.Equal(Vector3.one, Componente<MeshRenderer>("3DTrophy_pedestal").transform.localScale);
    }
}
