/*
 * Three Harmony postfixes rewrite visible TMP text after the game sets it: event effect lines
 * after PopulateResultEffects and SetEventAction, and node labels after the NodeType setter. A
 * string is replaced only when the whole text is a key in its table. When diagnostics are on, each
 * unmatched non-empty string is logged once through the shared _seen set, with node labels
 * prefixed "nav:". Every hook catches its own exceptions and logs a warning, leaving the text as
 * the game set it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
namespace BetterPortuguese.Runtime {

/// <summary>Correcoes de texto de efeitos de evento/recompensa e de rotulos de no de navegacao.
/// Tabelas manuais pequenas, comparacao ordinal; sem fallback.
/// Re-aplica a tabela apos cada populacao e apos EventResultEffect.SetEventAction.</summary>
internal static class EventEffectText
{
    /// <summary>
    /// Keys must equal the entire displayed text, including case and spacing, so "reroll a skill"
    /// would not match.
    /// </summary>
    private static readonly Dictionary<string, string> Fixes = new(StringComparer.Ordinal)
    {
        ["Reroll a skill"] = "Role novamente uma habilidade",
        ["Level up Fortunes"] = "Aumente o nível das suas Fortunas",
    };
    // Rotulos de no no grafo de navegacao.
    private static readonly Dictionary<string, string> Baloes = new(StringComparer.Ordinal)
    {
        ["Battle"] = "Batalhar",
        ["Hard Battle"] = "Batalha Difícil",
        ["Rest"] = "Descanso",
    };

    private static ManualLogSource _log;
    private static bool _diag;
    /// <summary>
    /// Shared by both logging paths; the "nav:" prefix keeps a node label from hiding an effect
    /// line with the same text.
    /// </summary>
    private static readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public static void Install(Harmony harmony, System.Func<bool> diagnostico, ManualLogSource log)
    {
        _log = log;
        try
        {
            // All three patches share one try: if a later one fails, earlier ones stay installed,
            // and _diag stays false because it is set after them.
            harmony.Patch(
                AccessTools.Method(typeof(EventOptionSelectionItem), nameof(EventOptionSelectionItem.PopulateResultEffects)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), nameof(AfterPopulate))));
            harmony.Patch(
                AccessTools.Method(typeof(EventResultEffect), nameof(EventResultEffect.SetEventAction)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), nameof(AfterSetAction))));
            harmony.Patch(
                AccessTools.Method(typeof(NavNodeVotingButton), "set_NodeType"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(EventEffectText), nameof(AfterNodeType))));
            // Read once here, so changing the setting later does not affect logging.
            _diag = diagnostico != null && diagnostico();
            log?.LogInfo("BetterPortuguese: traducao das linhas de efeito de evento registrada (" + Fixes.Count + " regras).");
        }
        catch (Exception x)
        {
            log?.LogWarning("BetterPortuguese: linhas de efeito de evento NAO traduzidas: " + x.GetType().Name + ": " + x.Message);
        }
    }

    private static void AfterPopulate(EventOptionSelectionItem __instance)
    {
        try
        {
            // Each option has three effect slots, and Apply skips any slot that is null or empty.
            Apply(__instance.SingleActionEffectText);
            Apply(__instance.SuccessEffectText);
            Apply(__instance.FailureEffectText);
        }
        catch (Exception x) { _log?.LogWarning("BetterPortuguese: efeito de evento preservado: " + x.GetType().Name); }
    }

    private static void AfterSetAction(EventResultEffect __instance)
    {
        try { Apply(__instance); }
        catch (Exception x) { _log?.LogWarning("BetterPortuguese: efeito de evento preservado: " + x.GetType().Name); }
    }

    private static void AfterNodeType(NavNodeVotingButton __instance)
    {
        try
        {
            var t = __instance == null ? null : __instance.NodeTypeText;
            if (t == null) return;
            string cur = t.text;
            if (string.IsNullOrEmpty(cur)) return;
            // The match is exact, so an already translated label is not a key and is left alone on
            // later calls.
            if (Baloes.TryGetValue(cur, out var pt)) t.text = pt;
            else if (_diag && _seen.Add("nav:" + cur)) _log?.LogInfo("BP-TEXTO: rotulo de no sem traducao: '" + cur + "'");
        }
        catch (Exception x) { _log?.LogWarning("BetterPortuguese: rotulo de no preservado: " + x.GetType().Name); }
    }

    /// <summary>
    /// Shared by both effect hooks. The Portuguese values are not themselves keys, so running Apply
    /// again on replaced text does not change it.
    /// </summary>
    private static void Apply(EventResultEffect effect)
    {
        var text = effect == null ? null : effect.EffectText;
        if (text == null) return;
        string cur = text.text;
        if (string.IsNullOrEmpty(cur)) return;
        if (Fixes.TryGetValue(cur, out var fixedText)) { text.text = fixedText; return; }
        if (_diag && _seen.Add(cur)) _log?.LogInfo("BP-EVENTO: linha sem traducao: '" + cur + "'");
    }
}
}
