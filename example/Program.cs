/*
 * The example: BepInEx's part (every plugin DLL under <game folder>/BepInEx/plugins is loaded and
 * started) and the game's part (Cena): a match of the competition, a goal, the trophy ceremony at
 * 30 frames a second, then 30 s away from the match. The scene report is printed at a few moments.
 *   dotnet run --project example -- <game folder> <competitionId> [scoring team 0|1]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Exemplo;
using UnityEngine;

if (args.Length < 2 || !int.TryParse(args[1], out var competicao))
{
    Console.Error.WriteLine("uso: dotnet run --project example -- <pasta do jogo> <competitionId> [time do gol 0|1]");
    return 1;
}
int time = args.Length > 2 ? int.Parse(args[2]) : 0;
var jogo = Path.GetFullPath(args[0]);
Paths.PluginPath = Path.Combine(jogo, "BepInEx", "plugins");
Paths.ConfigPath = Path.Combine(jogo, "BepInEx", "config");
Directory.CreateDirectory(Paths.PluginPath);
Directory.CreateDirectory(Paths.ConfigPath);

// O carregador: cada plugin com [BepInPlugin] e criado e iniciado.
foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
{
    try
    {
        foreach (var t in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            ((BasePlugin)Activator.CreateInstance(t)).Load();
    }
    catch (Exception e) { Console.WriteLine($"[Error  :   BepInEx] {Path.GetFileName(dll)}: {e.Message}"); }
}

void Relatar(string quando)
{
    Console.WriteLine($"---- {quando} ----");
    Console.Write(Relatorio.Cena());
}

// O jogo: a partida, um gol, a cerimonia.
var cena = Cena.Partida(competicao);
Cena.Quadros(2f);
cena.Gol(time);
Cena.Quadros(1f);
cena.ComecarCerimonia();
Cena.Quadros(5f);
Relatar("p1: a taca no podio");
Cena.Quadros(7f);
Relatar("p2: o capitao ergue a taca");
// Um jogador aperta F9; num terminal o exemplo espera o Enter, para que a config e os json possam ser mudados antes.
if (!Console.IsInputRedirected)
{
    Console.WriteLine("(Enter aperta F9)");
    Console.ReadLine();
}
Motor.Apertar(KeyCode.F9);
Cena.Quadros(8f);
Relatar("p3: fogos");
Cena.Quadros(10f);
cena.TerminarCerimonia();
Cena.Quadros(1f / Cena.Fps);
Relatar("fim da cutscene");
cena.SairDaPartida();
Cena.Quadros(30f);
Relatar("30 s fora da partida");
return 0;
