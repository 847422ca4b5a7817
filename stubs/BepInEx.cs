// Stands in for BepInEx 5 (plug-in base class, its attribute, config files, logging, paths and the
// chainloader), so the plug-in can be loaded and run outside the game.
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
        public string Location { get; internal set; }
    }

    /// <summary>
    /// BepInEx derives this root from the game's folder; here it starts from the working directory,
    /// and SetRoot, which BepInEx does not have, moves it.
    /// </summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// BepInEx scans its plugins folder and orders plug-ins by their declared dependencies; here
    /// plug-ins come from the given assemblies, in the order reflection lists them.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// Loads every plug-in class of the assemblies, each as a component of the one manager object.
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (Type: t, Info: new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>(), Location = t.Assembly.Location }))
                .ToList();
            foreach (var plugin in found) PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            foreach (var plugin in found) manager.AddComponent(plugin.Type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each message to its log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Section -> key -> the text the file gives.
        private readonly Dictionary<string, Dictionary<string, string>> _values =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // The entries bound so far, in order.
        private readonly List<(string Section, string Key, ConfigDescription Description, Func<object> Value)> _bound =
            new List<(string Section, string Key, ConfigDescription Description, Func<object> Value)>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                if (!_values.TryGetValue(section, out var keys)) _values[section] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                keys[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx returns the existing entry when the same section and key are bound twice, and it
        /// saves on every bind; here each bind adds a new entry, and only a key the file lacks
        /// triggers a save.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            _bound.Add((section, key, configDescription, () => entry.Value));
            if (_values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine($"[Warning:BepInEx] {key} = {text} in {ConfigFilePath} isn't a {typeof(T).Name}; the default stays.");
                }
            }
            else Save();
            return entry;
        }

        // As BepInEx does when the file lacks a bound entry: every bound entry under its section,
        // its description and range as comments, then what the file gave that nothing bound.
        private void Save()
        {
            var lines = new List<string>();
            foreach (var section in _bound.Select(b => b.Section).Concat(_values.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                lines.Add($"[{section}]");
                var bound = _bound.Where(b => string.Equals(b.Section, section, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var entry in bound)
                {
                    lines.Add("");
                    // BepInEx also writes each setting's type and default value, and a header
                    // naming the plug-in; none of these appear here.
                    lines.Add("## " + entry.Description.Description);
                    if (entry.Description.AcceptableValues != null) lines.Add("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{entry.Key} = {Format(entry.Value())}");
                }
                if (_values.TryGetValue(section, out var keys))
                    foreach (var pair in keys.Where(p => !bound.Any(b => string.Equals(b.Key, p.Key, StringComparison.OrdinalIgnoreCase))))
                        lines.Add($"{pair.Key} = {pair.Value}");
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        public T Value
        {
            get => _value;
            // Setting the value raises no change event and saves nothing, unlike BepInEx.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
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
        public abstract string ToDescriptionString();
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

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }
}
