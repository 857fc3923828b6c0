/*
 * Corrects gender agreement in floating overhead status messages by rewriting the message argument
 * before GameLogic.OverheadMessage runs. Install uses the same SHA-256 build check as the tooltip
 * hooks, binds the exact overload and verifies the parameter name. It sets ready only after
 * confirming that exactly one prefix is owned by this plugin. The prefix filters cheaply on
 * "Aplicado", asks StatusAgreement.Compose for the rewritten text and counts feminine corrections;
 * the first exception disables it for the rest of the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using BetterPortuguese.Core;

using HarmonyLib;

namespace BetterPortuguese.Runtime
{
    // Concordância do texto flutuante de status emitido por GameLogic.OverheadMessage.
    internal static class StatusPatches
    {
        private static Func<Settings> settings;
        private static OnceLog warnings;
        private static Action<string> info;

        /// <summary>
        /// ready is set only by a successful Install, and failed is latched by the first exception
        /// in the prefix. corrected counts feminine rewrites for sampled logging.
        /// </summary>
        private static bool ready;
        private static bool failed;
        private static bool aliveReported;
        private static int corrected;

        public static void Install(
            Harmony harmony, Func<Settings> current, OnceLog limited, Action<string> log)
        {
            settings = current;
            warnings = limited;
            info = log;

            try
            {
                // A different assembly file hash logs the refusal and returns before any patching.
                string observed = Resources.Sha256(File.ReadAllBytes(typeof(Tooltip).Assembly.Location));
                if (observed != "f3f0069b3a21e7939ed85d9d31ec5ec7cb4c24015811e25350ed2239a25ed182")
                {
                    throw new InvalidOperationException(
                        "Assembly-CSharp SHA-256 divergente: medido " + observed +
                        ", esperado f3f0069b3a21e7939ed85d9d31ec5ec7cb4c24015811e25350ed2239a25ed182" +
                        " (build homologada; re-inspecionar antes de re-pinar)");
                }
            }
            catch (Exception exc)
            {
                warnings?.Write("BP-COMP-STATUS recusado: " + exc.Message);
                return;
            }

            try
            {
                MethodInfo origin = Bindings.Exact(
                    typeof(GameLogic), nameof(GameLogic.OverheadMessage), typeof(void), false,
                    typeof(PlayerMovement),
                    typeof(string),
                    typeof(float),
                    typeof(string));
                // The prefix takes 'message' by ref and Harmony matches it by name, so that
                // parameter must exist exactly once, as a string.
                RequireArgument(origin, "message", typeof(string));
                HarmonyMethod prefix = new HarmonyMethod(
                    typeof(StatusPatches).GetMethod(
                        nameof(OverheadPrefix),
                        BindingFlags.NonPublic | BindingFlags.Static))
                {
                    priority = Priority.Last,
                };
                harmony.Patch(origin, prefix: prefix);

                // Checked after patching: a missing patch record, or anything other than exactly
                // one own prefix, throws and leaves ready false.
                Patches patchInfo = Harmony.GetPatchInfo(origin);
                if (patchInfo == null || patchInfo.Prefixes.Count(p => p.owner == Plugin.GUID) != 1)
                {
                    throw new InvalidOperationException("ownership inesperado: GameLogic.OverheadMessage");
                }
                foreach (string owner in patchInfo.Owners.Where(o => o != Plugin.GUID))
                {
                    warnings?.Write(
                        "BP-COMP-STATUS outro owner em OverheadMessage: " + owner +
                        "; cosmetica apenas.");
                }

                ready = true;
                failed = false;
                info?.Invoke("BP-COMP-STATUS: concordancia de texto flutuante registrada em " +
                    "GameLogic.OverheadMessage (prefixo no parametro 'message'; " +
                    StatusAgreement.Feminine.Count + " nomes femininos).");
            }
            catch (Exception exc)
            {
                ready = false;
                warnings?.Write("BP-COMP-STATUS recusado: " + exc.Message);
            }
        }

        private static void RequireArgument(MethodInfo method, string name, Type type)
        {
            if (method == null ||
                method.GetParameters().Count(p => p.Name == name && p.ParameterType == type) != 1)
            {
                throw new MissingMethodException("BP-COMP-STATUS argumento ausente ou alterado: " + name);
            }
        }

        private static void OverheadPrefix(ref string message)
        {
            string before = message;
            try
            {
                if (!ready || failed || before == null)
                {
                    return;
                }
                // This ordinal substring check skips messages without "Aplicado" before the
                // settings are read.
                if (before.IndexOf("Aplicado", StringComparison.Ordinal) < 0)
                {
                    return;
                }
                if (!Enabled())
                {
                    return;
                }
                if (!aliveReported)
                {
                    aliveReported = true;
                    info?.Invoke("BP-COMP-STATUS: gancho de texto flutuante vivo.");
                }
                string rule;
                string after = StatusAgreement.Compose(before, out rule);
                // Only rules starting with "feminino:" are counted. Logging happens for the first
                // three and then every fiftieth, that is at totals 1, 2, 3, 50, 100 and so on.
                if (rule != null && rule.StartsWith("feminino:", StringComparison.Ordinal))
                {
                    corrected++;
                    if (corrected <= 3 || corrected % 50 == 0)
                    {
                        info?.Invoke("BP-COMP-STATUS: " + rule + " -> total " + corrected);
                    }
                }
                // Assigned whether or not a rule matched, so Compose's output is used whenever no
                // exception occurs.
                message = after;
            }
            catch (Exception exc)
            {
                // Restores the original message and sets failed, so every later call returns at
                // the first check.
                message = before;
                failed = true;
                warnings?.Write(
                    "BP-COMP-STATUS desativado por excecao: " +
                    exc.GetType().Name + ": " + exc.Message);
            }
        }

        /// <summary>
        /// Same gating as the tooltip hooks, with this feature's own log prefix.
        /// </summary>
        private static bool Enabled()
        {
            if (Composition.Enabled(
                settings == null ? null : settings(),
                OptionsManager.CurrentLanguage == LanguageChoice.Portuguese, out string reason))
            {
                return true;
            }
            warnings?.Write("BP-COMP-STATUS preservou vanilla: " + reason);
            return false;
        }
    }
}
