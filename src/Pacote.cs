/*
 * Holds one competition's trophy, stage and pedestal models and loads them a piece at a time. Each
 * Passo call runs one step of one model, going through Taca, Palco and Pedestal in that order, and
 * returns true once everything has loaded or an exception has marked the package failed. The
 * models' containers are opened on the first step and closed when loading ends or fails, or when
 * the package is unloaded. Descarregar also resets the progress counters, so the next Passo starts
 * a fresh load.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Trophy3D;

/// <summary>a competition's trophy/stage/pedestal, each one a model loaded step by step (to not freeze the game)</summary>
internal class Pacote
{
    public int Id;
    public string Nome;
    public string ArqTaca, ArqPalco;
    public Modelo3D? Taca, Palco, Pedestal;
    public bool Pronto, Falhou;
    /// <summary>
    /// peca indexes the current model among the non-null ones and passo the step within it; both go
    /// back to 0 in Descarregar and after each finished model.
    /// </summary>
    private int peca, passo;
    private bool fontesAbertas;
    private Modelo3D?[] Pecas => new[] { Taca, Palco, Pedestal };

    /// <summary>is the whole model in memory (nothing failed / truncated)?</summary>
    public bool Inteiro()
    {
        foreach (var m in Pecas)
        {
            if (m == null) continue;
            // A model counts as missing when its own mesh is null and every part's mesh is null;
            // an empty Partes list passes TrueForAll, so a model with no mesh and no parts fails
            // too.
            if (m.Malha == null && m.Partes.TrueForAll(x => x.Malha == null)) return false;
            foreach (var mt in m.Materiais)
                if (mt.BaseMap != null && mt.TexBase == null || mt.Mos != null && mt.TexMos == null) return false;
        }
        return true;
    }

    /// <summary>the models of the package that were read</summary>
    private IEnumerable<Modelo3D> Modelos()
    {
        foreach (var m in Pecas) if (m != null) yield return m;
    }

    /// <summary>frees the models' memory</summary>
    public void Descarregar()
    {
        FecharFontes();
        foreach (var m in Modelos()) m.Descarregar();
        Pronto = Falhou = false;
        peca = passo = 0;
    }
    public void Recarregar() => Descarregar();

    /// <summary>opens their containers (zips) for the duration of reading/instantiation, instead of once per package</summary>
    private void AbrirFontes()
    {
        if (fontesAbertas) return;
        fontesAbertas = true;
        foreach (var m in Modelos()) if (m.F.Zip) m.F.Abrir();
    }
    private void FecharFontes()
    {
        if (!fontesAbertas) return;
        fontesAbertas = false;
        foreach (var m in Modelos()) m.F.FecharTudo();
    }

    /// <returns>true when finished (well or wrongly)</returns>
    public bool Passo()
    {
        if (Pronto || Falhou) return true;
        AbrirFontes();
        var lista = new List<Modelo3D>();
        if (Taca != null) lista.Add(Taca);
        if (Palco != null) lista.Add(Palco);
        if (Pedestal != null) lista.Add(Pedestal);
        try
        {
            // Example: with only a trophy and a stage, lista.Count is 2, so the call after the
            // stage's last step sets Pronto and closes the containers.
            if (peca >= lista.Count) { Pronto = true; FecharFontes(); return true; }
            var m = lista[peca];
            m.Passo(passo);
            if (++passo >= m.Passos) { peca++; passo = 0; }
            return false;
        }
        catch (System.Exception e)
        {
            Falhou = true;
            FecharFontes();
            Plugin.L.LogError($"'{Nome}': {e.Message}");
            return true;
        }
    }
}
