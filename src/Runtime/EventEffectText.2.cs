/*
 * Replaces known English event-effect lines and map-node labels with Portuguese after the game
 * fills them in. Three Harmony postfixes feed exact-match lookups: event options and single result
 * effects go through Apply with the Fixes table, and node voting buttons use the Baloes table.
 * Unmatched text is left unchanged. When diagnostics were on at install time, each distinct
 * unmatched string is logged once through a shared seen-set.
 */
using System;
using System.Collections.Generic;

using BepInEx.Logging;

using HarmonyLib;

using TMPro;

using UnityEngine;

namespace BetterPortuguese.Runtime
{
    // Traduz as linhas de efeito de opções de evento e os rótulos dos nós do mapa que
    // permanecem em inglês. Textos não listados são preservados.
    internal static class EventEffectText
    {
        /// <summary>
        /// Keys are the exact English text including case; with ordinal comparison, any extra space
        /// or punctuation misses.
        /// </summary>
        private static readonly Dictionary<string, string> Fixes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Reroll a skill", "Rerolar uma habilidade" },
            { "Level up Fortunes", "Aumente o nível das suas Fortunas" },
        };

        private static readonly Dictionary<string, string> Baloes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Battle", "Batalhar" },
            { "Hard Battle", "Batalha Difícil" },
            { "Rest", "Descanso" },
        };

        /// <summary>
        /// Strings already logged as untranslated; node labels are stored with a "nav:" prefix so
        /// they never collide with effect lines.
        /// </summary>
        private static readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        private static ManualLogSource _log;
        private static bool _diag;

        public static void Install(Harmony harmony, Func<bool> diagnostico, ManualLogSource log)
        {
            _log = log;
            try
            {
                // The three patches share one try. If a lookup or patch fails, the patches after
                // it are not applied and the warning reports the exception.
                harmony.Patch(
                    AccessTools.Method(typeof(EventOptionSelectionItem), "PopulateResultEffects"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), "AfterPopulate")));
                harmony.Patch(
                    AccessTools.Method(typeof(EventResultEffect), "SetEventAction"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), "AfterSetAction")));
                harmony.Patch(
                    AccessTools.Method(typeof(NavNodeVotingButton), "set_NodeType"),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), "AfterNodeType")));

                // Diagnostic mode is read once here and never re-evaluated.
                _diag = diagnostico != null && diagnostico();
                if (log != null)
                {
                    log.LogInfo("BetterPortuguese: traducao das linhas de efeito de evento registrada ("
                        + Fixes.Count + " regras).");
                }
            }
            catch (Exception exc)
            {
                if (log != null)
                {
                    log.LogWarning("BetterPortuguese: linhas de efeito de evento NAO traduzidas: "
                        + exc.GetType().Name + ": " + exc.Message);
                }
            }
        }

        /// <summary>
        /// An option can show a single, a success and a failure effect; Apply handles each one on
        /// its own and skips missing ones.
        /// </summary>
        private static void AfterPopulate(EventOptionSelectionItem __instance)
        {
            try
            {
                Apply(__instance.SingleActionEffectText);
                Apply(__instance.SuccessEffectText);
                Apply(__instance.FailureEffectText);
            }
            catch (Exception exc)
            {
                if (_log != null)
                {
                    _log.LogWarning("BetterPortuguese: efeito de evento preservado: " + exc.GetType().Name);
                }
            }
        }

        private static void AfterSetAction(EventResultEffect __instance)
        {
            try
            {
                Apply(__instance);
            }
            catch (Exception exc)
            {
                if (_log != null)
                {
                    _log.LogWarning("BetterPortuguese: efeito de evento preservado: " + exc.GetType().Name);
                }
            }
        }

        private static void AfterNodeType(NavNodeVotingButton __instance)
        {
            try
            {
                if (__instance == null || __instance.NodeTypeText == null)
                {
                    return;
                }
                string current = __instance.NodeTypeText.text;
                if (string.IsNullOrEmpty(current))
                {
                    return;
                }
                string translated;
                // The Portuguese value is not itself a key, so a second call on the same label
                // leaves it as it is.
                if (Baloes.TryGetValue(current, out translated))
                {
                    __instance.NodeTypeText.text = translated;
                }
                else if (_diag && _seen.Add("nav:" + current))
                {
                    _log?.LogInfo("BP-TEXTO: rotulo de no sem traducao: '" + current + "'");
                }
            }
            catch (Exception exc)
            {
                if (_log != null)
                {
                    _log.LogWarning("BetterPortuguese: rotulo de no preservado: " + exc.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Reads the effect's TMP text; a null effect, a missing text component or an empty string
        /// returns without logging.
        /// </summary>
        private static void Apply(EventResultEffect effect)
        {
            TMP_Text text = effect != null ? effect.EffectText : null;
            if (text == null || string.IsNullOrEmpty(text.text))
            {
                return;
            }
            string current = text.text;
            string translated;
            if (Fixes.TryGetValue(current, out translated))
            {
                text.text = translated;
            }
            else if (_diag && _seen.Add(current))
            {
                _log?.LogInfo("BP-EVENTO: linha sem traducao: '" + current + "'");
            }
        }
    }
}
