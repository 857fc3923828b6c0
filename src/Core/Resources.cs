/*
 * Loads the embedded data files, checks each against a fixed SHA-256 table before use, and fixes
 * masculine status names. Read fetches a resource under the BetterPortuguese.Data prefix and
 * decodes it as strict UTF-8 only when its hash matches. Load verifies every listed file except
 * the mod registry, then parses the original, corrected and diff files into a Catalog. LoadMods
 * reads the registry separately. StatusAgreement.Compose peels off surrounding tags and a stack
 * count, then swaps the suffix only for names in its table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BetterPortuguese.Core
{
    public static class ResourceHashes
    {
        /// <summary>
        /// Read accepts only names listed here; an unlisted file fails just like a hash mismatch.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Expected = new Dictionary<string, string>
        {
            { "correcoes.diff.json", "c5cf382f576609602d952799a9b0795bf5386b2cda2a80b3aae764087bfee3c4" },
            { "manifest.json", "d3a36e8fab47190991b58bffd8e28747069912eb9db98d904be6e104e004ad0e" },
            { "pendencias.json", "eba6bf0a29aa8e8cc325f4b9f8ab6d231bd993522c2b339334caa72f817f8ee0" },
            { "pt-BR.corrigido.json", "9828dcd5448c643c550819b116bb497b0bb69c3a4546b9502e5233c0488f6d0a" },
            { "pt-BR.mods.json", "b5012d8bcba39a0eed554b31aca4734bd593ddec75b575e4a2d602c81066ccbd" },
            { "pt-BR.original.json", "4a9040bf072cb6db4fee341fdb0e0f7badefed9b82f798c65f4479876fff3072" },
            { "upstream.BP3.manifest.json", "5fc1d42dba649314c967e2902b24d4734070406f26e6dc0d1eca25e289ba4230" }
        };
    }

    internal static class Resources
    {
        public static string Sha256(byte[] bytes)
        {
            // Lowercase hex with no separators, the same format as the Expected values.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        public static string Read(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream("BetterPortuguese.Data." + name) ?? throw new InvalidDataException("Missing embedded resource " + name))
            using (var mem = new MemoryStream())
            {
                stream.CopyTo(mem);
                var bytes = mem.ToArray();
                if (!ResourceHashes.Expected.TryGetValue(name, out var expected) || Sha256(bytes) != expected) throw new InvalidDataException("Resource SHA-256 mismatch " + name);
                return Decode(bytes);
            }
        }
        /// <summary>
        /// Invalid UTF-8 throws instead of becoming replacement characters.
        /// </summary>
        public static string Decode(byte[] bytes) => new UTF8Encoding(false, true).GetString(bytes);
        public static Catalog Load(Assembly assembly)
        {
            // The other files are read only to verify them, so a changed or missing file stops
            // loading before any parsing.
            foreach (var resource in ResourceHashes.Expected) if (resource.Key != "pt-BR.mods.json") Read(assembly, resource.Key);
            return Catalog.Parse(Read(assembly, "pt-BR.original.json"), Read(assembly, "pt-BR.corrigido.json"), Read(assembly, "correcoes.diff.json"));
        }
        public static ModCatalog LoadMods(Assembly assembly) => ModCatalog.Parse(Read(assembly, "pt-BR.mods.json"));
    }

    internal static class StatusAgreement
    {
        internal const string MasculineSuffix = " Aplicado";
        internal const string FeminineSuffix = " Aplicada";

        /// <summary>
        /// Example: "&lt;b&gt;Maldição x3 Aplicado&lt;/b&gt;" gives markup "&lt;b&gt;", name
        /// "Maldição", stack " x3" and tail "&lt;/b&gt;", and returns "&lt;b&gt;Maldição x3
        /// Aplicada&lt;/b&gt;". Any text that fails a check comes back unchanged, with reason
        /// saying why.
        /// </summary>
        internal static string Compose(string incoming, out string reason)
        {
            reason = null;
            if (incoming == null) { reason = "texto nulo"; return null; }
            if (incoming.Length < MasculineSuffix.Length) { reason = "curto demais"; return incoming; }
            int tags = TrailingClosingTags(incoming);
            int cut = incoming.Length - tags;
            if (cut < MasculineSuffix.Length ||
                string.CompareOrdinal(incoming, cut - MasculineSuffix.Length, MasculineSuffix, 0, MasculineSuffix.Length) != 0)
            { reason = "sem sufixo ' Aplicado' no fim"; return incoming; }
            string prefix = incoming.Substring(0, cut - MasculineSuffix.Length);
            string tail = tags == 0 ? string.Empty : incoming.Substring(cut);
            int margin = LeadingOpeningTags(prefix);
            string markup = prefix.Substring(0, margin);
            string name = prefix.Substring(margin);
            string stack = string.Empty;
            int digits = name.Length;
            while (digits > 0 && name[digits - 1] >= '0' && name[digits - 1] <= '9') digits--;
            // Only a trailing " xN" or " XN" counts as a stack. Digits without the x, or an x with
            // no space before it, stay in the name.
            if (digits < name.Length && digits >= 2 && name[digits - 2] == ' ' &&
                (name[digits - 1] == 'x' || name[digits - 1] == 'X'))
            {
                stack = name.Substring(digits - 2);
                name = name.Substring(0, digits - 2);
            }
            // Tags left inside the name mean the markup could not be peeled off cleanly, so the
            // text is kept.
            if (name.IndexOf('<') >= 0 || name.IndexOf('>') >= 0) { reason = "markup interna"; return incoming; }
            if (!Feminine.Contains(name)) { reason = "nome fora da tabela"; return incoming; }
            reason = "feminino:" + name;
            return markup + name + stack + FeminineSuffix + tail;
        }

        static int TrailingClosingTags(string text)
        {
            int chars = 0;
            // For "A</i></b>" the result is 8. A tag that does not start with "</", or is shorter
            // than four characters, ends the scan.
            while (chars < text.Length && text[text.Length - 1 - chars] == '>')
            {
                int open = text.LastIndexOf('<', text.Length - 1 - chars);
                if (open < 0) break;
                string tag = text.Substring(open, text.Length - chars - open);
                if (!tag.StartsWith("</", StringComparison.Ordinal) || tag.Length < 4) break;
                chars += tag.Length;
            }
            return chars;
        }

        static int LeadingOpeningTags(string text)
        {
            int at = 0;
            // Returns the index just past the last leading tag; an unclosed '<' stops the scan
            // there.
            while (at < text.Length && text[at] == '<')
            {
                int close = text.IndexOf('>', at + 1);
                if (close < 0 || close + 1 <= at + 1) break;
                at = close + 1;
            }
            return at;
        }

        /// <summary>
        /// Ordinal lookup, so the accented spelling must match exactly.
        /// </summary>
        internal static readonly HashSet<string> Feminine = new HashSet<string>(StringComparer.Ordinal)
        {
            "Resistência ao Controle", "Proteção Elemental", "Terra Ardente", "Terra Sagrada",
            "Fúria de Batalha", "Maldição", "Fratura", "Nuvem de Fumaça", "Aura do Conquistador",
            "Aura de Energia", "Aura do Xamã"
        };
    }
}
