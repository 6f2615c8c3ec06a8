/*
 * Stand-in for the BepInEx 6 loader (IL2CPP build): the plugin attribute, the paths the host sets,
 * the log source (stdout), the .cfg config file and the plugin base class. The config file is read
 * when it exists and is written only by Bind and by setting a value, never by its constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string nome, string versao) { GUID = guid; Name = nome; Version = versao; }
    }

    public static class Paths
    {
        /// <summary>
        /// These paths start empty in this stub, whereas BepInEx sets them itself at startup. The
        /// host has to set them before any plugin is constructed, or each plugin's .cfg lands in
        /// the working folder.
        /// </summary>
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string nome) { SourceName = nome; }
        public void LogInfo(object o) => Escrever("Info", o);
        public void LogWarning(object o) => Escrever("Warning", o);
        public void LogError(object o) => Escrever("Error", o);
        /// <summary>
        /// This writes straight to stdout. BepInEx hands each message to its registered log
        /// listeners instead.
        /// </summary>
        private void Escrever(string nivel, object o) => Console.WriteLine($"[{nivel,-7}:{SourceName,10}] {o}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Texto { get; }
        internal abstract void Ler(string texto);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valor;
        /// <summary>
        /// Setting a value here only stores it and saves the file. BepInEx also raises the entry's
        /// and the file's SettingChanged events, which this stub lacks.
        /// </summary>
        public T Value { get => valor; set { valor = value; ConfigFile.Save(); } }
        internal override string Texto => Convert.ToString(valor, CultureInfo.InvariantCulture);
        internal override void Ler(string texto) => valor = (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> lidos = new();
        private readonly List<ConfigEntryBase> entradas = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string caminho, bool saveOnInit)
        {
            ConfigFilePath = caminho;
            LerArquivo();   // saveOnInit: o stand-in so escreve no Bind e ao mudar um valor
        }

        private void LerArquivo()
        {
            lidos.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string secao = "";
            foreach (var bruta in File.ReadAllLines(ConfigFilePath))
            {
                var l = bruta.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { secao = l[1..^1].Trim(); continue; }
                int eq = l.IndexOf('=');
                if (eq > 0) lidos[(secao, l[..eq].Trim())] = l[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao)
        {
            var e = (ConfigEntry<T>)entradas.FirstOrDefault(x => x.Section == secao && x.Key == chave);
            if (e == null)
            {
                e = new ConfigEntry<T> { ConfigFile = this, Section = secao, Key = chave, Description = descricao };
                e.Ler(Convert.ToString(padrao, CultureInfo.InvariantCulture));
                DoArquivo(e);
                entradas.Add(e);
            }
            Save();
            return e;
        }

        /// <summary>Le o arquivo de novo para as entradas ligadas.</summary>
        public void Reload()
        {
            LerArquivo();
            foreach (var e in entradas) DoArquivo(e);
        }

        // O valor do arquivo, quando ha um valido; senao a entrada fica como esta.
        private void DoArquivo(ConfigEntryBase e)
        {
            if (lidos.TryGetValue((e.Section, e.Key), out var texto))
                try { e.Ler(texto); } catch (FormatException) { }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var linhas = new List<string>();
            foreach (var secao in entradas.GroupBy(e => e.Section))
            {
                linhas.Add($"[{secao.Key}]");
                linhas.Add("");
                foreach (var e in secao)
                {
                    // Each entry is written with only its description and its key = value line.
                    // BepInEx also writes a file header and "Setting type" and "Default value"
                    // comment lines.
                    linhas.Add("## " + e.Description);
                    linhas.Add($"{e.Key} = {e.Texto}");
                    linhas.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, linhas);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject gerente;
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public abstract void Load();

        /// <summary>Poe o componente no objeto persistente do carregador.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (gerente == null)
            {
                gerente = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(gerente);
            }
            // The component is added as it is. BepInEx's IL2CPP loader first registers the type
            // with the IL2CPP runtime.
            return gerente.AddComponent<T>();
        }
    }
}
