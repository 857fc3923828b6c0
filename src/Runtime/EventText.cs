/*
 * The texts EventEffectText rewrites: two manual event-effect lines, the difficulty names the game
 * writes from its enum, and three map-node labels. Exact ordinal matches only; anything else comes
 * back unchanged with reason "linha sem traducao". Nothing changes unless Composition.Enabled
 * allows it (settings, Ativo, Conjunto and the language).
 */
using System;
using System.Collections.Generic;
using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime
{
    internal static class EventText
    {
        /// <summary>Difficulty as the game names it in an effect line (the enum's own names).</summary>
        internal enum Difficulty { Easy, Normal, Hard }

        static readonly Dictionary<string, string> Manual = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Reroll a skill", "Role novamente uma habilidade" },
            { "Level up Fortunes", "Aumente o nível das suas Fortunas" },
        };

        static readonly Dictionary<Difficulty, string> Difficulties = new Dictionary<Difficulty, string>
        {
            { Difficulty.Easy, "Fácil" }, { Difficulty.Normal, "Normal" }, { Difficulty.Hard, "Difícil" },
        };

        static readonly Dictionary<string, string> NodeLabels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Battle", "Batalhar" },
            { "Hard Battle", "Batalha Difícil" },
            { "Rest", "Descanso" },
        };

        public static string Line(string text, bool portuguese, Settings settings, out string reason)
        {
            if (text == null) { reason = "texto nulo"; return text; }
            if (!Composition.Enabled(settings, portuguese, out reason)) return text;
            if (Manual.TryGetValue(text, out var manual)) return manual;
            foreach (var pair in Difficulties) if (pair.Key.ToString() == text) return pair.Value;
            reason = "linha sem traducao";
            return text;
        }

        public static string NodeLabel(string text, bool portuguese, Settings settings, out string reason)
        {
            if (text == null) { reason = "texto nulo"; return text; }
            if (!Composition.Enabled(settings, portuguese, out reason)) return text;
            if (NodeLabels.TryGetValue(text, out var label)) return label;
            reason = "linha sem traducao";
            return text;
        }
    }
}
