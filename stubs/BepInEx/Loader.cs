// Stand-in for the BepInEx mod loader: its folders under one root, the plugin base class, the
// chainloader that finds [BepInPlugin] classes (the assemblies handed in and DIR/BepInEx/plugins/*.dll)
// and gives each its GameObject, and the log source that prints and appends to LogOutput.log.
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
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = MetadataOf(GetType());
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        internal static BepInPlugin MetadataOf(Type type) => type.GetCustomAttribute<BepInPlugin>();
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder: DIR of the start command.</summary>
        public static string GameRootPath { get; private set; } = Path.GetFullPath(".");
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Loads the plugins of these assemblies and of every DLL in the plugins folder.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            var all = assemblies.ToList();
            // Only the top level of the plugins folder is searched, whereas BepInEx also searches
            // its subfolders.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                try { all.Add(Assembly.LoadFrom(dll)); }
                catch (Exception e) { log.LogWarning("not loaded " + Path.GetFileName(dll) + ": " + e.Message); }
            }
            var found = new List<(Type, PluginInfo)>();
            foreach (Assembly assembly in all.Distinct())
                foreach (Type type in Types(assembly).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = BaseUnityPlugin.MetadataOf(type);
                    // Plugins start in the order they are found, without BepInEx's sorting by
                    // dependencies, and a second class whose GUID is already taken is skipped.
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    found.Add((type, info));
                }
            foreach ((Type type, PluginInfo info) in found)
            {
                log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                // Each plugin gets its own GameObject named by its GUID, whereas BepInEx adds
                // every plugin to one shared manager object.
                try { info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.GUID).AddComponent(type); }
                catch (Exception e) { log.LogWarning($"{info.Metadata.Name} failed to start: {e.InnerException ?? e}"); }
            }
            log.LogInfo($"Chainloader startup complete: {PluginInfos.Count} plugins");
        }

        static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object fileLock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (fileLock)
            {
                Console.WriteLine(line);
                try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
