/*
 * Exercises the 3D model pipeline from start to finish. It covers packages loaded from a folder or
 * a zip over several frames, and the mesh reader with its scaled format, material grouping and
 * triangle flipping. It also covers height queries on read meshes, the file source and its counted
 * opening, JSON settings with defaults and rereading, DDS-first texture loading, and the check of
 * a renderer's materials. Fixtures are built in memory by Bloco, T3dm, Png and Dds. They are
 * written under Raiz before any load call reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FM.Graphics.Props;
using Trophy3D;
using UnityEngine;
using Xunit;

namespace Testes;

public class ModelosTests : Base
{
    // Um quadrado de 1 m em y = 0, de -0.5 a 0.5.
    private static byte[] QuadradoV2() => T3dmV2(new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.0001f, 0.0001f, 0.0001f),
        new (ushort, ushort, ushort)[] { (0, 0, 0), (10000, 0, 0), (0, 0, 10000), (10000, 0, 10000) }, new[] { 0, 1, 2, 1, 3, 2 });

    [Fact]
    public void OsModelosCarregamPassoAPassoDaPastaEDoZipEUmaMalhaQuebradaFalha()
    {
        // The trophy is packed as cup.t3d under Trophies and tied to competition 5 by map.txt; its
        // one material points to a PNG base map and a two-mip DDS normal map.
        Zip("Trophies", "cup.t3d", ("trophy.json", """{"materials":[{"name":"gold","baseMap":"gold.png","normals":"gold_n.dds"}]}"""),
            ("trophy.mesh", QuadradoV2()), ("gold.png", Png(64, 32)), ("gold_n.dds", Dds(8, 8, 2)));
        File.WriteAllText(Path.Combine(Raiz, "map.txt"), "5 = cup.t3d\n");
        // Competition 6 carries two stage meshes: stage.mesh is only the floor block with its top
        // at 0, while stage_walk.mesh adds a 0.5 m deck centred at z 1.75.
        Competicao("6 - Pasta", ("stage.json", "{}"), ("stage.mesh", T3dm(Bloco(10f, 0.3f, 5f, -0.3f))),
            ("stage_walk.mesh", T3dm(Bloco(10f, 0.3f, 5f, -0.3f), Bloco(10f, 0.5f, 1.5f, 0f, z0: 1.75f))));
        // The tag T3DX is rejected by the reader, as the reader test also shows, so package 7 has
        // to end up failed.
        Competicao("7 - Quebrado", ("trophy.json", "{}"), ("trophy.mesh", "T3DX0000000000000000"));
        Iniciar();

        new BallManager().LoadBallAssets(5);
        var p = Vigia.Atual;
        // One 1/30 s frame does not finish the stepwise load, so the package is not ready and the
        // base texture is still null; a further second completes it.
        Quadros(1f / 30);
        Assert.False(p.Pronto);
        Assert.Null(p.Taca.Materiais[0].TexBase);
        Quadros(1f);
        Assert.True(p.Pronto);
        Assert.Equal(4, p.Taca.Malha.vertexCount);
        // The square's corner (10000, 0, 10000) decodes to (0.5, 0, 0.5), the maximum of the
        // bounds.
        Assert.Equal(new Vector3(0.5f, 0f, 0.5f), p.Taca.Malha.bounds.max);
        Assert.Equal((64, 32), (p.Taca.Materiais[0].TexBase.width, p.Taca.Materiais[0].TexBase.height));
        // The normal map keeps the BC7 format and both mips of the DDS file it came from.
        Assert.Equal((TextureFormat.BC7, 2), (p.Taca.Materiais[0].TexNormals.format, p.Taca.Materiais[0].TexNormals.mipmapCount));

        new BallManager().LoadBallAssets(6);
        Quadros(1f);
        // O chao vem do stage_walk.mesh: o deque de tras esta a 0.5 m.
        Assert.Equal(0.5f, Vigia.Atual.Palco.Chao.Altura(0f, 1.75f), 3);
        Assert.Equal(0f, Vigia.Atual.Palco.Chao.Altura(0f, 0f), 3);
        // At the deck position with a 1 m limit TopoAbaixo still gives 0, the height of
        // stage.mesh, which holds only the floor block.
        Assert.Equal(0f, Vigia.Atual.Palco.TopoAbaixo(0f, 1.75f, 1f).Value, 3);

        new BallManager().LoadBallAssets(7);
        Quadros(1f);
        // The failure shows both as Falhou and as an error line naming the competition folder and
        // the bad file.
        Assert.True(Vigia.Atual.Falhou);
        Assert.Contains("[Error  :FM Obretix Trophies] 'Quebrado': trophy.mesh invalido", Log.ToString());
    }

    [Fact]
    public void OLeitorDecodificaV1EV2AgrupaMateriaisEDesviraTriangulos()
    {
        // Passing false leaves the all-triangles list t null, while porMat maps each material to
        // its own index list.
        LeitorMalha.Ler(QuadradoV2(), "q", false, out var v, out var n, out var uv, out var porMat, out var t, out var virados);
        Assert.Equal(new Vector3(0.5f, 0f, -0.5f), v[1]);
        Assert.Equal(Vector3.up, n[3]);
        Assert.Equal(1f, uv[3].x, 4);
        Assert.Null(t);
        // Os triangulos vinham contra as normais (para cima): foram virados.
        Assert.Equal(1, virados);
        // Each triangle's winding is reversed: (0,1,2) becomes (0,2,1) and (1,3,2) becomes
        // (1,2,3), the same cycle as (2,3,1).
        Assert.Equal(new[] { 0, 2, 1, 1, 2, 3 }, porMat[0]);

        // Each block has 8 vertices and 36 indices and they are written as a, b, a, so b's
        // vertices sit at 8..15 and the second a at 16..23.
        var a = Bloco(1f, 1f, 1f, mat: 2);
        var b = Bloco(1f, 1f, 1f, 5f, mat: 0);
        LeitorMalha.Ler(T3dm(a, b, a), "g", true, out v, out _, out _, out porMat, out t, out virados);
        Assert.Equal(new[] { 0, 2 }, porMat.Keys);
        // Material 2 collects both copies of a, 2 × 36 = 72 indices, and its entry 36 is the first
        // index of the third block, 16.
        Assert.Equal(72, porMat[2].Length);
        Assert.Equal(16, porMat[2][36]);
        // The full list t keeps file order instead: 3 × 36 = 108 entries, where entry 36 is b's
        // first vertex, 8.
        Assert.Equal(8, t[36]);
        Assert.Equal(108, t.Length);
        Assert.Equal(0, virados);
        // Vertex 8 is b's first corner, lifted to y 5 by the fourth argument of Bloco.
        Assert.Equal(5f, v[8].y);

        // A wrong tag with enough bytes throws an Exception whose message is the given name
        // followed by .mesh invalido; a correct tag with no body also throws.
        var e = Assert.Throws<Exception>(() => LeitorMalha.Ler(new byte[] { (byte)'T', (byte)'3', (byte)'D', (byte)'X', 0, 0, 0, 0, 0, 0, 0, 0 }, "ruim", false, out _, out _, out _, out _, out _, out _));
        Assert.Equal("ruim.mesh invalido", e.Message);
        Assert.Throws<Exception>(() => LeitorMalha.Ler(new byte[] { (byte)'T', (byte)'3', (byte)'D', (byte)'M' }, "curta", false, out _, out _, out _, out _, out _, out _));
    }

    [Fact]
    public void OTopoEOMaisAltoAbaixoDoLimiteSoEmFacesQuaseHorizontais()
    {
        // The lower block spans y 0 to 1 over 2 × 2 and the upper one y 2 to 3 over 1 × 1, both
        // centred on the origin.
        LeitorMalha.Ler(T3dm(Bloco(2f, 1f, 2f), Bloco(1f, 1f, 1f, 2f)), "t", true, out var v, out _, out _, out _, out var t, out _);
        Assert.Equal(3f, LeitorMalha.Topo(v, t, 0f, 0f, 10f));
        // With the limit 2.5 the top at 3 is excluded and the answer is 2, the upper block's
        // underside, so horizontal faces count whichever way they face.
        Assert.Equal(2f, LeitorMalha.Topo(v, t, 0f, 0f, 2.5f));
        // At (0.8, 0.8) only the wider lower block lies under the point, which gives its top at 1.
        Assert.Equal(1f, LeitorMalha.Topo(v, t, 0.8f, 0.8f, 10f).Value, 4);
        Assert.Null(LeitorMalha.Topo(v, t, 5f, 0f, 10f));
        // A limit of -1 is below every face, and (5, 0) is outside both blocks, so both cases give
        // null.
        Assert.Null(LeitorMalha.Topo(v, t, 0f, 0f, -1f));
        // Uma parede (face vertical) nao conta.
        var parede = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(0.01f, 0, 1) };
        // The point (0.005, 0.4) falls inside the wall triangle's footprint, yet the nearly
        // vertical face gives no top.
        Assert.Null(LeitorMalha.Topo(parede, new[] { 0, 1, 2 }, 0.005f, 0.4f, 10f));
        // Null vertex and index arrays give null.
        Assert.Null(LeitorMalha.Topo(null, null, 0f, 0f, 1f));
    }

    [Fact]
    public void ASuperficieTiraIlhasPequenasFazRampaEDaLimites()
    {
        // The scene holds a 20 × 10 floor topped at 0, a 2 × 2 deck 0.5 m high at x 5, a 0.5 m
        // island at x -5, a 0.5 × 3 strip at z 3 and a 2 m tall 3 × 3 block at x -7.
        LeitorMalha.Ler(T3dm(Bloco(20f, 0.3f, 10f, -0.3f), Bloco(2f, 0.5f, 2f, 0f, 5f), Bloco(0.5f, 0.5f, 0.5f, 0f, -5f),
            Bloco(0.5f, 0.5f, 3f, 0f, 0f, 3f), Bloco(3f, 2f, 3f, 0f, -7f)), "s", true, out var v, out _, out _, out _, out var t, out _);
        var s = Superficie.De(v, t, 0f);
        Assert.Equal(0.5f, s.Altura(5f, 0f), 3);
        // Ilha pequena (0.5 x 0.5) e faixa fina (0.5 x 3) viram chao; o bloco de 2 m de altura passa do maximo.
        Assert.Equal(0f, s.Altura(-5f, 0f));
        Assert.Equal(0f, s.Altura(0f, 3f));
        Assert.Equal(0f, s.Altura(-7f, 0f));
        // TemPiso is true over the floor and false at x 30, beyond its 10 m half-width.
        Assert.True(s.TemPiso(0f, 0f));
        Assert.False(s.TemPiso(30f, 0f));
        // A rampa desce do deque ate o chao: 0.6 m por metro, a partir da borda.
        float r1 = s.AlturaRampa(6.5f, 0f, out bool perto), r2 = s.AlturaRampa(6.9f, 0f, out _);
        // Both samples lie just past the deck edge at x 6, so the ramp sits between the deck's 0.5
        // and the floor and drops with distance; perto reports being near the deck.
        Assert.True(0.5f > r1 && r1 > r2 && r2 > 0f, $"{r1} {r2}");
        Assert.True(perto);
        // At x 12, far from the deck, the ramp is 0 and perto is false.
        Assert.Equal(0f, s.AlturaRampa(12f, 0f, out bool longe));
        Assert.False(longe);
        // Na borda do deque o canto mais baixo e o chao.
        Assert.Equal(0f, s.AlturaDentro(6f, 0f));
        // Inside the deck AlturaDentro returns its top.
        Assert.Equal(0.5f, s.AlturaDentro(5f, 0f), 3);
        // With a free middle of 3.4 the limits come out as half-width 6 and z from -1 to 1, which
        // match the deck's outer edge at 5 + 1 and its 2 m depth.
        s.Limites(3.4f, out var meia, out var zMin, out var zMax);
        Assert.Equal(6f, meia, 1);
        Assert.Equal((-1f, 1f), (MathF.Round(zMin), MathF.Round(zMax)));
        // A slope of 0.1 in place of 0.6 per metre descends more slowly, so at x 7.5 the ramp
        // stands higher.
        var rasa = Superficie.De(v, t, 0f, rampa: 0.1f);
        Assert.True(rasa.AlturaRampa(7.5f, 0f, out _) > s.AlturaRampa(7.5f, 0f, out _));
    }

    [Fact]
    public void AFonteLeZipEPastaEContaAsAberturas()
    {
        var dir = Competicao("1 - F", ("a.txt", "pasta"));
        // A plain folder source is not a zip, reads text by name and returns null for a missing
        // file.
        var pasta = new Fonte(dir);
        Assert.False(pasta.Zip);
        Assert.Equal("pasta", pasta.Texto("a.txt"));
        Assert.Null(pasta.Bytes("b.txt"));
        Zip("Trophies", "f.t3d", ("a.txt", "zip"));
        var arq = Path.Combine(Raiz, "Trophies", "f.t3d");
        var zip = new Fonte(arq);
        Assert.True(zip.Zip && zip.Tem("a.txt") && !zip.Tem("b.txt"));
        Assert.Equal("zip", zip.Texto("a.txt"));
        // Opening is counted: two Abrir calls and one Fechar leave the archive open.
        zip.Abrir();
        zip.Abrir();
        zip.Fechar();
        // Ainda aberto: le do arquivo ja aberto mesmo com o .t3d apagado do disco.
        File.Delete(arq);
        Assert.Equal("zip", zip.Texto("a.txt"));
        // Two more Fechar calls bring the count to zero, and the extra one past zero does not
        // throw; after that, access goes back to the deleted file and throws
        // FileNotFoundException.
        zip.Fechar();
        zip.Fechar();
        Assert.Throws<FileNotFoundException>(() => zip.Tem("a.txt"));
        Zip("Trophies", "f.t3d", ("a.txt", "zip"));
        zip.Abrir(); zip.Abrir();
        File.Delete(arq);
        // FecharTudo closes the archive however many Abrir calls are still pending.
        zip.FecharTudo();
        Assert.Throws<FileNotFoundException>(() => zip.Bytes("a.txt"));
    }

    /// <summary>
    /// Builds a model of the given type over a fresh folder competition that holds the given files.
    /// </summary>
    private static Modelo3D Modelo(string tipo, params (string, object)[] arquivos) =>
        new() { Tipo = tipo, F = new Fonte(Competicao("1 - M", arquivos)) };

    [Fact]
    public void OJsonTemPadroesLimitesEReleituraPorNome()
    {
        var m = Modelo("stage", ("stage.json", """{"floorRampSlope":0.1,"reflection":{"enabled":true,"scene":0},"parts":[{"name":"a","mesh":"a.mesh"}],"materials":[{"name":"x"}]}"""));
        // The first read fills defaults: scale 1, podium hidden, ramp 0.3 for the requested 0.1,
        // raised height 1.8 and anchor pitch; a reflection with scene 0 stays off.
        m.LerAjustes();
        Assert.Equal((1f, true, 0.3f, 1.8f, "pitch"), (m.Escala, m.EsconderPodio, m.Rampa, m.AlturaLevantada, m.Ancora));
        Assert.False(m.ReflexoLigado);
        Assert.Equal((0f, (float?)null), (m.ReflexoEstadio, m.ReflexoPiso));
        // Without a scenes list, Cenas holds the three default states.
        Assert.Equal(new[] { "TeamLineupState", "KickOffState", "WarmUpState" }, m.Cenas);
        var parte = m.Partes.Single();
        var material = m.Materiais.Single();
        // On the second read the part named a keeps its first mesh file a.mesh while show updates
        // to false, the lone part and material objects are reused, and the anchor Scene is
        // lowercased.
        File.WriteAllText(m.Arquivo("stage.json"), """{"floorRampSlope":0.8,"anchor":"Scene","parts":[{"name":"a","mesh":"b.mesh","show":false}],"materials":[{"name":"y"}],"scenes":["Ceremony"]}""");
        m.LerAjustes();
        Assert.Equal((0.8f, "scene"), (m.Rampa, m.Ancora));
        Assert.Same(parte, m.Partes.Single());
        Assert.Equal(("a.mesh", false), (parte.Arquivo, parte.Mostrar));
        Assert.Same(material, m.Materiais.Single());
        Assert.Equal(new[] { "Ceremony" }, m.Cenas);
        // A trophy with only its JSON and no mesh reports Existe false.
        Assert.True(Modelo("trophy", ("trophy.json", "{}")).Existe == false);
        File.WriteAllText(m.Arquivo("stage.json"), """{"scale":"grande"}""");
        // A string where scale expects a number makes LerAjustes throw.
        Assert.ThrowsAny<Exception>(() => m.LerAjustes());
    }

    [Fact]
    public void AsTexturasPreferemODdsSaoPartilhadasEODdsErradoERecusado()
    {
        // Material a names a.png but a.dds sits beside it, so the DDS is used; ruim.dds is PNG
        // bytes padded with zeros, bc1.dds uses DXGI format 71 and grande.dds carries 16 extra
        // bytes.
        var m = Modelo("trophy", ("trophy.json", """{"materials":[{"name":"a","baseMap":"a.png","mos":"a.png"},{"name":"b","baseMap":"a.png"},{"name":"c","baseMap":"ruim.dds","mos":"bc1.dds","normals":"grande.dds"},{"name":"d","baseMap":"falta.png"}]}"""),
            ("trophy.mesh", Caixa(1, 1, 1)), ("a.png", Png(4, 4)), ("a.dds", Dds(16, 8, 3)), ("ruim.dds", Png(4, 4).Concat(new byte[200]).ToArray()),
            ("bc1.dds", Dds(8, 8, 1, dxgi: 71)), ("grande.dds", Dds(8, 8, 1, sobra: 16)));
        // Passos and Passo run the load step by step, here every step in order.
        for (int i = 0; i < m.Passos; i++) m.Passo(i);
        var a = m.Materiais[0];
        Assert.Equal((TextureFormat.BC7, 16, 3), (a.TexBase.format, a.TexBase.width, a.TexBase.mipmapCount));
        // The same base file for a and b yields one shared texture, while a's mos map from that
        // file is a separate, linear texture.
        Assert.Same(a.TexBase, m.Materiais[1].TexBase);
        Assert.NotSame(a.TexBase, a.TexMos);
        Assert.True(a.TexMos.Linear && !a.TexBase.Linear);
        var c = m.Materiais[2];
        // Each rejected or missing file leaves its slot null and writes one of the log lines
        // checked below.
        Assert.True(c.TexBase == null && c.TexMos == null && c.TexNormals == null && m.Materiais[3].TexBase == null);
        var log = Log.ToString();
        Assert.Contains("ruim.dds em 1 - M: cabecalho DDS/DX10 invalido", log);
        Assert.Contains("formato DXGI 71 nao e BC7", log);
        // An 8 × 8 BC7 image with one mip is (8/4) × (8/4) = 4 blocks of 16 bytes, 64 in all; the
        // 16 extra bytes make 80.
        Assert.Contains("dados DDS com 80 bytes, esperado 64 (8x8, 1 mips)", log);
        Assert.Contains("trophy: falta falta.png em 1 - M", log);
    }

    [Fact]
    public void AConferenciaApontaOQueNaoBateEReporATexturaBase()
    {
        var m = Modelo("stage", ("stage.json", """{"materials":[{"name":"a","baseMap":"a.png"},{"name":"b","baseMap":"falta.png"},{"name":"c","teamLogo":"home"}]}"""),
            ("stage.mesh", Caixa(1, 1, 1)), ("a.png", Png(4, 4)));
        for (int i = 0; i < m.Passos; i++) m.Passo(i);
        var r = new GameObject("r").AddComponent<MeshRenderer>();
        // On a renderer that holds exactly the built materials, Conferir reports nothing swapped
        // and starts with slot 0's shader and base map size.
        var mats = m.Materiais3D(null);
        r.sharedMaterials = mats;
        Assert.DoesNotContain("trocado", m.Conferir(r, false));
        Assert.StartsWith(" [0] Universal Render Pipeline/Lit, _BaseMap 4x4", m.Conferir(r, false));
        // A copy renamed M_Jogo with its base map cleared, plus only two slots for three
        // materials, gives Conferir a count mismatch, a swap and an empty map to report.
        var jogo = new Material(mats[0]) { name = "M_Jogo" };
        jogo.SetTexture("_BaseMap", null);
        r.sharedMaterials = new[] { jogo, mats[1] };
        // With true as the second argument Conferir also puts the model's base texture back into
        // both _BaseMap and _MainTex, as the last two asserts show.
        var s = m.Conferir(r, true);
        Assert.Contains("2 materiais no renderer (esperados 3)", s);
        Assert.Contains("[0] material trocado por 'M_Jogo'", s);
        Assert.Contains("[0] _BaseMap = nada", s);
        Assert.Contains("[1] textura falta.png perdida", s);
        Assert.Same(m.Materiais[0].TexBase, jogo.GetTexture("_BaseMap"));
        Assert.Same(m.Materiais[0].TexBase, jogo.GetTexture("_MainTex"));
    }
}
