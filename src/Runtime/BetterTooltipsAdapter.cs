/*
 * Translates text from the tooltip add-on in two places. Around its note-assembly method, the
 * untranslated source is fed in and the result is rebased onto the localized text. Around the
 * game's Tooltip.ShowTooltip, the description is translated before the call and the rendered text
 * again after it. Install hooks only after checking that the add-on is loaded at one exact
 * version, the SHA-256 digest of the assembly defining Tooltip, and the names and signatures of
 * both targets. Any mismatch unpatches everything under Owner and leaves ready false. Every hook
 * consults Enabled, which combines ready, the re-entry counter, the applied Settings and the
 * current language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BetterPortuguese.Core;
using HarmonyLib;

namespace BetterPortuguese.Runtime {
    internal static class BetterTooltipsAdapter {
        /// <summary>
        /// A separate Harmony id, so UnpatchAll(Owner) on failure removes only this adapter's patches.
        /// </summary>
        public const string Owner = "com.obberix.betterportuguese.mods.bettertooltips";
        private static ModCatalog map;
        private static Func<Settings> settings;
        private static OnceLog warnings;
        private static Action<string> info;
        private static ISet<string> notes;
        private static OnceLog diagLog;
        private static bool ready;
        private static bool sourceAlive, displayAlive;
        /// <summary>
        /// Per-thread nesting depth of LocalizeName. While it is above zero, Enabled makes every
        /// hook a silent pass-through, so the game's own localization call cannot re-enter the
        /// translation.
        /// </summary>
        [ThreadStatic] private static int localizing;

        /// <summary>
        /// Reports one adapter only after every check and hook in Install has succeeded.
        /// </summary>
        public static int Count => ready ? 1 : 0;

        // O alvo aprovado e a camada de origem e o exibidor do BT. Nao
        // adicionamos outro tooltip system; se qualquer precondicao ou assinatura mudar,
        // desligamos somente este adaptador e preservamos a base independente.
        public static void Install(ModCatalog catalog, Func<Settings> current, OnceLog limited, Action<string> log) {
            warnings = limited; info = log; settings = current; map = catalog;
            var harmony = new Harmony(Owner);
            try {
                if (!Chainloader.PluginInfos.TryGetValue(ModCatalog.BetterTooltipsGuid, out var bt))
                    throw new InvalidOperationException("BetterTooltips ausente; sem adaptador");
                if (bt.Metadata.Version.ToString() != ModCatalog.BetterTooltipsVersion)
                    throw new InvalidOperationException("versao BT nao homologada: " + bt.Metadata.Version);
                // Compared as a hex digest string; a differing assembly throws and disables the
                // adapter.
                string hash = Resources.Sha256(File.ReadAllBytes(typeof(Tooltip).Assembly.Location));
                if (hash != "c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea")
                    throw new InvalidOperationException("Assembly-CSharp divergente; adaptador recusado (medido " + hash + ", esperado c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea)");
                var locator = bt.Instance.GetType().Assembly.GetType("BetterTooltips.Patches.LocalizePatch", true);
                var source = Bindings.Exact(locator, "AplicarNotasDoFunil", typeof(void), true, typeof(string), typeof(string).MakeByRefType());
                var p = source.GetParameters();
                // The prefix reads the first argument by the name original and the second by
                // position as __1, because that second parameter is itself named __result, a name
                // Harmony reserves for the return value.
                if (p[0].Name != "original" || p[1].Name != "__result") throw new MissingMethodException("BT source arguments changed");
                // The add-on's private set of note texts, later passed to ModText.Translate; a
                // missing or retyped field throws.
                notes = locator.GetField("_conteudosDeNota", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as ISet<string>
                    ?? throw new MissingFieldException("BT note registry changed");
                var display = Bindings.Exact(typeof(Tooltip), "ShowTooltip", typeof(void), false,
                    typeof(string), typeof(string), typeof(UnityEngine.Sprite), typeof(string), typeof(TooltipOffsetInfo),
                    typeof(UnityEngine.Color), typeof(UnityEngine.Vector3?), typeof(bool), typeof(bool), typeof(float),
                    typeof(ControlGlyphInfo?), typeof(string), typeof(bool));
                // DisplayPrefix binds this argument by the name description, so the name is
                // checked as well as the type.
                if (display.GetParameters()[3].Name != "description") throw new MissingMethodException("Tooltip description argument changed");
                Hook(harmony, source, "SourcePrefix", "SourcePostfix", "SourceFinalizer");
                Hook(harmony, display, "DisplayPrefix", "DisplayPostfix", null);
                diagLog = new OnceLog(log, 200);
                ready = true;
                info?.Invoke("BP-MODS: 1 adaptador registrado, BetterTooltips " + ModCatalog.BetterTooltipsVersion + "; " + map.Count + " regras; origem BP -> montagem/ordem BT -> traducao final; nenhum patch novo em Update.");
            } catch (Exception e) {
                // Every failed check or hook lands here; UnpatchAll(Owner) removes whatever was already
                // patched under Owner.
                ready = false; harmony.UnpatchAll(Owner);
                warnings?.Write("BP-MODS desativado, base independente: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Registers each given handler with last priority, ordered after the tooltip add-on's own
        /// patches on that target; a null name means no handler of that kind. Each requested kind
        /// must then have exactly one patch owned by Owner, otherwise it throws and Install
        /// unpatches.
        /// </summary>
        private static void Hook(Harmony harmony, MethodInfo target, string prefix, string postfix, string finalizer) {
            HarmonyMethod Handler(string name) => name == null ? null : new HarmonyMethod(typeof(BetterTooltipsAdapter).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last, after = new[] { ModCatalog.BetterTooltipsGuid } };
            harmony.Patch(target, prefix: Handler(prefix), postfix: Handler(postfix), finalizer: Handler(finalizer));
            var patches = Harmony.GetPatchInfo(target);
            if ((prefix != null && patches.Prefixes.Count(x => x.owner == Owner) != 1) || (postfix != null && patches.Postfixes.Count(x => x.owner == Owner) != 1) || (finalizer != null && patches.Finalizers.Count(x => x.owner == Owner) != 1))
                throw new InvalidOperationException("Adapter ownership mismatch: " + target.Name);
        }

        // Leitura pura do par; guardada por flag de config e limitada a textos de shrine/aura.
        private static void Diag(string tag, string input, string output) {
            // Logs only texts mentioning shrine or aura, case-insensitive, and only while the
            // applied Settings has Diagnostic on.
            if (input == null || (input.IndexOf("shrine", StringComparison.OrdinalIgnoreCase) < 0 && input.IndexOf("aura", StringComparison.OrdinalIgnoreCase) < 0)) return;
            if (settings?.Invoke()?.Diagnostic != true) return;
            diagLog?.Write("BP-DIAG " + tag + " changed=" + (input != output) + " in<" + Cut(input) + "> out<" + Cut(output) + ">");
        }
        /// <summary>
        /// Escapes newlines so each entry stays on one log line. Example: a 500-character text logs
        /// its first 400 characters followed by an ellipsis.
        /// </summary>
        private static string Cut(string text) { var r = text.Replace("\n", "\\n"); return r.Length > 400 ? r.Substring(0, 400) + "…" : r; }

        private static bool Enabled() {
            if (ready && localizing == 0 && ModCatalog.Enabled(settings?.Invoke(), OptionsManager.CurrentLanguage == LanguageChoice.BrazilianPortuguese)) return true;
            // The warning is skipped while nested, so the LocalizeName call itself adds no log
            // noise.
            if (localizing == 0) warnings?.Write("BP-MODS preservou BT/vanilla: adaptador/config/idioma fora do escopo ativo Corrigido+IntegracaoMods+pt-BR.");
            return false;
        }
        /// <summary>
        /// Accepts the game's result only when it is non-null, one line and free of '&lt;',
        /// otherwise returns the input. The counter is decremented in finally so an exception
        /// cannot leave the hooks disabled.
        /// </summary>
        private static string LocalizeName(string text) {
            try { localizing++; var r = OptionsManager.Localize(text, LanguageGender.feminine, Gender.neutral); return r != null && r.IndexOf('\n') < 0 && r.IndexOf('<') < 0 ? r : text; } finally { localizing--; }
        }

        /// <summary>
        /// Swaps the add-on's already-localized text for the untranslated source, so the add-on
        /// assembles its notes on the source, and keeps both in __state. A null __state tells the
        /// postfix and finalizer that the call was left alone.
        /// </summary>
        private static void SourcePrefix(string original, ref string __1, out Frame __state) {
            __state = null;
            try {
                if (!Enabled() || original == null || __1 == null) return;
                __state = new Frame { Original = original, Localized = __1 };
                __1 = original;
            } catch (Exception e) { warnings?.Write("BP-MODS origem preservada: " + e.GetType().Name); }
        }
        private static void SourcePostfix(ref string __1, Frame __state) {
            if (__state == null) return;
            // ModText.Rebase combines the catalog, the source, the game's localized text and the
            // add-on's output; on failure the localized text is put back as it was before the
            // prefix.
            try { __1 = ModText.Rebase(map, __state.Original, __state.Localized, __1, LocalizeName); if (!sourceAlive) { sourceAlive = true; info?.Invoke("BP-MODS: origem localizada preservada; montagem BT viva."); } }
            catch (Exception e) { __1 = __state.Localized; warnings?.Write("BP-MODS composicao recusada, origem preservada: " + e.GetType().Name); }
        }
        /// <summary>
        /// If the add-on's method threw, restores the localized text and rethrows the same
        /// exception.
        /// </summary>
        private static Exception SourceFinalizer(Exception __exception, ref string __1, Frame __state) { if (__exception != null && __state != null) __1 = __state.Localized; return __exception; }

        /// <summary>
        /// Runs after ShowTooltip and translates the text already in the Description component,
        /// writing only when the translation differs.
        /// </summary>
        private static void DisplayPostfix(Tooltip __instance) {
            string original = null;
            try {
                if (!Enabled() || __instance == null || __instance.Description == null) return;
                original = __instance.Description.text;
                string translated = ModText.Translate(map, original, notes, LocalizeName, s => warnings?.Write("BP-MODS: " + s));
                Diag("postfix", original, translated);
                if (translated != original) __instance.Description.text = translated;
            } catch (Exception e) { warnings?.Write("BP-MODS texto renderizado preservado: " + e.GetType().Name); }
        }
        /// <summary>
        /// Translates the description argument before ShowTooltip uses it; any exception restores
        /// the argument as received.
        /// </summary>
        private static void DisplayPrefix(ref string description) {
            string saved = description;
            try {
                if (!Enabled()) return;
                description = ModText.Translate(map, saved, notes, LocalizeName, s => warnings?.Write("BP-MODS: " + s));
                Diag("prefix", saved, description);
                if (!displayAlive && description != saved) { displayAlive = true; info?.Invoke("BP-MODS: traducao final viva depois da ordem BT."); }
            } catch (Exception e) { description = saved; warnings?.Write("BP-MODS saida preservada: " + e.GetType().Name); }
        }

        /// <summary>
        /// Per-call state passed from SourcePrefix to SourcePostfix and SourceFinalizer.
        /// </summary>
        private sealed class Frame { public string Original; public string Localized; }
    }
}
