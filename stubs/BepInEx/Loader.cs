// Stand-in for the BepInEx mod loader (BepInEx.dll): paths, the plugin attribute and base class,
// plugin loading from BepInEx/plugins, and the log source. Written from what the plugin, mods and
// the start call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Stand-in only: the host names the game folder.</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            if (meta == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            PluginInfo info;
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out info) ? info : new PluginInfo { Metadata = meta };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only, called by the host: loads every .dll under the plugins folder and adds
        /// each BepInPlugin class to one manager object, so that its Awake runs.
        /// </summary>
        public static void Start()
        {
            var log = new ManualLogSource("BepInEx");
            var dlls = Directory.Exists(Paths.PluginPath)
                ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
            // A plugin's reference to another plugin's DLL is found by name in the plugins folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string want = new AssemblyName(e.Name).Name;
                string dll = dlls.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == want);
                return dll == null ? null : Assembly.LoadFrom(dll);
            };
            var found = new List<KeyValuePair<Type, PluginInfo>>();
            // Plugins load in ordinal path order; BepInEx orders them by their declared
            // dependencies.
            foreach (string dll in dlls)
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogWarning("Skipping " + dll + ": " + e.Message); continue; }
                foreach (var t in types)
                {
                    var meta = (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var info = new PluginInfo { Metadata = meta, Location = dll };
                    // When two plugins share a GUID, both are created and the later path keeps
                    // this entry; BepInEx loads only one of them.
                    PluginInfos[meta.GUID] = info;
                    found.Add(new KeyValuePair<Type, PluginInfo>(t, info));
                }
            }
            log.LogInfo(found.Count + " plugins to load");
            // Unlike BepInEx's manager object, this one is not marked DontDestroyOnLoad.
            var manager = new GameObject("BepInEx_Manager");
            foreach (var p in found)
            {
                log.LogInfo("Loading [" + p.Value.Metadata.Name + " " + p.Value.Metadata.Version + "]");
                try { p.Value.Instance = (BaseUnityPlugin)manager.AddComponent(p.Key); }
                catch (Exception e) { log.LogError("Could not load " + p.Value.Metadata.GUID + ": " + e); }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console and to BepInEx/LogOutput.log, which each run starts anew.</summary>
    public sealed class ManualLogSource
    {
        static StreamWriter _file;
        static readonly object Lock = new object();
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        void Log(string level, object data)
        {
            string line = "[" + level + ":" + _source + "] " + data;
            lock (Lock)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath == null) return;
                if (_file == null)
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    _file = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                }
                _file.WriteLine(line);
            }
        }
    }
}
