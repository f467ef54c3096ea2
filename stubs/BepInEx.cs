// Stand-in for BepInEx (the mod loader): plug-in attributes, BaseUnityPlugin, a ConfigFile that
// reads and writes a real BepInEx-style .cfg file, and ManualLogSource printing log lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The loader sets where the config folder is before it adds the plug-in.</summary>
        internal static string ConfigFolder = Path.Combine(AppContext.BaseDirectory, "config");
        public BepInPlugin Info { get; }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The file is saved as soon as the plug-in is built because saveOnInit is true here,
            // whereas BepInEx passes false and writes only when a setting is bound or saved.
            Config = new Configuration.ConfigFile(Path.Combine(ConfigFolder, Info.GUID + ".cfg"), true);
            Logger = new Logging.ManualLogSource(Info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line this source logged, newest last.</summary>
        public static readonly List<string> Lines = new();
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object m)
        {
            var line = $"[{level,-7}: {SourceName}] {m}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object m) => Log("Info", m);
        public void LogWarning(object m) => Log("Warning", m);
        public void LogError(object m) => Log("Error", m);
        public void LogDebug(object m) => Log("Debug", m);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        /// <summary>A value not in the list becomes the first one.</summary>
        public override object Clamp(object value) => value is T t && AcceptableValues.Any(v => v.Equals(t)) ? t : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptable = null, params object[] tags) { Description = description; AcceptableValues = acceptable; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
        internal static string Write(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => v?.ToString() ?? ""
        };
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly ConfigFile _file;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, string section, string key, T def, ConfigDescription d)
        {
            _file = file; Section = section; Key = key; DefaultValue = def; Description = d; _value = def;
        }
        public T Value
        {
            get => _value;
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void Parse(string text)
        {
            try
            {
                // Enums fail Convert.ChangeType from a string and keep their default here, whereas
                // BepInEx parses them. A read value also sets the field without raising
                // SettingChanged, which BepInEx raises when a reload changes the value, and
                // BepInEx logs a warning for an unreadable value where this stays silent.
                object v = typeof(T) == typeof(string) ? text
                    : typeof(T) == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : (T)v;
            }
            catch (Exception) { }   // an unreadable value keeps the default, as the loader does
        }
    }

    /// <summary>A BepInEx-style .cfg file: [Section] headers, "## description" lines and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var old = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text)) e.Parse(text);
            _entries.Add(e);
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in _entries) if (_read.TryGetValue((e.Section, e.Key), out var t)) e.Parse(t);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Keys read from the file but never bound are not written back, whereas BepInEx keeps
            // such orphaned entries in the saved file.
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(g.Key).Append("]\n\n");
                foreach (var e in g)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue?.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
