/*
 * The JSON pieces the data files are read with. StrictJson parses one JSON text into plain values:
 * Dictionary<string, object>, List<object>, string, bool, null, long for whole numbers and double
 * for the rest. Anything outside RFC 8259, a repeated key or trailing content throws
 * FormatException. JsonShape checks the type and field set of a parsed value, so a data file of
 * the wrong shape fails with FormatException too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BetterPortuguese.Core
{
    /// <summary>Which localization the plug-in serves: the corrected snapshot or the game's own.</summary>
    internal enum Conjunto { Original, Corrigido }

    /// <summary>
    /// Recursive-descent parser: each helper takes the text and a shared cursor by ref, reads one
    /// construct and leaves the cursor just past it, so the caller goes on from there.
    /// </summary>
    internal static class StrictJson
    {
        /// <summary>
        /// Reads exactly one value with optional surrounding whitespace: "  1  " gives 1L, while "1
        /// 2" throws at the position of the 2.
        /// </summary>
        public static object Parse(string json)
        {
            if (json == null) throw new FormatException("JSON nulo");
            int at = 0;
            var value = Value(json, ref at);
            Space(json, ref at);
            if (at != json.Length) throw new FormatException("Conteudo apos o JSON na posicao " + at);
            return value;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; any other, such as a non-breaking
        /// space, is left for the caller and fails there.
        /// </summary>
        static void Space(string s, ref int at) { while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++; }

        static FormatException Error(string what, int at) => new FormatException(what + " na posicao " + at);

        static object Value(string s, ref int at)
        {
            Space(s, ref at);
            if (at >= s.Length) throw Error("Fim inesperado", at);
            switch (s[at])
            {
                case '{': return Object(s, ref at);
                case '[': return Array(s, ref at);
                case '"': return Text(s, ref at);
                case 't': return Word(s, ref at, "true", true);
                case 'f': return Word(s, ref at, "false", false);
                case 'n': return Word(s, ref at, "null", null);
                // Anything not opening an object, array, string or literal goes to Number, which
                // fails with "Valor invalido" unless it starts with '-' or a digit.
                default: return Number(s, ref at);
            }
        }

        static object Word(string s, ref int at, string word, object value)
        {
            // Compares word.Length characters from the cursor, so a cut-off "tru" at the end fails
            // here, while "truex" passes and fails in the caller on the 'x'.
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) throw Error("Valor invalido", at);
            at += word.Length; return value;
        }

        static Dictionary<string, object> Object(string s, ref int at)
        {
            // Ordinal keys: "Key" and "key" are two distinct fields.
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            at++; Space(s, ref at);
            // Only a brace right after the opening one gives an empty object; after a comma a key
            // is required, so {"a":1,} fails with "Chave esperada".
            if (at < s.Length && s[at] == '}') { at++; return result; }
            while (true)
            {
                Space(s, ref at);
                if (at >= s.Length || s[at] != '"') throw Error("Chave esperada", at);
                int keyAt = at;
                string key = Text(s, ref at);
                Space(s, ref at);
                if (at >= s.Length || s[at] != ':') throw Error("':' esperado", at);
                at++;
                // Checked before the value is parsed, and the error points at the repeated key's
                // opening quote.
                if (result.ContainsKey(key)) throw Error("Chave repetida '" + key + "'", keyAt);
                result.Add(key, Value(s, ref at));
                Space(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                if (at < s.Length && s[at] == '}') { at++; return result; }
                throw Error("',' ou '}' esperado", at);
            }
        }

        static List<object> Array(string s, ref int at)
        {
            var result = new List<object>();
            at++; Space(s, ref at);
            if (at < s.Length && s[at] == ']') { at++; return result; }
            while (true)
            {
                // Value skips leading whitespace itself, so "[ 1 , 2 ]" needs no extra skip before
                // each element.
                result.Add(Value(s, ref at));
                Space(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                if (at < s.Length && s[at] == ']') { at++; return result; }
                throw Error("',' ou ']' esperado", at);
            }
        }

        /// <summary>
        /// Entered on the opening quote, which is skipped; returns at the first unescaped closing
        /// quote with the cursor after it.
        /// </summary>
        static string Text(string s, ref int at)
        {
            var sb = new StringBuilder();
            at++;
            while (true)
            {
                if (at >= s.Length) throw Error("Texto sem fim", at);
                char c = s[at++];
                if (c == '"') return sb.ToString();
                // Raw characters below U+0020, tab and newline included, must be escaped in JSON
                // text.
                if (c < ' ') throw Error("Caractere de controle no texto", at - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (at >= s.Length) throw Error("Escape sem fim", at);
                char e = s[at++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Exactly four hex digits must follow; each escape gives one UTF-16 char,
                        // so a surrogate pair written as two escapes rebuilds the character.
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code)) throw Error("Escape \\u invalido", at);
                        sb.Append((char)code); at += 4; break;
                    default: throw Error("Escape invalido", at - 1);
                }
            }
        }

        /// <summary>
        /// JSON number grammar: optional minus, a lone 0 or digits not starting with 0, optional
        /// fraction and exponent. "01" reads only the 0, leaving the 1 for the caller to reject;
        /// "+1" and "-" fail here.
        /// </summary>
        static object Number(string s, ref int at)
        {
            int start = at;
            if (at < s.Length && s[at] == '-') at++;
            if (at < s.Length && s[at] == '0') at++;
            else if (at < s.Length && s[at] >= '1' && s[at] <= '9') Digits(s, ref at);
            else throw Error("Valor invalido", start);
            bool whole = true;
            if (at < s.Length && s[at] == '.') { at++; whole = false; if (!Digits(s, ref at)) throw Error("Fracao sem digitos", at); }
            if (at < s.Length && (s[at] == 'e' || s[at] == 'E'))
            {
                at++; whole = false;
                if (at < s.Length && (s[at] == '+' || s[at] == '-')) at++;
                if (!Digits(s, ref at)) throw Error("Expoente sem digitos", at);
            }
            string text = s.Substring(start, at - start);
            // Only text without fraction or exponent that fits a long becomes one: "42" gives 42L,
            // "42.0" and "4e1" give doubles, and "9223372036854775808" overflows long and becomes
            // a double.
            if (whole && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer)) return integer;
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static bool Digits(string s, ref int at)
        {
            int start = at;
            while (at < s.Length && s[at] >= '0' && s[at] <= '9') at++;
            return at > start;
        }
    }

    internal static class JsonShape
    {
        /// <summary>
        /// A JSON null or any non-object value throws.
        /// </summary>
        public static Dictionary<string, object> Object(object value) => value as Dictionary<string, object> ?? throw new FormatException("Objeto JSON esperado");

        public static List<object> Array(object value) => value as List<object> ?? throw new FormatException("Lista JSON esperada");

        public static string Text(object value, bool allowNull)
        {
            // null passes only with allowNull; otherwise it fails like any non-string.
            if (value == null && allowNull) return null;
            return value as string ?? throw new FormatException("Texto JSON esperado");
        }

        public static int Int(object value)
        {
            // Values outside int range, and any double such as 1.0, are refused rather than
            // truncated.
            if (value is long n && n >= int.MinValue && n <= int.MaxValue) return (int)n;
            if (value is int i) return i;
            throw new FormatException("Inteiro JSON esperado");
        }

        public static bool Bool(object value) => value is bool b ? b : throw new FormatException("Booleano JSON esperado");

        /// <summary>The object must have exactly these fields, no more and no fewer.</summary>
        public static void Fields(Dictionary<string, object> value, params string[] names)
        {
            // With distinct names, equal counts plus every name present means the keys are exactly
            // the names, in any order.
            if (value.Count != names.Length || !names.All(value.ContainsKey))
                throw new FormatException("Campos esperados: " + string.Join(", ", names) + "; recebidos: " + string.Join(", ", value.Keys));
        }

        /// <summary>Deep equality of parsed values; object fields compare regardless of order.</summary>
        public static bool Equal(object a, object b)
        {
            // Counts must match and each key must exist on both sides with deeply equal values.
            if (a is Dictionary<string, object> x && b is Dictionary<string, object> y)
                return x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out var other) && Equal(kv.Value, other));
            // Lists compare in order; the count check comes first because Zip stops at the shorter
            // list and would hide extra items.
            if (a is List<object> p && b is List<object> q)
                return p.Count == q.Count && p.Zip(q, Equal).All(same => same);
            // Leaves use object.Equals, which also compares the boxed type: 1L and 1.0 differ,
            // while two nulls are equal.
            return Equals(a, b);
        }
    }
}
