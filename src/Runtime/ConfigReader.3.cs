/*
 * Reads an INI-style config into Settings. Only keys under the [Geral] section are used, and any
 * malformed, unknown, duplicate or invalid key there throws FormatException; keys left unset fall
 * back to defaults.
 */
using System;
using System.Collections.Generic;
using BetterPortuguese.Core;
namespace BetterPortuguese.Runtime;

internal static class ConfigReader
{
    public static Settings Parse(string text, Settings defaults)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        string section = "";
        foreach (string raw in text.Split('\n'))
        {
            // Trim also drops the carriage return left by CRLF line endings.
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
            // Lines in other sections, or before any header where section is "", are skipped
            // without any check.
            if (section != "Geral") continue;
            int sign = line.IndexOf('=');
            if (sign < 0) throw new FormatException("Malformed BetterPortuguese config line");
            string key = line.Substring(0, sign).Trim();
            if (key is not "Ativo" and not "Conjunto" and not "IntegracaoMods" and not "Diagnostico")
                throw new FormatException("Unknown BetterPortuguese setting");
            if (values.ContainsKey(key)) throw new FormatException("Duplicate BetterPortuguese setting");
            values.Add(key, line.Substring(sign + 1).Trim());
        }
        // A key that is absent uses the fallback. One that is present must parse as a boolean,
        // case-insensitively: "True" works, but "Ativo = sim" throws.
        bool Boolean(string key, bool fallback) => values.TryGetValue(key, out string text) && bool.TryParse(text, out bool value) ? value : values.ContainsKey(key) ? throw new FormatException("Invalid " + key) : fallback;
        Conjunto variant = defaults.Variant;
        // The match is exact and case-sensitive, so "original" throws.
        if (values.TryGetValue("Conjunto", out string chosen)) { if (chosen is not "Original" and not "Corrigido") throw new FormatException("Conjunto must be Original or Corrigido"); variant = chosen == "Original" ? Conjunto.Original : Conjunto.Corrigido; }
        return new Settings(Boolean("Ativo", defaults.Active), variant, Boolean("IntegracaoMods", defaults.IntegrateMods), Boolean("Diagnostico", defaults.Diagnostic), authorized: true);
    }
}
