/*
 * Parses a registry of text rules for another add-on's tooltip lines and uses it to rewrite that
 * add-on's English additions into Portuguese. ModCatalog validates the registry's identity and the
 * uniqueness of its rules. Each Rule compiles its source template into anchored regexes whose
 * typed slots capture numbers or game text. TryWhole, TryNote and TryAura try the rules of one
 * kind, longest source first, against a whole string, a run of notes or an aura line. ModText
 * walks the colored spans of a tooltip, sends note, aura and skill bodies through those methods,
 * and attaches translated suffixes to already localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace BetterPortuguese.Core
{
    internal sealed class ModCatalog
    {
        public const string BetterTooltipsGuid = "com.obberix.bettertooltips";
        public const string BetterTooltipsVersion = "0.1.6";
        public IReadOnlyList<Rule> Rules { get; }
        public int Count => Rules.Count;
        /// <summary>
        /// True only when the settings exist, are valid and active, use the corrected variant, have
        /// IntegrateMods on, and the game shows Portuguese.
        /// </summary>
        public static bool Enabled(Settings s, bool portuguese) => s != null && s.Valid && s.Active && s.Variant == Conjunto.Corrigido && s.IntegrateMods && portuguese;
        private ModCatalog(string json)
        {
            var root = JsonShape.Object(StrictJson.Parse(json));
            JsonShape.Fields(root, "schemaVersion", "locale", "modGuid", "modVersion", "records");
            // Schema 1, locale pt-BR and this exact add-on id and version are all required; any
            // other registry is rejected with FormatException.
            if (JsonShape.Int(root["schemaVersion"]) != 1 || JsonShape.Text(root["locale"], false) != "pt-BR" || JsonShape.Text(root["modGuid"], false) != BetterTooltipsGuid || JsonShape.Text(root["modVersion"], false) != BetterTooltipsVersion) throw new FormatException("Invalid mod registry identity/version");
            var rules = JsonShape.Array(root["records"]).Select(x => new Rule(JsonShape.Object(x))).ToList();
            // Rejects an empty list, a repeated Id, or two rules with the same Kind and Source.
            // The NUL joiner keeps kind "a" with source "bc" apart from kind "ab" with source "c".
            if (rules.Count == 0 || rules.Select(r => r.Id).Distinct().Count() != rules.Count || rules.Select(r => r.Kind + "\0" + r.Source).Distinct().Count() != rules.Count) throw new FormatException("Empty/duplicate mod registry");
            Rules = rules.AsReadOnly();
        }
        public static ModCatalog Parse(string json) => new ModCatalog(json);
        /// <summary>
        /// Rules are tried longest Source first, so a specific template beats a shorter one that
        /// also matches. On failure the output keeps the input.
        /// </summary>
        public bool TryWhole(string kind, string input, Func<string, string> localize, out string output)
        {
            output = input;
            if (input == null) return false;
            foreach (var r in Rules.Where(r => r.Kind == kind).OrderByDescending(r => r.Source.Length))
                if (r.Match(input, 0, localize, out var length, out var result, true) && length == input.Length) { output = result; return true; }
            return false;
        }
        /// <summary>
        /// Each non-space position must start a note rule whose match ends at the text end or
        /// before whitespace. Whitespace is copied as is. If any position has no fitting rule, the
        /// whole call fails and nothing is partly translated.
        /// </summary>
        public bool TryNote(string input, Func<string, string> localize, out string output)
        {
            output = input;
            if (input == null || input.Length > 32768) return false;
            var sb = new StringBuilder(input.Length);
            int i = 0; var rules = Rules.Where(r => r.Kind == "note").OrderByDescending(r => r.Source.Length).ToArray();
            while (i < input.Length)
            {
                if (char.IsWhiteSpace(input[i])) { sb.Append(input[i++]); continue; }
                bool done = false;
                // The boundary check stops a rule from matching the start of a word: source "Burn"
                // is refused inside "Burning" because 'i' follows.
                foreach (var r in rules) if (r.Match(input, i, localize, out var len, out var result) && (i + len >= input.Length || char.IsWhiteSpace(input[i + len]))) { sb.Append(result); i += len; done = true; break; }
                if (!done) return false;
            }
            output = sb.ToString(); return true;
        }
        /// <summary>
        /// With "X (total +12.5%)", only "X" is matched as an aura rule and the total suffix is
        /// reattached unchanged.
        /// </summary>
        public bool TryAura(string input, Func<string, string> localize, out string output)
        {
            output = input; string suffix = "";
            var m = Regex.Match(input, @" \(total [+−-]?[0-9]+(?:[.,][0-9]+)?%\)$", RegexOptions.CultureInvariant);
            if (m.Success) { suffix = m.Value; input = input.Substring(0, m.Index); }
            if (!TryWhole("aura", input, localize, out var result)) return false;
            output = result + suffix; return true;
        }
        public sealed class Rule
        {
            public string Id; public string Kind; public string Source; public string Target; public string[] Slots;
            Regex matcher; Regex wholeMatcher;
            public Rule(Dictionary<string, object> row)
            {
                JsonShape.Fields(row, "id", "kind", "source", "ptBR", "slots", "approvalTaskId");
                Id = JsonShape.Text(row["id"], false); Kind = JsonShape.Text(row["kind"], false); Source = JsonShape.Text(row["source"], false); Target = JsonShape.Text(row["ptBR"], false);
                Slots = JsonShape.Array(row["slots"]).Select(x => JsonShape.Text(x, false)).ToArray();
                // Id must be BT plus four digits, approvalTaskId must equal one fixed value, and
                // Kind must be one of the five kinds used by the lookups.
                if (!Regex.IsMatch(Id, "^BT-[0-9]{4}$") || JsonShape.Text(row["approvalTaskId"], false) != "t_2e0fe616" || !new[] { "note", "suffix", "header", "aura", "fragment" }.Contains(Kind) || Source.Length == 0 || Target.Length == 0) throw new FormatException("Invalid BT rule");
                // The target must carry the same sequence of functional tokens as the source, so
                // markup and codes survive translation.
                if (!TokenGuard.Inventory(Source).SequenceEqual(TokenGuard.Inventory(Target), StringComparer.Ordinal)) throw new FormatException("Mod functional tokens changed: " + Id);
                var source = Regex.Matches(Source, @"\{([0-9]+)\}").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).OrderBy(x => x).ToArray();
                var target = Regex.Matches(Target, @"\{([0-9]+)\}").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).OrderBy(x => x).ToArray();
                // Sorted placeholder indices must be exactly 0 to Slots.Length-1 in both source
                // and target. With two slots, "{1} of {0}" passes, while "{0} {2}" or a repeated
                // "{0}" throws.
                if (!source.SequenceEqual(Enumerable.Range(0, Slots.Length)) || !target.SequenceEqual(source)) throw new FormatException("Invalid template slots: " + Id);
                var pattern = Regex.Escape(Source);
                for (int i = 0; i < Slots.Length; i++)
                {
                    const string Number = @"[+−-]?[0-9]+(?:[.,][0-9]+)?";
                    // number allows a sign and one decimal part. richNumber also allows it inside
                    // a six-hex color tag. gameText and opaque lazily take 1–512 or 1–8192
                    // characters with no tags or line breaks, so the literal text that follows
                    // decides where the slot ends.
                    string expr = Slots[i] == "number" ? Number : Slots[i] == "richNumber" ? @"(?:<color=#[0-9A-Fa-f]{6}>" + Number + @"</color>|" + Number + ")" : Slots[i] == "gameText" ? @"[^<>\r\n]{1,512}?" : Slots[i] == "opaque" ? @"[^<>\r\n]{1,8192}?" : throw new FormatException("Unknown slot type");
                    pattern = pattern.Replace(Regex.Escape("{" + i + "}"), "(?<v" + i + ">" + expr + ")");
                }
                // \G pins matcher to the start offset used while scanning notes, and its match ends
                // at whitespace or the text end, so a lazy slot takes the whole word; wholeMatcher
                // must cover the entire string. Both time out after 30 ms, which throws
                // RegexMatchTimeoutException.
                matcher = new Regex(@"\G(?:" + pattern + @")(?=\s|\z)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
                wholeMatcher = new Regex(@"\A(?:" + pattern + @")\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
            }
            /// <summary>
            /// Each placeholder in Target is filled with the capture of the same index. Only
            /// gameText captures pass through localize, and a null localize or a null result keeps
            /// the English capture.
            /// </summary>
            public bool Match(string text, int start, Func<string, string> localize, out int length, out string result, bool whole = false)
            {
                var m = (whole ? wholeMatcher : matcher).Match(text, start); length = m.Success ? m.Length : 0; result = null;
                if (!m.Success) return false;
                result = Regex.Replace(Target, @"\{([0-9]+)\}", token =>
                {
                    int i = int.Parse(token.Groups[1].Value); string v = m.Groups["v" + i].Value;
                    return Slots[i] == "gameText" ? localize?.Invoke(v) ?? v : v;
                });
                return true;
            }
        }
    }
    internal static class ModText
    {
        public const string AuraHeader = "Your active shrine auras:";
        public const string SynergyHeader = "Your skills on this status:";
        const string Number = @"[+−-]?[0-9]+(?:[.,][0-9]+)?";
        static readonly Regex Colors = new Regex(@"<color=#[0-9A-Fa-f]{6}>(?<body>[^<>]*)</color>", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        static readonly Regex AttributeSuffix = new Regex(@" \(<color=#[0-9A-Fa-f]{6}>(?<parts>[^<>\r\n]+)</color>\)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
        static readonly Regex AttributePart = new Regex(@"^(?<number>" + Number + @") (?<label>[^<>\r\n]+)$", RegexOptions.CultureInvariant);
        static readonly Regex ValueSuffix = new Regex(@" \((?:<color=#[0-9A-Fa-f]{6}>)?" + Number + @"(?:</color>)?(?: health for you| health per turn for you|% increased damage right now| damage per turn for you)\)\.$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Text before the first span colored C8B090, or before the span that starts with the aura
        /// header, is the styled part. If it ends in a value or attribute suffix that the original
        /// lacks, that suffix is translated onto localized. The rest of generated is appended
        /// unchanged.
        /// </summary>
        public static string Rebase(ModCatalog map, string original, string localized, string generated, Func<string, string> localize)
        {
            if (generated == null || localized == null || original == null || generated == original) return localized;
            int appendedAt = generated.Length;
            foreach (Match m in Colors.Matches(generated))
                if (m.Value.StartsWith("<color=#C8B090>", StringComparison.Ordinal) || m.Groups["body"].Value.StartsWith(AuraHeader, StringComparison.Ordinal))
                {
                    appendedAt = m.Index;
                    while (appendedAt > 0 && generated[appendedAt - 1] == '\n') appendedAt--;
                    break;
                }
            string styles = generated.Substring(0, appendedAt).TrimEnd();
            string prefix = localized;
            var value = ValueSuffix.Match(styles);
            if (value.Success && !original.EndsWith(value.Value, StringComparison.Ordinal))
            {
                if (!map.TryWhole("suffix", value.Value, localize, out var localizedSuffix)) throw new FormatException("Unknown BT value suffix");
                prefix = localized.TrimEnd();
                // The localized period is dropped because the translated suffix ends the sentence
                // itself.
                if (prefix.EndsWith(".", StringComparison.Ordinal)) prefix = prefix.Substring(0, prefix.Length - 1);
                prefix += localizedSuffix;
            }
            else
            {
                var match = AttributeSuffix.Match(styles);
                if (match.Success && !original.EndsWith(match.Value, StringComparison.Ordinal))
                {
                    string translated = TranslateAttributeList(match.Groups["parts"].Value, localize);
                    prefix = localized.TrimEnd() + match.Value.Replace(match.Groups["parts"].Value, translated);
                }
            }
            return prefix + generated.Substring(appendedAt);
        }
        /// <summary>
        /// "+2 A, -1 B" becomes "+2 " plus localize("A"), then ", -1 " plus localize("B"). A part
        /// that is not a number followed by a label throws.
        /// </summary>
        static string TranslateAttributeList(string input, Func<string, string> localize) => string.Join(", ", input.Split(new[] { ", " }, StringSplitOptions.None).Select(part =>
        {
            var m = AttributePart.Match(part); if (!m.Success) throw new FormatException("Unknown BT attribute suffix"); return m.Groups["number"].Value + " " + localize(m.Groups["label"].Value);
        }));
        /// <summary>
        /// Only tag-free color spans are rewritten, and each keeps its opening tag. A note that
        /// cannot be fully mapped stays in English and is reported through refusal. Null input, or
        /// input over 65536 characters, is returned unchanged.
        /// </summary>
        public static string Translate(ModCatalog map, string input, ISet<string> ownedNotes, Func<string, string> localize, Action<string> refusal)
        {
            if (input == null || input.Length > 65536) return input;
            return Colors.Replace(input, m =>
            {
                var body = m.Groups["body"].Value; string result;
                if (ownedNotes.Contains(body)) { if (!map.TryNote(body, localize, out result)) { refusal?.Invoke("nota BT fora do mapa; bloco preservado"); return m.Value; } }
                else if (body.StartsWith("Your active shrine auras: ", StringComparison.Ordinal)) result = TranslateHeaderList(map, body, AuraHeader, localize, false);
                else if (body.StartsWith("Your skills on this status: ", StringComparison.Ordinal)) result = TranslateHeaderList(map, body, SynergyHeader, localize, true);
                else return m.Value;
                return m.Value.Substring(0, m.Groups["body"].Index - m.Index) + result + "</color>";
            });
        }
        /// <summary>
        /// The header, its space and the final period are stripped, and each "; " item is
        /// translated. A missing period, an untranslated header or an unmapped aura returns the
        /// English body whole.
        /// </summary>
        static string TranslateHeaderList(ModCatalog map, string body, string header, Func<string, string> localize, bool synergy)
        {
            if (!body.EndsWith(".", StringComparison.Ordinal) || !map.TryWhole("header", header, localize, out var h)) return body;
            var items = body.Substring(header.Length + 1, body.Length - header.Length - 2).Split(new[] { "; " }, StringSplitOptions.None);
            var pieces = new List<string>();
            foreach (var raw in items)
            {
                string item;
                if (synergy) item = Synergy(map, raw, localize);
                else if (!map.TryAura(raw, localize, out item)) return body;
                pieces.Add(item);
            }
            return h + " " + string.Join("; ", pieces) + ".";
        }
        static string Fragment(ModCatalog map, string text) => map.TryWhole("fragment", text, null, out var result) ? result : text;
        static string Synergy(ModCatalog map, string item, Func<string, string> localize)
        {
            // For "A + B 15% damage per stack", the names are A and B, the number is 15, the
            // effect is "% damage" and the stack is " per stack". Two fixed effects come from
            // fragment rules; other effects are localized after their "% " or space.
            var m = Regex.Match(item, @"^(?<names>.+) (?<number>" + Number + @")(?<effect>%? [^<>]+?)(?<stack> per stack)?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30)); if (!m.Success) throw new FormatException("Unknown BT synergy layout");
            var names = string.Join(" + ", m.Groups["names"].Value.Split(new[] { " + " }, StringSplitOptions.None).Select(n => localize(n)));
            var effect = m.Groups["effect"].Value;
            effect = effect == "% damage" || effect == "% Max Health" ? Fragment(map, effect) : (effect.StartsWith("% ", StringComparison.Ordinal) ? "% " + localize(effect.Substring(2)) : " " + localize(effect.Substring(1)));
            return names + " " + m.Groups["number"].Value + effect + Fragment(map, m.Groups["stack"].Value);
        }
    }
}
