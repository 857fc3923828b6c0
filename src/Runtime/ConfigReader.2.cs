/*
 * Parses the plugin's INI-style settings text into a Settings value, reading only the [Geral]
 * section and taking the given defaults for absent keys. Any malformed line, unknown key,
 * duplicate or unparsable value throws FormatException, so partial settings are never returned.
 */
using System;
using System.Collections.Generic;

using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime
{
    internal static class ConfigReader
    {
        // Only the four known keys of [Geral]; unknown or duplicate keys and malformed lines
        // make the whole file invalid.
        public static Settings Parse(string text, Settings defaults)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = string.Empty;
            // Splitting on '\n' and then trimming handles both LF and CRLF files. Blank lines and
            // lines starting with # or ; are comments, and lines before any header or in other
            // sections are skipped without checks.
            foreach (string raw in text.Split(new[] { '\n' }))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (section == "Geral")
                {
                    // Only the first '=' splits the line: "Conjunto = Corrigido" gives key
                    // "Conjunto" and value "Corrigido", and any later '=' stays in the value.
                    int separator = line.IndexOf('=');
                    if (separator < 0)
                    {
                        throw new FormatException("Malformed BetterPortuguese config line");
                    }
                    string key = line.Substring(0, separator).Trim();
                    if (key != "Ativo" && key != "Conjunto" && key != "IntegracaoMods" && key != "Diagnostico")
                    {
                        throw new FormatException("Unknown BetterPortuguese setting");
                    }
                    if (values.ContainsKey(key))
                    {
                        throw new FormatException("Duplicate BetterPortuguese setting");
                    }
                    values.Add(key, line.Substring(separator + 1).Trim());
                }
            }
            // An absent key takes its default. A present one must parse with bool.TryParse, which
            // accepts true or false in any letter case.
            Func<string, bool, bool> boolean = (key, fallback) =>
            {
                string value;
                if (!values.TryGetValue(key, out value))
                {
                    return fallback;
                }
                bool result;
                if (!bool.TryParse(value, out result))
                {
                    throw new FormatException("Invalid " + key);
                }
                return result;
            };
            Conjunto variant = defaults.Variant;
            string selected;
            if (values.TryGetValue("Conjunto", out selected))
            {
                // Conjunto is matched case-sensitively against the two names.
                if (selected != "Original" && selected != "Corrigido")
                {
                    throw new FormatException("Conjunto must be Original or Corrigido");
                }
                variant = selected == "Original" ? Conjunto.Original : Conjunto.Corrigido;
            }
            return new Settings(
                boolean("Ativo", defaults.Active),
                variant,
                boolean("IntegracaoMods", defaults.IntegrateMods),
                boolean("Diagnostico", defaults.Diagnostic),
                true);
        }
    }
}
