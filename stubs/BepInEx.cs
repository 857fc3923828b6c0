// Stand-in for BepInEx 5 (not served on NuGet): only the members the plug-in calls. Not the real loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx
{
    /// <summary>
    /// A settable field rooted at the current directory; in BepInEx it is a read-only property the
    /// loader sets from the game folder.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Arguments are dropped here; BepInEx keeps them and uses them to order and check
        /// plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Starts empty and is filled only by the caller; in BepInEx the chainloader fills it with the
    /// loaded plug-ins.
    /// </summary>
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console; BepInEx passes log events to its listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + source + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
        internal abstract bool Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file) { this.file = file; }
        public T Value { get => value; set { if (Equals(this.value, value)) return; this.value = value; file.Changed(); } }
        internal override string Text => typeof(T) == typeof(bool) ? value.ToString().ToLowerInvariant() : value.ToString();
        // Like BepInEx, a value that does not convert keeps the current one.
        internal override bool Load(string text)
        {
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T)); return true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>An INI file of "[Section]" and "Key = value" lines, read at start and by Reload, written by Save.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string path) { ConfigFilePath = path; }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description };
            entry.Value = defaultValue;
            entries.Add(entry);
            if (File.Exists(ConfigFilePath) && Read().TryGetValue(section + "\0" + key, out var text)) entry.Load(text);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                // BepInEx also writes a file header plus setting-type and default-value comment
                // lines; only description and value are written here.
                foreach (var e in section) { lines.Add(""); lines.Add("## " + e.Description); lines.Add(e.Key + " = " + e.Text); }
                lines.Add("");
            }
            File.WriteAllText(ConfigFilePath, string.Join("\n", lines));
        }

        public void Reload()
        {
            var values = Read();
            foreach (var e in entries) if (values.TryGetValue(e.Section + "\0" + e.Key, out var text)) e.Load(text);
        }

        internal void Changed()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet && entries.Count > 0) Save();
        }

        Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                values[section + "\0" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
