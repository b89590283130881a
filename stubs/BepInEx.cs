// Plain stand-in for the BepInEx mod loader, which can't be had here: the plug-in base class and
// attributes, the config file and the log, with only the members that SolneTix calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The game's folder is the working directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Value is a plain property here: setting it neither saves the file nor raises SettingChanged,
    /// as a BepInEx ConfigEntry does.
    /// </summary>
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Holds what the file says; every Bind writes the file back with all bound settings.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, Func<object> value)> bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string l = line.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                    saved[(section, l.Substring(0, l.IndexOf('=')).Trim())] = l.Substring(l.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a section and key twice adds a second entry and a second line in the file, where
        /// BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            bound.Add((section, key, description, () => entry.Value));
            var file = new StringBuilder();
            foreach (var group in bound.GroupBy(b => b.section))
            {
                file.AppendLine("[" + group.Key + "]");
                foreach (var b in group) file.AppendLine().AppendLine("## " + b.description).AppendLine(b.key + " = " + b.value());
                file.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line to the console with its level and source, as the loader's console does.
    /// </summary>
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}
