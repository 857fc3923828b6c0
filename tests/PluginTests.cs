/*
 * xUnit tests that drive the plug-in through the game's own entry points and check the text it
 * serves. All share one HostFixture: a temporary config folder, Brazilian Portuguese, two game
 * table entries, and one Awake plus one Update. Settings are changed either through the plug-in's
 * private ConfigEntry fields or by rewriting its .cfg file and pausing over a second before
 * GUIManager.Update. Each test that changes a setting, the table or the file puts it back before
 * ending, because that state is shared by the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BetterPortuguese;
using BetterPortuguese.Core;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Plays the host once per run: loads the plug-in as BepInEx would and keeps the game's table.</summary>
public sealed class HostFixture
{
    public readonly Plugin Plugin;
    public readonly GUIManager Gui = new GUIManager();

    public HostFixture()
    {
        // A folder unique to this run, so the plug-in's settings start from their defaults.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "bp-tests-" + Guid.NewGuid().ToString("N"));
        OptionsManager.CurrentLanguage = LanguageChoice.BrazilianPortuguese;
        OptionsManager.instance = new OptionsManager();
        OptionsManager.Table["Curse"] = new List<LocalizationEntry> { Game("Maldicao", "Curse") };
        OptionsManager.Table["Settings"] = new List<LocalizationEntry> { Game("Configuraçoes", "Settings", LanguageGender.feminine_plural) };
        Plugin = new Plugin();
        typeof(Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, null);
        // One Update tick before any test runs.
        Gui.Update();
    }

    static LocalizationEntry Game(string value, string key, LanguageGender gender = LanguageGender.feminine) =>
        new LocalizationEntry { Value = value, Key = key, LanguageGender = gender };

    /// <summary>
    /// Reads the plug-in's private field of that name; the cast throws if T does not match the
    /// field's type.
    /// </summary>
    public ConfigEntry<T> Entry<T>(string key) => (ConfigEntry<T>)typeof(Plugin)
        .GetField(key, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);

    /// <summary>
    /// Indexes the first entry, so it suits only keys seeded in the table.
    /// </summary>
    public static string Lookup(string key) => OptionsManager.GetLocalizationEntryList(key, LanguageChoice.BrazilianPortuguese, true)[0].Value;
}

/// <summary>
/// Every class in this collection gets the same HostFixture instance, and xUnit runs them one after
/// another, not in parallel.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

[Collection("host")]
public sealed class PluginTests
{
    readonly HostFixture host;
    public PluginTests(HostFixture host) { this.host = host; }

    [Fact]
    public void OverlayServesCorrectedTextOnlyWhenActiveAndCorrigido()
    {
        Assert.Equal("Maldição", HostFixture.Lookup("Curse"));
        // The same key in English still gives the game's unaccented value, so the correction
        // applies only to Brazilian Portuguese.
        Assert.Equal("Maldicao", OptionsManager.GetLocalizationEntryList("Curse", LanguageChoice.English, true)[0].Value);

        host.Entry<Conjunto>("variant").Value = Conjunto.Original;
        host.Gui.Update();
        Assert.Equal("Maldicao", HostFixture.Lookup("Curse"));

        // variant goes back to Corrigido first, so the next check turns on active alone.
        host.Entry<Conjunto>("variant").Value = Conjunto.Corrigido;
        host.Entry<bool>("active").Value = false;
        host.Gui.Update();
        Assert.Equal("Maldicao", HostFixture.Lookup("Curse"));

        // Both settings are back at their starting values, as the other tests expect.
        host.Entry<bool>("active").Value = true;
        host.Gui.Update();
        Assert.Equal("Maldição", HostFixture.Lookup("Curse"));
    }

    [Fact]
    public void OverlayKeepsTheGameListWhenItDiffersFromTheBaseline()
    {
        var edited = new List<LocalizationEntry> { new LocalizationEntry { Value = "Configs", Key = "Settings", LanguageGender = LanguageGender.feminine_plural } };
        OptionsManager.Table["Settings"] = edited;
        // Assert.Same: the game's edited list object is returned as it is, not a copy or a
        // corrected list.
        try { Assert.Same(edited, OptionsManager.GetLocalizationEntryList("Settings", LanguageChoice.BrazilianPortuguese, true)); }
        finally { OptionsManager.Table["Settings"] = new List<LocalizationEntry> { new LocalizationEntry { Value = "Configuraçoes", Key = "Settings", LanguageGender = LanguageGender.feminine_plural } }; }
        // The restored list is a new object with the first contents, and the corrected value is
        // served again.
        Assert.Equal("Configurações", HostFixture.Lookup("Settings"));
    }

    [Fact]
    public void ConfigFileEditIsReadAndAppliedOnUpdateWithUiRefresh()
    {
        var label = new TextOrTMPText();
        var originals = (Dictionary<TextOrTMPText, string>)typeof(OptionsManager)
            .GetField("OriginalTextValues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Records a source key for the label in the game's private OriginalTextValues, so a UI
        // refresh has text to localize.
        originals[label] = "Curse";
        string path = host.Plugin.Config.ConfigFilePath;
        string text = File.ReadAllText(path);
        // The finally removes the label from the shared dictionary and restores the file even when
        // an assertion fails.
        try
        {
            // The file is edited directly, bypassing the ConfigEntry, so the value can only reach
            // the plug-in when it reads the file during Update.
            File.WriteAllText(path, text.Replace("Conjunto = Corrigido", "Conjunto = Original"));
            System.Threading.Thread.Sleep(1100);
            host.Gui.Update();
            // The file's value reached the ConfigEntry itself, not only the lookup.
            Assert.Equal(Conjunto.Original, host.Entry<Conjunto>("variant").Value);
            Assert.Equal("Maldicao", label.TMPText.text);
            Assert.Equal("Maldicao", HostFixture.Lookup("Curse"));

            File.WriteAllText(path, text);
            System.Threading.Thread.Sleep(1100);
            host.Gui.Update();
            Assert.Equal("Maldição", label.TMPText.text);
        }
        finally { originals.Remove(label); File.WriteAllText(path, text); }
    }

    [Fact]
    public void BrokenConfigFileTurnsTheOverlayOffUntilMended()
    {
        string path = host.Plugin.Config.ConfigFilePath;
        string text = File.ReadAllText(path);
        try
        {
            // 'talvez' does not convert to bool; the lookup must still fall back to the game's
            // text rather than keep the corrected one.
            File.WriteAllText(path, text.Replace("Ativo = true", "Ativo = talvez"));
            System.Threading.Thread.Sleep(1100);
            host.Gui.Update();
            Assert.Equal("Maldicao", HostFixture.Lookup("Curse"));
        }
        finally { File.WriteAllText(path, text); }
        // After the file is mended, another pause and tick come before the corrected text is
        // checked again.
        System.Threading.Thread.Sleep(1100);
        host.Gui.Update();
        Assert.Equal("Maldição", HostFixture.Lookup("Curse"));
    }

    [Fact]
    public void EventLinesAndNodeLabelsAreTranslatedByTheInstalledPatches()
    {
        var effect = new EventResultEffect();
        effect.EffectText.text = "Reroll a skill";
        effect.SetEventAction();
        Assert.Equal("Role novamente uma habilidade", effect.EffectText.text);

        // SingleActionEffectText stays null; "Hard" matches the Difficulty.Hard name, while an
        // unknown line is left as it was.
        var option = new EventOptionSelectionItem { SuccessEffectText = new EventResultEffect(), FailureEffectText = new EventResultEffect() };
        option.SuccessEffectText.EffectText.text = "Hard";
        option.FailureEffectText.EffectText.text = "Something else";
        option.PopulateResultEffects();
        Assert.Equal("Difícil", option.SuccessEffectText.EffectText.text);
        Assert.Equal("Something else", option.FailureEffectText.EffectText.text);

        var node = new NavNodeVotingButton();
        node.NodeTypeText.text = "Hard Battle";
        node.NodeType = NavNodeType.Battle;
        Assert.Equal("Batalha Difícil", node.NodeTypeText.text);
    }

    [Fact]
    public void HeaderPlateIsWidenedAndPlacedLeftOfTheTab()
    {
        // The TMP_Text here measures 10 units a character, so these 13 characters are 130 wide;
        // the plate grows from 120 to 146.
        var plate = new HeaderPlate { Rect = new RectTransform { sizeDelta = new Vector2(120f, 30f), pivot = new Vector2(0.5f, 0.5f) }, Label = new TextMeshProUGUI { text = "Equipamento!!" } };
        var tab = new TextMeshProUGUI();
        tab.rectTransform.sizeDelta = new Vector2(100f, 40f);
        tab.rectTransform.position = new Vector3(500f, 200f, 0f);
        var menus = new CharacterMenusManager(plate) { TabCharacter = new CharacterTab { TextMeshProUGUI = tab } };
        menus.LayoutHeader();
        Assert.Equal(146f, plate.Rect.sizeDelta.x);
        // Tab left edge 500 (pivot 0): right edge 500 - 89 = 411, centre 411 - 73; y centre 220 - 3.
        Assert.Equal(338f, plate.Rect.position.x);
        Assert.Equal(217f, plate.Rect.position.y);

        // Canvas world scale 2: width, gap and offset all scale; right edge 500 - 178 = 322,
        // centre 322 - 146; y centre 200 + 40 - 6.
        var scale = new Vector3(2f, 2f, 1f);
        // A new RectTransform, so the first layout's position is not carried over; its width is
        // already the widened 146.
        plate.Rect = new RectTransform { sizeDelta = new Vector2(146f, 30f), pivot = new Vector2(0.5f, 0.5f), lossyScale = scale };
        tab.rectTransform.lossyScale = scale;
        menus.LayoutHeader();
        Assert.Equal(176f, plate.Rect.position.x);
        Assert.Equal(234f, plate.Rect.position.y);
    }
}
