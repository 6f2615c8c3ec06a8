/*
 * Shared by the tests: a fresh world and plugin folder for each test, the plugin started as the
 * loader starts it, and small T3DM models and packages written by the test. The plugin keeps
 * static state, so the tests run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using HarmonyLib;
using Trophy3D;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes;

public abstract class Base
{
    /// <summary>A pasta do plugin: a do Trophy3D.dll, como no jogo.</summary>
    protected static readonly string Raiz = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    protected static readonly string Configs = Path.Combine(Path.GetTempPath(), "trophy3d-testes");
    protected readonly StringWriter Log = new();

    protected Base()
    {
        Motor.Zerar();
        Plugin.SaiuDaPartida();
        foreach (var d in new[] { "competitions", "Trophies", "Stages", Configs })
            if (Directory.Exists(Path.Combine(Raiz, d))) Directory.Delete(Path.Combine(Raiz, d), true);
        foreach (var f in new[] { "map.txt", "adjust.json" }) File.Delete(Path.Combine(Raiz, f));
        Directory.CreateDirectory(Configs);
        Paths.PluginPath = Raiz;
        Paths.ConfigPath = Configs;
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Console.SetOut(Log);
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

    /// <summary>Uma caixa T3DM versao 1 com a base em y0 (faces de cima e de baixo apontando para fora).</summary>
    protected static byte[] Caixa(float lx, float ly, float lz, float y0 = 0f, float x0 = 0f, float z0 = 0f, int mat = 0)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3(x0 + ((i & 1) - 0.5f) * lx, y0 + (i >> 1 & 1) * ly, z0 + ((i >> 2 & 1) - 0.5f) * lz);
        var n = new Vector3[8];
        for (int i = 0; i < 8; i++) n[i] = (v[i] - new Vector3(x0, y0 + ly / 2, z0)).normalized;
        return T3dm((mat, v, n, new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }));
    }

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
}
