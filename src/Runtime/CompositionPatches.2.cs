/*
 * Rewrites Portuguese tooltip and item text after the game builds it: rarity and Fortune
 * subtitles, the damage-type label, the physical weapon label in item mods and one item name.
 * Install first compares the SHA-256 of the assembly holding Tooltip with a fixed value and
 * patches nothing on a mismatch. Each hook has its own ready flag, so a refused binding disables
 * only that feature. The rarity and Fortune hooks only open thread-static scopes around their
 * origin methods, and the ShowTooltip prefix reads those scopes to pick the subtitle rule. Every
 * rewrite checks Enabled when it runs and restores the original text on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using BetterPortuguese.Core;

using HarmonyLib;

using UnityEngine;

namespace BetterPortuguese.Runtime
{
    internal static class CompositionPatches
    {
        /// <summary>
        /// Nesting depth of item-tooltip origin calls on the current thread; a nonzero value means
        /// a ShowTooltip call is happening inside ShowItemTooltip or ShowTransmogTooltip. Because
        /// it is thread-static, every thread starts at 0 and keeps its own count.
        /// </summary>
        [ThreadStatic]
        private static int itemDepth;

        /// <summary>
        /// The Fortune tooltip being built on this thread; the default value, with a null Target,
        /// means no Fortune call is active.
        /// </summary>
        [ThreadStatic]
        private static FortuneContext fortuneContext;

        /// <summary>
        /// Per-feature flags, set only after a binding and its ownership check succeed; each hook
        /// returns early while its flag is false.
        /// </summary>
        private static bool itemReady;
        private static bool fortuneReady;
        private static bool damageReady;
        private static bool physicalDescriptionReady;
        private static bool itemNameReady;
        /// <summary>
        /// One-shot flags, so only the first live call of the item-subtitle and damage hooks is
        /// logged.
        /// </summary>
        private static bool itemAlive;
        private static bool damageAlive;

        /// <summary>
        /// Settings provider, warning sink and info sink handed over by Install; any of them may be
        /// null, so each use is null-checked.
        /// </summary>
        private static Func<Settings> settings;
        private static OnceLog warnings;
        private static Action<string> info;

        /// <summary>
        /// Carries the saved depth from the item prefix to its finalizer through Harmony's __state;
        /// null means the prefix did not open a scope.
        /// </summary>
        private sealed class ScopeFrame
        {
            public int Previous;
        }

        /// <summary>
        /// Pairs the tooltip instance that started a Fortune call with the status rarity; the
        /// rarity is later cast to int for Composition.FortuneSubtitle.
        /// </summary>
        private struct FortuneContext
        {
            public Tooltip Target;
            public ItemQuality Quality;
        }

        /// <summary>
        /// Stores the shared sinks before any patching, so the failure paths below can already log.
        /// </summary>
        public static void Install(Harmony harmony, Func<Settings> current, OnceLog limited, Action<string> log)
        {
            settings = current;
            warnings = limited;
            info = log;
            bool assemblyReady;
            try
            {
                // One hash of the whole assembly file gates every hook. On any other build this
                // throws, the refusal is logged and Install returns with all ready flags still
                // false.
                string observed = Core.Resources.Sha256(File.ReadAllBytes(typeof(Tooltip).Assembly.Location));
                if (observed != "f3f0069b3a21e7939ed85d9d31ec5ec7cb4c24015811e25350ed2239a25ed182")
                {
                    throw new InvalidOperationException("Assembly-CSharp SHA-256 divergente: medido " + observed + ", esperado f3f0069b3a21e7939ed85d9d31ec5ec7cb4c24015811e25350ed2239a25ed182 (build homologada; re-inspecionar antes de re-pinar)");
                }
            }
            catch (Exception exc)
            {
                warnings?.Write("BP-COMP recusado: " + exc.Message);
                return;
            }

            // Tracks whether the ShowTooltip subtitle prefix is in place. The rarity and Fortune
            // scope hooks do nothing useful without it, so they are installed only when it is
            // true.
            assemblyReady = false;
            try
            {
                MethodInfo subtitle = Bindings.Exact(
                    typeof(Tooltip),
                    nameof(Tooltip.ShowTooltip),
                    typeof(void),
                    false,
                    typeof(string),
                    typeof(string),
                    typeof(Sprite),
                    typeof(string),
                    typeof(TooltipOffsetInfo),
                    typeof(Color),
                    typeof(Vector3?),
                    typeof(bool),
                    typeof(bool),
                    typeof(float),
                    typeof(ControlGlyphInfo?),
                    typeof(string),
                    typeof(bool));
                // Harmony injects hook arguments by parameter name, so the bound overload must
                // keep exactly one string 'subtitle' and one bool 'isItem'; otherwise this throws
                // and the subtitle feature is refused.
                RequireArgument(subtitle, "subtitle", typeof(string));
                RequireArgument(subtitle, "isItem", typeof(bool));
                // The subtitle hook is a prefix because it rewrites the argument by ref before
                // ShowTooltip uses it.
                Patch(harmony, subtitle, nameof(SubtitlePrefix), null, null);
                assemblyReady = true;
            }
            catch (Exception exc)
            {
                warnings?.Write("BP-COMP subtitulo recusado: " + exc.Message);
            }

            if (assemblyReady)
            {
                try
                {
                    // The three origins that build item tooltips. Each gets the same enter prefix
                    // and leave finalizer, so any ShowTooltip reached beneath them, including
                    // comparison tooltips, counts as an item context.
                    MethodInfo[] itemOrigins =
                    {
                        Bindings.Exact(
                            typeof(Tooltip),
                            nameof(Tooltip.ShowItemTooltip),
                            typeof(void),
                            false,
                            typeof(Item),
                            typeof(Transform),
                            typeof(TooltipOffsetInfo),
                            typeof(Character),
                            typeof(bool),
                            typeof(bool),
                            typeof(ControlGlyphInfo?),
                            typeof(string),
                            typeof(Item)),
                        Bindings.Exact(
                            typeof(Tooltip),
                            nameof(Tooltip.ShowItemTooltip),
                            typeof(void),
                            false,
                            typeof(ItemInfo),
                            typeof(TooltipOffsetInfo)),
                        Bindings.Exact(
                            typeof(Tooltip),
                            nameof(Tooltip.ShowTransmogTooltip),
                            typeof(void),
                            false,
                            typeof(ItemInfo),
                            typeof(TooltipOffsetInfo),
                            typeof(ControlGlyphInfo?),
                            typeof(string)),
                    };
                    foreach (MethodInfo origin in itemOrigins)
                    {
                        Patch(harmony, origin, nameof(EnterItem), null, nameof(LeaveItem));
                    }
                    // Set only after all three origins are patched. If one fails, the catch clears
                    // the flag, and any scopes already patched then do nothing because EnterItem
                    // checks it.
                    itemReady = true;
                    info?.Invoke("BP-COMP: composicao de raridade registrada (3 origens + ShowTooltip; " +
                        "inclui comparacao; sem transpiler).");
                }
                catch (Exception exc)
                {
                    itemReady = false;
                    warnings?.Write("BP-COMP raridade recusada: " + exc.Message);
                }

                try
                {
                    MethodInfo fortune = Bindings.Exact(
                        typeof(Tooltip),
                        nameof(Tooltip.ShowActionStatusTooltip),
                        typeof(void),
                        false,
                        typeof(global::Burst2Flame.ActionStatusInfo),
                        typeof(Character),
                        typeof(Character),
                        typeof(Item),
                        typeof(PersistentDurationType),
                        typeof(string),
                        typeof(float),
                        typeof(bool),
                        typeof(string),
                        typeof(ActionStatus),
                        typeof(string));
                    // EnterFortune receives actionStatusInfo by name, so that parameter must still
                    // exist with exactly this type.
                    RequireArgument(fortune, "actionStatusInfo", typeof(global::Burst2Flame.ActionStatusInfo));
                    Patch(harmony, fortune, nameof(EnterFortune), null, nameof(LeaveFortune));
                    fortuneReady = true;
                    info?.Invoke("BP-COMP: subtitulo de Fortuna registrado (origem nativa; sem transpiler).");
                }
                catch (Exception exc)
                {
                    fortuneReady = false;
                    warnings?.Write("BP-COMP Fortuna recusada: " + exc.Message);
                }
            }

            // The damage, item-mod and item-name hooks do not depend on the subtitle prefix, so
            // they are attempted even when it was refused.
            try
            {
                MethodInfo damage = Bindings.Exact(
                    typeof(Tooltip),
                    nameof(Tooltip.GetDamageTypeLabel),
                    typeof(string),
                    true,
                    typeof(DamageType));
                RequireArgument(damage, "damageType", typeof(DamageType));
                Patch(harmony, damage, null, nameof(DamagePostfix), null);
                damageReady = true;
                info?.Invoke("BP-COMP: rotulo Healing registrado em Tooltip.GetDamageTypeLabel.");
            }
            catch (Exception exc)
            {
                damageReady = false;
                warnings?.Write("BP-COMP Healing recusado: " + exc.Message);
            }

            try
            {
                MethodInfo physicalDescription = Bindings.Exact(
                    typeof(Tooltip),
                    nameof(Tooltip.AppendItemMods),
                    typeof(string),
                    false,
                    typeof(Item),
                    typeof(Item));
                RequireArgument(physicalDescription, "item", typeof(Item));
                Patch(
                    harmony,
                    physicalDescription,
                    null,
                    nameof(PhysicalItemDescriptionPostfix),
                    null);
                physicalDescriptionReady = true;
            }
            catch (Exception exc)
            {
                physicalDescriptionReady = false;
                warnings?.Write("BP-COMP rotulo de item recusado: " + exc.Message);
            }

            try
            {
                // Binds the ItemName getter by its compiled accessor name. The postfix runs on
                // every read of the name, which is why its first test is a cheap string
                // comparison.
                MethodInfo itemName = Bindings.Exact(
                    typeof(Item),
                    "get_" + nameof(Item.ItemName),
                    typeof(string),
                    false);
                Patch(
                    harmony,
                    itemName,
                    null,
                    nameof(ItemNamePostfix),
                    null);
                itemNameReady = true;
            }
            catch (Exception exc)
            {
                itemNameReady = false;
                warnings?.Write("BP-COMP nome de item recusado: " + exc.Message);
            }
        }

        /// <summary>
        /// Throws unless exactly one parameter has both the given name and the given type. A null
        /// method also throws, so callers handle a failed lookup and a changed signature the same
        /// way.
        /// </summary>
        private static void RequireArgument(MethodInfo method, string name, Type type)
        {
            if (method == null || method.GetParameters().Count(p => p.Name == name && p.ParameterType == type) != 1)
            {
                throw new MissingMethodException("BP-COMP argumento ausente ou alterado: " + name);
            }
        }

        private static void Patch(Harmony harmony, MethodInfo target, string prefix, string postfix, string finalizer)
        {
            // Builds a HarmonyMethod for a private static hook of this class, or null to leave
            // that slot empty. Priority.Last makes these hooks run after other owners' prefixes
            // and postfixes, so they see the text those already produced.
            HarmonyMethod Hook(string name) =>
                name == null ? null : new HarmonyMethod(
                    typeof(CompositionPatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static))
                {
                    priority = Priority.Last,
                };

            harmony.Patch(target, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
            // After patching, each requested slot must hold exactly one patch owned by
            // Plugin.GUID. Zero or several throw, and the caller turns that into a refused
            // feature.
            Patches info = Harmony.GetPatchInfo(target);
            if ((prefix != null && info.Prefixes.Count(p => p.owner == Plugin.GUID) != 1) ||
                (postfix != null && info.Postfixes.Count(p => p.owner == Plugin.GUID) != 1) ||
                (finalizer != null && info.Finalizers.Count(p => p.owner == Plugin.GUID) != 1))
            {
                throw new InvalidOperationException("ownership inesperado: " + target.Name);
            }

            // Other owners on the same method are reported but not rejected.
            foreach (string owner in info.Owners.Where(o => o != Plugin.GUID))
            {
                warnings?.Write("BP-COMP outro owner em " + target.Name + ": " + owner + "; saida exata sera conferida.");
            }
        }

        /// <summary>
        /// Calls Composition.Enabled with the current settings (null when no provider was given)
        /// and whether the game language is Portuguese. On refusal it logs the reason, and the
        /// caller keeps the vanilla text.
        /// </summary>
        private static bool Enabled()
        {
            if (Composition.Enabled(
                settings == null ? null : settings(), OptionsManager.CurrentLanguage == LanguageChoice.Portuguese, out string reason))
            {
                return true;
            }
            warnings?.Write("BP-COMP preservou vanilla: " + reason);
            return false;
        }

        /// <summary>
        /// Messages already reported by infoOnce; with ordinal comparison, each distinct message is
        /// logged at most once per session.
        /// </summary>
        private static readonly HashSet<string> applied = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Saves the current depth and increments it. Example: ShowItemTooltip at depth 0 saves 0
        /// and sets 1; a nested comparison origin then saves 1 and sets 2.
        /// </summary>
        private static void EnterItem(out ScopeFrame __state)
        {
            __state = null;
            if (!itemReady)
            {
                return;
            }
            __state = new ScopeFrame { Previous = itemDepth };
            itemDepth++;
        }

        /// <summary>
        /// Runs even when the origin throws, and restores the saved depth instead of decrementing,
        /// so an exception at any level cannot leave the counter wrong. Returning __exception lets
        /// the original exception propagate unchanged.
        /// </summary>
        private static Exception LeaveItem(Exception __exception, ScopeFrame __state)
        {
            if (__state != null)
            {
                itemDepth = __state.Previous;
            }
            return __exception;
        }

        /// <summary>
        /// A PlayerFortune status makes this tooltip the active target with its rarity. Any other
        /// status inside an active Fortune call clears the context for its own duration, so
        /// tooltips nested in it are not treated as Fortune.
        /// </summary>
        private static void EnterFortune(Tooltip __instance, global::Burst2Flame.ActionStatusInfo actionStatusInfo, out FortuneContext? __state)
        {
            __state = null;
            if (!fortuneReady)
            {
                return;
            }
            try
            {
                bool starting = actionStatusInfo != null &&
                    actionStatusInfo.StatusType == StatusType.PlayerFortune;
                if (!starting && ReferenceEquals(fortuneContext.Target, null))
                {
                    // A non-Fortune call with no active Fortune owner leaves the context untouched.
                    return;
                }

                // Save the outer value so the finalizer restores it on every unwind.
                __state = fortuneContext;
                fortuneContext = starting
                    ? new FortuneContext { Target = __instance, Quality = actionStatusInfo.Rarity }
                    : default(FortuneContext);
            }
            catch (Exception exc)
            {
                // On failure the outer value is still saved and the context is cleared, so the
                // subtitle falls back to the item path and never sees a half-set Fortune context.
                __state = fortuneContext;
                fortuneContext = default(FortuneContext);
                warnings?.Write("BP-COMP Fortuna preservada por excecao de contexto: " + exc.GetType().Name);
            }
        }

        /// <summary>
        /// Restores the outer context only when the prefix saved one; a null state means the prefix
        /// left the context untouched.
        /// </summary>
        private static Exception LeaveFortune(Exception __exception, FortuneContext? __state)
        {
            if (__state.HasValue)
            {
                fortuneContext = __state.Value;
            }
            return __exception;
        }

        /// <summary>
        /// The Fortune check runs first: a non-item ShowTooltip on the same Tooltip that began the
        /// Fortune call gets the Fortune rule and returns, even when disabled, without ever
        /// reaching the item rule.
        /// </summary>
        private static void SubtitlePrefix(object __instance, ref string subtitle, bool isItem)
        {
            string before = subtitle;
            try
            {
                // Copied to a local, so the target check and the rarity read use one snapshot.
                FortuneContext fortune = fortuneContext;
                if (fortuneReady && !isItem && ReferenceEquals(fortune.Target, __instance))
                {
                    if (!Enabled())
                    {
                        return;
                    }
                    string repairReason;
                    // Composition returns the new subtitle and, when it kept the original, a
                    // reason, which is logged.
                    subtitle = Composition.FortuneSubtitle((int)fortune.Quality, before, out repairReason);
                    if (repairReason != null)
                    {
                        warnings?.Write("BP-COMP Fortuna preservada: " + repairReason);
                    }
                    if (!string.Equals(before, subtitle, StringComparison.Ordinal))
                    {
                        infoOnce("subtitulo de Fortuna corrigido");
                    }
                    return;
                }

                // The item rule applies only inside an item origin scope (itemDepth above 0) and
                // only when enabled.
                if (!itemReady || itemDepth == 0 || !Enabled())
                {
                    return;
                }
                if (!itemAlive)
                {
                    itemAlive = true;
                    info?.Invoke("BP-COMP: gancho de subtitulo vivo em contexto nativo de item.");
                }
                string reason;
                string after = Composition.ItemSubtitle(before, out reason);
                if (reason != null)
                {
                    warnings?.Write("BP-COMP subtitulo preservado: " + reason);
                }
                subtitle = after;
                if (!string.Equals(before, after, StringComparison.Ordinal))
                {
                    infoOnce("raridade corrigida");
                }
            }
            catch (Exception exc)
            {
                // Any exception restores the untouched subtitle, so the game shows either the
                // rewritten text or the original.
                subtitle = before;
                warnings?.Write("BP-COMP subtitulo preservado por excecao: " + exc.GetType().Name);
            }
        }

        /// <summary>
        /// Passes Composition only the game's label and whether the type is Healing; any failure
        /// keeps the game's label.
        /// </summary>
        private static void DamagePostfix(DamageType damageType, ref string __result)
        {
            string before = __result;
            try
            {
                if (!damageReady || !Enabled())
                {
                    return;
                }
                if (!damageAlive)
                {
                    damageAlive = true;
                    info?.Invoke("BP-COMP: gancho de tipo de dano vivo.");
                }
                string reason;
                string after = Composition.DamageLabel(damageType == DamageType.Healing, before, out reason);
                if (reason != null)
                {
                    warnings?.Write("BP-COMP rotulo preservado: " + reason);
                }
                __result = after;
                if (!string.Equals(before, after, StringComparison.Ordinal))
                {
                    infoOnce("Healing corrigido para Cura por Dano");
                }
            }
            catch (Exception exc)
            {
                __result = before;
                warnings?.Write("BP-COMP rotulo preservado por excecao: " + exc.GetType().Name);
            }
        }

        /// <summary>
        /// Acts only when the original ran (__runOriginal is false when another prefix skipped it),
        /// the localized name is exactly the masculine form, the base name matches and the prefix
        /// mod is Reinforced or Bolstered. It then makes the adjective agree with the feminine
        /// Túnica.
        /// </summary>
        private static void ItemNamePostfix(
            Item __instance,
            bool __runOriginal,
            ref string __result)
        {
            // The cheap ordinal match runs first so ordinary items return immediately.
            if (!itemNameReady ||
                !__runOriginal ||
                !string.Equals(
                    __result,
                    "Túnica da Máscara de Sangue Reforçado",
                    StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                if (!Enabled() || __instance == null)
                {
                    return;
                }

                // Compared against the English base name, so another item that localizes to the
                // same text is left alone.
                ItemInfo info = __instance.ItemInfo;
                if (info == null ||
                    !string.Equals(
                        info.ItemName,
                        "Blood Mask Tunic",
                        StringComparison.Ordinal))
                {
                    return;
                }

                // The Unity object name of the PrefixMod must equal one of the two literal mod
                // names; a missing mod gives null and returns.
                ItemMod suffix = __instance.PrefixMod;
                string mod = suffix == null ? null : suffix.name;
                if (!string.Equals(mod, "Reinforced", StringComparison.Ordinal) &&
                    !string.Equals(mod, "Bolstered", StringComparison.Ordinal))
                {
                    return;
                }

                // Only 'Reforçado' becomes 'Reforçada'. On an exception __result was never
                // assigned, so the game's name stands.
                __result = "Túnica da Máscara de Sangue Reforçada";
            }
            catch (Exception exc)
            {
                warnings?.Write("BP-COMP nome de item preservado por excecao: " + exc.GetType().Name);
            }
        }

        /// <summary>
        /// For physical weapons only, lowercases the F of the damage label, and only when the
        /// result starts with a color tag holding six hex digits.
        /// </summary>
        private static void PhysicalItemDescriptionPostfix(
            Item item,
            bool __runOriginal,
            ref string __result)
        {
            string before = __result;
            try
            {
                if (!physicalDescriptionReady ||
                    !__runOriginal ||
                    !(item is Weapon weapon) ||
                    weapon.DamageType != DamageType.Physical ||
                    before == null)
                {
                    return;
                }

                // Required layout: "<color=#" (8 chars), six hex digits at indices 8 to 13, '>' at
                // 14, then canonical at 15. canonical is 20 chars, so the text must be at least 35
                // long; "<color=#A1B2C3>Dano Físico</color>\n..." passes.
                string canonical = "Dano Físico</color>\n";
                if (before.Length < 15 + canonical.Length ||
                    !before.StartsWith("<color=#", StringComparison.Ordinal) ||
                    before[14] != '>' ||
                    string.CompareOrdinal(before, 15, canonical, 0, canonical.Length) != 0)
                {
                    return;
                }

                // Rejects any color digit that is not 0-9, A-F or a-f.
                for (int i = "<color=#".Length; i < 14; i++)
                {
                    char c = before[i];
                    if ((c < '0' || c > '9') && (c < 'A' || c > 'F') && (c < 'a' || c > 'f'))
                    {
                        return;
                    }
                }

                // Enabled is checked only after the cheap shape tests, so text that does not match
                // never reaches the settings or the warning log.
                if (!Enabled())
                {
                    return;
                }

                // Keeps the 15-char tag, writes the lowercase label, then appends everything after
                // the 11-char original label. Example: "<color=#A1B2C3>Dano Físico</color>\nX"
                // becomes "<color=#A1B2C3>Dano físico</color>\nX".
                __result = before.Substring(0, 15) +
                    "Dano físico" +
                    before.Substring(15 + "Dano Físico".Length);
                infoOnce("rotulo de arma fisica corrigido em Tooltip.AppendItemMods");
            }
            catch (Exception exc)
            {
                __result = before;
                warnings?.Write("BP-COMP rotulo de item preservado por excecao: " + exc.GetType().Name);
            }
        }

        /// <summary>
        /// Logs the text only the first time it is added to applied.
        /// </summary>
        private static void infoOnce(string text)
        {
            if (applied.Add(text))
            {
                info?.Invoke("BP-COMP: " + text + ".");
            }
        }
    }
}
