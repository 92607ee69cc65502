// Stand-in for the BepInEx plug-in loader's API: the plug-in attribute and base class, the config
// file with its entries, ranges and keyboard shortcuts, and the log source. Not the loader: the
// example program and the tests play its part (a manager object, AddComponent of the plug-in).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Made from its attribute: the config file is named by the GUID, the log source by the name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(ConfigFile.Folder, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Text { get; }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? (object)MaxValue : value;
        public override string Text => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>Held to the entry's range; setting it saves the file.</summary>
        public T Value
        {
            get => value;
            // Saves on every set and raises no SettingChanged event. BepInEx instead returns early
            // when the clamped value equals the current one, and otherwise raises SettingChanged.
            set { this.value = Clamped(value); File.Save(); }
        }
        internal T Clamped(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal void Load(T v) => value = Clamped(v);
    }

    /// <summary>"[Section]", "## description", "Key = value"; values in the invariant culture.</summary>
    public class ConfigFile
    {
        /// <summary>HOST: where the loader keeps config files.</summary>
        public static string Folder = Path.Combine("BepInEx", "config");

        readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here, so nothing is written until the first Bind saves. BepInEx
        /// writes a missing file at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) fromFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file when it is there and readable, else the default; the file is written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (fromFile.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Load((T)Read(text, typeof(T))); }
                catch (Exception) { Console.WriteLine("[Warning:   BepInEx] " + key + ": '" + text + "' unreadable, default used"); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description.Description);
                    // No "# Setting type:" line is written here, unlike BepInEx, which adds one to
                    // each entry's comment block.
                    lines.Add("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add("# Acceptable value range: " + e.Description.AcceptableValues.Text);
                    lines.Add(e.Key + " = " + Write(e.BoxedValue));
                }
                lines.Add("");
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// IsDown here ignores any other keys held besides the modifiers. BepInEx returns false while
    /// an extra modifier key is held down.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>The main key went down this frame with every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        /// <summary>"F8", "F8 + LeftControl".</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, and Bind catches it and keeps the default.
            // BepInEx's Deserialize instead logs the error and returns an empty shortcut.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>HOST: every line written, after it went to standard output.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
