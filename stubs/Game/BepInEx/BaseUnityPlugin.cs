// Stand-in for the mod loader's BaseUnityPlugin: a MonoBehaviour plugin with its own config file, log and info.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        /// <summary>The plugin's settings, in BepInEx/config/GUID.cfg.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                Info = info;
            }
            else
            {
                // Outside the chainloader, this info leaves Instance unset and lists no
                // dependencies; BepInEx instead sets Instance to the plugin and reads its
                // BepInDependency attributes.
                Info = new PluginInfo
                {
                    Metadata = metadata,
                    Dependencies = Array.Empty<BepInDependency>(),
                    TypeName = GetType().FullName,
                    Location = GetType().Assembly.Location,
                };
            }
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
