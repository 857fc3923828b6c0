/*
 * Installs Harmony hooks on Tooltip that rewrite an item tooltip subtitle and the Healing
 * damage-type label, but only when the game assembly's SHA-256 equals one fixed value. Install
 * hashes the assembly first, then patches two independent groups, and each group sets its ready
 * flag only after all its patches succeed. EnterItem and LeaveItem wrap three item-tooltip entry
 * points and keep a per-thread depth, so SubtitlePrefix rewrites only calls made inside one of
 * them. Both rewrite hooks ask Enabled first, delegate the text change to Composition, and restore
 * the original string on any exception. Install must run before any hook, because the hooks read
 * the static fields it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BetterPortuguese.Core;
using HarmonyLib;
using UnityEngine;
namespace BetterPortuguese.Runtime;

internal static class CompositionPatches
{
    /// <summary>
    /// Holds messages already logged through infoOnce, so each one appears once per process.
    /// </summary>
    private static readonly HashSet<string> applied = new(StringComparer.Ordinal);
    /// <summary>
    /// The Ready flags gate the hooks. The Alive flags flip on the first real call so the "live"
    /// message is logged once.
    /// </summary>
    private static bool itemReady, damageReady, itemAlive, damageAlive;
    private static Func<Settings> settings; private static OnceLog warnings; private static Action<string> info;

    public static void Install(Harmony harmony, Func<Settings> current, OnceLog limited, Action<string> log)
    {
        settings = current; warnings = limited; info = log;
        try
        {
            // On a mismatch or read failure, Install warns and returns before any patch is
            // applied.
            string digest = Core.Resources.Sha256(File.ReadAllBytes(typeof(Tooltip).Assembly.Location));
            if (digest != "8bb4a7c512da20770a81dfac0347e9a68a8c0eff736f4566c52a66923b37855a")
                throw new InvalidOperationException("Assembly-CSharp SHA-256 divergente: " + digest);
        }
        catch (Exception exception) { warnings?.Write("BP-COMP recusado: " + exception.Message); return; }

        try
        {
            // SubtitlePrefix receives the argument by parameter name, so the full signature is
            // pinned and the "subtitle" name is checked separately.
            MethodInfo subtitle = Bindings.Exact(typeof(Tooltip), nameof(Tooltip.ShowTooltip), typeof(void), false,
                typeof(string), typeof(string), typeof(Sprite), typeof(string), typeof(TooltipOffsetInfo), typeof(Color), typeof(Vector3?),
                typeof(bool), typeof(bool), typeof(float), typeof(ControlGlyphInfo?), typeof(string), typeof(bool));
            RequireArgument(subtitle, "subtitle", typeof(string));
            MethodInfo[] origins =
            {
                Bindings.Exact(typeof(Tooltip), nameof(Tooltip.ShowItemTooltip), typeof(void), false, typeof(Item), typeof(Transform), typeof(TooltipOffsetInfo), typeof(Character), typeof(bool), typeof(bool), typeof(ControlGlyphInfo?), typeof(string), typeof(Item)),
                Bindings.Exact(typeof(Tooltip), nameof(Tooltip.ShowItemTooltip), typeof(void), false, typeof(ItemInfo), typeof(TooltipOffsetInfo)),
                Bindings.Exact(typeof(Tooltip), nameof(Tooltip.ShowTransmogTooltip), typeof(void), false, typeof(ItemInfo), typeof(TooltipOffsetInfo), typeof(ControlGlyphInfo?), typeof(string))
            };
            // If a later origin fails to patch, earlier patches stay installed, but itemReady is
            // false, so EnterItem and SubtitlePrefix do nothing.
            Patch(harmony, subtitle, prefix: nameof(SubtitlePrefix));
            foreach (MethodInfo origin in origins) Patch(harmony, origin, nameof(EnterItem), finalizer: nameof(LeaveItem));
            itemReady = true; info?.Invoke("BP-COMP: composicao de raridade registrada (3 origens + ShowTooltip; inclui comparacao; sem transpiler).");
        }
        catch (Exception exception) { itemReady = false; warnings?.Write("BP-COMP raridade recusada: " + exception.Message); }

        try
        {
            MethodInfo damage = Bindings.Exact(typeof(Tooltip), nameof(Tooltip.GetDamageTypeLabel), typeof(string), true, typeof(DamageType));
            // DamagePostfix also binds damageType by name, so a renamed parameter must stop
            // installation here.
            RequireArgument(damage, "damageType", typeof(DamageType));
            Patch(harmony, damage, postfix: nameof(DamagePostfix)); damageReady = true;
            info?.Invoke("BP-COMP: rotulo Healing registrado em Tooltip.GetDamageTypeLabel.");
        }
        catch (Exception exception) { damageReady = false; warnings?.Write("BP-COMP Healing recusado: " + exception.Message); }
    }

    private static void RequireArgument(MethodInfo method, string name, Type type)
    {
        // Exactly one parameter must match both name and type, and a null method also throws.
        if (method == null || method.GetParameters().Count(parameter => parameter.Name == name && parameter.ParameterType == type) != 1)
            throw new MissingMethodException("BP-COMP argumento ausente ou alterado: " + name);
    }

    private static void Patch(Harmony harmony, MethodInfo target, string prefix = null, string postfix = null, string finalizer = null)
    {
        // Hooks are looked up by name as static non-public methods of this class. Priority.Last
        // orders them after other patches of the same kind.
        HarmonyMethod Hook(string name) => name == null ? null : new HarmonyMethod(typeof(CompositionPatches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
        harmony.Patch(target, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
        Patches state = Harmony.GetPatchInfo(target);
        // Exactly one hook of each requested kind must belong to this plugin, so a second Install
        // on the same target would throw.
        if ((prefix != null && state.Prefixes.Count(p => p.owner == Plugin.GuidValue) != 1) ||
            (postfix != null && state.Postfixes.Count(p => p.owner == Plugin.GuidValue) != 1) ||
            (finalizer != null && state.Finalizers.Count(p => p.owner == Plugin.GuidValue) != 1))
            throw new InvalidOperationException("ownership inesperado: " + target.Name);
        // Other owners only cause a warning; the output checks in Composition are what guard the
        // text.
        foreach (string owner in state.Owners.Where(owner => owner != Plugin.GuidValue))
            warnings?.Write("BP-COMP outro owner em " + target.Name + ": " + owner + "; saida exata sera conferida.");
    }

    private static bool Enabled()
    {
        // Needs both the settings check and the game language being Brazilian Portuguese;
        // otherwise the reason is logged and vanilla text is kept.
        if (Composition.Enabled(settings?.Invoke(), OptionsManager.CurrentLanguage == LanguageChoice.BrazilianPortuguese, out string reason)) return true;
        warnings?.Write("BP-COMP preservou vanilla: " + reason);
        return false;
    }

    private static void EnterItem(out ScopeFrame __state)
    {
        // A null state tells LeaveItem not to touch the depth, which is the case when the rarity
        // group never became ready.
        __state = null;
        if (!itemReady) return;
        // Saving the previous depth lets nested calls unwind exactly: depth 0 to 1 to 2, then
        // LeaveItem restores 1 and then 0.
        __state = new ScopeFrame { Previous = itemDepth }; itemDepth++;
    }
    /// <summary>
    /// ThreadStatic keeps a tooltip built on another thread from seeing this thread's depth.
    /// </summary>
    [ThreadStatic] private static int itemDepth;
    /// <summary>
    /// As a finalizer it runs even when the original throws, and returning the same exception lets
    /// it propagate unchanged.
    /// </summary>
    private static Exception LeaveItem(Exception __exception, ScopeFrame __state) { if (__state != null) itemDepth = __state.Previous; return __exception; }

    private sealed class ScopeFrame { public int Previous; }

    private static void SubtitlePrefix(ref string subtitle)
    {
        string original = subtitle;
        try
        {
            // Depth 0 means ShowTooltip was reached outside the three item origins, so its
            // subtitle is left untouched.
            if (!itemReady || itemDepth == 0 || !Enabled()) return;
            if (!itemAlive) { itemAlive = true; info?.Invoke("BP-COMP: gancho de subtitulo vivo em contexto nativo de item."); }
            string result = Composition.ItemSubtitle(original, out string warning);
            if (warning != null) warnings?.Write("BP-COMP subtitulo preservado: " + warning);
            subtitle = result;
            if (original != result) infoOnce("raridade corrigida");
        }
        catch (Exception exception) { subtitle = original; warnings?.Write("BP-COMP subtitulo preservado por excecao: " + exception.GetType().Name); }
    }

    private static void DamagePostfix(DamageType damageType, ref string __result)
    {
        string original = __result;
        try
        {
            if (!damageReady || !Enabled()) return;
            if (!damageAlive) { damageAlive = true; info?.Invoke("BP-COMP: gancho de tipo de dano vivo."); }
            // Composition decides the label from whether the type is Healing and from the original
            // text; a warning means the text was preserved.
            string result = Composition.DamageLabel(damageType == DamageType.Healing, original, out string warning);
            if (warning != null) warnings?.Write("BP-COMP rotulo preservado: " + warning);
            __result = result;
            if (original != result) infoOnce("Healing corrigido: Cura de Dano -> Cura por Dano");
        }
        catch (Exception exception) { __result = original; warnings?.Write("BP-COMP rotulo preservado por excecao: " + exception.GetType().Name); }
    }

    /// <summary>
    /// HashSet.Add returns false for a repeat, so only the first call with a given text logs.
    /// </summary>
    private static void infoOnce(string text) { if (applied.Add(text)) info?.Invoke("BP-COMP: " + text + "."); }
}
