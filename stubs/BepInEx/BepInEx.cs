// Stand-in for the BepInEx 5 loader (not BepInEx): the plug-in base class with its Config and
// Logger, a config file that really lives on disk and is read back on the next start, a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        private static string s_root;
        /// <summary>The BEPINEX_ROOT environment variable, else ./BepInEx under the current directory.</summary>
        public static string BepInExRootPath
        {
            // BepInEx exposes no public setter for this root path; here it can be assigned.
            get => s_root ?? (Environment.GetEnvironmentVariable("BEPINEX_ROOT") ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            set => s_root = value;
        }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands log events to its registered
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// The acceptable-values argument is discarded, whereas BepInEx keeps it and clamps values
        /// set on the entry to it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        private ConfigDescription _description;
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public ConfigDescription Description => _description;
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object def, ConfigDescription desc)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = def; _description = desc;
        }

        internal string Text() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void Parse(string s)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, s.Trim(), true)
                    : Convert.ChangeType(s.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T def, ConfigDescription desc)
            : base(file, section, key, typeof(T), def, desc) { _value = def; }
        public T Value
        {
            get => _value;
            // Unlike BepInEx, no clamping happens and no SettingChanged event is raised; only the
            // file is rewritten.
            set { if (Equals(_value, value)) return; _value = value; ConfigFile.Save(); }
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    /// <summary>An ini-like file: [Section], "## description", "Key = value".</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _fromDisk = new Dictionary<string, string>();
        private bool _loading;
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || eq < 0) continue;
                _fromDisk[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, new ConfigDescription(description, null));
            _loading = true;
            if (_fromDisk.TryGetValue(section + "\n" + key, out string text)) entry.Parse(text);
            _loading = false;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            if (_loading) return;
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in _entries)
                {
                    if (e.Section != s) continue;
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Text()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
