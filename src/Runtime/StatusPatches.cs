/*
 * Attaches one prefix to GameLogic.OverheadMessage that passes the floating message through
 * StatusAgreement.Compose for gender agreement. Installation requires the same pinned SHA-256 of
 * the game assembly and the exact four-parameter overload with a parameter named message. The
 * prefix skips messages without 'Aplicado', then checks Composition.Enabled and replaces the
 * argument with the composed text. Its first exception turns it off for the rest of the session.
 */
using System;
using System.Linq;
using System.Reflection;
using BetterPortuguese.Core;
using HarmonyLib;

namespace BetterPortuguese.Runtime
{
    // Float-text agreement: rewrites the message passed to
    // GameLogic.OverheadMessage; on exception the original string is kept.
    internal static class StatusPatches
    {
        /// <summary>
        /// ready is set once the prefix is attached and verified. failed is set by the first
        /// exception in the prefix and cleared only by a successful Install, so one bad message
        /// stops all later rewriting.
        /// </summary>
        static bool ready;
        static bool failed;
        static bool aliveReported;
        /// <summary>
        /// Count of messages Compose reported as feminine corrections; it is used to thin the log.
        /// </summary>
        static int corrected;
        static Func<Settings> settings;
        static OnceLog warnings;
        static Action<string> info;

        public static void Install(
            Harmony harmony,
            Func<Settings> current,
            OnceLog limited,
            Action<string> log
        )
        {
            settings = current;
            warnings = limited;
            info = log;
            try
            {
                // Hashes the file the Tooltip type came from; a mismatch or a read failure returns
                // before anything is patched.
                string dll = typeof(Tooltip).Assembly.Location;
                string hash = Resources.Sha256(System.IO.File.ReadAllBytes(dll));
                if (hash != "c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea")
                    throw new InvalidOperationException(
                        "Assembly-CSharp SHA-256 divergente: medido " + hash +
                        ", esperado c654257cf6499f1819e606fb07ac70a10dd804eb9329310aca0896c8df50abea" +
                        " (build homologada; re-inspecionar antes de re-pinar)"
                    );
            }
            catch (Exception error)
            {
                warnings?.Write("BP-COMP-STATUS recusado: " + error.Message);
                return;
            }

            try
            {
                // Exact overload only.
                MethodInfo target = Bindings.Exact(
                    typeof(GameLogic), "OverheadMessage", typeof(void), false,
                    new Type[] {
                        typeof(PlayerMovement), typeof(string),
                        typeof(float), typeof(string)
                    }
                );
                // The prefix binds its ref parameter by the name message, so exactly one string
                // parameter with that name must exist.
                RequireArgument(target, "message", typeof(string));
                HarmonyMethod hook = new HarmonyMethod(
                    typeof(StatusPatches).GetMethod(
                        nameof(OverheadPrefix),
                        BindingFlags.NonPublic | BindingFlags.Static
                    )
                ) { priority = 0 };
                // Prefix only; every other patch kind is null.
                harmony.Patch(
                    target, hook, null, null, null
                );
                Patches patches = Harmony.GetPatchInfo(target);
                const string Owner = Plugin.Guid;
                // Null patch info, or anything other than exactly one prefix from this add-on,
                // refuses the install. ready then stays false, so a prefix already attached
                // returns at once.
                if (patches == null ||
                    patches.Prefixes.Count(p => p.owner == Owner) != 1)
                    throw new InvalidOperationException(
                        "ownership inesperado: GameLogic.OverheadMessage"
                    );
                // Patches from other owners are only reported, not refused.
                foreach (string owner in patches.Owners.Where(o => o != Owner))
                    warnings?.Write(
                        "BP-COMP-STATUS outro owner em " +
                        "OverheadMessage: " + owner + "; cosmetica apenas."
                    );
                ready = true;
                failed = false;
                info?.Invoke(
                    "BP-COMP-STATUS: concordancia de texto flutuante " +
                    "registrada em GameLogic.OverheadMessage " +
                    "(prefixo no parametro 'message'; " +
                    StatusAgreement.Feminine.Count + " nomes femininos)."
                );
            }
            catch (Exception error)
            {
                ready = false;
                warnings?.Write(
                    "BP-COMP-STATUS recusado: " + error.Message
                );
            }
        }

        static void RequireArgument(
            MethodInfo method, string name, Type type
        )
        {
            if (method == null ||
                method.GetParameters().Count(
                    p => p.Name == name && p.ParameterType == type
                ) != 1)
                throw new MissingMethodException(
                    "BP-COMP-STATUS argumento ausente ou alterado: " + name
                );
        }

        /// <summary>
        /// Replaces the message argument before the game shows it. It returns early when the patch
        /// is not ready, after a previous failure, or for a null message.
        /// </summary>
        static void OverheadPrefix(ref string message)
        {
            string original = message;
            try
            {
                if (!ready || failed || original == null) return;
                // Cheap ordinal filter before composing.
                if (original.IndexOf("Aplicado", StringComparison.Ordinal) < 0)
                    return;
                // Enabled comes after the filter, so unrelated messages never write a refusal
                // reason.
                if (!Enabled()) return;
                if (!aliveReported)
                {
                    aliveReported = true;
                    info?.Invoke(
                        "BP-COMP-STATUS: gancho de texto flutuante vivo."
                    );
                }
                string reason;
                string composed = StatusAgreement.Compose(original, out reason);
                // Only reasons starting with 'feminino:' count as corrections. They are logged at
                // counts 1, 2 and 3, then every 50th (50, 100, ...).
                if (reason != null &&
                    reason.StartsWith("feminino:", StringComparison.Ordinal))
                {
                    corrected++;
                    if (corrected <= 3 || corrected % 50 == 0)
                        info?.Invoke(
                            "BP-COMP-STATUS: " + reason + " -> total " +
                            corrected
                        );
                }
                // Assigned on every path without an exception, whatever reason came back.
                message = composed;
            }
            catch (Exception error)
            {
                // Restores the original text, sets failed so no later message is touched, and logs
                // the exception's type and message.
                message = original;
                failed = true;
                warnings?.Write(
                    "BP-COMP-STATUS desativado por excecao: " +
                    error.GetType().Name + ": " + error.Message
                );
            }
        }

        /// <summary>
        /// Same check as CompositionPatches.Enabled: Composition.Enabled with the current settings
        /// and the language flag. A refusal reason goes to the warnings log.
        /// </summary>
        static bool Enabled()
        {
            bool portuguese = OptionsManager.CurrentLanguage ==
                LanguageChoice.BrazilianPortuguese;
            string reason;
            if (Composition.Enabled(
                    settings == null ? null : settings(), portuguese, out reason
                ))
                return true;
            warnings?.Write(
                "BP-COMP-STATUS preservou vanilla: " + reason
            );
            return false;
        }
    }
}
