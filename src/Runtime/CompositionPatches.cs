/*
 * Installs Harmony hooks that rewrite a few Portuguese strings where the game's tooltip and item
 * code produce them: the subtitle passed to Tooltip.ShowTooltip, the damage-type label, the
 * physical-damage header of weapon mod text, and one item name. ShowTooltip cannot tell by itself
 * why it was called, so the item-tooltip entry points raise a per-thread depth counter and the
 * action-status entry point stores a per-thread fortune context, both restored by finalizers;
 * SubtitlePrefix reads them during the nested call. Install must run first, and it refuses
 * everything unless the game assembly's SHA-256 matches a pinned value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BetterPortuguese.Core;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace BetterPortuguese.Runtime
{
    internal static class CompositionPatches
    {
        /// <summary>
        /// Texts already reported by InfoOnce; each distinct text is logged only the first time it
        /// is added, for the life of the process.
        /// </summary>
        private static readonly HashSet<string> applied =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Nesting depth of item-tooltip entry points on the current thread; a value above zero
        /// means the ShowTooltip call underway comes from an item tooltip. ThreadStatic keeps other
        /// threads from seeing it.
        /// </summary>
        [ThreadStatic] private static int itemDepth;
        /// <summary>
        /// Each ready flag is set only after its hook was attached and verified, and each hook
        /// returns early while its flag is false, so hooks left attached by a partly failed install
        /// do nothing.
        /// </summary>
        private static bool itemReady;
        private static bool fortuneReady;
        private static bool damageReady;
        private static bool physicalDescriptionReady;
        private static bool itemNameReady;
        /// <summary>
        /// Let the item subtitle and damage hooks log once the first time they actually fire.
        /// </summary>
        private static bool itemAlive;
        private static bool damageAlive;
        /// <summary>
        /// Providers and logs handed in by Install; any may be null, and every use checks for that.
        /// </summary>
        private static Func<Settings> settings;
        private static OnceLog warnings;
        private static Action<string> info;
        /// <summary>
        /// Tooltip and rarity of the item action-status tooltip being built on this thread; the
        /// default value, with a null Target, means nothing is armed.
        /// </summary>
        [ThreadStatic] private static FortuneContext fortuneContext;

        /// <summary>
        /// The hash gate runs before any patch. The rarity and fortune entry points are hooked only
        /// once the ShowTooltip prefix is in place, since their only job is to feed it context.
        /// Each group sits in its own try, so a refused group leaves the others working.
        /// </summary>
        public static void Install(
            Harmony harmony,
            Func<Settings> current,
            OnceLog limited,
            Action<string> log)
        {
            settings = current;
            warnings = limited;
            info = log;

            try
            {
                // Hashes the file the Tooltip type was loaded from; a mismatch or a read failure
                // returns before a single patch is attached.
                string dll = typeof(Tooltip).Assembly.Location;
                string hash = BetterPortuguese.Core.Resources.Sha256(File.ReadAllBytes(dll));
                if (hash != "c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea")
                    throw new InvalidOperationException(
                        "Assembly-CSharp SHA-256 divergente: medido " + hash +
                        ", esperado c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea" +
                        " (build homologada; re-inspecionar antes de re-pinar)"
                    );
            }
            catch (Exception error)
            {
                warnings?.Write("BP-COMP recusado: " + error.Message);
                return;
            }

            bool tooltipReady = false;
            try
            {
                MethodInfo tooltip = Bindings.Exact(
                    typeof(Tooltip), "ShowTooltip", typeof(void), false,
                    new Type[] {
                        typeof(string), typeof(string), typeof(Sprite), typeof(string),
                        typeof(TooltipOffsetInfo), typeof(Color), typeof(Vector3?),
                        typeof(bool), typeof(bool), typeof(float),
                        typeof(ControlGlyphInfo?), typeof(string), typeof(bool)
                    }
                );
                // Harmony binds the prefix's subtitle and isItem parameters by name, so each must
                // exist exactly once with the expected type.
                RequireArgument(tooltip, "subtitle", typeof(string));
                RequireArgument(tooltip, "isItem", typeof(bool));
                Patch(
                    harmony, tooltip, nameof(SubtitlePrefix),
                    null, null
                );
                tooltipReady = true;
            }
            catch (Exception error)
            {
                warnings?.Write("BP-COMP subtitulo recusado: " + error.Message);
            }

            if (tooltipReady)
            {
                try
                {
                // The three item-tooltip entry points, including the overload that takes a second
                // Item for comparison, all get the same depth prefix and finalizer; if resolving
                // any of them throws, none is patched.
                MethodInfo[] origins =
                {
                    Bindings.Exact(
                        typeof(Tooltip), "ShowItemTooltip", typeof(void), false,
                        new Type[] {
                            typeof(Item), typeof(Transform), typeof(TooltipOffsetInfo),
                            typeof(Character), typeof(bool), typeof(bool),
                            typeof(ControlGlyphInfo?), typeof(string), typeof(Item)
                        }
                    ),
                    Bindings.Exact(
                        typeof(Tooltip), "ShowItemTooltip", typeof(void), false,
                        new Type[] { typeof(ItemInfo), typeof(TooltipOffsetInfo) }
                    ),
                    Bindings.Exact(
                        typeof(Tooltip), "ShowTransmogTooltip", typeof(void), false,
                        new Type[] {
                            typeof(ItemInfo), typeof(TooltipOffsetInfo),
                            typeof(ControlGlyphInfo?), typeof(string)
                        }
                    )
                };
                foreach (MethodInfo origin in origins)
                    Patch(
                        harmony, origin, nameof(EnterItem), null,
                        nameof(LeaveItem)
                    );
                // Set only after all three were patched; a failure midway leaves the earlier hooks
                // attached, but EnterItem ignores them while this flag is false.
                itemReady = true;
                info?.Invoke(
                    "BP-COMP: composicao de raridade registrada (3 origens + " +
                    "ShowTooltip; inclui comparacao; sem transpiler)."
                );
                }
                catch (Exception error)
                {
                    itemReady = false;
                    warnings?.Write("BP-COMP raridade recusada: " + error.Message);
                }

                try
                {
                    MethodInfo status = Bindings.Exact(
                        typeof(Tooltip), "ShowActionStatusTooltip",
                        typeof(void), false,
                        new Type[] {
                            typeof(ActionStatusInfo), typeof(Character),
                            typeof(Character), typeof(Item), typeof(PersistentDurationType),
                            typeof(string), typeof(float), typeof(bool),
                            typeof(string), typeof(ActionStatus), typeof(string)
                        }
                    );
                    // EnterFortune takes actionStatusInfo by name, so that parameter must exist
                    // once with this type.
                    RequireArgument(
                        status, "actionStatusInfo", typeof(ActionStatusInfo)
                    );
                    Patch(
                        harmony, status, nameof(EnterFortune), null,
                        nameof(LeaveFortune)
                    );
                    fortuneReady = true;
                    info?.Invoke(
                        "BP-COMP: subtitulo de Fortuna registrado (origem nativa; " +
                        "sem transpiler)."
                    );
                }
                catch (Exception error)
                {
                    fortuneReady = false;
                    warnings?.Write("BP-COMP Fortuna recusada: " + error.Message);
                }
            }

            try
            {
                MethodInfo damage = Bindings.Exact(
                    typeof(Tooltip), "GetDamageTypeLabel", typeof(string), true,
                    new Type[] { typeof(DamageType) }
                );
                // DamagePostfix takes damageType by name.
                RequireArgument(damage, "damageType", typeof(DamageType));
                Patch(
                    harmony, damage, null, nameof(DamagePostfix), null
                );
                damageReady = true;
                info?.Invoke(
                    "BP-COMP: rotulo Healing registrado em " +
                    "Tooltip.GetDamageTypeLabel."
                );
            }
            catch (Exception error)
            {
                damageReady = false;
                warnings?.Write("BP-COMP Healing recusado: " + error.Message);
            }

            try
            {
                MethodInfo label = Bindings.Exact(
                    typeof(Tooltip), "AppendItemMods", typeof(string),
                    false, new Type[] { typeof(Item), typeof(Item) }
                );
                // AppendItemMods takes two Item parameters; the postfix reads the one named item,
                // which must be unique.
                RequireArgument(label, "item", typeof(Item));
                Patch(harmony, label, null,
                    nameof(PhysicalItemDescriptionPostfix), null);
                physicalDescriptionReady = true;
            }
            catch (Exception error)
            {
                physicalDescriptionReady = false;
                warnings?.Write(
                    "BP-COMP rotulo de item recusado: " + error.Message
                );
            }

            try
            {
                // The ItemName property getter; the postfix uses only __instance and __result, so
                // no argument check is needed.
                MethodInfo name = Bindings.Exact(
                    typeof(Item), "get_ItemName", typeof(string), false,
                    Array.Empty<Type>()
                );
                Patch(harmony, name, null, nameof(ItemNamePostfix), null);
                itemNameReady = true;
            }
            catch (Exception error)
            {
                itemNameReady = false;
                warnings?.Write(
                    "BP-COMP nome de item recusado: " + error.Message
                );
            }
        }

        /// <summary>
        /// Throws unless exactly one parameter has both the given name and type. A null method, a
        /// renamed parameter or a changed type all refuse the hook, and Install's catch turns that
        /// into a warning.
        /// </summary>
        private static void RequireArgument(
            MethodInfo method, string name, Type type
        )
        {
            if (method == null ||
                method.GetParameters().Count(
                    p => p.Name == name && p.ParameterType == type
                ) != 1)
                throw new MissingMethodException(
                    "BP-COMP argumento ausente ou alterado: " + name
                );
        }

        /// <summary>
        /// Attaches the named private static hooks at priority 0. It then reads Harmony's patch
        /// info back and requires exactly one prefix, postfix or finalizer owned by this add-on for
        /// each kind requested. A second Install on the same target would count 2 and throw.
        /// Patches from other owners are only reported.
        /// </summary>
        private static void Patch(
            Harmony harmony,
            MethodInfo target,
            string prefix,
            string postfix,
            string finalizer
        )
        {
            // A null name gives a null HarmonyMethod, which leaves that kind of patch out.
            HarmonyMethod Hook(string name) =>
                name == null
                    ? null
                    : new HarmonyMethod(typeof(CompositionPatches).GetMethod(
                        name, BindingFlags.NonPublic | BindingFlags.Static
                    )) { priority = 0 };

            harmony.Patch(
                target, Hook(prefix), Hook(postfix), null, Hook(finalizer)
            );
            Patches patches = Harmony.GetPatchInfo(target);
            const string Owner = Plugin.Guid;
            if ((prefix != null && patches.Prefixes.Count(
                    p => p.owner == Owner
                ) != 1) ||
                (postfix != null && patches.Postfixes.Count(
                    p => p.owner == Owner
                ) != 1) ||
                (finalizer != null && patches.Finalizers.Count(
                    p => p.owner == Owner
                ) != 1))
                throw new InvalidOperationException(
                    "ownership inesperado: " + target.Name
                );

            foreach (
                string owner in patches.Owners.Where(o => o != Owner)
            )
            {
                warnings?.Write(
                    "BP-COMP outro owner em " + target.Name + ": " + owner +
                    "; saida exata sera conferida."
                );
            }
        }

        /// <summary>
        /// Asks Composition.Enabled whether to rewrite, passing the current settings (null without
        /// a provider) and whether the game language is Brazilian Portuguese. On refusal the reason
        /// goes to the warnings log and the caller keeps the vanilla text.
        /// </summary>
        private static bool Enabled()
        {
            bool portuguese = OptionsManager.CurrentLanguage ==
                LanguageChoice.BrazilianPortuguese;
            string reason;
            if (Composition.Enabled(
                    settings == null ? null : settings(), portuguese, out reason
                ))
                return true;
            warnings?.Write(
                "BP-COMP preservou vanilla: " + reason
            );
            return false;
        }

        /// <summary>
        /// Prefix on each item-tooltip entry point: it saves the current depth in a ScopeFrame and
        /// then increments it. A null state, returned while itemReady is false, tells LeaveItem
        /// there is nothing to restore.
        /// </summary>
        private static void EnterItem(out ScopeFrame __state)
        {
            __state = null;
            if (!itemReady)
                return;
            __state = new ScopeFrame { Previous = itemDepth };
            itemDepth++;
        }

        /// <summary>
        /// Finalizer, so it runs even when the original throws. It restores the saved depth instead
        /// of decrementing, which keeps the count exact after a failed nested call. Returning the
        /// incoming exception lets Harmony rethrow it unchanged; with no exception it returns null.
        /// </summary>
        private static Exception LeaveItem(
            Exception __exception, ScopeFrame __state
        )
        {
            if (__state != null)
                itemDepth = __state.Previous;
            return __exception;
        }

        /// <summary>
        /// Prefix on ShowActionStatusTooltip. An item-type status arms the context with this
        /// tooltip and the status rarity. A non-item status that runs while an outer context is
        /// armed saves that context and clears it, so its nested ShowTooltip is not treated as
        /// fortune. Example: an outer item status arms {T1, rarity}; an inner non-item status saves
        /// it and clears it, and LeaveFortune puts it back.
        /// </summary>
        private static void EnterFortune(
            Tooltip __instance,
            ActionStatusInfo actionStatusInfo,
            out FortuneContext? __state
        )
        {
            __state = null;
            if (!fortuneReady)
                return;
            try
            {
                bool armed = actionStatusInfo != null &&
                    actionStatusInfo.StatusType == StatusType.Item;
                // The object cast compares the reference itself, bypassing any overloaded equality
                // on Tooltip. With nothing to arm and nothing to clear, the state stays null and
                // LeaveFortune restores nothing.
                if (!armed && (object)fortuneContext.Target == null)
                    return;
                __state = fortuneContext;
                fortuneContext = armed ? new FortuneContext {
                    Target = __instance,
                    Quality = actionStatusInfo.Rarity
                } : default(FortuneContext);
            }
            catch (Exception error)
            {
                // On failure the previous context is still saved for LeaveFortune and the current
                // one is cleared, so this call's subtitle stays vanilla.
                __state = fortuneContext;
                fortuneContext = default(FortuneContext);
                warnings?.Write(
                    "BP-COMP Fortuna preservada por excecao de contexto: " +
                    error.GetType().Name
                );
            }
        }

        /// <summary>
        /// Finalizer that restores the context saved by EnterFortune, also when the original
        /// throws, and passes any exception on to be rethrown.
        /// </summary>
        private static Exception LeaveFortune(
            Exception __exception, FortuneContext? __state
        )
        {
            if (__state.HasValue)
                fortuneContext = __state.Value;
            return __exception;
        }

        /// <summary>
        /// Runs on every ShowTooltip call. Fortune is tried first: for a non-item tooltip whose
        /// instance is the one EnterFortune armed, Composition.FortuneSubtitle builds the subtitle
        /// from the stored rarity as an int. Otherwise the subtitle is rewritten only inside an
        /// item-tooltip entry point. Any exception restores the original argument.
        /// </summary>
        private static void SubtitlePrefix(
            object __instance, ref string subtitle, bool isItem
        )
        {
            string original = subtitle;
            try
            {
                FortuneContext fortune = fortuneContext;
                // Reference comparison against the armed tooltip, so another tooltip shown during
                // the same status call is not matched.
                if (fortuneReady && !isItem && (object)fortune.Target == __instance)
                {
                    // When disabled, the subtitle is left untouched and the item path is not tried
                    // for this fortune tooltip.
                    if (!Enabled()) return;
                    string fortuneReason;
                    subtitle = Composition.FortuneSubtitle(
                        (int)fortune.Quality, original, out fortuneReason
                    );
                    // The returned subtitle is kept whether or not a reason came back; the reason
                    // is only logged.
                    if (fortuneReason != null)
                        warnings?.Write("BP-COMP Fortuna preservada: " + fortuneReason);
                    if (original != subtitle) InfoOnce("subtitulo de Fortuna corrigido");
                    return;
                }
                // The flag and depth checks come before Enabled, so ordinary tooltips never write
                // a refusal reason to the log.
                if (!itemReady || itemDepth == 0 || !Enabled()) return;
                if (!itemAlive)
                {
                    itemAlive = true;
                    info?.Invoke(
                        "BP-COMP: gancho de subtitulo vivo em contexto " +
                        "nativo de item."
                    );
                }
                string reason;
                string changed = Composition.ItemSubtitle(original, out reason);
                if (reason != null)
                    warnings?.Write(
                        "BP-COMP subtitulo preservado: " + reason
                    );
                subtitle = changed;
                if (original != changed)
                    InfoOnce("raridade corrigida");
            }
            catch (Exception error)
            {
                subtitle = original;
                warnings?.Write(
                    "BP-COMP subtitulo preservado por excecao: " +
                    error.GetType().Name
                );
            }
        }

        /// <summary>
        /// Postfix on GetDamageTypeLabel. The decision for every damage type goes through
        /// Composition.DamageLabel, which gets only a Heal flag and the vanilla label; any
        /// exception puts the vanilla label back.
        /// </summary>
        private static void DamagePostfix(
            DamageType damageType, ref string __result
        )
        {
            string original = __result;
            try
            {
                if (!damageReady || !Enabled())
                    return;
                if (!damageAlive)
                {
                    damageAlive = true;
                    info?.Invoke(
                        "BP-COMP: gancho de tipo de dano vivo."
                    );
                }
                string reason;
                string changed = Composition.DamageLabel(
                    damageType == DamageType.Heal, original, out reason
                );
                if (reason != null)
                    warnings?.Write("BP-COMP rotulo preservado: " + reason);
                __result = changed;
                if (original != changed)
                    InfoOnce("Healing corrigido para Cura por Dano");
            }
            catch (Exception error)
            {
                __result = original;
                warnings?.Write(
                    "BP-COMP rotulo preservado por excecao: " +
                    error.GetType().Name
                );
            }
        }


        /// <summary>
        /// Postfix on Item.ItemName that changes one composed name. When the game returns the
        /// masculine 'Reforçado' form and the item really is the Blood Mask Tunic with a Reinforced
        /// or Bolstered prefix mod, the adjective is made feminine to agree with 'Túnica'. The
        /// exact ordinal test runs before Enabled, so any other name costs one comparison and no
        /// log.
        /// </summary>
        private static void ItemNamePostfix(
            Item __instance, bool __runOriginal, ref string __result
        )
        {
            // __runOriginal is false when another prefix skipped the getter; the result then did
            // not come from the game and is left alone.
            if (!itemNameReady || !__runOriginal ||
                !string.Equals(
                    __result, "Túnica da Máscara de Sangue Reforçado",
                    StringComparison.Ordinal))
                return;
            try
            {
                if (!Enabled() || (object)__instance == null)
                    return;
                ItemInfo info = __instance.ItemInfo;
                // Checks the item's base name and prefix mod, so only that item and those mods are
                // renamed, even if another item happens to produce the same text.
                if (info == null || info.ItemName != "Blood Mask Tunic")
                    return;
                ItemMod prefix = __instance.PrefixMod;
                if (prefix == null || (prefix.name != "Reinforced" &&
                    prefix.name != "Bolstered"))
                    return;
                __result = "Túnica da Máscara de Sangue Reforçada";
            }
            catch (Exception error)
            {
                warnings?.Write(
                    "BP-COMP nome de item preservado por excecao: " +
                    error.GetType().Name
                );
            }
        }

        /// <summary>
        /// Lowercases the F of 'Dano Físico' only when a physical-damage weapon's mod text starts
        /// with an exact colored header. Example: '&lt;color=#A1B2C3&gt;Dano
        /// Físico&lt;/color&gt;\n+5' becomes '&lt;color=#A1B2C3&gt;Dano físico&lt;/color&gt;\n+5'.
        /// '&lt;color=red&gt;Dano Físico&lt;/color&gt;\n', or the same label later in the text, is
        /// left as it is.
        /// </summary>
        private static void PhysicalItemDescriptionPostfix(
            Item item, bool __runOriginal, ref string __result
        )
        {
            string original = __result;
            try
            {
                if (!physicalDescriptionReady || !__runOriginal ||
                    !(item is Weapon weapon) ||
                    weapon.DamageType != DamageType.Physical ||
                    original == null)
                    return;

                // Require the exact anchored shape; never use a global
                // Dano Físico replacement.
                const string Source = "Dano Físico</color>\n";
                // The minimum length is 15 header characters plus the 20 of Source, which is 35.
                // Index 14 must be '>', and Source must start at index 15.
                if (original.Length < "<color=#RRGGBB>".Length + Source.Length ||
                    !original.StartsWith("<color=#", StringComparison.Ordinal) ||
                    original["<color=#".Length + 6] != '>' ||
                    string.CompareOrdinal(
                        original,
                        "<color=#".Length + 7, Source, 0, Source.Length
                    ) != 0)
                    return;
                // Indices 8 to 13 must be hex digits in either case.
                for (int i = "<color=#".Length; i < "<color=#".Length + 6; i++)
                {
                    char c = original[i];
                    bool hex = (c >= '0' && c <= '9') ||
                        (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
                    if (!hex)
                        return;
                }
                // Enabled is checked only after the shape matched, so text that does not match
                // never logs a refusal.
                if (!Enabled())
                    return;

                // header is 14, the index of '>'. The result keeps the first 15 characters,
                // inserts the new label, and resumes at index 26, just past the 11-character old
                // label, so the closing tag and anything after it are kept.
                int header =
                    "<color=#".Length + 6;
                __result = original.Substring(0, header + 1) + "Dano físico" +
                    original.Substring(header + 1 + "Dano Físico".Length);
                InfoOnce(
                    "rotulo de arma fisica corrigido em Tooltip.AppendItemMods"
                );
            }
            catch (Exception error)
            {
                __result = original;
                warnings?.Write(
                    "BP-COMP rotulo de item preservado por excecao: " +
                    error.GetType().Name
                );
            }
        }

        /// <summary>
        /// Logs each distinct text once, prefixed and ending with a period.
        /// </summary>
        private static void InfoOnce(string text)
        {
            if (applied.Add(text))
                info?.Invoke("BP-COMP: " + text + ".");
        }
        /// <summary>
        /// A class rather than a struct, so a null state can mean the prefix did nothing.
        /// </summary>
        private sealed class ScopeFrame { public int Previous; }
        /// <summary>
        /// Its default value, with a null Target, is the disarmed state that EnterFortune and
        /// SubtitlePrefix test for.
        /// </summary>
        private struct FortuneContext { public Tooltip Target; public ItemQuality Quality; }
    }
}
