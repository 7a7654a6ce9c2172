// Stand-in for the BepInEx loader: loads plug-ins, names their log after them and keeps their settings in config
// files that a player edits between games. Written from what src/ and the example call, not from BepInEx itself.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public Version Version { get; } = new(version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Ignores both arguments, unlike BepInEx, which keeps the GUID and flags and checks the
        /// dependency before loading the plug-in.
        /// </summary>
        public BepInDependency(string dependencyGuid, DependencyFlags flags)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
    }

    /// <summary>Creates each plug-in on a game object of its own, which runs its Awake.</summary>
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = [];

        internal static void Load(Type type) => Plugins.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));

        internal static void Unload()
        {
            Plugins.ForEach(plugin => UnityEngine.Object.Destroy(plugin.gameObject));
            Plugins.Clear();
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            // Saves at once, so the file is written before any Bind. BepInEx creates a plug-in's
            // ConfigFile with saveOnInit false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, $"{Info.GUID}.cfg"), true);
        }

        internal BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line with its level and the plug-in's name to standard output.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase;

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract string SerializedValue { get; set; }
    }

    public sealed class ConfigEntry<T>(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(configFile, section, key, description)
    {
        private T value = defaultValue;

        public T Value
        {
            get => value;
            // Saves on every set, even of an equal value, and raises no SettingChanged event.
            // BepInEx ignores an unchanged value and raises that event.
            set
            {
                this.value = value;
                ConfigFile.Changed();
            }
        }

        public override string SerializedValue
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            // A text that doesn't convert throws here. BepInEx logs a warning and keeps the old
            // value.
            set => this.value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value) : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines; lines starting with # are comments.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> fileValues = [];
        internal readonly List<ConfigEntryBase> entries = [];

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
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[string section, string key] =>
            entries.Single(entry => entry.Section == section && entry.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that are already bound adds a second entry, which makes
            // the indexer throw. BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                entry.SerializedValue = text;
            }
            Changed();
            return entry;
        }

        /// <summary>Reads the file again into every bound entry that it holds.</summary>
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries)
            {
                if (fileValues.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.SerializedValue = text;
                }
            }
        }

        internal void Changed()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private void Read()
        {
            fileValues.Clear();
            string section = "";
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [])
            {
                string text = line.Trim();
                if (text.StartsWith('['))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith('#') && text.Split('=', 2) is [string key, string value])
                {
                    fileValues[(section, key.Trim())] = value.Trim();
                }
            }
        }

        private void Save()
        {
            StringBuilder text = new();
            // Writes only bound entries, so values in the file that nothing binds are lost.
            // BepInEx keeps those and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine($"## {entry.Description?.Description}").AppendLine($"{entry.Key} = {entry.SerializedValue}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
