// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in base class, the BepInEx folders under one root, a config file
// that reads and writes its .cfg file, and a log source that prints each line and appends it to
// BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>The BepInEx folders; the host sets the root before it loads a plug-in.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string root) { BepInExRootPath = Path.GetFullPath(root); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This stub prints each line to the console and appends it to LogOutput.log right away,
        /// unlike BepInEx, where a log source only raises events and registered listeners do the
        /// writing.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (s_lock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description, defaultValue)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Setting the value clamps it to its range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // This stub stores the value and saves the file on every set, even an equal value,
                // and has no SettingChanged event; BepInEx returns early on an equal value and
                // otherwise raises SettingChanged.
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }

        internal void Load(T value) { _value = Clamp(value); }

        private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines. Bind returns the file's value for
    /// the key when it has one, or the default, and saves the file with every bound entry; values
    /// of keys not (yet) bound are kept as they were.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Read();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Keeps the file's values by key until each key is bound.</summary>
        private void Read()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            // A key already bound with another type T makes the cast give null here, so a second
            // entry is bound for the same definition; BepInEx's cast throws in that case.
            ConfigEntry<T> existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition)) as ConfigEntry<T>;
            if (existing != null)
            {
                return existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (_orphans.TryGetValue(definition, out string text) && TryParse(text, typeof(T), out object value))
            {
                entry.Load((T)value);
            }
            _orphans.Remove(definition);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _orphans.Remove(key) | _entries.RemoveAll(e => e.Definition.Equals(key)) > 0;
            if (removed)
            {
                Save();
            }
            return removed;
        }

        public void Save()
        {
            // This stub writes no header naming the owning plug-in and its GUID at the top of the
            // file, unlike BepInEx's ConfigFile.
            StringBuilder text = new StringBuilder();
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                    {
                        text.Append("## ").AppendLine(entry.Description.Description);
                    }
                    text.Append("# Setting type: ").AppendLine(entry.DefaultValue.GetType().Name);
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    if (entry.Description?.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.Describe());
                    }
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(Format(entry.BoxedValue)).AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(string))
                {
                    value = text;
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
