/*
 * Runs a BepInEx plugin that reads four settings, loads a catalog of corrected Portuguese entries
 * and patches the game's localization list lookup so an overlay can replace entries. An optional
 * adapter also retranslates tooltip text that a separate tooltip mod assembles. Settings are never
 * applied directly. The config watcher and setting-change events push Settings snapshots into the
 * shared StateQueue, and only the postfix on GUIManager.Update applies them on the main thread,
 * then runs a targeted UI refresh when RefreshPlan asks for one. A failure in loading or patching
 * either queues a snapshot whose first argument is false or leaves the game's own result in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using BetterPortuguese.Core;
using BetterPortuguese.Runtime;

namespace BetterPortuguese
{
    [BepInPlugin(Guid, "BetterPortuguese", Versao)]
    [BepInDependency("com.obberix.bettertooltips", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.obberix.betterportuguese";
        public const string Versao = "0.2.0";
        /// <summary>
        /// Shared by the config code and every patch; readers see States.Current, which changes
        /// only when MainThreadPostfix calls ApplyPending.
        /// </summary>
        static readonly StateQueue States = new StateQueue();
        /// <summary>
        /// Null when the catalog fails to load; ListPostfix then keeps the game's list through the
        /// null-conditional call.
        /// </summary>
        static Overlay<LocalizationEntry> overlay;
        static OnceLog limited;
        static ManualLogSource log;
        /// <summary>
        /// Set to PollFile only once config binding succeeds; a null value stops the per-second
        /// file polling.
        /// </summary>
        static Action poll;
        static bool firstLookup;
        /// <summary>
        /// Accumulates across frames, so a needed refresh waits until a valid scene and
        /// OptionsManager.instance exist.
        /// </summary>
        static bool refreshPending;
        static float nextPoll;
        /// <summary>
        /// Replaced by the catalog's changed keys; it stays empty if loading fails, so UiRefresh
        /// then gets an empty set.
        /// </summary>
        static ISet<string> changedKeys = new HashSet<string>(StringComparer.Ordinal);
        ConfigEntry<bool> active, integrate, diagnostic;
        ConfigEntry<Conjunto> variant;
        string lastFile;
        Harmony harmony;

        void Awake()
        {
            log = Logger;
            limited = new OnceLog(s => { log.LogWarning(s); }, 128);
            ModCatalog mods = null;
            try
            {
                // Checked before Bind, because binding can create the file; when it was absent,
                // the defaults are written once at the Save below.
                bool create = !File.Exists(Config.ConfigFilePath);
                // Auto-save is off while binding, so the four Bind calls don't each rewrite the
                // file; it is switched back on after the optional Save.
                Config.SaveOnConfigSet = false;
                active = Config.Bind("Geral", "Ativo", true, "Ativa somente as camadas do BetterPortuguese.");
                variant = Config.Bind("Geral", "Conjunto", Conjunto.Corrigido, "Corrigido (padrao) ou Original. Original deixa a localizacao vigente do jogo intacta.");
                integrate = Config.Bind("Geral", "IntegracaoMods", true, "Traduz os blocos do BetterTooltips homologado depois da ordem do BT; nao altera a camada base.");
                diagnostic = Config.Bind("Geral", "Diagnostico", false, "Log de estado e patches, sem log por frame/chave.");
                if (create) Config.Save();
                Config.SaveOnConfigSet = true;
                // Every setting change, including changes raised while PollFile reloads the
                // config, queues a fresh snapshot of all four values.
                Config.SettingChanged += (_, __) => QueueEntries();
                poll = PollFile;
                // The bound values are queued first, then PollFile reads the file, records
                // lastFile and queues the parsed snapshot after them.
                QueueEntries();
                PollFile();
            }
            catch (Exception ex)
            {
                poll = null;
                States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
                log.LogError("BetterPortuguese: config indisponivel, overrides desativados: " + ex.Message);
            }
            // The base catalog and the mod registry load in separate try blocks, so either can
            // fail without disabling the other.
            try
            {
                var cat = Core.Resources.Load(typeof(Plugin).Assembly);
                changedKeys = new HashSet<string>(cat.Changed.Keys, StringComparer.Ordinal);
                overlay = new Overlay<LocalizationEntry>(cat, Bindings.Equal, Bindings.Clone, limited);
                log.LogInfo($"BetterPortuguese 0.2.0: snapshots completos; {cat.Original.Records.Count} registros; {cat.Changed.Count} chaves corrigidas aprovadas.");
            }
            catch (Exception ex)
            {
                overlay = null;
                log.LogError("BetterPortuguese: camada base desativada: " + ex.Message);
            }
            try
            {
                // On failure mods stays null, and the tooltip adapter is then not installed.
                mods = Core.Resources.LoadMods(typeof(Plugin).Assembly);
                log.LogInfo($"BetterPortuguese: registry de mods = {mods.Count} regras aprovadas (BetterTooltips 0.1.6).");
            }
            catch (Exception ex)
            {
                log.LogWarning("BetterPortuguese: camada de mods desativada, base independente: " + ex.Message);
            }
            harmony = new Harmony(Guid);
            Install("consulta da lista", Bindings.ListTarget, nameof(ListPostfix));
            // The Update postfix drives file polling, state application and UI refresh, all on the
            // main thread.
            Install("fila/config/refresh", () => Bindings.Exact(typeof(GUIManager), "Update", typeof(void), false), nameof(MainThreadPostfix));
            CompositionPatches.Install(harmony, () => States.Current, limited, message => log.LogInfo(message));
            EventEffectText.Install(harmony, () => States.Current != null && States.Current.Diagnostic, log);
            if (mods != null) BetterTooltipsAdapter.Install(mods, () => States.Current, limited, message => log.LogInfo(message));
            log.LogInfo("BetterPortuguese 0.2.0 carregado.");
        }

        /// <summary>
        /// Patches the target with the named private static postfix of Plugin, then reads Harmony's
        /// patch info and requires exactly one postfix owned by Guid; zero or several throw and are
        /// logged as unavailable. Postfixes from other owners only produce a limited warning. When
        /// the failing hook is MainThreadPostfix, a snapshot with first argument false is queued.
        /// </summary>
        void Install(string label, Func<MethodInfo> target, string patch)
        {
            try
            {
                var method = target();
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin).GetMethod(patch, BindingFlags.NonPublic | BindingFlags.Static)));
                var info = Harmony.GetPatchInfo(method); int own = 0;
                foreach (var x in info.Postfixes) if (x.owner == Guid) own++;
                if (own != 1) throw new InvalidOperationException("Expected one owned postfix, got " + own);
                log.LogInfo($"BetterPortuguese: patch {label} registrado (owner={Guid}, postfixes proprios={own}).");
                foreach (var x in info.Postfixes) if (x.owner != Guid) limited.Write($"Outro postfix no alvo {method.Name}: {x.owner}; nao ha garantia contra mudancas posteriores.");
            }
            catch (Exception ex)
            {
                log.LogError($"BetterPortuguese: alvo {label} indisponivel: " + ex.Message);
                if (patch == nameof(MainThreadPostfix)) States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
            }
        }

        void QueueEntries() { States.Enqueue(new Settings(active.Value, variant.Value, integrate.Value, diagnostic.Value, true)); }

        /// <summary>
        /// Called once from Awake and then at most once per real-time second from
        /// MainThreadPostfix. Unchanged file text returns early. New text is parsed against default
        /// Settings, the config is reloaded with auto-save off so the bound entries match the file
        /// without rewriting it, and the parsed snapshot is queued after anything the reload
        /// queued.
        /// </summary>
        void PollFile()
        {
            try
            {
                string text = File.ReadAllText(Config.ConfigFilePath);
                if (text == lastFile) return;
                lastFile = text;
                var parsed = ConfigReader.Parse(text, new Settings(true, Conjunto.Corrigido, true, false, true));
                bool save = Config.SaveOnConfigSet;
                try { Config.SaveOnConfigSet = false; Config.Reload(); } finally { Config.SaveOnConfigSet = save; }
                States.Enqueue(parsed);
            }
            catch (Exception ex)
            {
                States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
                limited.Write("Config invalida/ilegivel; overrides desativados: " + ex.GetType().Name + ": " + ex.Message);
                // Clearing lastFile makes the next poll treat the same text as new, so a bad file
                // is retried and reported again instead of being skipped as unchanged.
                lastFile = null;
            }
        }

        /// <summary>
        /// Runs after OptionsManager.GetLocalizationEntryList. It passes overlay.Resolve the key,
        /// whether the requested language is PTBR, whether the current language is PTBR, the
        /// current state and the game's list. A missing overlay, a null result or any exception
        /// leaves the game's list as the return value.
        /// </summary>
        static void ListPostfix(string original, LanguageChoice languageChoice, bool fallbackToTranslatorKey, ref List<LocalizationEntry> __result)
        {
            var previous = __result;
            try
            {
                if (!firstLookup)
                {
                    firstLookup = true;
                    log?.LogInfo("BetterPortuguese: gancho da lista vivo; selecao de genero/fallback permanece no jogo.");
                }
                __result = overlay?.Resolve(original, languageChoice == LanguageChoice.PTBR, OptionsManager.CurrentLanguage == LanguageChoice.PTBR, States.Current, previous) ?? previous;
            }
            catch (Exception ex) { __result = previous; limited?.Write("Postfix preservou retorno: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Each frame it polls the file when realtime has reached nextPoll, applies queued
        /// snapshots and then runs at most one refresh. Example: at realtime 10.3 with nextPoll
        /// 10.0, it polls and sets nextPoll to 11.3, so the next poll waits until 11.3.
        /// </summary>
        static void MainThreadPostfix()
        {
            try
            {
                if (Time.realtimeSinceStartup >= nextPoll) { nextPoll = Time.realtimeSinceStartup + 1f; poll?.Invoke(); }
                // Captured before ApplyPending so RefreshPlan can compare the old state with the
                // newly applied one.
                var before = States.Current;
                if (States.ApplyPending())
                {
                    refreshPending |= RefreshPlan.Needed(before, States.Current);
                    var s = States.Current;
                    log?.LogInfo($"BetterPortuguese: estado aplicado na thread principal: {(s.Valid && s.Active ? s.Variant.ToString() : "desativado")}, IntegracaoMods={s.IntegrateMods} ({BetterTooltipsAdapter.Count} adaptador(es) registrado(s)).");
                }
                if (!refreshPending || !SceneManager.GetActiveScene().IsValid() || OptionsManager.instance == null) return;
                // Cleared before UiRefresh.Apply, so an exception there is logged once instead of
                // retrying the refresh every frame.
                refreshPending = false;
                int applied = UiRefresh.Apply(changedKeys, limited);
                if (States.Current.Diagnostic) log?.LogInfo($"BetterPortuguese: refresh dirigido de {applied} texto(s) aprovado(s); sem LocalizeUI global; tooltips no proximo hover.");
            }
            catch (Exception ex) { limited?.Write("Refresh/config falhou; retorno do jogo preservado: " + ex.GetType().Name); }
        }
    }
}

namespace BetterPortuguese.Runtime
{
    /// <summary>
    /// Adapter for the tooltip mod. A prefix and postfix around that mod's note step hand it the
    /// untranslated source and then rebase its result onto the localized text. Hooks on
    /// Tooltip.ShowTooltip translate the final description.
    /// </summary>
    static class BetterTooltipsAdapter
    {
        /// <summary>
        /// A separate Harmony id lets Hook count only these patches, and UnpatchSelf removes only
        /// them.
        /// </summary>
        public const string Owner = Plugin.Guid + ".mods.bettertooltips";
        static ModCatalog map;
        static Func<Settings> settings;
        static OnceLog warnings;
        static Action<string> info;
        static ISet<string> notes;
        static OnceLog diagLog;
        static bool ready, sourceAlive, displayAlive;
        /// <summary>
        /// Per-thread depth greater than zero while LocalizeName calls OptionsManager.Localize. It
        /// makes Enabled return false for hooks reached from that call and suppresses the warning
        /// there.
        /// </summary>
        [ThreadStatic] static int localizing;
        /// <summary>
        /// Carries the game's original key and localized string from the prefix to the postfix and
        /// finalizer through Harmony's __state.
        /// </summary>
        sealed class Frame { public string Original, Localized; }

        public static int Count { get { return ready ? 1 : 0; } }

        /// <summary>
        /// Refuses to run unless the plugin is loaded, its version string matches exactly and the
        /// SHA-256 of the game assembly equals a fixed digest. It then resolves both targets by
        /// exact signature and parameter names and reads the mod's private note set. Any failure
        /// unpatches this owner and leaves ready false, so Enabled then always returns false.
        /// </summary>
        public static void Install(ModCatalog catalog, Func<Settings> current, OnceLog limited, Action<string> log)
        {
            warnings = limited; info = log; settings = current; map = catalog;
            var harmony = new Harmony(Owner);
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.obberix.bettertooltips", out var bt)) throw new InvalidOperationException("BetterTooltips ausente; sem adaptador");
                if (bt.Metadata.Version.ToString() != "0.1.6") throw new InvalidOperationException("versao BT nao homologada: " + bt.Metadata.Version);
                var assemblyLocation = typeof(Tooltip).Assembly.Location;
                if (Core.Resources.Sha256(File.ReadAllBytes(assemblyLocation)) != "8bb4a7c512da20770a81dfac0347e9a68a8c0eff736f4566c52a66923b37855a") throw new InvalidOperationException("Assembly-CSharp divergente; adaptador recusado");
                var patch = bt.Instance.GetType().Assembly.GetType("BetterTooltips.Patches.LocalizePatch", true);
                var notePatch = Bindings.Exact(patch, "AplicarNotasDoFunil", typeof(void), true, typeof(string), typeof(string).MakeByRefType());
                if (notePatch.GetParameters()[0].Name != "original" || notePatch.GetParameters()[1].Name != "__result") throw new MissingMethodException("BT source arguments changed");
                // The null-coalescing throw covers both a missing field and a value that is not an
                // ISet<string>.
                notes = patch.GetField("_conteudosDeNota", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as ISet<string> ?? throw new MissingFieldException("BT note registry changed");
                var display = Bindings.Exact(typeof(Tooltip), "ShowTooltip", typeof(void), false, typeof(string), typeof(string), typeof(Sprite), typeof(string), typeof(TooltipOffsetInfo), typeof(Color), typeof(Vector3?), typeof(bool), typeof(bool), typeof(float), typeof(ControlGlyphInfo?), typeof(string), typeof(bool));
                if (display.GetParameters()[3].Name != "description") throw new MissingMethodException("Tooltip description argument changed");
                Hook(harmony, notePatch, nameof(SourcePrefix), nameof(SourcePostfix), nameof(SourceFinalizer));
                Hook(harmony, display, nameof(DisplayPrefix), nameof(DisplayPostfix), null);
                diagLog = new OnceLog(log, 200);
                // Set only after both hooks have passed Hook's ownership check.
                ready = true;
                info?.Invoke($"BP-MODS: 1 adaptador registrado, BetterTooltips 0.1.6; {map.Count} regras; origem BP -> montagem/ordem BT -> traducao final; nenhum patch novo em Update.");
            }
            catch (Exception ex)
            {
                ready = false; harmony.UnpatchSelf();
                warnings?.Write("BP-MODS desativado, base independente: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each patch uses priority 0 and is ordered after the tooltip mod's patches. Afterwards
        /// the method requires exactly one prefix, postfix or finalizer by Owner for each name that
        /// is not null. Because &amp;&amp; binds tighter than ||, each clause reads as name present
        /// and count not one.
        /// </summary>
        static void Hook(Harmony harmony, MethodInfo target, string pre, string post, string fin)
        {
            HarmonyMethod M(string name) => name == null ? null : new HarmonyMethod(typeof(BetterTooltipsAdapter).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)) { priority = 0, after = new[] { "com.obberix.bettertooltips" } };
            harmony.Patch(target, M(pre), M(post), finalizer: M(fin), ilmanipulator: null);
            var info = Harmony.GetPatchInfo(target);
            if (pre != null && info.Prefixes.Count(x => x.owner == Owner) != 1 || post != null && info.Postfixes.Count(x => x.owner == Owner) != 1 || fin != null && info.Finalizers.Count(x => x.owner == Owner) != 1)
                throw new InvalidOperationException("Adapter ownership mismatch: " + target.Name);
        }

        /// <summary>
        /// Logs only inputs that contain "shrine" or "aura", ignoring case, and only while the
        /// Diagnostic setting is true.
        /// </summary>
        static void Diag(string tag, string input, string output)
        {
            if (input == null || input.IndexOf("shrine", StringComparison.OrdinalIgnoreCase) < 0 && input.IndexOf("aura", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (settings?.Invoke()?.Diagnostic != true) return;
            diagLog?.Write("BP-DIAG " + tag + " changed=" + (input != output) + " in<" + Cut(input) + "> out<" + Cut(output) + ">");
        }
        /// <summary>
        /// Escapes newlines and cuts the text to 400 characters plus an ellipsis; a null argument
        /// would throw here, but Diag returns earlier on null input.
        /// </summary>
        static string Cut(string text) { string t = text.Replace("\n", "\\n"); return t.Length > 400 ? t.Substring(0, 400) + "…" : t; }

        /// <summary>
        /// Active only when the adapter is ready, the call is not nested inside LocalizeName, and
        /// ModCatalog.Enabled accepts the current settings and language. The warning is written
        /// only at the top level.
        /// </summary>
        static bool Enabled()
        {
            if (ready && localizing == 0 && ModCatalog.Enabled(settings?.Invoke(), OptionsManager.CurrentLanguage == LanguageChoice.PTBR)) return true;
            if (localizing == 0) warnings?.Write("BP-MODS preservou BT/vanilla: adaptador/config/idioma fora do escopo ativo Corrigido+IntegracaoMods+pt-BR.");
            return false;
        }
        /// <summary>
        /// Localizes in masculine form with no gender. A null result, or a result containing a
        /// newline or '&lt;' such as a rich-text tag, falls back to the input text.
        /// </summary>
        static string LocalizeName(string text)
        {
            try
            {
                localizing++;
                string translated = OptionsManager.Localize(text, LanguageGender.Masculine, Gender.None);
                return translated != null && translated.IndexOf('\n') < 0 && translated.IndexOf('<') < 0 ? translated : text;
            }
            finally { localizing--; }
        }

        /// <summary>
        /// __1 is the by-ref second argument of the note step. The prefix saves both strings, then
        /// replaces the localized one with the original key so the tooltip mod works on the source
        /// text.
        /// </summary>
        static void SourcePrefix(string original, ref string __1, out Frame __state)
        {
            __state = null;
            try
            {
                if (!Enabled() || original == null || __1 == null) return;
                __state = new Frame { Original = original, Localized = __1 };
                __1 = original;
            }
            catch (Exception ex) { warnings?.Write("BP-MODS origem preservada: " + ex.GetType().Name); }
        }
        /// <summary>
        /// ModText.Rebase merges the tooltip mod's result with the saved pair. Any exception
        /// restores the localized string the game produced.
        /// </summary>
        static void SourcePostfix(ref string __1, Frame __state)
        {
            if (__state == null) return;
            try
            {
                __1 = Core.ModText.Rebase(map, __state.Original, __state.Localized, __1, LocalizeName);
                if (!sourceAlive) { sourceAlive = true; info?.Invoke("BP-MODS: origem localizada preservada; montagem BT viva."); }
            }
            catch (Exception ex) { __1 = __state.Localized; warnings?.Write("BP-MODS composicao recusada, origem preservada: " + ex.GetType().Name); }
        }
        /// <summary>
        /// If the note step threw after the prefix swapped the argument, the localized string is
        /// put back. The exception is returned unchanged, so it still propagates.
        /// </summary>
        static Exception SourceFinalizer(Exception __exception, ref string __1, Frame __state)
        {
            if (__exception != null && __state != null) __1 = __state.Localized;
            return __exception;
        }
        /// <summary>
        /// Translates the text object's current text after ShowTooltip and writes it back only when
        /// it differs, so an unchanged text is not reassigned.
        /// </summary>
        static void DisplayPostfix(Tooltip __instance)
        {
            string input = null;
            try
            {
                if (!Enabled() || __instance == null || __instance.Description == null) return;
                input = __instance.Description.text;
                string output = Core.ModText.Translate(map, input, notes, LocalizeName, s => warnings?.Write("BP-MODS: " + s));
                Diag("postfix", input, output);
                if (output != input) __instance.Description.text = output;
            }
            catch (Exception ex) { warnings?.Write("BP-MODS texto renderizado preservado: " + ex.GetType().Name); }
        }
        /// <summary>
        /// description is the fourth parameter, whose name Install verifies. On any exception the
        /// untranslated text is restored before ShowTooltip runs.
        /// </summary>
        static void DisplayPrefix(ref string description)
        {
            string original = description;
            try
            {
                if (!Enabled()) return;
                description = Core.ModText.Translate(map, original, notes, LocalizeName, s => warnings?.Write("BP-MODS: " + s));
                Diag("prefix", original, description);
                if (!displayAlive && description != original) { displayAlive = true; info?.Invoke("BP-MODS: traducao final viva depois da ordem BT."); }
            }
            catch (Exception ex) { description = original; warnings?.Write("BP-MODS saida preservada: " + ex.GetType().Name); }
        }
    }

    static class Bindings
    {
        /// <summary>
        /// DeclaredOnly excludes inherited methods. Staticness, return type and open generics are
        /// checked as well, and any mismatch throws MissingMethodException.
        /// </summary>
        public static MethodInfo Exact(Type type, string name, Type result, bool isStatic, params Type[] parameters)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance) | BindingFlags.DeclaredOnly;
            var method = type.GetMethod(name, flags, null, parameters, null);
            if (method == null || method.IsStatic != isStatic || method.ReturnType != result || method.ContainsGenericParameters) throw new MissingMethodException(type.FullName, name);
            return method;
        }
        /// <summary>
        /// Parameter names are also checked, because Harmony binds ListPostfix's arguments by those
        /// names.
        /// </summary>
        public static MethodInfo ListTarget()
        {
            var method = Exact(typeof(OptionsManager), nameof(OptionsManager.GetLocalizationEntryList), typeof(List<LocalizationEntry>), true, typeof(string), typeof(LanguageChoice), typeof(bool));
            var p = method.GetParameters(); string[] names = { "original", "languageChoice", "fallbackToTranslatorKey" };
            for (int i = 0; i < names.Length; i++) if (p[i].Name != names[i]) throw new MissingMethodException("Localization parameter names changed");
            return method;
        }
        /// <summary>
        /// Compares every field with the baseline and returns false for a null game entry;
        /// LanguageGender is compared as an int.
        /// </summary>
        public static bool Equal(LocalizationEntry game, Entry baseline)
        {
            return game != null && game.Value == baseline.Value && game.Key == baseline.Key && game.TranslatorKey == baseline.TranslatorKey &&
                game.Feminine == baseline.Feminine && game.Masculine == baseline.Masculine && game.Neutral == baseline.Neutral &&
                (int)game.LanguageGender == baseline.LanguageGender && game.CanBeGendered == baseline.CanBeGendered && game.NeedsGenderInfo == baseline.NeedsGenderInfo;
        }
        /// <summary>
        /// Builds a new LocalizationEntry from the baseline, casting the stored int back to
        /// LanguageGender.
        /// </summary>
        public static LocalizationEntry Clone(Entry entry)
        {
            return new LocalizationEntry { Value = entry.Value, Key = entry.Key, TranslatorKey = entry.TranslatorKey, Feminine = entry.Feminine, Masculine = entry.Masculine, Neutral = entry.Neutral, LanguageGender = (LanguageGender)entry.LanguageGender, CanBeGendered = entry.CanBeGendered, NeedsGenderInfo = entry.NeedsGenderInfo };
        }
    }
}
