/*
 * Boots the add-on: binds four settings, loads the corrected-text catalog and the mod rule
 * registry, and installs Harmony postfixes on the game's localization list lookup and on
 * GUIManager.Update, then hands the same Harmony instance to the other installers. Settings never
 * reach the patches directly. The SettingChanged event and a once-per-second file poll both
 * enqueue Settings into the shared StateQueue, and ApplyPending in the Update postfix applies
 * them, so patches read States.Current as applied on the main thread. A state change that needs it
 * sets refreshPending, and the targeted text refresh waits for a valid scene. HeaderBarLayout
 * separately widens and repositions the character header plate after the game lays it out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterPortuguese.Core;
using BetterPortuguese.Runtime;
using HarmonyLib;

namespace BetterPortuguese {
    [BepInPlugin(Guid, "BetterPortuguese", Versao)]
    [BepInDependency(ModCatalog.BetterTooltipsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "com.obberix.betterportuguese";
        public const string Versao = "0.2.9";
        /// <summary>
        /// Shared hand-off between the writers (settings event, file poll, failure paths) and the
        /// patches; values enqueued here are applied by ApplyPending inside MainThreadPostfix.
        /// </summary>
        private static readonly StateQueue States = new StateQueue();
        /// <summary>
        /// Stays null if the catalog fails to load; ListPostfix then returns the game's list
        /// unchanged through the ?. and ?? pair.
        /// </summary>
        private static Overlay<LocalizationEntry> overlay;
        private static OnceLog limited;
        private static ManualLogSource log;
        private static Action poll;
        /// <summary>
        /// Set on the first lookup so the "hook alive" message is logged once.
        /// </summary>
        private static bool firstLookup;
        /// <summary>
        /// Accumulates across Update calls until a scene is valid and OptionsManager.instance
        /// exists; cleared just before the refresh runs.
        /// </summary>
        private static bool refreshPending;
        /// <summary>
        /// Realtime deadline for the next file poll; starting at zero makes the first Update poll
        /// immediately.
        /// </summary>
        private static float nextPoll;
        /// <summary>
        /// Starts empty and is replaced by the catalog's changed keys in Awake; it limits
        /// UiRefresh.Apply to those keys, and stays empty if the catalog fails to load.
        /// </summary>
        private static ISet<string> changedKeys = new HashSet<string>(StringComparer.Ordinal);

        private ConfigEntry<bool> active;
        private ConfigEntry<bool> integrate;
        private ConfigEntry<bool> diagnostic;
        private ConfigEntry<Conjunto> variant;
        /// <summary>
        /// Settings file text at the last successful poll; an identical read is skipped, and null
        /// forces the next poll to parse again.
        /// </summary>
        private string lastFile;
        private Harmony harmony;

        /// <summary>
        /// Runs the three setup stages in separate try blocks, so a config failure, a missing
        /// catalog or a missing mod registry each disables only its own layer, and then installs
        /// every patch regardless.
        /// </summary>
        private void Awake() {
            log = Logger;
            limited = new OnceLog(s => log.LogWarning(s), 128);
            try {
                // Checked before Bind because autosave is off during binding; the defaults are
                // written once, only when the file did not exist, and autosave is switched back on
                // afterwards.
                bool created = !System.IO.File.Exists(Config.ConfigFilePath);
                Config.SaveOnConfigSet = false;
                active = Config.Bind("Geral", "Ativo", true, "Ativa somente as camadas do BetterPortuguese.");
                variant = Config.Bind("Geral", "Conjunto", Conjunto.Corrigido, "Corrigido (padrao) ou Original. Original deixa a localizacao vigente do jogo intacta.");
                integrate = Config.Bind("Geral", "IntegracaoMods", true, "Traduz os blocos do BetterTooltips homologado depois da ordem do BT; nao altera a camada base.");
                diagnostic = Config.Bind("Geral", "Diagnostico", false, "Log de estado e patches, sem log por frame/chave.");
                if (created) Config.Save();
                Config.SaveOnConfigSet = true;
                // Any setting change re-enqueues all four current values together as one Settings.
                Config.SettingChanged += delegate { QueueEntries(); };
                poll = PollFile;
                QueueEntries();
                // Seeds lastFile and enqueues the parsed file state after the one QueueEntries
                // just queued.
                PollFile();
            } catch (Exception e) {
                // With poll null, MainThreadPostfix never reads the file; the enqueued Settings
                // passes false where QueueEntries passes the Ativo value.
                poll = null;
                States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
                log.LogError("BetterPortuguese: config indisponivel, overrides desativados: " + e.Message);
            }

            try {
                var catalog = Resources.Load(typeof(Plugin).Assembly);
                // Replaces the empty default set so the UI refresh only touches text whose keys
                // the catalog corrects.
                changedKeys = new HashSet<string>(catalog.Changed.Keys, StringComparer.Ordinal);
                overlay = new Overlay<LocalizationEntry>(catalog, Bindings.Equal, Bindings.Clone, limited);
                log.LogInfo("BetterPortuguese " + Versao + ": snapshots completos; " + catalog.Original.Records.Count + " registros; " + catalog.Changed.Count + " chaves corrigidas aprovadas.");
            } catch (Exception e) {
                overlay = null;
                log.LogError("BetterPortuguese: camada base desativada: " + e.Message);
            }

            ModCatalog mods = null;
            try {
                // mods stays null on failure, which skips only the tooltip adapter below.
                mods = Resources.LoadMods(typeof(Plugin).Assembly);
                log.LogInfo("BetterPortuguese: registry de mods = " + mods.Count + " regras aprovadas (BetterTooltips " + ModCatalog.BetterTooltipsVersion + ").");
            } catch (Exception e) {
                log.LogWarning("BetterPortuguese: camada de mods desativada, base independente: " + e.Message);
            }

            harmony = new Harmony(Guid);
            Install("consulta da lista", Bindings.ListTarget, "ListPostfix");
            Install("fila/config/refresh", () => Bindings.Exact(typeof(GUIManager), "Update", typeof(void), false), "MainThreadPostfix");
            CompositionPatches.Install(harmony, () => States.Current, limited, s => log.LogInfo(s));
            StatusPatches.Install(harmony, () => States.Current, limited, s => log.LogInfo(s));
            EventEffectText.Install(harmony, () => States.Current, limited, s => log.LogInfo(s));
            if (mods != null) {
                BetterTooltipsAdapter.Install(mods, () => States.Current, limited, s => log.LogInfo(s));
            }
            HeaderBarLayout.Install(harmony, s => log.LogInfo(s));
            log.LogInfo("BetterPortuguese " + Versao + " carregado.");
        }

        /// <summary>
        /// Patches the resolved target with the named private static method of Plugin as its
        /// postfix, then reads Harmony's patch info and requires exactly one postfix owned by Guid.
        /// Any other count, a missing target or a patch error lands in the catch. Postfixes from
        /// other owners on the same target only produce a warning.
        /// </summary>
        private void Install(string label, Func<MethodInfo> target, string patch) {
            try {
                MethodInfo original = target();
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(Plugin).GetMethod(patch, BindingFlags.NonPublic | BindingFlags.Static)));
                Patches info = Harmony.GetPatchInfo(original);
                int owned = 0;
                foreach (Patch p in info.Postfixes) if (p.owner == Guid) owned++;
                if (owned != 1) throw new InvalidOperationException("Expected one owned postfix, got " + owned);
                log.LogInfo("BetterPortuguese: patch " + label + " registrado (owner=" + Guid + ", postfixes proprios=" + owned + ").");
                foreach (Patch p in info.Postfixes) {
                    if (p.owner != Guid) limited.Write("Outro postfix no alvo " + original.Name + ": " + p.owner + "; nao ha garantia contra mudancas posteriores.");
                }
            } catch (Exception e) {
                log.LogError("BetterPortuguese: alvo " + label + " indisponivel: " + e.Message);
                // Only a failed Update hook enqueues the fallback state whose first argument is
                // false.
                if (patch == "MainThreadPostfix") States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
            }
        }

        private void QueueEntries() {
            // The fifth argument is true here, as in the default passed to ConfigReader.Parse; the
            // failure paths pass false there.
            States.Enqueue(new Settings(active.Value, variant.Value, integrate.Value, diagnostic.Value, true));
        }

        /// <summary>
        /// Called from MainThreadPostfix at most once per realtime second, and once from Awake.
        /// </summary>
        private void PollFile() {
            try {
                string content = System.IO.File.ReadAllText(Config.ConfigFilePath);
                if (content == lastFile) return;
                lastFile = content;
                var parsed = ConfigReader.Parse(content, new Settings(true, Conjunto.Corrigido, true, false, true));
                // Reload re-reads the bound entries from disk. Autosave is suspended so reloading
                // does not write the file back, and the previous flag is restored even if Reload
                // throws.
                bool save = Config.SaveOnConfigSet;
                try {
                    Config.SaveOnConfigSet = false;
                    Config.Reload();
                } finally {
                    Config.SaveOnConfigSet = save;
                }
                States.Enqueue(parsed);
            } catch (Exception e) {
                States.Enqueue(new Settings(false, Conjunto.Corrigido, true, false, false));
                limited.Write("Config invalida/ilegivel; overrides desativados: " + e.GetType().Name + ": " + e.Message);
                // Clearing lastFile makes the next poll reparse even an unchanged file, so a
                // corrected file is picked up and a still-broken one enqueues the disabled state
                // again each second.
                lastFile = null;
            }
        }

        /// <summary>
        /// Postfix on OptionsManager.GetLocalizationEntryList whose arguments bind by name, which
        /// is why Bindings.ListTarget checks those names. Overlay.Resolve receives whether the
        /// requested language and the current language are Brazilian Portuguese, the applied
        /// settings and the game's list. A null answer, a null overlay or any exception leaves the
        /// game's list as the result.
        /// </summary>
        private static void ListPostfix(string original, LanguageChoice languageChoice, bool fallbackToTranslatorKey, ref List<LocalizationEntry> __result) {
            var vanilla = __result;
            try {
                if (!firstLookup) {
                    firstLookup = true;
                    log?.LogInfo("BetterPortuguese: gancho da lista vivo; selecao de genero/fallback permanece no jogo.");
                }
                __result = overlay?.Resolve(original, languageChoice == LanguageChoice.BrazilianPortuguese,
                    OptionsManager.CurrentLanguage == LanguageChoice.BrazilianPortuguese, States.Current, vanilla) ?? vanilla;
            } catch (Exception e) {
                __result = vanilla;
                limited?.Write("Postfix preservou retorno: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Postfix on GUIManager.Update, used as the main-thread tick for polling, applying queued
        /// states and running the text refresh.
        /// </summary>
        private static void MainThreadPostfix() {
            try {
                // Example: a poll at realtime 12.3 s sets the deadline to 13.3 s, so frames before
                // then skip polling.
                if (UnityEngine.Time.realtimeSinceStartup >= nextPoll) {
                    nextPoll = UnityEngine.Time.realtimeSinceStartup + 1f;
                    poll?.Invoke(); }
                var before = States.Current;
                if (States.ApplyPending()) {
                    // before is captured ahead of ApplyPending so RefreshPlan.Needed compares the
                    // old and new applied states; the |= keeps an earlier request that is still
                    // waiting.
                    refreshPending |= RefreshPlan.Needed(before, States.Current);
                    var now = States.Current;
                    log?.LogInfo("BetterPortuguese: estado aplicado na thread principal: " + (now.Valid && now.Active ? now.Variant.ToString() : "desativado") + ", IntegracaoMods=" + now.IntegrateMods + " (" + BetterTooltipsAdapter.Count + " adaptador(es) registrado(s)).");
                }
                // The refresh waits, with the flag still set, until the active scene is valid and
                // OptionsManager.instance exists.
                if (!refreshPending || !UnityEngine.SceneManagement.SceneManager.GetActiveScene().IsValid() || OptionsManager.instance == null) return;
                // Cleared before Apply, so a throwing Apply is not retried on every frame.
                refreshPending = false;
                int changed = UiRefresh.Apply(changedKeys, limited);
                if (States.Current.Diagnostic) log?.LogInfo("BetterPortuguese: refresh dirigido de " + changed + " texto(s) aprovado(s); sem LocalizeUI global; tooltips no proximo hover.");
            } catch (Exception e) {
                limited?.Write("Refresh/config falhou; retorno do jogo preservado: " + e.GetType().Name);
            }
        }
    }

    // Layout puro da barra do personagem: o plugin nao cria TMP; ajusta largura e
    // posicao da placa para caber o titulo traduzido.
    internal static class HeaderBarLayout {
        const float PaddingLocal = 8f, GapPx = 89f, TransbordoLocal = 4f;
        static FieldInfo plateField, rectField, labelField;
        static bool diag;
        static Action<string> warn;

        /// <summary>
        /// Resolves the LayoutHeader target, the buildCodeButton field and that plate type's Rect
        /// and Label fields. If any is missing it logs and returns without patching, so Postfix
        /// only runs once all three FieldInfos are set.
        /// </summary>
        internal static void Install(Harmony harmony, Action<string> log) {
            try {
                var target = AccessTools.Method(typeof(CharacterMenusManager), "LayoutHeader");
                if (target == null) { log("HeaderBarLayout: alvo LayoutHeader ausente; barra intacta."); return; }
                plateField = AccessTools.Field(typeof(CharacterMenusManager), "buildCodeButton");
                if (plateField == null) { log("HeaderBarLayout: campo buildCodeButton ausente; barra intacta."); return; }
                var plateType = plateField.FieldType;
                rectField = AccessTools.Field(plateType, "Rect");
                labelField = AccessTools.Field(plateType, "Label");
                if (rectField == null || labelField == null) { log("HeaderBarLayout: HeaderPlate sem Rect/Label; barra intacta."); return; }
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(HeaderBarLayout)
                    .GetMethod(nameof(Postfix), BindingFlags.NonPublic | BindingFlags.Static)));
                int owned = 0;
                foreach (var p in Harmony.GetPatchInfo(target).Postfixes) if (p.owner == harmony.Id) owned++;
                // warn is assigned only after a successful patch; Postfix uses it for its single
                // diagnostic or failure message.
                warn = log;
                log("HeaderBarLayout: patch registrado (owner=" + harmony.Id + ", postfixes proprios=" + owned + ").");
            } catch (Exception e) { log("HeaderBarLayout: nao aplicado: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Runs after the game lays out the character header. It widens the plate when the title
        /// does not fit, then positions the plate so its right edge sits a fixed gap left of the
        /// character tab's label, vertically centred on that label. It changes nothing while the
        /// plate or the tab label is inactive.
        /// </summary>
        static void Postfix(CharacterMenusManager __instance) {
            try {
                if (__instance == null) return;
                object plate = plateField.GetValue(__instance);
                if (plate == null) return;
                var host = (UnityEngine.RectTransform)rectField.GetValue(plate);
                var title = (TMPro.TextMeshProUGUI)labelField.GetValue(plate);
                if (host == null || title == null || !host.gameObject.activeInHierarchy) return;

                var tab = __instance.TabCharacter;
                var nameText = tab != null ? tab.TextMeshProUGUI : null;
                if (nameText == null || !nameText.gameObject.activeInHierarchy) return;
                UnityEngine.RectTransform tabLabel = nameText.rectTransform;
                float unit = host.lossyScale.x;
                // Guards the scaling by unit below against a zero or near-zero world scale.
                if (unit <= 0.0001f) unit = 1f;

                float hostWidth = host.sizeDelta.x;
                // Mede a largura real do texto pelo TMP e aumenta a placa com margem fixa.
                title.ForceMeshUpdate();
                float measuredWidth = title.GetPreferredValues(title.text, 0f, 0f).x;
                // Widening leaves 4 local units of slack before it triggers, then adds 8 on each
                // side. Example: plate 120, title 130; 130 > 116, so the plate becomes ceil(130 +
                // 16) = 146.
                if (measuredWidth > hostWidth - TransbordoLocal) {
                    hostWidth = UnityEngine.Mathf.Ceil(measuredWidth + PaddingLocal * 2f);
                    host.sizeDelta = new UnityEngine.Vector2(hostWidth, host.sizeDelta.y);
                    // TMP copia o RectTransform da placa; o offset anterior cortaria o texto.
                    title.rectTransform.offsetMin = UnityEngine.Vector2.zero;
                    title.rectTransform.offsetMax = UnityEngine.Vector2.zero;
                }

                // Plate width, the gap and the 3 px offset in world units via the plate's world x scale.
                float globalWidth = hostWidth * unit;
                float gap = GapPx * unit; // espaco-base visual medido entre FAV/BID e a placa
                // Borda esquerda da aba.
                float leftTabX = tabLabel.TransformPoint(new UnityEngine.Vector3(-tabLabel.rect.width * tabLabel.pivot.x, 0f, 0f)).x;
                // Centro vertical do texto da aba, independente do pivot.
                float textCenterY = tabLabel.TransformPoint(new UnityEngine.Vector3((0.5f - tabLabel.pivot.x) * tabLabel.rect.width, (0.5f - tabLabel.pivot.y) * tabLabel.rect.height, 0f)).y;
                float rightEdge = leftTabX - gap;
                // Offsets by the pivot so the plate's right edge lands on rightEdge for any pivot.
                // Example: world width 146 with pivot x 0.5 gives hostX = rightEdge - 73.
                float hostX = rightEdge - globalWidth * (1f - host.pivot.x);
                float hostY = textCenterY - 3f * unit; // ajuste vertical de 3 px
                host.position = new UnityEngine.Vector3(hostX, hostY, host.position.z);

                // Logged once per session. The catch shares the flag, so only the first
                // measurement or the first failure is reported, not both.
                if (!diag) {
                    diag = true;
                    if (warn != null) warn("HeaderBarLayout: placa " + hostWidth.ToString("0.#") + " locais (" + globalWidth.ToString("0.#")
                        + " px) | texto " + measuredWidth.ToString("0.#") + " locais | escala " + unit.ToString("0.###")
                        + " | leftTab " + leftTabX.ToString("0.#") + " | direita " + rightEdge.ToString("0.#")
                        + " | gap " + GapPx.ToString("0.#") + " px");
                }
            } catch (Exception e) { if (!diag && warn != null) { diag = true; warn("HeaderBarLayout: inerte nesta tela: " + e.GetType().Name + ": " + e.Message); } }
        }
    }
}
