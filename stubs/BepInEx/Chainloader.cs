// Small working replacement of BepInEx's chainloader. The host's part: Start finds the
// [BepInPlugin] classes in the given assemblies, orders them dependencies first, lists them in
// PluginInfos and adds each to one manager GameObject, where Unity wakes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Start(string gameRootPath, params Assembly[] assemblies)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRootPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManagerObject = ManagerObject ?? new GameObject("BepInEx_Manager");
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new HashSet<string>();
            void Load(string guid, Type type)
            {
                if (!loaded.Add(guid)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    // A missing hard dependency throws here and stops all loading, whereas BepInEx
                    // logs an error and skips only that plug-in; the dependency's minimum version
                    // is not checked either.
                    if (found.TryGetValue(dependency.DependencyGUID, out Type needed)) Load(dependency.DependencyGUID, needed);
                    else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                        throw new InvalidOperationException(guid + " needs " + dependency.DependencyGUID + ", which is not loaded.");
                }
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[guid] = plugin.Info;
            }
            foreach (var pair in found) Load(pair.Key, pair.Value);
        }
    }
}
