/*
 * Provides setup helpers for the config file and Harmony patching. Migrate carries each orphaned
 * setting over to the section name the given mapping returns. PatchGameplay applies the Harmony
 * patches in every type under the plugin's namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Alnolia.Mods
{
    internal static class ConfigLayout
    {
        /// <summary>
        /// True when the running executable's name begins with "valheim_server", compared without
        /// regard to case.
        /// </summary>
        internal static bool IsDedicated => Paths.ProcessName.StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);

        /// <summary>Moves orphaned settings to their current section names.</summary>
        internal static void Migrate(ConfigFile config, Func<string, string> sectionName)
        {
            // OrphanedEntries is not public, so reflection is used to reach the live dictionary
            // that holds values read from disk but not yet bound to a setting.
            var orphaned = (Dictionary<ConfigDefinition, string>)AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
            // The loop runs over a snapshot because it adds and removes keys in the dictionary as
            // it goes.
            foreach (var entry in orphaned.ToArray())
            {
                var wanted = new ConfigDefinition(sectionName(entry.Key.Section), entry.Key.Key);
                if (wanted.Equals(entry.Key)) continue;
                // An orphan already waiting under the new name, or a setting already bound there,
                // keeps its value. The old entry is dropped in every case, so a value that clashes
                // is thrown away.
                if (!orphaned.ContainsKey(wanted) && !config.ContainsKey(wanted)) orphaned[wanted] = entry.Value;
                orphaned.Remove(entry.Key);
            }
        }

        internal static void PatchGameplay(Harmony harmony, Type plugin)
        {
            // Nested namespaces count, so a type in "Plugin.Sub" is patched while one in
            // "PluginOther" is not.
            foreach (var type in plugin.Assembly.GetTypes().Where(t => t.Namespace == plugin.Namespace ||
                (t.Namespace?.StartsWith(plugin.Namespace + ".", StringComparison.Ordinal) ?? false))) harmony.CreateClassProcessor(type).Patch();
        }
    }
}
