/*
 * Builds the table of competition packages from the plugin folder, keyed by competition id.
 * map.txt is read first, and a later line with the same id replaces an earlier one. Each folder
 * under competitions is read next and skipped when its id is already taken, whether by map.txt or
 * by a folder listed earlier. Montar resolves map.txt file names against the Trophies and Stages
 * folders, Arquivos lists .t3d files there in sorted order, and Da returns the package for an id
 * or null when there is none.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Trophy3D;

/// <summary>where the models are: each competition gets its trophy/stage/pedestal. The id is the first
/// numeric piece of the name on the folder (or per map.txt, on top of the automatic reading)</summary>
internal static class Pacotes
{
    private static readonly Dictionary<int, Pacote> lista = new();
    public static int Quantos => lista.Count;

    /// <summary>reads map.txt, then the competition folders in "competitions"</summary>
    public static void Listar()
    {
        lista.Clear();
        LerMapa();
        var comps = System.IO.Path.Combine(Plugin.Raiz, "competitions");
        if (!System.IO.Directory.Exists(comps)) return;
        foreach (var dir in System.IO.Directory.GetDirectories(comps))
        {
            var nome = System.IO.Path.GetFileName(dir);
            // Example: a folder named '123 - League Cup' splits to '123', which parses as the id;
            // resto then becomes 'League Cup' and is used as the name, while a folder named just
            // '123' is named '123'.
            var n = nome.Split(' ', '-')[0];
            if (!int.TryParse(n, out var id))
            {
                Plugin.L.LogWarning($"ignorei a pasta '{nome}' (o nome comeca com o id da competicao)");
                continue;
            }
            var resto = nome[n.Length..].TrimStart(' ', '-');
            if (lista.ContainsKey(id)) continue;              // primeiro a achar a competicao ganha
            var f = new Fonte(dir);
            var p = new Pacote { Id = id, Nome = resto.Length > 0 ? resto : n };
            var t = new Modelo3D { Tipo = "trophy", F = f };
            var pa = new Modelo3D { Tipo = "stage", F = f };
            if (t.Existe) p.Taca = t;
            if (pa.Existe) p.Palco = pa;
            var ped = new Modelo3D { Tipo = "pedestal", F = f };
            if (ped.Existe) p.Pedestal = ped;
            // A folder whose only model is a pedestal is dropped, because the package needs a
            // trophy or a stage.
            if (p.Taca != null || p.Palco != null) lista[id] = p;
        }
    }

    /// <summary>map.txt lines "<competitionId> = trophy file,stage file   # optional name".
    /// A line is kept when it gives a trophy, a stage or a pedestal.</summary>
    private static void LerMapa()
    {
        var arq = System.IO.Path.Combine(Plugin.Raiz, "map.txt");
        if (!System.IO.File.Exists(arq)) return;
        var linha = 0;
        foreach (var bruta in System.IO.File.ReadAllLines(arq))
        {
            linha++;
            var l = bruta;
            var h = l.IndexOf('#');
            if (h >= 0) l = l[..h];                            // "# comment" at the end of the line
            l = l.Trim();
            if (l.Length == 0) continue;
            var eq = l.IndexOf('=');
            if (eq < 0 || !int.TryParse(l[..eq].Trim(), out var id))
            {
                Plugin.L.LogWarning($"map.txt linha {linha}: '{bruta}' ignorada");
                continue;
            }
            // Example: '7 = cup.t3d, arena.t3d' gives id 7, trophy 'cup.t3d' and stage
            // 'arena.t3d'; text after a second comma is ignored, and an empty first part leaves
            // only the stage.
            var partes = l[(eq + 1)..].Split(',');
            var taca = partes[0].Trim();
            var palco = partes.Length > 1 ? partes[1].Trim() : "";
            // The name is the text after '#' in the raw line, so the trailing comment becomes the
            // package name; without one, the id is used.
            var nomeMapa = h >= 0 ? bruta[(h + 1)..].Trim() : "";
            var p = Montar(id, nomeMapa.Length > 0 ? nomeMapa : id.ToString(), taca, palco, $"map.txt linha {linha}: ");
            // Unlike folders, map lines also keep a package that has only a pedestal, and a
            // repeated id overwrites the earlier entry.
            if (p.Taca != null || p.Palco != null || p.Pedestal != null) lista[id] = p;
        }
    }

    /// <summary>a package with the models' files in the Trophies/Stages folders</summary>
    public static Pacote Montar(int id, string nome, string taca, string palco, string onde = "")
    {
        var p = new Pacote { Id = id, Nome = nome };
        if (!string.IsNullOrEmpty(taca))
        {
            p.ArqTaca = taca;
            var f = new Fonte(System.IO.Path.Combine(Plugin.Raiz, "Trophies", taca));
            // When Fonte does not report Zip for the path, only a warning is logged and Taca stays
            // null, but ArqTaca still records the requested name.
            if (!f.Zip) Plugin.L.LogWarning($"{onde}Trophies\\{taca} nao existe");
            else { var m = new Modelo3D { Tipo = "trophy", F = f }; if (m.Existe) p.Taca = m; }
        }
        if (!string.IsNullOrEmpty(palco))
        {
            p.ArqPalco = palco;
            var f = new Fonte(System.IO.Path.Combine(Plugin.Raiz, "Stages", palco));
            if (!f.Zip) Plugin.L.LogWarning($"{onde}Stages\\{palco} nao existe");
            else
            {
                var m2 = new Modelo3D { Tipo = "stage", F = f };
                if (m2.Existe) p.Palco = m2;
                // The pedestal is searched for only inside the stage file, never inside the trophy
                // file.
                var ped = new Modelo3D { Tipo = "pedestal", F = f };
                if (ped.Existe) p.Pedestal = ped;
            }
        }
        return p;
    }

    public static IEnumerable<Pacote> Todos => lista.Values;

    /// <summary>the .t3d files in a model folder</summary>
    public static List<string> Arquivos(string pasta)
    {
        var raiz = System.IO.Path.Combine(Plugin.Raiz, pasta);
        var l = new List<string>();
        if (System.IO.Directory.Exists(raiz))
            foreach (var a in System.IO.Directory.GetFiles(raiz, "*.t3d")) l.Add(System.IO.Path.GetFileName(a));
        // The case-insensitive sort gives a fixed order, whatever order the file system returns.
        l.Sort(System.StringComparer.OrdinalIgnoreCase);
        return l;
    }
    public static Pacote? Da(int id) => lista.TryGetValue(id, out var p) ? p : null;
}
