/*
 * Re-localizes live interface texts after text keys change, so the change shows without reopening
 * the UI. It reaches the game's private static OriginalTextValues map by reflection and lets
 * RefreshPlan.Select pick the entries affected by the changed keys. It calls
 * OptionsManager.LocalizeUIText on each and returns how many it refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using UnityEngine;

using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime
{
    // Reapply localization to the live texts selected by the refresh plan for the changed keys.
    internal static class UiRefresh
    {
        /// <summary>
        /// Cached after the first successful lookup, and reset to null when the field has an
        /// unexpected type, so the next call looks it up again.
        /// </summary>
        private static FieldInfo originals;
        public static int Apply(ISet<string> changed, OnceLog log)
        {
            if (OptionsManager.CurrentLanguage != LanguageChoice.Portuguese || changed.Count == 0)
            {
                return 0;
            }
            // Resolve the private field lazily; an unexpected shape is refused.
            if (originals == null)
            {
                originals = typeof(OptionsManager).GetField(
                    "OriginalTextValues",
                    BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                // The field must have exactly this type; otherwise the exception goes to the
                // caller.
                if (originals == null || originals.FieldType != typeof(Dictionary<TextOrTMPText, string>))
                {
                    originals = null;
                    throw new MissingFieldException("OptionsManager.OriginalTextValues dictionary unavailable; reopen UI to refresh.");
                }
            }
            Dictionary<TextOrTMPText, string> map = (Dictionary<TextOrTMPText, string>)originals.GetValue(null);
            if (map == null)
            {
                return 0;
            }
            int refreshed = 0;
            foreach (KeyValuePair<TextOrTMPText, string> pair in RefreshPlan.Select(map, changed))
            {
                try
                {
                    // Unset targets are skipped, as are destroyed ones, since Unity's overloaded
                    // null check treats a destroyed GameObject as null.
                    if (pair.Key == null || pair.Key.GameObject == null)
                    {
                        continue;
                    }
                    OptionsManager.LocalizeUIText(pair.Key);
                    refreshed++;
                }
                catch (Exception exc)
                {
                    // A failing target is logged and the loop continues with the rest, so the
                    // returned count covers only successful calls.
                    log?.Write("Refresh de texto aprovado preservou demais alvos: " + exc.GetType().Name);
                }
            }
            return refreshed;
        }
    }
}
