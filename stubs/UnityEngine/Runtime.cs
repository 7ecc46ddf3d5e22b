// Stand-in for the Unity engine's clock, keyboard, object search and asset bundles
// (UnityEngine.dll). A stand-in bundle file is a text file naming one asset path a line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Next = new HashSet<KeyCode>();

        /// <summary>True in the one frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(o => o && type.IsInstanceOfType(o)).ToArray(); }
    }

    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        readonly string[] _paths;
        readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        AssetBundle(string file)
        {
            name = Path.GetFileName(file);
            _paths = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var b = new AssetBundle(path);
            Loaded.Add(b);
            return b;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { return Loaded.Where(b => b).ToList(); }

        /// <summary>A bundle of scenes only.</summary>
        public bool isStreamedSceneAssetBundle { get { return _paths.Length > 0 && _paths.All(p => p.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)); } }

        public string[] GetAllAssetNames()
        {
            if (isStreamedSceneAssetBundle) throw new InvalidOperationException("a scene bundle lists no assets");
            // The engine lists asset paths in lower case.
            return _paths.Select(p => p.ToLowerInvariant()).ToArray();
        }

        /// <summary>
        /// The same object for a path every time, made the first time with an asset's id: a
        /// GameObject for a .prefab, else a ScriptableObject. Null for a path the bundle lacks.
        /// </summary>
        public Object LoadAsset(string path)
        {
            string p = _paths.FirstOrDefault(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase))
                ?? _paths.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x), path, StringComparison.OrdinalIgnoreCase));
            if (p == null) return null;
            Object o;
            if (!_assets.TryGetValue(p, out o))
            {
                string n = Path.GetFileNameWithoutExtension(p);
                o = Host.Load<Object>(() => p.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) ? (Object)new GameObject(n) : new ScriptableObject { name = n });
                _assets[p] = o;
            }
            return o;
        }
    }
}
