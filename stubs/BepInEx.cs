// Stand-in for the BepInEx 5 mod loader: the plug-in attribute and base class, the settings file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        /// Version is ignored here, while BepInEx parses it and keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The mod loader keeps each plug-in's settings under the game's folder, the working directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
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

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{_sourceName}] {data}");
        }

        public void LogWarning(object data)
        {
            Console.WriteLine($"[Warning:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>
        /// This stub only reads the file, whereas BepInEx also writes bound entries and their
        /// defaults back to it.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string name = section + "." + key;
            if (!_entries.TryGetValue(name, out object entry))
            {
                T value = _fileValues.TryGetValue(name, out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue;
                entry = _entries[name] = new ConfigEntry<T>(this, description.AcceptableValues, value);
            }
            return (ConfigEntry<T>)entry;
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(ConfigFile file, AcceptableValueBase acceptableValues, T value)
        {
            _file = file;
            _acceptableValues = acceptableValues;
            _value = Clamp(value);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (!Equals(value, _value))
                {
                    _value = value;
                    _file.OnSettingChanged();
                }
            }
        }

        private T Clamp(T value)
        {
            return _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it and writes it into the
        /// settings file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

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
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(_minValue) < 0 ? _minValue : given.CompareTo(_maxValue) > 0 ? _maxValue : given;
        }
    }

    /// <summary>
    /// Empty in this stub, while BepInEx's version carries the entry that changed.
    /// </summary>
    public class SettingChangedEventArgs : EventArgs
    {
    }
}
