// Stand-in for BepInEx 5, the mod loader: the plug-in attribute and base class, its log on the
// console, its config file (read when a setting is bound, saved when one is set) and the list of
// loaded plug-ins.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // As the loader does at the game's start: the plug-in goes on its manager object, where it
        // wakes, and is listed under its GUID.
        public static BaseUnityPlugin Load(Type type, GameObject manager)
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        /// <summary>
        /// Writes straight to the console, while BepInEx hands each message to its log listeners,
        /// such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _inFile = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            // The saveOnInit argument is ignored here; BepInEx writes a missing file at once when
            // it is true.
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
                else if (!text.StartsWith('#') && text.Contains('='))
                    _inFile[(section, text[..text.IndexOf('=')].Trim())] = text[(text.IndexOf('=') + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// A key that is not bound gives null here, unlike BepInEx, which throws.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.Find(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_inFile.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            // Sections come in binding order, and values read from the file but never bound are
            // dropped; BepInEx sorts the sections and writes such values back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.SettingType.Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    lines.Add($"{e.Key} = {e.GetSerializedValue()}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Write(object value) => TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
        public string GetSerializedValue() => Write(BoxedValue);

        // A value the file can't be read as leaves the setting as it was.
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text);
            }
            catch (Exception e) when (e is FormatException || e.InnerException is FormatException || e is ArgumentException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = defaultValue;

        // Out-of-range values are clamped, and each change is saved.
        public T Value
        {
            get => _value;
            set
            {
                // An unchanged value is still saved, and there is no SettingChanged event. BepInEx
                // returns early on an unchanged value and raises that event otherwise.
                _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
