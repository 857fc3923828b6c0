/*
 * Re-runs the game's UI localization on recorded text components and returns how many it reached.
 * It does so only for Brazilian Portuguese and only for entries RefreshPlan.Select picks, and it
 * reads the private dictionary by reflection with the field cached after the first good lookup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime
{
    // Re-localizes UI texts recorded in OptionsManager.OriginalTextValues
    // whose keys are in the changed set.
    internal static class UiRefresh
    {
        /// <summary>
        /// Cached reflection handle for OptionsManager's private static dictionary; it stays null
        /// until a lookup succeeds.
        /// </summary>
        static FieldInfo originals;

        /// <summary>
        /// changed must not be null. Returns 0 without touching anything when the language is not
        /// Brazilian Portuguese, when changed is empty or when the dictionary is null. A missing
        /// field or one of another type resets the cache and throws, so the next call looks it up
        /// again.
        /// </summary>
        public static int Apply(ISet<string> changed, OnceLog log)
        {
            if (OptionsManager.CurrentLanguage !=
                LanguageChoice.BrazilianPortuguese) return 0;
            if (changed.Count == 0) return 0;
            if (originals == null)
            {
                originals = typeof(OptionsManager).GetField(
                    "OriginalTextValues",
                    BindingFlags.DeclaredOnly | BindingFlags.NonPublic |
                    BindingFlags.Static
                );
                if (originals == null || originals.FieldType !=
                    typeof(Dictionary<TextOrTMPText, string>))
                {
                    originals = null;
                    throw new MissingFieldException(
                        "OptionsManager.OriginalTextValues dictionary unavailable; reopen UI to refresh."
                    );
                }
            }
            var map = (Dictionary<TextOrTMPText, string>)originals.GetValue(null);
            if (map == null) return 0;
            int visible = 0;
            foreach (var pair in RefreshPlan.Select(map, changed))
            {
                try
                {
                    // The object cast tests the key reference itself. Keys whose GameObject
                    // compares equal to null are skipped and not counted.
                    if ((object)pair.Key == null || pair.Key.GameObject == null)
                        continue;
                    OptionsManager.LocalizeUIText(pair.Key);
                    visible++;
                }
                catch (Exception error)
                {
                    if (log != null) log.Write(
                        "Refresh de texto aprovado preservou demais alvos: " +
                        error.GetType().Name
                    );
                }
            }
            return visible;
        }
    }
}
