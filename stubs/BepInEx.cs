// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap,
// BepInEx.Logging): plugin metadata, a plain-text config file per plugin, a console log and the
// loader's step that puts each plugin on its own GameObject. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is accepted and dropped here, unlike BepInEx, whose attribute keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The flags are dropped, unlike BepInEx, which keeps them; LoadPlugins here reads only the
        /// GUID.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo();
            info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// The loader's step: each plugin on its own GameObject, the plugins it depends on first,
        /// registered in PluginInfos.
        /// </summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            var byId = pluginTypes.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new HashSet<string>();
            void Load(string id)
            {
                // A dependency not among the given types is skipped and the plugin still loads,
                // unlike BepInEx, which does not load a plugin whose hard dependency is missing.
                if (!loaded.Add(id) || !byId.TryGetValue(id, out Type type)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>()) Load(dependency.DependencyGUID);
                PluginInfos[id] = new PluginInfo();
                new GameObject(id).AddComponent(type);
            }
            foreach (string id in byId.Keys) Load(id);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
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
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped, unlike BepInEx, which keeps it and writes it into the
        /// config file above the setting.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, Type settingType)
        {
            Definition = definition;
            Description = description;
            SettingType = settingType;
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        internal string Text => BoxedValue is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : BoxedValue.ToString();
        internal object Parse(string text) => SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim())
            : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigDefinition definition, ConfigDescription description, T defaultValue)
            : base(definition, description, typeof(T)) => value = Clamp(defaultValue);

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                file?.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T candidate) => Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(candidate) : candidate;
    }

    /// <summary>
    /// A plain text file of [Section] and "Key = Value" lines. Bind returns the saved value when
    /// the file has one, else the default, and saves.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int split and > 0)
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), description, defaultValue);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)entry.Parse(text); }
                catch (Exception exception) when (exception is FormatException or ArgumentException or InvalidCastException) { }
            }
            entry.file = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only section headers and Key = Value lines are written, without the description and
        /// default-value comments that BepInEx puts in its saved files.
        /// </summary>
        internal void Save()
        {
            foreach (ConfigEntryBase entry in entries) saved[(entry.Definition.Section, entry.Definition.Key)] = entry.Text;
            var lines = new List<string>();
            foreach (IGrouping<string, KeyValuePair<(string, string), string>> section in saved.GroupBy(pair => pair.Key.Item1))
            {
                lines.Add("[" + section.Key + "]");
                foreach (KeyValuePair<(string, string), string> pair in section) lines.Add(pair.Key.Item2 + " = " + pair.Value);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
