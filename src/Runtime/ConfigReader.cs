/*
 * Turns the add-on's INI text into a Settings value, starting from the given defaults and
 * overriding only the keys found in the [Geral] section. Any line or value outside the accepted
 * shape throws FormatException, so no half-read settings are returned.
 */
using System;
using System.Collections.Generic;
using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime
{
    // Small strict INI reader that accepts only the planned values.
    internal static class ConfigReader
    {
        /// <summary>
        /// text must not be null. Splitting on '\n' and trimming also handles '\r\n' line ends.
        /// Lines outside [Geral], including those before any header, are skipped without checks.
        /// Inside it, a line without '=', an unknown key or a repeated key throws.
        /// </summary>
        public static Settings Parse(string text, Settings defaults)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") ||
                    line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The section name is not trimmed, so '[ Geral ]' does not count as Geral.
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                if (section != "Geral") continue;
                int split = line.IndexOf('=');
                if (split < 0) throw new FormatException(
                    "Malformed BetterPortuguese config line"
                );
                string key = line.Substring(0, split).Trim();
                if (key != "Ativo" && key != "Conjunto" &&
                    key != "IntegracaoMods" && key != "Diagnostico")
                    throw new FormatException(
                        "Unknown BetterPortuguese setting"
                    );
                if (values.ContainsKey(key)) throw new FormatException(
                    "Duplicate BetterPortuguese setting"
                );
                // The value is everything after the first '=', trimmed: 'Ativo = true' stores
                // 'true', and any later '=' stays in the value.
                values.Add(key, line.Substring(split + 1).Trim());
            }

            // A missing key gives the fallback. A present value must pass bool.TryParse, which
            // accepts true or false in any letter case; anything else throws.
            bool Boolean(string key, bool fallback)
            {
                string value;
                if (!values.TryGetValue(key, out value))
                    return fallback;
                bool result;
                if (!bool.TryParse(value, out result))
                    throw new FormatException("Invalid " + key);
                return result;
            }

            Conjunto variant = defaults.Variant;
            string requested;
            if (values.TryGetValue("Conjunto", out requested))
            {
                // Compared case-sensitively, so 'corrigido' is rejected.
                if (requested != "Original" && requested != "Corrigido")
                    throw new FormatException(
                        "Conjunto must be Original or Corrigido"
                    );
                variant = requested == "Original"
                    ? Conjunto.Original : Conjunto.Corrigido;
            }

            return new Settings(
                Boolean("Ativo", defaults.Active), variant,
                Boolean("IntegracaoMods", defaults.IntegrateMods),
                Boolean("Diagnostico", defaults.Diagnostic), true
            );
        }
    }
}
