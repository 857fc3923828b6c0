// Plays the host's part: the game (stand-in types in stubs/) with BepInEx loading BetterPortuguese,
// then the game calling the methods the plug-in patches. All corrected text comes from the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BetterPortuguese;
using BetterPortuguese.Core;
using BetterPortuguese.Runtime;
using BetterTooltips;
using TMPro;
using UnityEngine;

// A new folder on each run, so no .cfg from an earlier run exists and every setting of the plug-in
// starts at its default.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "bp-example-" + Guid.NewGuid().ToString("N"));
OptionsManager.CurrentLanguage = LanguageChoice.BrazilianPortuguese;
OptionsManager.instance = new OptionsManager();
// The game's entries hold the unaccented spellings, so any corrected spelling that a Lookup below
// prints came from the plug-in.
OptionsManager.Table["Curse"] = new List<LocalizationEntry> { new LocalizationEntry { Value = "Maldicao", Key = "Curse", LanguageGender = LanguageGender.feminine } };
OptionsManager.Table["Settings"] = new List<LocalizationEntry> { new LocalizationEntry { Value = "Configuraçoes", Key = "Settings", LanguageGender = LanguageGender.feminine_plural } };
var tooltips = new BetterTooltipsPlugin();
// Registered before Awake, as the loader would have done, so the plug-in finds the tooltip mod
// among the loaded plug-ins.
Chainloader.PluginInfos["com.obberix.bettertooltips"] = new PluginInfo { Metadata = new BepInPlugin("com.obberix.bettertooltips", "BetterTooltips", "0.1.6"), Instance = tooltips };

// BepInEx creates the plug-in and calls Awake; the game then ticks GUIManager.Update.
var plugin = new Plugin();
// Awake is non-public, so it is invoked by reflection, once, before any Update.
typeof(Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
var gui = new GUIManager();
gui.Update();

// Takes the first entry of the list, so only keys seeded in the table above are looked up with it.
string Lookup(string key) => OptionsManager.GetLocalizationEntryList(key, LanguageChoice.BrazilianPortuguese, true)[0].Value;
Console.WriteLine("\n== Catalogo (Conjunto=Corrigido)");
Console.WriteLine("Curse    -> " + Lookup("Curse"));
Console.WriteLine("Settings -> " + Lookup("Settings"));

// A label the game localized earlier is refreshed when the settings change.
var label = new TextOrTMPText();
((Dictionary<TextOrTMPText, string>)typeof(OptionsManager).GetField("OriginalTextValues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[label] = "Curse";
string file = File.ReadAllText(plugin.Config.ConfigFilePath);
// The edit goes to the file on disk, not through a ConfigEntry, so the plug-in can only learn of
// it by reading the file during the next Update tick.
File.WriteAllText(plugin.Config.ConfigFilePath, file.Replace("Conjunto = Corrigido", "Conjunto = Original"));
Thread.Sleep(1100);
gui.Update();
Console.WriteLine("\n== Conjunto=Original no arquivo de config, depois de GUIManager.Update");
// The label's text is never assigned in this program, so any value printed was written during the
// Update above.
Console.WriteLine("Curse    -> " + Lookup("Curse") + " | texto de UI atualizado: " + label.TMPText.text);
// The replacement is made in the untouched first text, so Conjunto is back to Corrigido and only
// Ativo differs.
File.WriteAllText(plugin.Config.ConfigFilePath, file.Replace("Ativo = true", "Ativo = false"));
Thread.Sleep(1100);
gui.Update();
Console.WriteLine("Ativo=false: Curse -> " + Lookup("Curse"));
// Writing the first text back restores both Ativo = true and Conjunto = Corrigido in one edit.
File.WriteAllText(plugin.Config.ConfigFilePath, file);
Thread.Sleep(1100);
gui.Update();
Console.WriteLine("Conjunto=Corrigido de novo: Curse -> " + Lookup("Curse") + " | texto de UI: " + label.TMPText.text);

Console.WriteLine("\n== EventEffectText (patches instalados)");
var effect = new EventResultEffect();
effect.EffectText.text = "Reroll a skill";
// The text is set before the call, so the printed value is whatever the patch on SetEventAction
// left in EffectText.
effect.SetEventAction();
Console.WriteLine("Reroll a skill -> " + effect.EffectText.text);
// Only SingleActionEffectText is filled; the success and failure effects stay null.
var option = new EventOptionSelectionItem { SingleActionEffectText = new EventResultEffect() };
option.SingleActionEffectText.EffectText.text = "Level up Fortunes";
option.PopulateResultEffects();
Console.WriteLine("Level up Fortunes -> " + option.SingleActionEffectText.EffectText.text);
var node = new NavNodeVotingButton();
node.NodeTypeText.text = "Hard Battle";
// The label is set before NodeType is assigned, so the patched setter finds the English text
// already in place.
node.NodeType = NavNodeType.Battle;
Console.WriteLine("Hard Battle -> " + node.NodeTypeText.text);

Console.WriteLine("\n== HeaderBarLayout");
var plate = new HeaderPlate { Rect = new RectTransform { sizeDelta = new Vector2(120f, 30f), pivot = new Vector2(0.5f, 0.5f) }, Label = new TextMeshProUGUI { text = "Personagem ativo" } };
var tab = new TextMeshProUGUI();
tab.rectTransform.sizeDelta = new Vector2(100f, 40f);
tab.rectTransform.position = new Vector3(500f, 200f, 0f);
// The tab sits at x = 500, y = 200 with size 100 x 40, and the plate is laid out against it.
new CharacterMenusManager(plate) { TabCharacter = new CharacterTab { TextMeshProUGUI = tab } }.LayoutHeader();
Console.WriteLine("placa 120 -> " + plate.Rect.sizeDelta.x + " em x=" + plate.Rect.position.x + ", y=" + plate.Rect.position.y);

// CompositionPatches and StatusPatches refused the stand-in game build (its hash, logged above);
// their text rules are the same code the patches call.
Console.WriteLine("\n== Regras de CompositionPatches / StatusPatches");
string reason;
Console.WriteLine("Lendário Espada -> " + Composition.ItemSubtitle("Lendário Espada", out reason));
// (int)ItemQuality.Rare is 2, the third member of the enum.
Console.WriteLine("Fortuna Raro -> " + Composition.FortuneSubtitle((int)ItemQuality.Rare, "Fortuna Raro", out reason));
Console.WriteLine("Cura de Dano -> " + Composition.DamageLabel(true, "Cura de Dano", out reason));
Console.WriteLine("Maldição x3 Aplicado -> " + StatusAgreement.Compose("Maldição x3 Aplicado", out reason));

// BetterTooltipsAdapter refused the stand-in tooltip build (logged above); its text rules:
Console.WriteLine("\n== Regras do adaptador de tooltips (ModCatalog / ModText)");
// The mod catalogue is read from the plug-in's own assembly.
var mods = BetterPortuguese.Core.Resources.LoadMods(typeof(Plugin).Assembly);
string tip = "<color=#C8B090>Applies 3 stacks of Curse.</color>\n<color=#88CCFF>Your active shrine auras: Settings shrine: 12% damage (total +12%).</color>";
// The set passes the first tooltip line as a known text, and each key is localized through
// OptionsManager.Localize over the table seeded above.
Console.WriteLine(tip + "\n->\n" + ModText.Translate(mods, tip, new HashSet<string> { "Applies 3 stacks of Curse." }, key => OptionsManager.Localize(key, LanguageGender.feminine, Gender.neutral), null));
