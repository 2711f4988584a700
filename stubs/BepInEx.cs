// Stand-in for the BepInEx mod loader: the plug-in attributes, BaseUnityPlugin with its config file and
// log source, and the loader's part (Chainloader) that puts each plug-in class on its own GameObject.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, which keeps no Version; BepInEx parses it
        /// into the attribute's Version property.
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
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>Declares a dependency; the stand-in loader does not check it.</summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files; BepInEx/config under the working folder by default.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Puts every [BepInPlugin] class of the assembly on its own GameObject, which its Awake then runs on.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            // Plug-ins are loaded in the order GetTypes gives, and their dependencies are never
            // checked; BepInEx's chainloader sorts plug-ins by their declared dependencies and
            // skips any whose hard dependency is missing.
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var go = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings file: sections "[Name]", lines "Key = Value", descriptions as comments. A bound
    /// setting takes the file's value when the file holds it; the file is then written with every setting.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (ReadFile().TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the bound settings.</summary>
        public void Reload()
        {
            var values = ReadFile();
            foreach (var entry in _entries)
            {
                if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
            }
        }

        /// <summary>Writes every bound setting; settings the file holds that nothing has bound yet are kept.</summary>
        public void Save()
        {
            var unbound = ReadFile().Where(v => !_entries.Any(e => (e.Section, e.Key) == v.Key)).ToList();
            var lines = new List<string>();
            foreach (var section in _entries.Select(e => e.Section).Concat(unbound.Select(v => v.Key.Item1)).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add(string.Empty);
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    lines.Add($"## {entry.Description}");
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"# Default value: {ConfigEntryBase.Serialize(entry.DefaultValue)}");
                    lines.Add($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}");
                    lines.Add(string.Empty);
                }
                foreach (var value in unbound.Where(v => v.Key.Item1 == section))
                {
                    lines.Add($"{value.Key.Item2} = {value.Value}");
                    lines.Add(string.Empty);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        /// <summary>Takes a value from its text; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                // Only format and argument errors are caught, and silently, so text too large for
                // a numeric type throws OverflowException out of Bind or Reload; BepInEx catches
                // any failed parse and logs a warning.
                SetBoxedValue(SettingType.IsEnum
                    ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
            }
        }

        protected abstract void SetBoxedValue(object value);

        internal static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value here neither saves the file nor raises an event; BepInEx's entry raises
        /// SettingChanged and, with SaveOnConfigSet on (its default), writes the file.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue => Value;

        protected override void SetBoxedValue(object value) => Value = (T)value;
    }
}
