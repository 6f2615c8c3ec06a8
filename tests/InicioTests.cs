/*
 * Checks what Load does at start. It migrates the old-GUID config and reads competition folders
 * and map.txt into Pacotes, logging the lines it skips. It also adds one Vigia and puts postfixes
 * on LoadBallAssets and CalculateCutsceneEvent.
 */
using System.IO;
using System.Linq;
using FM.Graphics.Props;
using FM.Match.Cutscene;
using HarmonyLib;
using Trophy3D;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Testes;

public class InicioTests : Base
{
    /// <summary>
    /// A minimal valid trophy: an empty trophy.json and a 0.3 × 0.6 × 0.3 box.
    /// </summary>
    private static readonly (string, object)[] Taca = { ("trophy.json", "{}"), ("trophy.mesh", Caixa(0.3f, 0.6f, 0.3f)) };

    [Fact]
    public void OInicioMigraAConfigListaOsPacotesPrendeOJogoEPoeAVigia()
    {
        // The old config's MinHeight 2.5 must appear in the new cfg, and the old file must be
        // renamed with .migrado.
        var antiga = Path.Combine(Configs, Plugin.GuidAntigo + ".cfg");
        File.WriteAllText(antiga, "[Camera]\nMinHeight = 2.5\n");
        Competicao("12 - Liga", Taca);
        Competicao("Sem Id", Taca);
        Zip("Trophies", "cup.t3d", Taca);
        File.WriteAllText(Path.Combine(Raiz, "map.txt"), "77 = cup.t3d  # Copa do Mapa\n78 = falta.t3d\nlixo\n");

        Iniciar();

        Assert.True(Directory.Exists(Path.Combine(Raiz, "Stages")));
        Assert.True(File.Exists(antiga + ".migrado"));
        Assert.Equal(2.5f, Plugin.CamAltura.Value);
        var cfg = File.ReadAllText(Path.Combine(Configs, Plugin.Guid + ".cfg"));
        Assert.Contains("MinHeight = 2.5", cfg);
        Assert.Contains("EffectFilter = firework|confett", cfg);
        Assert.Equal(new[] { "Liga", "Copa do Mapa" }, new[] { Pacotes.Da(12)?.Nome, Pacotes.Da(77)?.Nome });
        Assert.Null(Pacotes.Da(78));
        var log = Log.ToString();
        // 'Sem Id' has no leading number, so it is skipped; 12 and 77 are the two competitions
        // counted.
        Assert.Contains("ignorei a pasta 'Sem Id'", log);
        Assert.Contains("map.txt linha 2: Trophies\\falta.t3d nao existe", log);
        Assert.Contains("map.txt linha 3: 'lixo' ignorada", log);
        Assert.Contains("2 competition(s) in " + Raiz, log);
        Assert.Single(Object.FindObjectsByType<Vigia>(FindObjectsSortMode.None));
        foreach (var m in new[] { AccessTools.Method(typeof(BallManager), "LoadBallAssets"), AccessTools.Method(typeof(MatchCutscenePlaybackComponent), "CalculateCutsceneEvent") })
            Assert.Contains(Harmony.GetPatchInfo(m).Postfixes, p => p.owner == Plugin.Guid);
    }

    [Fact]
    public void AConfigNovaNaoESobrescritaPelaAntiga()
    {
        // When both configs exist the new value wins, and the old file stays in place without
        // being renamed.
        File.WriteAllText(Path.Combine(Configs, Plugin.GuidAntigo + ".cfg"), "[Camera]\nMinHeight = 2.5\n");
        File.WriteAllText(Path.Combine(Configs, Plugin.Guid + ".cfg"), "[Camera]\nMinHeight = 0.5\n");
        Iniciar();
        Assert.Equal(0.5f, Plugin.CamAltura.Value);
        Assert.True(File.Exists(Path.Combine(Configs, Plugin.GuidAntigo + ".cfg")));
    }

    [Fact]
    public void OMapaVemAntesDasPastasERepetidoSubstitui()
    {
        Zip("Trophies", "a.t3d", Taca);
        Zip("Stages", "so-pedestal.t3d", ("pedestal.json", "{}"), ("pedestal.mesh", Caixa(1, 1, 1)));
        // A repeated id replaces the earlier one and wins over the '5 - Pasta' folder. An empty
        // first field gives 6 only a pedestal, and 7 has no '#' name, so its id is used. Folder
        // '8' is named by its number, and a folder with only a pedestal is not listed, leaving 4.
        File.WriteAllText(Path.Combine(Raiz, "map.txt"), "# comentario\n5 = a.t3d # Primeira\n5 = a.t3d # Segunda\n6 = , so-pedestal.t3d\n7 = a.t3d, , ignorado\n");
        Competicao("5 - Pasta", Taca);
        Competicao("8", Taca);
        Competicao("9 - Pedestal", ("pedestal.json", "{}"), ("pedestal.mesh", Caixa(1, 1, 1)));
        Iniciar();
        Assert.Equal("Segunda", Pacotes.Da(5).Nome);
        Assert.True(Pacotes.Da(6) is { Taca: null, Palco: null, Pedestal: not null });
        Assert.Equal("7", Pacotes.Da(7).Nome);
        Assert.Equal("8", Pacotes.Da(8).Nome);
        Assert.Null(Pacotes.Da(9));
        Assert.Equal(4, Pacotes.Quantos);
    }
}
