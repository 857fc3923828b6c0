/*
 * Validates a correction diff between two localization snapshots and exposes the records that it
 * changed, and adjusts Portuguese grammatical agreement in item subtitles and labels. Catalog
 * walks the diff first, checking each field edit or addEntry record against the original snapshot.
 * It then walks every original record against the corrected snapshot so that every difference is
 * backed by exactly one approved diff record. TokenGuard compares functional placeholder tokens
 * and keeps a process-wide list of approved token changes. Composition rewrites rarity adjectives
 * to agree with the noun they modify.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Linq; using System.Text; using System.Text.RegularExpressions;
namespace BetterPortuguese.Core {
  // The diff is the minimal forensic index; the corrected snapshot supplies the actual values.
  internal sealed class Catalog {
    /// <summary>
    /// Changed maps each key whose entries differ, or that received an approved addition, to its
    /// record from the corrected snapshot.
    /// </summary>
    public Snapshot Original { get; } public Snapshot Corrected { get; } public IReadOnlyDictionary<string, Record> Changed { get; }
    private Catalog(Snapshot original, Snapshot corrected, List<object> diff) {
      // The corrected snapshot is checked against the original before any diff record is read.
      Original=original; Corrected=corrected; original.ValidateIdentity(corrected);
      var formalized=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
      var additions=new Dictionary<string,EntryAddition>(StringComparer.Ordinal);
      // A record carrying "operation" is handed to EntryAddition and indexed by key, so two
      // additions to the same key are rejected.
      foreach(object raw in diff){var d=JsonShape.Object(raw); if(d.ContainsKey("operation")){var add=EntryAddition.Parse(d,original); var addKey=JsonShape.Text(d["key"],false); if(additions.ContainsKey(addKey)) throw new FormatException("Duplicate addEntry target"); additions.Add(addKey,add);continue;}
        // Field edits must carry exactly these fields, a task id shaped like t_ followed by eight
        // lowercase hex digits, and one of four editable text fields.
        JsonShape.Fields(d,new[]{"id","key","entryIndex","field","before","after","approvalTaskId"}); string key=JsonShape.Text(d["key"],false),f=JsonShape.Text(d["field"],false); int index=JsonShape.Int(d["entryIndex"]); if(!Regex.IsMatch(JsonShape.Text(d["approvalTaskId"],false),"^t_[a-f0-9]{8}$"))throw new FormatException("Approval task missing/invalid"); if(!new[]{"Value","Feminine","Masculine","Neutral"}.Contains(f))throw new FormatException("Unsupported diff field/operation");
        // The id must belong to the original record under that key, and entryIndex must fall
        // inside its existing entry list.
        if(!original.Records.TryGetValue(key,out var o)||JsonShape.Text(d["id"],false)!=o.Id||o.Entries==null||index<0||index>=o.Entries.Count)throw new FormatException("Invalid diff target");
        string before=JsonShape.Text(d["before"],true),after=JsonShape.Text(d["after"],true);
        // A no-op edit is rejected, and "before" must equal the original field value, so a stale
        // diff fails here.
        if(before==after||!Equals(o.Entries[index][f],before))throw new FormatException("Invalid diff before/after");
        var oldTokens=TokenGuard.Inventory(before).ToArray();
        var newTokens=TokenGuard.Inventory(after).ToArray();
        // When the sorted token inventories differ, the change is recorded under its approval task
        // id with version "0.1.0" rather than rejected.
        if(!oldTokens.SequenceEqual(newTokens,StringComparer.Ordinal)) TokenGuard.RegisterException(JsonShape.Text(d["approvalTaskId"],false),"0.1.0",oldTokens,newTokens);
        // Targets are keyed as id:index:field, for example "x:0:Value", so two edits to the same
        // field of the same entry fail.
        string targetKey=o.Id+":"+index+":"+f; if(formalized.ContainsKey(targetKey))throw new FormatException("Duplicate diff target"); formalized.Add(targetKey,d);}
      var changed=new Dictionary<string,Record>(StringComparer.Ordinal); int applied=0;
      // An addition must appear in the corrected snapshot as a single entry identical to the
      // parsed one, and counts as one applied change.
      foreach(var kv in original.Records){var old=kv.Value; var now=corrected.Records[kv.Key]; if(additions.TryGetValue(kv.Key,out var add)){if(now.Entries==null||now.Entries.Count!=1||!add.After.Same(now.Entries[0]))throw new FormatException("addEntry not exactly reflected by corrected snapshot: "+old.Id); applied++; changed.Add(kv.Key,now);continue;}
        // Records with equal entry lists are skipped; otherwise both lists must exist and have the
        // same length, because only in-place field edits are handled here.
        if(Entry.SameLists(old.Entries,now.Entries))continue; if(old.Entries==null||now.Entries==null||old.Entries.Count!=now.Entries.Count)throw new FormatException("List/absence operations require a newer validated loader");
        // Every differing field needs a diff record for that exact target whose "after" equals the
        // corrected value.
        for(int i=0;i<old.Entries.Count;i++)foreach(var f in Entry.Fields){if(!Equals(old.Entries[i][f],now.Entries[i][f])){if(!formalized.TryGetValue(old.Id+":"+i+":"+f,out var record)||!Equals(record["after"],now.Entries[i][f]))throw new FormatException("Unapproved change");applied++;}}
        changed.Add(kv.Key,now);}
      // For example, two field edits and one addition require exactly three reflected changes, so
      // a diff record that the corrected snapshot ignores fails here.
      if(applied!=formalized.Count+additions.Count)throw new FormatException("Diff not reflected by corrected snapshot");
      Changed=new ReadOnlyDictionary<string,Record>(changed);
    }
    /// <summary>
    /// The diff text must parse as a JSON array of objects.
    /// </summary>
    public static Catalog Parse(string original,string corrected,string diff)=>new Catalog(Snapshot.Parse(original,"Original"),Snapshot.Parse(corrected,"Corrigido"),JsonShape.Array(StrictJson.Parse(diff)));
  }
  internal static class TokenGuard {
    /// <summary>
    /// Matches double-bracket, bracket and brace spans, an asterisk followed by digits, and
    /// angle-bracket tags.
    /// </summary>
    private static readonly Regex Tokens=new Regex(@"\[\[[^\]]*\]\]|\[[^\]]*\]|\{[^}]*\}|\*[0-9]+|<[^>]*>",RegexOptions.CultureInvariant);
    // Inventory remains ordered; this allows a reordered token string while still preserving
    // the exact number and spelling of functional tokens. Locale values are not used here.
    internal static IEnumerable<string> Inventory(string s)=>Tokens.Matches(s??"").Cast<Match>().Select(m=>m.Value).OrderBy(x=>x,StringComparer.Ordinal);
    private static readonly object validatedExceptionsLock=new object();
    private static volatile List<(string TaskId,string Version,string[] Before,string[] After)> validatedExceptions;
    /// <summary>
    /// The list is created lazily with a double-checked lock on first access.
    /// </summary>
    private static List<(string TaskId,string Version,string[] Before,string[] After)> ValidatedExceptions { get { if(validatedExceptions==null){lock(validatedExceptionsLock){if(validatedExceptions==null)validatedExceptions=new List<(string,string,string[],string[])>();}} return validatedExceptions; } }
    /// <summary>
    /// Equal inventories pass. Otherwise the change passes only when a registered exception has
    /// exactly these before and after inventories, and it throws if none does.
    /// </summary>
    public static void Check(string before,string after){var b=Inventory(before).ToArray(); var a=Inventory(after).ToArray(); if(b.SequenceEqual(a,StringComparer.Ordinal))return; foreach(var x in ValidatedExceptions) if(x.Before.SequenceEqual(b,StringComparer.Ordinal)&&x.After.SequenceEqual(a,StringComparer.Ordinal))return; throw new FormatException("Functional tokens/tags changed; explicit validated exception unsupported in 0.1.0");}
    /// <summary>
    /// Rejects a malformed task id, an empty version, null inventories or identical inventories
    /// before adding the pair.
    /// </summary>
    public static void RegisterException(string taskId,string version,string[] beforeTokens,string[] afterTokens){if(!Regex.IsMatch(taskId,"^t_[a-f0-9]{8}$"))throw new FormatException("Invalid exception taskId");if(string.IsNullOrEmpty(version))throw new FormatException("Invalid exception version");if(beforeTokens==null||afterTokens==null)throw new FormatException("Null inventory in exception");if(beforeTokens.SequenceEqual(afterTokens,StringComparer.Ordinal))throw new FormatException("Exception before/after identical");ValidatedExceptions.Add((taskId,version,beforeTokens,afterTokens));}
  }
  internal static class Composition {
    public const string AssemblySha256="8bb4a7c512da20770a81dfac0347e9a68a8c0eff736f4566c52a66923b37855a";
    /// <summary>
    /// Member order matches the column order of Rarities, so casting an Agreement gives the column
    /// of the matching adjective form.
    /// </summary>
    internal enum Agreement { Masculine, Feminine, MasculinePlural, FemininePlural }
    /// <summary>
    /// Maps each exact item-type label to the gender and number that its rarity adjective must
    /// take.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string,Agreement> Nouns=
      new Dictionary<string,Agreement>(StringComparer.Ordinal){
        ["Arma"]=Agreement.Feminine,["Escudo"]=Agreement.Masculine,["Cabeça"]=Agreement.Feminine,
        ["Armadura"]=Agreement.Feminine,["Anel"]=Agreement.Masculine,["Amuleto"]=Agreement.Masculine,
        ["Consumível"]=Agreement.Masculine,["Material"]=Agreement.Masculine,["Ferramenta"]=Agreement.Feminine,
        ["Mercadoria"]=Agreement.Feminine,["Espada de 1M"]=Agreement.Feminine,["Espada 2M"]=Agreement.Feminine,
        ["Machado de 1M"]=Agreement.Masculine,["Machado de 2 Mãos"]=Agreement.Masculine,
        ["Arma de Haste"]=Agreement.Feminine,["Arco"]=Agreement.Masculine,["Arma de 1 Mão"]=Agreement.Feminine,
        ["Arma de 2M"]=Agreement.Feminine,["Cajado"]=Agreement.Masculine,["Varinha"]=Agreement.Feminine,
        ["Maça 1M"]=Agreement.Feminine,["Maça 2M"]=Agreement.Feminine,["Arma de Punho"]=Agreement.Feminine,
        ["Espada"]=Agreement.Feminine,["Adaga"]=Agreement.Feminine,["Lança"]=Agreement.Feminine,
        ["Bota"]=Agreement.Feminine,["Botas"]=Agreement.FemininePlural,["Luva"]=Agreement.Feminine,
        ["Luvas"]=Agreement.FemininePlural,["Capa"]=Agreement.Feminine,["Maça"]=Agreement.Feminine,
        ["Machado"]=Agreement.Masculine
      };
    /// <summary>
    /// One row per rarity index from 0 to 4. Column 0 is also the form the game text is expected to
    /// use before correction.
    /// </summary>
    internal static readonly string[][] Rarities=new[]{
      new[]{"Comum","Comum","Comuns","Comuns"},new[]{"Incomum","Incomum","Incomuns","Incomuns"},
      new[]{"Raro","Rara","Raros","Raras"},new[]{"Lendário","Lendária","Lendários","Lendárias"},
      new[]{"Mítico","Mítica","Míticos","Míticas"}};
    public static bool Enabled(Settings settings, bool portuguese, out string reason) {
      // Reasons are tested in order, so the first failing condition is reported, and the method
      // returns true only when none applies.
      reason = settings==null||!settings.Valid?"config invalida":!settings.Active?"Ativo=false":settings.Variant!=Conjunto.Corrigido?"Conjunto=Original":!portuguese?"idioma diferente de pt-BR":null; return reason==null;
    }
    public static string ItemSubtitle(string incoming,out string reason){
      reason=null;if(incoming==null){reason="subtitulo nulo";return incoming;}
      var lines=incoming.Split('\n');int cat=-1;string noun=null;
      // A line that exactly equals a known noun counts as the type line. A second matching line
      // stops the rewrite.
      for(int i=0;i<lines.Length;i++)foreach(var kv in Nouns){if(lines[i]==kv.Key){if(cat>=0){reason="mais de uma linha de tipo";return incoming;}cat=i;noun=lines[i];}
        // A line with a column-0 or already-agreeing rarity before the noun is also accepted. For
        // example, "Raro Espada" becomes "Rara Espada" because Espada is feminine.
        foreach(var rar in Rarities){string expected=rar[(int)kv.Value]+" "+kv.Key; if(lines[i]==rar[0]+" "+kv.Key||lines[i]==expected){if(cat>=0){reason="mais de uma linha de tipo";return incoming;}cat=i;noun=expected;}}}
      if(cat<0){reason="formato/raridade/tipo nao reconhecido";return incoming;}
      // When the line already agrees, the original string is returned unchanged.
      if(lines[cat]==noun)return incoming;lines[cat]=noun;return string.Join("\n",lines);
    }
    // The Fortune status subtitle names its rarity once, as a word of its own; Fortuna is feminine, so that word takes the feminine form.
    public static string FortuneSubtitle(int rarity,string incoming,out string reason){
      reason=null;if(incoming==null){reason="subtitulo nulo";return incoming;}
      // The rarity must index a row of Rarities; otherwise the text is left as it is.
      if(rarity<0||rarity>=Rarities.Length){reason="raridade desconhecida: "+rarity;return incoming;}
      string masculine=Rarities[rarity][(int)Agreement.Masculine],feminine=Rarities[rarity][(int)Agreement.Feminine];
      var lines=incoming.Split('\n');int line=-1,word=-1;string[] words=null;
      // Words are compared whole across all lines, and a second match of either form aborts.
      for(int i=0;i<lines.Length;i++){var w=lines[i].Split(' ');for(int j=0;j<w.Length;j++)if(w[j]==masculine||w[j]==feminine){if(line>=0){reason="mais de uma raridade";return incoming;}line=i;word=j;words=w;}}
      if(line<0){reason="raridade nao encontrada";return incoming;}
      // For rarity 2, "Raro" becomes "Rara". For Comum the two forms are equal, so the text is
      // always returned unchanged.
      if(words[word]==feminine)return incoming;words[word]=feminine;lines[line]=string.Join(" ",words);return string.Join("\n",lines);
    }
    /// <summary>
    /// Only healing labels are touched. "Cura de Dano" is rewritten, the corrected text passes
    /// through, and any other text is returned with a reason.
    /// </summary>
    public static string DamageLabel(bool healing,string incoming,out string reason){reason=null;if(!healing)return incoming;if(incoming=="Cura por Dano")return incoming;if(incoming!="Cura de Dano"){reason="rotulo Healing divergente";return incoming;}return "Cura por Dano";}
  }
  // A reviewed entry addition parsed from a diff record.
  internal sealed class EntryAddition {
    public Entry After { get; }
    private EntryAddition(Entry after) { After=after; }
    public static EntryAddition Parse(Dictionary<string,object> d,Snapshot original){
      // Addition records must carry exactly these fields.
      JsonShape.Fields(d,new[]{"operation","id","key","entryIndex","before","after","approvalTaskId"});
      if(JsonShape.Text(d["operation"],false)!="addEntry")throw new FormatException("Unsupported diff operation");
      string id=JsonShape.Text(d["id"],false),key=JsonShape.Text(d["key"],false),ctx="addEntry "+id+": ";
      if(!Regex.IsMatch(JsonShape.Text(d["approvalTaskId"],false),"^t_[a-f0-9]{8}$"))throw new FormatException(ctx+"Approval task missing/invalid");
      if(!original.Records.TryGetValue(key,out var rec)||rec.Id!=id)throw new FormatException(ctx+"Unknown ID/key");
      // Only a first entry can be added, which matches the empty-baseline rule that follows.
      if(JsonShape.Int(d["entryIndex"])!=0)throw new FormatException(ctx+"Only entryIndex 0 supported");
      if(rec.Entries!=null&&rec.Entries.Count!=0)throw new FormatException(ctx+"Entry already exists; populated baseline");
      // Baseline must be genuinely absent: null or empty list (never populated)
      if(rec.Entries==null?d["before"]!=null:(d["before"]==null||JsonShape.Array(d["before"]).Count!=0))throw new FormatException(ctx+"Baseline null/empty mismatch"); // exact baseline
      var after=new Entry(JsonShape.Object(d["after"]));
      if(string.IsNullOrWhiteSpace(after.Value))throw new FormatException(ctx+"Value must be nonblank");
      // Only Key and Value may be set, and Key must equal the record key.
      if(after.Key!=key||after.TranslatorKey!=null||after.Feminine!=null||after.Masculine!=null||after.Neutral!=null||after.LanguageGender!=0||after.CanBeGendered||after.NeedsGenderInfo)throw new FormatException(ctx+"Unsupported metadata; expected neutral Value-only entry");
      // The value must contain the same tokens as the source key; for example, a key containing
      // "{0}" needs exactly one "{0}" in the value.
      if(!TokenGuard.Inventory(key).SequenceEqual(TokenGuard.Inventory(after.Value),StringComparer.Ordinal))throw new FormatException(ctx+"Functional tokens/tags changed against source key");
      return new EntryAddition(after);
    }
  }
}
