using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;
namespace BetterPortuguese.Core {
  // The diff is the minimal forensic index; the corrected snapshot supplies the actual values.
  internal sealed class Catalog {
    public Snapshot Original { get; } public Snapshot Corrected { get; } public IReadOnlyDictionary<string, Record> Changed { get; }
    private Catalog(Snapshot original, Snapshot corrected, List<object> diff) {
      Original=original; Corrected=corrected; original.ValidateIdentity(corrected);
      var formalized=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
      var additions=new Dictionary<string,EntryAddition>(StringComparer.Ordinal);
      foreach(object raw in diff){var d=JsonShape.Object(raw); if(d.ContainsKey("operation")){var add=EntryAddition.Parse(d,original); var targetKey=JsonShape.Text(d["key"],false); if(additions.ContainsKey(targetKey)) throw new FormatException("Duplicate addEntry target"); additions.Add(targetKey,add);continue;}
        JsonShape.Fields(d,new[]{"id","key","entryIndex","field","before","after","approvalTaskId"}); string key=JsonShape.Text(d["key"],false),f=JsonShape.Text(d["field"],false); int index=JsonShape.Int(d["entryIndex"]); if(!Regex.IsMatch(JsonShape.Text(d["approvalTaskId"],false),"^t_[a-f0-9]{8}$"))throw new FormatException("Approval task missing/invalid"); if(!new[]{"Value","Feminine","Masculine","Neutral"}.Contains(f))throw new FormatException("Unsupported diff field/operation");
        if(!original.Records.TryGetValue(key,out var o)||JsonShape.Text(d["id"],false)!=o.Id||o.Entries==null||index<0||index>=o.Entries.Count)throw new FormatException("Invalid diff target");
        string before=JsonShape.Text(d["before"],true),after=JsonShape.Text(d["after"],true);
        if(before==after||!Equals(o.Entries[index][f],before))throw new FormatException("Invalid diff before/after");
        var oldTokens=TokenGuard.Inventory(before).ToArray();
        var newTokens=TokenGuard.Inventory(after).ToArray();
        if(!oldTokens.SequenceEqual(newTokens,StringComparer.Ordinal)) TokenGuard.RegisterException(JsonShape.Text(d["approvalTaskId"],false),"0.1.0",oldTokens,newTokens);
        string targetKey=o.Id+":"+index+":"+f; if(formalized.ContainsKey(targetKey))throw new FormatException("Duplicate diff target"); formalized.Add(targetKey,d);}
      var changed=new Dictionary<string,Record>(StringComparer.Ordinal); int applied=0;
      foreach(var kv in original.Records){var old=kv.Value; var now=corrected.Records[kv.Key]; if(additions.TryGetValue(kv.Key,out var add)){if(now.Entries==null||now.Entries.Count!=1||!add.After.Same(now.Entries[0]))throw new FormatException("addEntry not exactly reflected by corrected snapshot: "+old.Id); applied++; changed.Add(kv.Key,now);continue;}
        if(Entry.SameLists(old.Entries,now.Entries))continue; if(old.Entries==null||now.Entries==null||old.Entries.Count!=now.Entries.Count)throw new FormatException("List/absence operations require a newer validated loader");
        for(int i=0;i<old.Entries.Count;i++)foreach(var f in Entry.Fields){if(!Equals(old.Entries[i][f],now.Entries[i][f])){if(!formalized.TryGetValue(old.Id+":"+i+":"+f,out var record)||!Equals(record["after"],now.Entries[i][f]))throw new FormatException("Unapproved change");applied++;}}
        changed.Add(kv.Key,now);}
      if(applied!=formalized.Count+additions.Count)throw new FormatException("Diff not reflected by corrected snapshot");
      Changed=new ReadOnlyDictionary<string,Record>(changed);
    }
    public static Catalog Parse(string original,string corrected,string diff)=>new Catalog(Snapshot.Parse(original,"Original"),Snapshot.Parse(corrected,"Corrigido"),JsonShape.Array(StrictJson.Parse(diff)));
  }
  internal static class TokenGuard {
    private static readonly Regex Tokens=new Regex(@"\[\[[^\]]*\]\]|\[[^\]]*\]|\{[^}]*\}|\*[0-9]+|<[^>]*>",RegexOptions.CultureInvariant);
    // Inventory remains ordered; this allows a reordered token string while still preserving
    // the exact number and spelling of functional tokens. Locale values are not used here.
    internal static IEnumerable<string> Inventory(string s)=>Tokens.Matches(s??"").Cast<Match>().Select(m=>m.Value).OrderBy(x=>x,StringComparer.Ordinal);
    private static readonly object validatedExceptionsLock=new object();
    private static volatile List<(string TaskId,string Version,string[] Before,string[] After)> validatedExceptions;
    private static List<(string TaskId,string Version,string[] Before,string[] After)> ValidatedExceptions { get { if(validatedExceptions==null){lock(validatedExceptionsLock){if(validatedExceptions==null)validatedExceptions=new List<(string,string,string[],string[])>();}} return validatedExceptions; } }
    public static void Check(string before,string after){var b=Inventory(before).ToArray(); var a=Inventory(after).ToArray(); if(b.SequenceEqual(a,StringComparer.Ordinal))return; foreach(var x in ValidatedExceptions) if(x.Before.SequenceEqual(b,StringComparer.Ordinal)&&x.After.SequenceEqual(a,StringComparer.Ordinal))return; throw new FormatException("Functional tokens/tags changed; explicit validated exception unsupported in 0.1.0");}
    public static void RegisterException(string taskId,string version,string[] beforeTokens,string[] afterTokens){if(!Regex.IsMatch(taskId,"^t_[a-f0-9]{8}$"))throw new FormatException("Invalid exception taskId");if(string.IsNullOrEmpty(version))throw new FormatException("Invalid exception version");if(beforeTokens==null||afterTokens==null)throw new FormatException("Null inventory in exception");if(beforeTokens.SequenceEqual(afterTokens,StringComparer.Ordinal))throw new FormatException("Exception before/after identical");ValidatedExceptions.Add((taskId,version,beforeTokens,afterTokens));}
  }
  internal static class Composition {
    public const string AssemblySha256="8bb4a7c512da20770a81dfac0347e9a68a8c0eff736f4566c52a66923b37855a";
    internal enum Agreement { Masculine, Feminine, MasculinePlural, FemininePlural }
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
    internal static readonly string[][] Rarities=new[]{
      new[]{"Comum","Comum","Comuns","Comuns"},new[]{"Incomum","Incomum","Incomuns","Incomuns"},
      new[]{"Raro","Rara","Raros","Raras"},new[]{"Lendário","Lendária","Lendários","Lendárias"},
      new[]{"Mítico","Mítica","Míticos","Míticas"}};
    public static bool Enabled(Settings settings, bool portuguese, out string reason) {
      reason = settings==null||!settings.Valid?"config invalida":!settings.Active?"Ativo=false":settings.Variant!=Conjunto.Corrigido?"Conjunto=Original":!portuguese?"idioma diferente de pt-BR":null; return reason==null;
    }
    public static string ItemSubtitle(string incoming,out string reason){
      reason=null;if(incoming==null){reason="subtitulo nulo";return incoming;}
      var lines=incoming.Split('\n');int cat=-1;string noun=null;
      for(int i=0;i<lines.Length;i++)foreach(var kv in Nouns){if(lines[i]==kv.Key){if(cat>=0){reason="mais de uma linha de tipo";return incoming;}cat=i;noun=lines[i];}
        foreach(var rar in Rarities){string expected=rar[(int)kv.Value]+" "+kv.Key; if(lines[i]==rar[0]+" "+kv.Key||lines[i]==expected){if(cat>=0){reason="mais de uma linha de tipo";return incoming;}cat=i;noun=expected;}}}
      if(cat<0){reason="formato/raridade/tipo nao reconhecido";return incoming;}
      if(lines[cat]==noun)return incoming;lines[cat]=noun;return string.Join("\n",lines);
    }
    public static string DamageLabel(bool healing,string incoming,out string reason){reason=null;if(!healing)return incoming;if(incoming=="Cura por Dano")return incoming;if(incoming!="Cura de Dano"){reason="rotulo Healing divergente";return incoming;}return "Cura por Dano";}
  }
  // A reviewed entry addition parsed from a diff record.
  internal sealed class EntryAddition {
    public Entry After { get; }
    private EntryAddition(Entry after) { After=after; }
    public static EntryAddition Parse(Dictionary<string,object> d,Snapshot original){
      JsonShape.Fields(d,new[]{"operation","id","key","entryIndex","before","after","approvalTaskId"});
      if(JsonShape.Text(d["operation"],false)!="addEntry")throw new FormatException("Unsupported diff operation");
      string id=JsonShape.Text(d["id"],false),key=JsonShape.Text(d["key"],false),ctx="addEntry "+id+": ";
      if(!Regex.IsMatch(JsonShape.Text(d["approvalTaskId"],false),"^t_[a-f0-9]{8}$"))throw new FormatException(ctx+"Approval task missing/invalid");
      if(!original.Records.TryGetValue(key,out var rec)||rec.Id!=id)throw new FormatException(ctx+"Unknown ID/key");
      if(JsonShape.Int(d["entryIndex"])!=0)throw new FormatException(ctx+"Only entryIndex 0 supported");
      if(rec.Entries!=null&&rec.Entries.Count!=0)throw new FormatException(ctx+"Entry already exists; populated baseline");
      // Baseline must be genuinely absent: null or empty list (never populated)
      if(rec.Entries==null?d["before"]!=null:(d["before"]==null||JsonShape.Array(d["before"]).Count!=0))throw new FormatException(ctx+"Baseline null/empty mismatch"); // exact baseline
      var after=new Entry(JsonShape.Object(d["after"]));
      if(string.IsNullOrWhiteSpace(after.Value))throw new FormatException(ctx+"Value must be nonblank");
      if(after.Key!=key||after.TranslatorKey!=null||after.Feminine!=null||after.Masculine!=null||after.Neutral!=null||after.LanguageGender!=0||after.CanBeGendered||after.NeedsGenderInfo)throw new FormatException(ctx+"Unsupported metadata; expected neutral Value-only entry");
      if(!TokenGuard.Inventory(key).SequenceEqual(TokenGuard.Inventory(after.Value),StringComparer.Ordinal))throw new FormatException(ctx+"Functional tokens/tags changed against source key");
      return new EntryAddition(after);
    }
  }
  internal sealed class ModCatalog {
    public const string BetterTooltipsGuid="com.gumatos.bettertooltips",BetterTooltipsVersion="0.1.6";
    public sealed class Rule { public string Id,Kind,Source,Target; public string[] Slots; Regex matcher,wholeMatcher;
      public Rule(Dictionary<string,object> row){JsonShape.Fields(row,new[]{"id","kind","source","ptBR","slots","approvalTaskId"});Id=JsonShape.Text(row["id"],false);Kind=JsonShape.Text(row["kind"],false);Source=JsonShape.Text(row["source"],false);Target=JsonShape.Text(row["ptBR"],false);Slots=JsonShape.Array(row["slots"]).Select(x=>JsonShape.Text(x,false)).ToArray();if(!Regex.IsMatch(Id,"^BT-[0-9]{4}$")||JsonShape.Text(row["approvalTaskId"],false)!="t_2e0fe616"||!new[]{"note","suffix","header","aura","fragment"}.Contains(Kind)||Source.Length==0||Target.Length==0)throw new FormatException("Invalid BT rule");if(!TokenGuard.Inventory(Source).SequenceEqual(TokenGuard.Inventory(Target),StringComparer.Ordinal))throw new FormatException("Mod functional tokens changed: "+Id);var src=Regex.Matches(Source,@"\{([0-9]+)\}").Cast<Match>().Select(m=>int.Parse(m.Groups[1].Value)).OrderBy(x=>x).ToArray();var dst=Regex.Matches(Target,@"\{([0-9]+)\}").Cast<Match>().Select(m=>int.Parse(m.Groups[1].Value)).OrderBy(x=>x).ToArray();if(!src.SequenceEqual(Enumerable.Range(0,Slots.Length))||!dst.SequenceEqual(src))throw new FormatException("Invalid template slots: "+Id);var pattern=Regex.Escape(Source);
        for(int i=0;i<Slots.Length;i++){string token="{"+i+"}";string value=Slots[i]=="number"?@"[+−-]?[0-9]+(?:[.,][0-9]+)?":Slots[i]=="richNumber"?"(?:<color=#[0-9A-Fa-f]{6}>[+−-]?[0-9]+(?:[.,][0-9]+)?</color>|[+−-]?[0-9]+(?:[.,][0-9]+)?)":Slots[i]=="gameText"?@"[^<>\r\n]{1,512}?":Slots[i]=="opaque"?@"[^<>\r\n]{1,8192}?":null;if(value==null)throw new FormatException("Unknown slot type");pattern=pattern.Replace(Regex.Escape(token),"(?<v"+i+">"+value+")");}matcher=new Regex(@"\G(?:"+pattern+@")",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(30));wholeMatcher=new Regex(@"\A(?:"+pattern+@")\z",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(30));}
      public bool Match(string text,int start,Func<string,string> localize,out int length,out string result,bool whole=false){var m=(whole?wholeMatcher:matcher).Match(text,start);length=m.Success?m.Length:0;result=null;if(!m.Success)return false;result=Regex.Replace(Target,@"\{([0-9]+)\}",token=>{int i=int.Parse(token.Groups[1].Value);string raw=m.Groups["v"+i].Value;return Slots[i]=="gameText"?localize?.Invoke(raw)??raw:raw;});return true;}
    }
    public IReadOnlyList<Rule> Rules { get; }
    public int Count => Rules.Count;
    public static bool Enabled(Settings s,bool portuguese)=>s!=null&&s.Valid&&s.Active&&s.Variant==Conjunto.Corrigido&&s.IntegrateMods&&portuguese;
    private ModCatalog(string json){var root=JsonShape.Object(StrictJson.Parse(json));JsonShape.Fields(root,new[]{"schemaVersion","locale","modGuid","modVersion","records"});if(JsonShape.Int(root["schemaVersion"])!=1||JsonShape.Text(root["locale"],false)!="pt-BR"||JsonShape.Text(root["modGuid"],false)!=BetterTooltipsGuid||JsonShape.Text(root["modVersion"],false)!=BetterTooltipsVersion)throw new FormatException("Invalid mod registry identity/version");var rules=JsonShape.Array(root["records"]).Select(x=>new Rule(JsonShape.Object(x))).ToList();if(rules.Count==0||rules.Select(r=>r.Id).Distinct().Count()!=rules.Count||rules.Select(r=>r.Kind+"\0"+r.Source).Distinct().Count()!=rules.Count)throw new FormatException("Empty/duplicate mod registry");Rules=rules.AsReadOnly();}
    public static ModCatalog Parse(string json)=>new ModCatalog(json);
    public bool TryWhole(string kind,string input,Func<string,string> localize,out string output){output=input;if(input==null)return false;foreach(var r in Rules.Where(r=>r.Kind==kind).OrderByDescending(r=>r.Source.Length))if(r.Match(input,0,localize,out int n,out string value,true)&&n==input.Length){output=value;return true;}return false;}
    public bool TryNote(string input,Func<string,string> localize,out string output){output=input;if(input==null||input.Length>32768)return false;var sb=new StringBuilder(input.Length);int p=0;var rules=Rules.Where(r=>r.Kind=="note").OrderByDescending(r=>r.Source.Length).ToArray();while(p<input.Length){if(char.IsWhiteSpace(input[p])){sb.Append(input[p++]);continue;}bool matched=false;foreach(var r in rules)if(r.Match(input,p,localize,out int n,out string value)&&(p+n==input.Length||char.IsWhiteSpace(input[p+n]))){sb.Append(value);p+=n;matched=true;break;}if(!matched)return false;}output=sb.ToString();return true;}
    public bool TryAura(string input,Func<string,string> localize,out string output){output=input;string suffix="";var m=Regex.Match(input,@" \(total [+−-]?[0-9]+(?:[.,][0-9]+)?%\)$",RegexOptions.CultureInvariant);if(m.Success){suffix=m.Value;input=input.Substring(0,m.Index);}if(!TryWhole("aura",input,localize,out string inner))return false;output=inner+suffix;return true;}
  }
}
