/*
 * Holds adjust.json in memory as one JsonObject keyed by stage name. Ler replaces it from disk, De
 * fetches or creates a stage entry, and Aplicar hands that entry to Pessoas.JuntarAjuste.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Trophy3D
{
    // Os ajustes por palco, guardados em adjust.json.
    internal static class Ajustes
    {
        internal static bool Sujo;
        private static JsonObject doc = new JsonObject();

        internal static string Arquivo => Path.Combine(Plugin.Raiz, "adjust.json");

        internal static void Ler()
        {
            doc = new JsonObject();
            Sujo = false;
            try
            {
                if (File.Exists(Arquivo))
                {
                    // A root that is not an object is ignored; read or parse errors are logged and
                    // leave the document empty.
                    if (JsonNode.Parse(File.ReadAllText(Arquivo)) is JsonObject lido) doc = lido;
                }
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("adjust.json: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for an empty name, or when the entry is absent and criar is false.
        /// </summary>
        internal static JsonObject De(string palco, bool criar)
        {
            if (string.IsNullOrEmpty(palco)) return null;
            if (doc[palco] is JsonObject achado) return achado;
            if (!criar) return null;
            JsonObject novo = new JsonObject();
            doc[palco] = novo;
            return novo;
        }

        internal static void Aplicar(string palco, JsonObject stage)
        {
            // Passes null when the stage has no entry.
            Pessoas.JuntarAjuste(De(palco, false), stage);
        }
    }
}
