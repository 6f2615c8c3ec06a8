/*
 * Shared by the tests: a fresh world and plugin folder for each test, the plugin started as the
 * loader starts it, and small T3DM models and packages written by the test. The plugin keeps
 * static state, so the tests run one at a time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text;
using BepInEx;
using HarmonyLib;
using Trophy3D;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes;

public abstract class Base
{
    /// <summary>A pasta do plugin: a do Trophy3D.dll, como no jogo.</summary>
    protected static readonly string Raiz = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    protected static readonly string Configs = Path.Combine(Raiz, "configs");
    protected readonly StringWriter Log = new();

    protected Base()
    {
        Motor.Zerar();
        Plugin.SaiuDaPartida();
        Plugin.TimeDaCena = 0;
        foreach (var d in new[] { "competitions", "Trophies", "Stages", Configs })
            if (Directory.Exists(Path.Combine(Raiz, d))) Directory.Delete(Path.Combine(Raiz, d), true);
        foreach (var f in new[] { "map.txt", "adjust.json" }) File.Delete(Path.Combine(Raiz, f));
        Directory.CreateDirectory(Configs);
        Paths.PluginPath = Raiz;
        Paths.ConfigPath = Configs;
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Console.SetOut(Log);
        Plugin.L = new BepInEx.Logging.ManualLogSource("Trophy3D");
    }

    /// <summary>O carregador: cria o plugin e chama Load.</summary>
    protected static void Iniciar() => new Plugin().Load();

    protected static void Quadros(float segundos) => Exemplo.Cena.Quadros(segundos);

    /// <summary>Uma pasta de competicao com os arquivos dados (texto ou bytes).</summary>
    protected static string Competicao(string pasta, params (string nome, object conteudo)[] arquivos)
    {
        var dir = Path.Combine(Raiz, "competitions", pasta);
        Directory.CreateDirectory(dir);
        foreach (var (nome, c) in arquivos)
            File.WriteAllBytes(Path.Combine(dir, nome), c as byte[] ?? Encoding.UTF8.GetBytes((string)c));
        return dir;
    }

    /// <summary>Um .t3d (zip) em Trophies ou Stages.</summary>
    protected static void Zip(string sub, string nome, params (string nome, object conteudo)[] arquivos)
    {
        Directory.CreateDirectory(Path.Combine(Raiz, sub));
        using var z = ZipFile.Open(Path.Combine(Raiz, sub, nome), ZipArchiveMode.Create);
        foreach (var (n, c) in arquivos)
            using (var s = z.CreateEntry(n).Open()) s.Write(c as byte[] ?? Encoding.UTF8.GetBytes((string)c));
    }

    /// <summary>Um bloco de caixa com a base em y0 e as normais para fora.</summary>
    protected static (int mat, Vector3[] v, Vector3[] n, int[] t) Bloco(float lx, float ly, float lz, float y0 = 0f, float x0 = 0f, float z0 = 0f, int mat = 0)
    {
        var v = Exemplo.Cena.Cantos(new Vector3(lx, ly, lz), new Vector3(x0, y0, z0));
        var n = v.Select(p => (p - new Vector3(x0, y0 + ly / 2, z0)).normalized).ToArray();
        return (mat, v, n, Exemplo.Cena.Faces);
    }

    protected static byte[] Caixa(float lx, float ly, float lz, float y0 = 0f) => T3dm(Bloco(lx, ly, lz, y0));

    /// <summary>Um .mesh T3DM versao 1: por bloco material, vertices, indices, posicoes, normais, uv.</summary>
    protected static byte[] T3dm(params (int mat, Vector3[] v, Vector3[] n, int[] t)[] blocos)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("T3DM"));
        w.Write(1);
        w.Write(blocos.Length);
        foreach (var (mat, v, n, t) in blocos)
        {
            w.Write(mat); w.Write(v.Length); w.Write(t.Length);
            foreach (var p in v) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
            foreach (var p in n) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
            foreach (var p in v) { w.Write(p.x); w.Write(p.z); }
            foreach (var i in t) w.Write(i);
        }
        return ms.ToArray();
    }

    /// <summary>Um .mesh T3DM versao 2 (quantizado) de um bloco com normais para cima e indices de 16 bits.</summary>
    protected static byte[] T3dmV2(Vector3 min, Vector3 passo, (ushort x, ushort y, ushort z)[] q, int[] t)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("T3DM"));
        w.Write(2); w.Write(1);
        w.Write(0); w.Write(q.Length); w.Write(t.Length);
        foreach (var f in new[] { min.x, min.y, min.z, passo.x, passo.y, passo.z }) w.Write(f);
        foreach (var p in q) { w.Write(p.x); w.Write(p.y); w.Write(p.z); }
        foreach (var _ in q) { w.Write((short)0); w.Write((short)32767); }
        foreach (var f in new[] { 0f, 0f, 0.5f, 0.5f }) w.Write(f);
        foreach (var p in q) { w.Write((ushort)(p.x > 0 ? 2 : 0)); w.Write((ushort)(p.z > 0 ? 2 : 0)); }
        foreach (var i in t) w.Write((ushort)i);
        return ms.ToArray();
    }

    /// <summary>So o cabecalho de um PNG: a assinatura e o IHDR com o tamanho.</summary>
    protected static byte[] Png(int w, int h)
    {
        var b = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), w);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), h);
        return b;
    }

    /// <summary>Um DDS DX10 em BC7 com os dados do tamanho certo mais <paramref name="sobra"/> bytes.</summary>
    protected static byte[] Dds(int w, int h, int mips, uint dxgi = 98, int sobra = 0)
    {
        long dados = 0;
        for (int m = 0; m < mips; m++) dados += (long)((Math.Max(1, w >> m) + 3) / 4) * ((Math.Max(1, h >> m) + 3) / 4) * 16;
        var b = new byte[148 + dados + sobra];
        BitConverter.GetBytes(0x20534444u).CopyTo(b, 0);
        BitConverter.GetBytes(124).CopyTo(b, 4);
        BitConverter.GetBytes(h).CopyTo(b, 12);
        BitConverter.GetBytes(w).CopyTo(b, 16);
        BitConverter.GetBytes(mips).CopyTo(b, 28);
        BitConverter.GetBytes(0x30315844u).CopyTo(b, 84);
        BitConverter.GetBytes(dxgi).CopyTo(b, 128);
        return b;
    }

    protected const string TacaJson = """{"materials":[{"name":"plate","teamLogo":"winner"},{"name":"gold","baseMap":"gold.png"}],"reflection":{"intensity":0.8}}""";
    protected const string PalcoJson = """{"materials":[{"name":"floor","baseMap":"floor.png"},{"name":"crest","teamLogo":"winner"}],"extras":true}""";

    /// <summary>Uma competicao com taca, palco (chao em 0 e um deque de 0.5 m atras), extra e pedestal.</summary>
    protected static string Pacote(int id = 1234, string palcoJson = PalcoJson, string tacaJson = TacaJson, byte[] palco = null, bool pedestal = true)
    {
        var arquivos = new List<(string, object)>
        {
            ("trophy.json", tacaJson), ("trophy.mesh", T3dm(Bloco(0.32f, 0.05f, 0.32f), Bloco(0.3f, 0.7f, 0.3f, 0.05f, mat: 1))), ("gold.png", Png(64, 64)),
            ("stage.json", palcoJson), ("floor.png", Png(128, 128)),
            ("stage.mesh", palco ?? T3dm(Bloco(10f, 0.3f, 5f, -0.3f), Bloco(10f, 0.5f, 1.5f, 0f, z0: 1.75f), Bloco(1f, 0.01f, 1f, 0.5f, z0: 2f, mat: 1))),
            ("stage_extra.mesh", T3dm(Bloco(2f, 3f, 0.2f, z0: 2.6f))),
        };
        if (pedestal) arquivos.AddRange(new (string, object)[] { ("pedestal.json", """{"trophyPosition":[0,1.2,0]}"""), ("pedestal.mesh", Caixa(0.5f, 1.2f, 0.5f)) });
        return Competicao($"{id} - Copa", arquivos.ToArray());
    }

    /// <summary>O plugin iniciado, uma partida da competicao, um gol e a cerimonia a tocar por alguns segundos.</summary>
    protected static Exemplo.Cena Cerimonia(float segundos, int id = 1234, int time = 1)
    {
        Iniciar();
        var c = Exemplo.Cena.Partida(id);
        Quadros(1f);
        c.Gol(time);
        c.ComecarCerimonia();
        Quadros(segundos);
        return c;
    }

    protected static T Componente<T>(string nome) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == nome);
}
