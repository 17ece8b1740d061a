// Stand-in for BepInEx, the loader that starts the mod (BepInEx, BepInEx.Configuration,
// BepInEx.Logging): plugin base class and attributes, paths, a console log and config files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public static class Paths
    {
        /// <summary>The running program's name, without extension; the loader sets it.</summary>
        public static string ProcessName { get; set; } = Process.GetCurrentProcess().ProcessName;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.Error.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A setting's section and key; two are equal when both are.</summary>
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    /// <summary>
    /// A .cfg file: [Section] lines, then "key = value" lines, # for comments. Nothing binds
    /// entries here, so every value read sits in OrphanedEntries.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, object> entries = [];
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

        public ConfigFile(string configPath)
        {
            string section = "";
            foreach (string raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : [])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) OrphanedEntries[new(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
    }
}
