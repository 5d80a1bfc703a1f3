// Stand-in for BepInEx: the plugin base class and attribute, the chainloader that finds and starts
// plugins, the config file and the log. Written from the plugin's calls, not from BepInEx's source.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>Config files live under the folder the game is started from.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        /// <summary>The plugin DLLs are built beside the game.</summary>
        public static string PluginPath = AppContext.BaseDirectory;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set before Awake runs, since the component is constructed before it is added.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Scans the plugins folder for [BepInPlugin] classes and adds each as a component.</summary>
        public static void Start()
        {
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // BepInEx searches the plugin folders recursively, orders plugins by their declared
            // dependencies and skips duplicate GUIDs. This stub reads only the top folder and
            // loads its files in name order.
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    Plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx's AcceptableValueRange throws when minValue is above maxValue, but this stub
        /// accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public object DefaultValue;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// In BepInEx, setting Value clamps it to AcceptableValues, raises SettingChanged and can
        /// save the file. Here it is a plain property.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    /// <summary>
    /// Reads and writes one file of sections and "Key = value" lines, with each description as a
    /// comment above its key.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>What the file held when it was opened, read once since each Bind rewrites it.</summary>
        private readonly Dictionary<(string, string), string> _read;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored here, whereas BepInEx writes the file at once when it is true.
            _path = configPath;
            _read = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx returns the existing entry when a section and key are bound again. This stub
        /// adds a second entry, so Save writes that key twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = description, Value = defaultValue };
            var text = _read.TryGetValue((section, key), out var found) ? found : null;
            try
            {
                if (text != null)
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                // An unreadable value falls back to the default.
            }
            if (description?.AcceptableValues != null)
            {
                entry.Value = (T)description.AcceptableValues.Clamp(entry.Value);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(_path))
            {
                return values;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add($"## {e.Description?.Description}");
                    lines.Add($"# Default value: {Format(e.DefaultValue)}");
                    if (e.Description?.AcceptableValues != null)
                    {
                        lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add($"{e.Key} = {Format(e.BoxedValue)}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }

        private static string Format(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level  : Source] text" lines.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}
