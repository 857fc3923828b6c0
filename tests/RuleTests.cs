/*
 * Tests the plugin's translation rules by calling them directly and checking their outputs and
 * reasons. Most rule methods return their text plus an out reason, which is null on success or
 * explains why the text was kept. Catalog, resource and config tests expect malformed input to
 * throw rather than be partly accepted. FakeAssembly wraps the real plugin assembly so that a
 * resource can fail its hash check while its name stays the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BetterPortuguese;
using BetterPortuguese.Core;
using BetterPortuguese.Runtime;
using Xunit;

public sealed class RuleTests
{
    /// <summary>
    /// Assembly whose embedded resources the loaders read.
    /// </summary>
    static readonly Assembly Plug = typeof(Plugin).Assembly;
    static readonly Func<string, string> Localize = s => s == "Burn" ? "Queimadura" : s == "Fire" ? "Fogo" : s;

    [Fact]
    public void CompositionRulesAgreeRarityAndLabels()
    {
        // The masculine rarity adjective must change to agree with the feminine item noun, and a
        // null reason marks success.
        Assert.Equal("Lendária Espada", Composition.ItemSubtitle("Lendário Espada", out var reason));
        Assert.Null(reason);
        // Input with two type lines is returned unchanged, with a reason.
        Assert.Equal("Lendário Espada\nRaro Escudo", Composition.ItemSubtitle("Lendário Espada\nRaro Escudo", out reason));
        Assert.Equal("mais de uma linha de tipo", reason);
        // The rarity adjective takes the feminine form after "Fortuna" when the quality is Mythic.
        Assert.Equal("Fortuna Mítica", Composition.FortuneSubtitle((int)ItemQuality.Mythic, "Fortuna Mítico", out reason));
        Assert.Null(reason);
        // With Rare quality and no rarity word in the text, the text is kept and the reason says
        // none was found.
        Assert.Equal("Fortuna", Composition.FortuneSubtitle((int)ItemQuality.Rare, "Fortuna", out reason));
        Assert.Equal("raridade nao encontrada", reason);
        Assert.Equal("Cura por Dano", Composition.DamageLabel(true, "Cura de Dano", out reason));
        Assert.Equal("Dano", Composition.DamageLabel(true, "Dano", out reason));
        Assert.Equal("rotulo Healing divergente", reason);
        // Choosing the Original set turns composition off and names the setting in the reason.
        Assert.False(Composition.Enabled(new Settings(variant: Conjunto.Original), true, out reason));
        Assert.Equal("Conjunto=Original", reason);
    }

    [Fact]
    public void StatusAgreementMakesFeminineNamesAgree()
    {
        // The past participle after a feminine status name agrees with it, even with a stack count
        // and bold tags around it.
        Assert.Equal("<b>Maldição x3 Aplicada</b>", StatusAgreement.Compose("<b>Maldição x3 Aplicado</b>", out var reason));
        Assert.Equal("feminino:Maldição", reason);
        // A status name missing from the feminine table is left unchanged.
        Assert.Equal("Veneno Aplicado", StatusAgreement.Compose("Veneno Aplicado", out reason));
        Assert.Equal("nome fora da tabela", reason);
        // Without the " Aplicado" suffix at the end there is nothing to make agree.
        Assert.Equal("Maldição x3", StatusAgreement.Compose("Maldição x3", out reason));
        Assert.Equal("sem sufixo ' Aplicado' no fim", reason);
    }

    [Fact]
    public void EventTextNeedsActiveCorrigidoPortuguese()
    {
        // The false flag stands for a game language other than pt-BR, so the English line comes
        // back unchanged.
        Assert.Equal("Level up Fortunes", EventText.Line("Level up Fortunes", false, new Settings(), out var reason));
        Assert.Equal("idioma diferente de pt-BR", reason);
        Assert.Equal("Rest", EventText.NodeLabel("Rest", true, new Settings(active: false), out reason));
        Assert.Equal("Ativo=false", reason);
        // Active settings and the right language still leave a line unchanged if it has no
        // translation.
        Assert.Equal("Camp", EventText.NodeLabel("Camp", true, new Settings(), out reason));
        Assert.Equal("linha sem traducao", reason);
    }

    [Fact]
    public void ModTextTranslatesTooltipModBlocks()
    {
        // Mod rules come from an embedded resource that must pass its SHA-256 check.
        var mods = Resources.LoadMods(Plug);
        var notes = new HashSet<string> { "Applies 3 stacks of Burn." };
        // Only colored blocks are rewritten. The note block and the shrine block each get a
        // localized name, and the plain first line is kept.
        string input = "Hit.\n<color=#C8B090>Applies 3 stacks of Burn.</color>\n<color=#88CCFF>Your active shrine auras: Fire shrine: 12% damage (total +12%).</color>";
        Assert.Equal("Hit.\n<color=#C8B090>Aplica 3 acúmulos de Queimadura.</color>\n<color=#88CCFF>Suas auras de santuário ativas: Santuário de Fogo: 12% de dano (total +12%).</color>",
            ModText.Translate(mods, input, notes, Localize, null));

        // The refusal callback receives a value when a listed note has no rule. The block is then
        // returned as it was.
        string refused = null;
        notes.Add("Unknown note");
        Assert.Equal("<color=#C8B090>Unknown note</color>", ModText.Translate(mods, "<color=#C8B090>Unknown note</color>", notes, Localize, s => refused = s));
        Assert.NotNull(refused);

        // Rebase swaps the known English prefix for its translation and translates the
        // player-health suffix, keeping its color tag.
        Assert.Equal("Cura 5 de vida (<color=#00FF00>+5</color> de vida para você).",
            ModText.Rebase(mods, "Heals 5.", "Cura 5 de vida.", "Heals 5. (<color=#00FF00>+5</color> health for you).", Localize));
        // A damage-per-turn suffix here is expected to throw FormatException.
        Assert.Throws<FormatException>(() => ModText.Rebase(mods, "x", "y", "x (5 damage per turn for you).", Localize));
    }

    [Fact]
    public void ModRuleOfUnknownKindOrWrongModIsRefused()
    {
        // Minimal one-record catalog. KIND is swapped for each case below.
        string json = "{\"schemaVersion\":1,\"locale\":\"pt-BR\",\"modGuid\":\"com.obberix.bettertooltips\",\"modVersion\":\"0.1.6\",\"records\":[{\"id\":\"BT-0001\",\"kind\":\"KIND\",\"source\":\"A {0}\",\"ptBR\":\"B {0}\",\"slots\":[\"number\"],\"approvalTaskId\":\"t_2e0fe616\"}]}";
        Assert.NotNull(ModCatalog.Parse(json.Replace("KIND", "note")));
        // An unknown kind is refused with a fixed message.
        Assert.Equal("Invalid BT rule", Assert.Throws<FormatException>(() => ModCatalog.Parse(json.Replace("KIND", "banner"))).Message);
        // Changing the mod version makes the catalog fail to parse.
        Assert.Throws<FormatException>(() => ModCatalog.Parse(json.Replace("KIND", "note").Replace("0.1.6", "0.1.7")));
        // A translation with markup absent from the source is refused.
        Assert.Throws<FormatException>(() => ModCatalog.Parse(json.Replace("KIND", "note").Replace("B {0}", "B {0} <b>")));
    }

    [Fact]
    public void ResourceWithOtherBytesOrUnlistedNameIsRefused()
    {
        Assert.NotNull(Resources.Load(Plug));
        // Only the mods resource is altered, so the plain catalog resources still load.
        var tampered = new FakeAssembly(Plug, "pt-BR.mods.json");
        Assert.Contains("SHA-256 mismatch", Assert.Throws<InvalidDataException>(() => Resources.LoadMods(tampered)).Message);
        // A name not in the resource list is refused.
        Assert.Throws<InvalidDataException>(() => Resources.Read(Plug, "missing.json"));
    }

    [Fact]
    public void InvalidUtf8IsRefused()
    {
        Assert.Equal("ção", Resources.Decode(Encoding.UTF8.GetBytes("ção")));
        // Bytes that are not valid UTF-8 must throw instead of being replaced with substitute
        // characters.
        Assert.Throws<DecoderFallbackException>(() => Resources.Decode(new byte[] { 0x43, 0xC3, 0x28 }));
    }

    [Fact]
    public void MalformedCatalogRecordsAreRefused()
    {
        string original = Resources.Read(Plug, "pt-BR.original.json"), corrected = Resources.Read(Plug, "pt-BR.corrigido.json"), diff = Resources.Read(Plug, "correcoes.diff.json");
        // The bundled diff approves two changed entries.
        Assert.Equal(2, Catalog.Parse(original, corrected, diff).Changed.Count);
        Assert.Equal("Invalid editorial ID", Assert.Throws<FormatException>(() => Catalog.Parse(original.Replace("LANG-00001", "LANG-1"), corrected, diff)).Message);
        Assert.Equal("Unknown LanguageGender", Assert.Throws<FormatException>(() => Catalog.Parse(original.Replace("\"LanguageGender\": 2", "\"LanguageGender\": 9"), corrected, diff)).Message);
        Assert.Equal("Unapproved change", Assert.Throws<FormatException>(() => Catalog.Parse(original, corrected.Replace("Túnica da Máscara de Sangue\"", "Túnica\""), diff)).Message);
        // A diff whose "before" text does not match the original is refused.
        Assert.Throws<FormatException>(() => Catalog.Parse(original, corrected, diff.Replace("\"before\": \"Maldicao\"", "\"before\": \"Outra\"")));
        // Trailing characters after the JSON are refused.
        Assert.Throws<FormatException>(() => Catalog.Parse(original, corrected, diff + "x"));
        // Duplicate keys are refused.
        Assert.Throws<FormatException>(() => StrictJson.Parse("{\"a\":1,\"a\":2}"));
    }

    [Fact]
    public void ConfigReaderKeepsDefaultsAndRefusesUnknownShapes()
    {
        // Unknown sections and their lines are skipped, CRLF endings are accepted, and unset keys
        // keep the values from the passed settings.
        var read = ConfigReader.Parse("[Outro]\nX\n[Geral]\r\nConjunto = Original\r\n", new Settings(diagnostic: true));
        Assert.Equal(Conjunto.Original, read.Variant);
        Assert.True(read.Diagnostic);
        // Values must match exactly. The lowercase spelling is refused.
        Assert.Throws<FormatException>(() => ConfigReader.Parse("[Geral]\nConjunto = corrigido", new Settings()));
        // A key repeated in a section is refused.
        Assert.Throws<FormatException>(() => ConfigReader.Parse("[Geral]\nAtivo = true\nAtivo = false", new Settings()));
        Assert.Throws<FormatException>(() => ConfigReader.Parse("[Geral]\nIdioma = pt", new Settings()));
    }

    /// <summary>An assembly whose one resource has a changed byte.</summary>
    sealed class FakeAssembly : Assembly
    {
        readonly Assembly real; readonly string name;
        public FakeAssembly(Assembly real, string name) { this.real = real; this.name = name; }
        public override Stream GetManifestResourceStream(string resource)
        {
            var bytes = new MemoryStream();
            real.GetManifestResourceStream(resource).CopyTo(bytes);
            var data = bytes.ToArray();
            // Flips the low bit of the second-to-last byte of the named resource only, so the
            // length stays the same but the hash changes.
            if (resource.EndsWith(name)) data[data.Length - 2] ^= 1;
            return new MemoryStream(data);
        }
    }
}
