// Stand-in for BepInEx.Bootstrap.Chainloader (BepInEx.dll): the host loads plug-ins one by one, in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // Host call: checks the hard dependencies, registers the plug-in's info, then makes its GameObject (kept across
        // scene loads) and adds the plug-in component (its Awake runs). Returns the instance, or null when not loaded.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (meta == null) { log.LogError("Skipping " + pluginType.FullName + ": no BepInPlugin attribute."); return null; }
            if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID); return null; }
            BepInDependency[] deps = Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency)).Cast<BepInDependency>().ToArray();
            foreach (BepInDependency d in deps)
            {
                PluginInfo dep;
                if (!PluginInfos.TryGetValue(d.DependencyGUID, out dep) || dep.Instance == null)
                { log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependency " + d.DependencyGUID); return null; }
                if (dep.Metadata.Version < d.MinimumVersion)
                { log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it needs " + d.DependencyGUID + " " + d.MinimumVersion + " or newer"); return null; }
            }
            log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            PluginInfo info = new PluginInfo { Metadata = meta, Dependencies = deps, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            // Here each plug-in gets a GameObject of its own, named after it; BepInEx adds every
            // plug-in component to one shared manager GameObject.
            GameObject go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            try
            {
                BaseUnityPlugin plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
                info.Instance = plugin;
                return plugin;
            }
            catch (Exception e)
            {
                log.LogError("Error loading [" + meta.Name + "]: " + e);
                if (info.Instance == null) PluginInfos.Remove(meta.GUID);
                return info.Instance;
            }
        }
    }
}
