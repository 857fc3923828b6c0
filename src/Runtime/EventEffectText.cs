/*
 * Hooks three UI methods so that event option results, single event result effects and map-node
 * type labels have their TextMeshPro text passed through EventText after the game fills it. Each
 * postfix reads the current text, asks EventText.Line or EventText.NodeLabel for a replacement,
 * passing the language flag and current settings, and writes only when the text changed. With
 * diagnostics on, lines reported as untranslated are logged. Install must run first, because the
 * hooks read the provider and log it stores.
 */
using System;
using System.Reflection;
using BetterPortuguese.Core;
using HarmonyLib;
using TMPro;

namespace BetterPortuguese.Runtime
{
    // Event/node-only translation guard; deliberately does not touch tooltips,
    // item names or gameplay localization.
    internal static class EventEffectText
    {
        static Func<Settings> _state;
        static OnceLog _limited;

        /// <summary>
        /// All three patches share one try: if a later one throws, those already attached stay in
        /// place and only the warning is written.
        /// </summary>
        public static void Install(
            Harmony harmony,
            Func<Settings> current,
            OnceLog limited,
            Action<string> info
        )
        {
            _state = current;
            _limited = limited;
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(EventOptionSelectionItem),
                        "PopulateResultEffects"),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(EventEffectText), "AfterPopulate"))
                );
                harmony.Patch(
                    AccessTools.Method(typeof(EventResultEffect),
                        "SetEventAction"),
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(EventEffectText), "AfterSetAction"))
                );
                // Postfix on the NodeType property setter, so NodeTypeText is read after the
                // setter has run.
                MethodInfo nodeType = AccessTools.Method(
                    typeof(NavNodeVotingButton), "set_NodeType"
                );
                harmony.Patch(
                    nodeType,
                    postfix: new HarmonyMethod(AccessTools.Method(
                        typeof(EventEffectText), "AfterNodeType"))
                );
                if (info != null)
                    info(
                        "BetterPortuguese: traducao das linhas de efeito de " +
                        "evento registrada (2 regras manuais + enum de dificuldade " +
                        "+ 3 rotulos de no; guarda de estado por chamada)."
                    );
            }
            catch (Exception error)
            {
                if (_limited != null)
                    _limited.Write(
                        "BetterPortuguese: linhas de efeito de evento NAO " +
                        "traduzidas: " +
                        error.GetType().Name + ": " + error.Message
                    );
            }
        }

        static bool Portuguese =>
            OptionsManager.CurrentLanguage ==
                LanguageChoice.BrazilianPortuguese;
        /// <summary>
        /// False without a provider or without settings; the provider is called twice, once for the
        /// null test.
        /// </summary>
        static bool Diagnostic =>
            _state != null && _state() != null && _state().Diagnostic;

        /// <summary>
        /// Apply accepts null components and empty text, so each of the three result fields can be
        /// passed straight in.
        /// </summary>
        static void AfterPopulate(EventOptionSelectionItem __instance)
        {
            if (__instance != null)
            {
                Apply(__instance.SingleActionEffectText);
                Apply(__instance.SuccessEffectText);
                Apply(__instance.FailureEffectText);
            }
        }

        static void AfterSetAction(EventResultEffect __instance)
        {
            Apply(__instance);
        }

        static void AfterNodeType(NavNodeVotingButton __instance)
        {
            try
            {
                // A missing label component or empty text is skipped without asking EventText.
                if (__instance == null ||
                    __instance.NodeTypeText == null) return;
                string original = __instance.NodeTypeText.text;
                if (string.IsNullOrEmpty(original)) return;
                string reason;
                string text = EventText.NodeLabel(
                    original, Portuguese, _state == null ? null : _state(), out reason
                );
                if (text != original)
                {
                    __instance.NodeTypeText.text = text;
                    return;
                }
                // Only the 'linha sem traducao' reason is logged, and only with diagnostics on;
                // other unchanged results stay silent.
                if (reason == "linha sem traducao" && Diagnostic)
                    _limited?.Write("BP-TEXTO: rotulo de no sem traducao: '" + Shape(original) + "'");
            }
            catch (Exception error)
            {
                // Only the exception type is logged; the label keeps whatever text it had when the
                // failure occurred.
                if (_limited != null) _limited.Write(
                    "BetterPortuguese: rotulo de no preservado: " +
                    error.GetType().Name);
            }
        }

        /// <summary>
        /// Shared by both event hooks. It rewrites one effect's text field when EventText.Line
        /// returns something different. A null effect, a missing field or empty text returns at
        /// once, and exceptions are logged by type name.
        /// </summary>
        static void Apply(EventResultEffect effect)
        {
            try
            {
                TMP_Text field = effect == null ? null : effect.EffectText;
                if (field == null || string.IsNullOrEmpty(field.text))
                    return;
                string original = field.text;
                string reason;
                string text = EventText.Line(
                    original, Portuguese,
                    _state == null ? null : _state(), out reason
                );
                if (text != original)
                {
                    field.text = text;
                    return;
                }
                if (reason == "linha sem traducao" && Diagnostic)
                    _limited?.Write("BP-EVENTO: linha sem traducao: '" + Shape(original) + "'");
            }
            catch (Exception error)
            {
                if (_limited != null) _limited.Write(
                    "BetterPortuguese: efeito de evento preservado: " +
                    error.GetType().Name
                );
            }
        }

        /// <summary>
        /// Caps logged text at 160 characters plus an ellipsis; a 200-character line logs its first
        /// 160.
        /// </summary>
        static string Shape(string text)
        {
            return text.Length <= 160 ? text : text.Substring(0, 160) + "…";
        }
    }
}
