// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class, its config file and logger.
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
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value raises no event and saves nothing, unlike BepInEx, whose entries raise
        /// SettingChanged and by default save the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// Values are read from the file where their key is there; the file is written back with every bound key.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (!line.StartsWith('#') && equals > 0) read[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding a key again makes a second entry and writes the key twice, where BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new() { Value = defaultValue };
            if (read.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(b => b.Section).SelectMany(group =>
                new[] { $"[{group.Key}]", "" }.Concat(group.SelectMany(b => new[] { "# " + b.Description, $"{b.Key} = {b.Value()}", "" }))));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes straight to the console, where BepInEx passes each message to its log listeners.
    /// </summary>
    public sealed class ManualLogSource(string name)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{name}] {data}");
    }
}
