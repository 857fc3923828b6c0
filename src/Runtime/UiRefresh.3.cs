/*
 * When the game language is Brazilian Portuguese and some keys changed, UiRefresh reads
 * OptionsManager's private OriginalTextValues map by reflection. It then re-localizes the entries
 * RefreshPlan.Select picks and returns how many calls succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BetterPortuguese.Core;
using UnityEngine;
namespace BetterPortuguese.Runtime;

internal static class UiRefresh
{
    private static FieldInfo originals;

    public static int Apply(ISet<string> changed, OnceLog log)
    {
        if (OptionsManager.CurrentLanguage != LanguageChoice.BrazilianPortuguese || changed.Count == 0) return 0;
        // The lookup is cached; a failed lookup resets it to null, so every later call retries and
        // throws again.
        if (originals == null)
        {
            originals = typeof(OptionsManager).GetField("OriginalTextValues", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (originals == null || originals.FieldType != typeof(Dictionary<TextOrTMPText, string>))
            { originals = null; throw new MissingFieldException("OptionsManager.OriginalTextValues dictionary unavailable; reopen UI to refresh."); }
        }
        var dictionary = (Dictionary<TextOrTMPText, string>)originals.GetValue(null); if (dictionary == null) return 0;
        int count = 0;
        foreach (KeyValuePair<TextOrTMPText, string> item in RefreshPlan.Select(dictionary, changed))
        {
            // Skips targets whose GameObject is gone. A failure on one target is logged, and the
            // loop goes on without counting it.
            try { if (item.Key == null || item.Key.GameObject == null) continue; OptionsManager.LocalizeUIText(item.Key); count++; }
            catch (Exception exception) { log?.Write("Refresh de texto aprovado preservou demais alvos: " + exception.GetType().Name); }
        }
        return count;
    }
}
