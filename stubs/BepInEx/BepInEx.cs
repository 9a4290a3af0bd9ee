// Stand-in for BepInEx's plug-in base: BaseUnityPlugin, the plug-in attributes, paths, the plug-in loader and ManualLogSource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the raw string here; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), Info);
        }
    }

    /// <summary>Loads plug-ins the way the loader does: dependencies first, each added as a component so that Unity runs its Awake.</summary>
    public static class PluginLoader
    {
        public static List<BaseUnityPlugin> LoadAll(GameObject host, params Assembly[] assemblies)
        {
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new List<BaseUnityPlugin>();
            var done = new HashSet<string>();

            void Load(string guid)
            {
                if (!done.Add(guid)) return;
                var type = types[guid];
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    // A missing dependency throws and stops the whole load here, whereas BepInEx
                    // logs an error and skips only the plug-in that needs it.
                    if (!types.ContainsKey(dep.DependencyGUID))
                        throw new InvalidOperationException($"{guid} needs {dep.DependencyGUID}, which is not loaded");
                    Load(dep.DependencyGUID);
                }
                loaded.Add((BaseUnityPlugin)host.AddComponent(type));
            }

            foreach (var guid in types.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid);
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>
        /// Writes only to standard output, with none of the log listeners or log file that BepInEx
        /// feeds.
        /// </summary>
        private void Log(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}
