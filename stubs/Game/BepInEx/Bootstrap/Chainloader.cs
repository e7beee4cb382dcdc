// Stand-in for the mod loader's Chainloader: orders plugins by their dependencies and starts them on one GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>The plugins started so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in for the loader's scan of the plugins folder: the given plugin types, with Jotunn (part of the
        /// stand-in game, so always installed). Each dependency is started before the plugin that names it; a
        /// plugin whose hard dependency is missing or failed is skipped. Each plugin becomes a component of the
        /// "BepInEx_Manager" GameObject, so its Awake runs as it is added.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Type> pluginTypes)
        {
            PluginInfos.Clear();
            Plugins.Clear();

            var infos = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (var type in pluginTypes.Append(typeof(Jotunn.Main)).Distinct())
            {
                var metadata = BepInPlugin.FromType(type);
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    Log.LogWarning("Skipping " + type.FullName + ": not a plugin");
                    continue;
                }
                if (infos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping " + type.FullName + ": a plugin with GUID " + metadata.GUID + " is already loaded");
                    continue;
                }
                types[metadata.GUID] = type;
                infos[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                    TypeName = type.FullName,
                    Location = type.Assembly.Location,
                };
            }

            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var info in SortByDependencies(infos))
            {
                var missing = info.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it has a missing dependency: " + missing.DependencyGUID);
                    continue;
                }

                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(types[info.Metadata.GUID]);
                    Plugins.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // Plugins in GUID order, each after the plugins it depends on (hard or soft) that are present.
        private static List<PluginInfo> SortByDependencies(Dictionary<string, PluginInfo> infos)
        {
            var sorted = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            var done = new HashSet<string>();

            void Visit(PluginInfo info)
            {
                var guid = info.Metadata.GUID;
                if (done.Contains(guid)) return;
                if (!visiting.Add(guid))
                {
                    Log.LogError("Dependency cycle through " + guid);
                    return;
                }
                foreach (var dependency in info.Dependencies)
                {
                    if (infos.TryGetValue(dependency.DependencyGUID, out var dependencyInfo)) Visit(dependencyInfo);
                }
                visiting.Remove(guid);
                done.Add(guid);
                sorted.Add(info);
            }

            foreach (var guid in infos.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(infos[guid]);
            return sorted;
        }
    }
}
