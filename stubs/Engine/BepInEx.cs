// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its Logger and Config, a .cfg
// file of "key = value" entries under [section] headers, and a log source that prints to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// Made as BepInEx makes it: the log source is named after the plug-in, and the settings lie in
    /// BepInEx/config/GUID.cfg under the working directory, the game's folder.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<(string section, string text)> _entries = new List<(string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Takes the value the file holds where it parses, else the default, and writes the file
        /// anew with every entry bound so far.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Value = (T)converter.ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                }
            }
            _entries.Add((section, $"## {description}\n# Setting type: {typeof(T).Name}\n" +
                                   $"# Default value: {converter.ConvertToInvariantString(defaultValue)}\n" +
                                   $"{key} = {converter.ConvertToInvariantString(entry.Value)}\n"));

            var file = new StringBuilder();
            foreach (string name in _entries.Select(e => e.section).Distinct())
            {
                file.Append('[').Append(name).Append("]\n");
                foreach (var e in _entries.Where(e => e.section == name))
                {
                    file.Append('\n').Append(e.text);
                }
                file.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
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

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
