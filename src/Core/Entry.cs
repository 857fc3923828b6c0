/*
 * Validated, read-only models of a pt-BR translation snapshot built from parsed JSON: Snapshot
 * checks the header and source hashes, then builds one Record per item, and each Record builds its
 * Entry list. Each constructor throws FormatException on the first rule it finds broken, so an
 * object exists only if every check up to that point passed. Records are indexed by Key, while
 * manual records are checked and then kept as raw JSON for comparison. ValidateIdentity compares
 * two snapshots and allows only entry contents to differ.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BetterPortuguese.Core;

internal sealed class Entry
{
    /// <summary>
    /// The first six names are exactly the string-typed properties, because the constructor
    /// text-checks Fields.Take(6); reordering this array changes which fields get that check.
    /// </summary>
    internal static readonly string[] Fields = { "Value", "Key", "TranslatorKey", "Feminine", "Masculine", "Neutral", "LanguageGender", "CanBeGendered", "NeedsGenderInfo" };
    private readonly IReadOnlyDictionary<string, object> values;
    public string Value => (string)values["Value"];
    public string Key => (string)values["Key"];
    public string TranslatorKey => (string)values["TranslatorKey"];
    public string Feminine => (string)values["Feminine"];
    public string Masculine => (string)values["Masculine"];
    public string Neutral => (string)values["Neutral"];
    public int LanguageGender => JsonShape.Int(values["LanguageGender"]);
    public bool CanBeGendered => (bool)values["CanBeGendered"];
    public bool NeedsGenderInfo => (bool)values["NeedsGenderInfo"];
    public object this[string field] => values[field];

    public Entry(Dictionary<string, object> obj)
    {
        JsonShape.Fields(obj, Fields);
        // Fields.Take(6) is Value, Key, TranslatorKey, Feminine, Masculine and Neutral.
        foreach (string text in Fields.Take(6)) JsonShape.Text(obj[text], true);
        // Accepts 0 through 6 inclusive: 6 passes, while 7 or -1 throws.
        int gender = JsonShape.Int(obj["LanguageGender"]); if (gender is < 0 or > 6) throw new FormatException("Unknown LanguageGender");
        JsonShape.Bool(obj["CanBeGendered"]); JsonShape.Bool(obj["NeedsGenderInfo"]);
        // Copies the input into a new ordinal dictionary, so later changes to obj do not reach
        // this Entry.
        values = new ReadOnlyDictionary<string, object>(new Dictionary<string, object>(obj, StringComparer.Ordinal));
    }
    /// <summary>
    /// Uses static object.Equals on each of the nine fields, so two nulls count as equal and boxed
    /// numbers or booleans compare by value; a null other gives false.
    /// </summary>
    public bool Same(Entry other) => other != null && Fields.All(f => Equals(this[f], other[f]));
    public static bool SameLists(IReadOnlyList<Entry> a, IReadOnlyList<Entry> b)
    {
        // Two null lists are equal, and one null list never equals a non-null list.
        if (a == null || b == null) return a == null && b == null; if (a.Count != b.Count) return false;
        // Compares by position, so the same entries in a different order count as different lists.
        for (int i = 0; i < a.Count; i++) if (!a[i].Same(b[i])) return false; return true;
    }
}

internal sealed class Record
{
    public string Id { get; }
    public string Key { get; }
    public IReadOnlyList<Entry> Entries { get; }
    public bool PresentInSource { get; }
    public Record(Dictionary<string, object> obj)
    {
        JsonShape.Fields(obj, "id", "key", "presentInSource", "entries");
        Id = JsonShape.Text(obj["id"], false); Key = JsonShape.Text(obj["key"], false);
        // Requires "LANG-" plus exactly five digits: "LANG-00042" passes, while "LANG-42" or
        // "lang-00042" throws.
        if (!System.Text.RegularExpressions.Regex.IsMatch(Id, "^LANG-[0-9]{5}$")) throw new FormatException("Invalid editorial ID");
        PresentInSource = JsonShape.Bool(obj["presentInSource"]);
        // A JSON null keeps Entries null, which is how a record with no entries is represented;
        // any invalid element makes the whole Record constructor throw.
        Entries = obj["entries"] == null ? null : new ReadOnlyCollection<Entry>(JsonShape.Array(obj["entries"]).Select(e => new Entry(JsonShape.Object(e))).ToList());
    }
}

internal sealed class Snapshot
{
    private readonly object source;
    private readonly List<object> manual;

    private Snapshot(Dictionary<string, object> obj, string expectedVariant)
    {
        JsonShape.Fields(obj, "schemaVersion", "locale", "variant", "source", "records", "manualRecords");
        if (JsonShape.Int(obj["schemaVersion"]) != 1 || JsonShape.Text(obj["locale"], false) != "pt-BR" || JsonShape.Text(obj["variant"], false) != expectedVariant) throw new FormatException("Unsupported snapshot");
        Variant = expectedVariant;
        var src = JsonShape.Object(obj["source"]);
        JsonShape.Fields(src, "taskId", "artifactSha256", "resourcePath", "resourcePathId", "resourceAssetSha256", "assemblySha256", "canonicalMemberSha256");
        // Each of these four hashes must be 64 lowercase hex characters; uppercase hex is
        // rejected.
        foreach (string hash in new[] { "artifactSha256", "resourceAssetSha256", "assemblySha256", "canonicalMemberSha256" }) if (!System.Text.RegularExpressions.Regex.IsMatch(JsonShape.Text(src[hash], false), "^[a-f0-9]{64}$")) throw new FormatException("Invalid source hash");
        JsonShape.Text(src["taskId"], false); JsonShape.Text(src["resourcePath"], false); JsonShape.Int(src["resourcePathId"]); source = src;
        var list = new Dictionary<string, Record>(StringComparer.Ordinal); var ids = new HashSet<string>(StringComparer.Ordinal); string previous = null;
        foreach (object raw in JsonShape.Array(obj["records"]))
        {
            var record = new Record(JsonShape.Object(raw));
            // The duplicate check runs before the order check, and Ids must rise strictly by
            // ordinal comparison: LANG-00002 after LANG-00003 throws.
            if (!ids.Add(record.Id) || list.ContainsKey(record.Key)) throw new FormatException("Duplicate ID/key"); if (previous != null && string.CompareOrdinal(previous, record.Id) >= 0) throw new FormatException("Records not ordered by ID"); previous = record.Id;
            // Only the Original variant ties presence to entries: present records need entries,
            // and absent ones need null.
            if (expectedVariant == "Original" && record.PresentInSource != (record.Entries != null)) throw new FormatException("Presence/entries mismatch");
            list.Add(record.Key, record);
        }
        // Manual records are kept as raw JSON objects rather than models, so ValidateIdentity
        // compares them structurally.
        Records = new ReadOnlyDictionary<string, Record>(list); manual = JsonShape.Array(obj["manualRecords"]);
        var manualIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (object raw in manual)
        {
            var item = JsonShape.Object(raw); JsonShape.Fields(item, "id", "sourceFile", "sourcePathId", "englishText", "originalEntries", "ptBRText"); if (!manualIds.Add(JsonShape.Text(item["id"], false))) throw new FormatException("Duplicate manual ID");
            JsonShape.Text(item["sourceFile"], false); JsonShape.Int(item["sourcePathId"]); JsonShape.Text(item["englishText"], false); JsonShape.Text(item["ptBRText"], true);
            foreach (object entryRaw in JsonShape.Array(item["originalEntries"])) { var entry = JsonShape.Object(entryRaw); JsonShape.Fields(entry, "Language", "Text"); JsonShape.Int(entry["Language"]); JsonShape.Text(entry["Text"], true); }
        }
    }
    public static Snapshot Parse(string json, string variant) => new(JsonShape.Object(StrictJson.Parse(json)), variant);
    public string Variant { get; }
    public IReadOnlyDictionary<string, Record> Records { get; }
    public int ManualCount => manual.Count;
    public void ValidateIdentity(Snapshot corrected)
    {
        // Equal counts, plus every key of this snapshot being found in corrected, means both
        // snapshots have the same key set; only entry contents may differ.
        if (Records.Count != corrected.Records.Count || !JsonShape.Equal(source, corrected.source) || !JsonShape.Equal(manual, corrected.manual)) throw new FormatException("Snapshot identity/manual drift (manual adapter unsupported)");
        foreach (var pair in Records) { if (!corrected.Records.TryGetValue(pair.Key, out var c) || pair.Value.Id != c.Id || pair.Value.PresentInSource != c.PresentInSource) throw new FormatException("Immutable ID/key/presence changed"); }
    }
}
