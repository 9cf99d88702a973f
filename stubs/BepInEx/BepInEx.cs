// Plain stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin, a config file
// kept as plain [Section] / Key = value lines, and a log source printing to the console.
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
        /// The version argument is dropped; BepInEx's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        /// <summary>
        /// The empty body keeps neither argument, unlike BepInEx, whose attribute exposes the
        /// dependency GUID and flags.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags)
        {
        }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Set up as the loader does before Awake: a log named after the plugin, its config at
    /// BepInEx/config/GUID.cfg under the working folder, and the file it was loaded from.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), string> _descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            _descriptions[(section, key)] = configDescription.Description + (configDescription.AcceptableValues != null ? "\n# " + configDescription.AcceptableValues : "");
            // Each call makes a new entry; BepInEx returns the entry already bound to the same
            // section and key.
            var entry = new ConfigEntry<T>(this, (section, key), configDescription.AcceptableValues);
            entry.Value = _values.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return entry;
        }

        internal void Set((string Section, string Key) key, object value)
        {
            _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var writer = new StreamWriter(_path);
            foreach (var section in _values.GroupBy(v => v.Key.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    if (_descriptions.TryGetValue(entry.Key, out string description)) writer.WriteLine("## " + description);
                    // Only the description goes above each key; BepInEx also writes the setting
                    // type and default value lines.
                    writer.WriteLine(entry.Key.Key + " = " + entry.Value);
                }
                writer.WriteLine();
            }
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly (string, string) _key;
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(ConfigFile file, (string, string) key, AcceptableValueBase acceptableValues)
        {
            _file = file;
            _key = key;
            _acceptableValues = acceptableValues;
        }

        // A value that is set is kept in range and saved.
        public T Value
        {
            get => _value;
            set
            {
                _value = _acceptableValues != null ? (T)_acceptableValues.Clamp(value) : value;
                _file.Set(_key, _value);
            }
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
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // There is no check that the minimum is below the maximum; BepInEx's constructor
            // throws ArgumentException in that case.
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            if (_maxValue.CompareTo(value) < 0) return _maxValue;
            return value;
        }

        public override string ToString() => FormattableString.Invariant($"Acceptable value range: From {_minValue} to {_maxValue}");
    }
}
