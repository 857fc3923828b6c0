// Stand-in for the game's Assembly-CSharp types: plain classes with only the members the plug-in
// calls. Methods the plug-in patches are NoInlining so a patch is always reached.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public enum LanguageChoice { English, BrazilianPortuguese }
public enum LanguageGender { neutral, masculine, feminine, masculine_plural, feminine_plural, mixed_plural, none }
public enum Gender { neutral, male, female }
public enum DamageType { Physical, Heal }
public enum StatusType { Item, Other }
public enum ItemQuality { Common, Uncommon, Rare, Legendary, Mythic }
public enum PersistentDurationType { None }
public enum NavNodeType { Battle }

public sealed class LocalizationEntry
{
    public string Value, Key, TranslatorKey, Feminine, Masculine, Neutral;
    public LanguageGender LanguageGender;
    public bool CanBeGendered, NeedsGenderInfo;
}

public sealed class TextOrTMPText { public GameObject GameObject = new GameObject(); public TMP_Text TMPText = new TMP_Text(); }

/// <summary>Localization is looked up in Table by the original text.</summary>
public sealed class OptionsManager : MonoBehaviour
{
    public static OptionsManager instance;
    public static LanguageChoice CurrentLanguage;
    public static Dictionary<string, List<LocalizationEntry>> Table = new Dictionary<string, List<LocalizationEntry>>();
    private static Dictionary<TextOrTMPText, string> OriginalTextValues = new Dictionary<TextOrTMPText, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<LocalizationEntry> GetLocalizationEntryList(string original, LanguageChoice languageChoice, bool fallbackToTranslatorKey)
        => Table.TryGetValue(original, out var list) ? list : null;

    public static string Localize(string text, LanguageGender languageGender, Gender gender)
    {
        var list = GetLocalizationEntryList(text, CurrentLanguage, true);
        return list != null && list.Count > 0 ? list[0].Value : text;
    }

    public static void LocalizeUIText(TextOrTMPText text) => text.TMPText.text = Localize(OriginalTextValues[text], LanguageGender.neutral, Gender.neutral);
}

public sealed class GUIManager : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { } }

public struct TooltipOffsetInfo { }
public struct ControlGlyphInfo { }
public class Character { }
public class PlayerMovement { }
public class ActionStatus { }
public class ItemInfo { public string ItemName; }
public class ItemMod : Object { }
public class Item
{
    public ItemInfo ItemInfo;
    public ItemMod PrefixMod;
    public string ItemName { [MethodImpl(MethodImplOptions.NoInlining)] get => ItemInfo?.ItemName; }
}
public class Weapon : Item { public DamageType DamageType; }

public sealed class Tooltip : MonoBehaviour
{
    public TMP_Text Description = new TMP_Text();
    public void ShowTooltip(string title, string subtitle, Sprite icon, string description, TooltipOffsetInfo offsetInfo, Color color, Vector3? position, bool followMouse, bool isItem, float width, ControlGlyphInfo? glyph, string glyphText, bool compare) { }
    public void ShowItemTooltip(Item item, Transform anchor, TooltipOffsetInfo offsetInfo, Character character, bool inShop, bool compare, ControlGlyphInfo? glyph, string glyphText, Item other) { }
    public void ShowItemTooltip(ItemInfo itemInfo, TooltipOffsetInfo offsetInfo) { }
    public void ShowTransmogTooltip(ItemInfo itemInfo, TooltipOffsetInfo offsetInfo, ControlGlyphInfo? glyph, string glyphText) { }
    public void ShowActionStatusTooltip(Burst2Flame.ActionStatusInfo actionStatusInfo, Character owner, Character target, Item item, PersistentDurationType durationType, string title, float value, bool compare, string glyphText, ActionStatus status, string extra) { }
    public static string GetDamageTypeLabel(DamageType damageType) => damageType.ToString();
    public string AppendItemMods(Item item, Item other) => "";
}

public sealed class GameLogic : MonoBehaviour { public void OverheadMessage(PlayerMovement player, string message, float duration, string color) { } }

public sealed class EventResultEffect : MonoBehaviour
{
    public TMP_Text EffectText = new TMP_Text();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetEventAction() { }
}

public sealed class EventOptionSelectionItem : MonoBehaviour
{
    public EventResultEffect SingleActionEffectText, SuccessEffectText, FailureEffectText;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PopulateResultEffects() { }
}

public sealed class NavNodeVotingButton : MonoBehaviour
{
    public TMP_Text NodeTypeText = new TMP_Text();
    public NavNodeType NodeType { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
}

public sealed class HeaderPlate { public RectTransform Rect; public TextMeshProUGUI Label; }
public sealed class CharacterTab { public TextMeshProUGUI TextMeshProUGUI; }
public sealed class CharacterMenusManager : MonoBehaviour
{
    private HeaderPlate buildCodeButton;
    public CharacterTab TabCharacter;
    public CharacterMenusManager(HeaderPlate plate) { buildCodeButton = plate; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LayoutHeader() { }
}

namespace Burst2Flame
{
    public sealed class ActionStatusInfo { public StatusType StatusType; public ItemQuality Rarity; }
}
