/*
 * Resolves game methods by exact name, signature and parameter names, and converts between the
 * game's LocalizationEntry and the catalog's Entry. Plugin passes Equal and Clone to the overlay
 * and uses ListTarget for its lookup hook.
 */
using System;
using System.Reflection;
using BetterPortuguese.Core;

namespace BetterPortuguese.Runtime {
    // Binding explicito evita depender de overload arbitrario de Harmony; todo nome/assinatura
    // medido fica aqui para renomeacao futura virar falha de overlay, nao crash.
    internal static class Bindings {
        /// <summary>
        /// DeclaredOnly limits lookups to members declared on the type itself, excluding inherited
        /// ones.
        /// </summary>
        private const BindingFlags DeclaredMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Returns only a non-generic method with the exact parameter types, static-ness and return
        /// type. Anything else throws MissingMethodException, which the install paths catch.
        /// </summary>
        public static MethodInfo Exact(Type type, string name, Type result, bool isStatic, params Type[] parameters) {
            var m = type.GetMethod(name, (isStatic ? BindingFlags.Static : BindingFlags.Instance) | DeclaredMembers, null, parameters, null);
            if (m == null || m.IsStatic != isStatic || m.ReturnType != result || m.ContainsGenericParameters) throw new MissingMethodException(type.FullName, name);
            return m;
        }
        public static MethodInfo ListTarget() {
            var m = Exact(typeof(OptionsManager), "GetLocalizationEntryList", typeof(System.Collections.Generic.List<LocalizationEntry>), true, typeof(string), typeof(LanguageChoice), typeof(bool));
            var p = m.GetParameters();
            string[] names = { "original", "languageChoice", "fallbackToTranslatorKey" };
            // ListPostfix binds these arguments by name, so a renamed parameter is rejected before
            // patching.
            for (int i = 0; i < names.Length; i++) if (p[i].Name != names[i]) throw new MissingMethodException("Localization parameter names changed");
            return m;
        }
        /// <summary>
        /// Field-by-field comparison against the baseline, with gender compared as its integer
        /// value; a null game entry never matches.
        /// </summary>
        public static bool Equal(LocalizationEntry game, Entry baseline) {
            return game != null && game.Value == baseline.Value && game.Key == baseline.Key && game.TranslatorKey == baseline.TranslatorKey && game.Feminine == baseline.Feminine && game.Masculine == baseline.Masculine && game.Neutral == baseline.Neutral && (int)game.LanguageGender == baseline.LanguageGender && game.CanBeGendered == baseline.CanBeGendered && game.NeedsGenderInfo == baseline.NeedsGenderInfo;
        }
        /// <summary>
        /// Builds a fresh game entry from the baseline, casting the integer gender back to the
        /// enum.
        /// </summary>
        public static LocalizationEntry Clone(Entry entry) { return new LocalizationEntry { Value = entry.Value, Key = entry.Key, TranslatorKey = entry.TranslatorKey, Feminine = entry.Feminine, Masculine = entry.Masculine, Neutral = entry.Neutral, LanguageGender = (LanguageGender)entry.LanguageGender, CanBeGendered = entry.CanBeGendered, NeedsGenderInfo = entry.NeedsGenderInfo }; }
    }
}
