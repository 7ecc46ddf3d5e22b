using System.Collections.Generic;
using System.Reflection;
using BepInEx;

namespace WikiDumpMods
{
    /// <summary>
    /// One installed plugin, as Plugin.Mods() reads it from the chainloader.
    /// </summary>
    internal sealed class ModEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public string DllPath;
        /// <summary>The top-level folder under plugins that holds the DLL, or null.</summary>
        public string Folder;
        public string FolderName;
        public BaseUnityPlugin Instance;
        public Assembly Asm;
        public readonly List<string> Resources = new List<string>();
        /// <summary>Loaded asset bundles attributed to this mod by Origin.FromBundles.</summary>
        public readonly List<string> BundleNames = new List<string>();
    }
}
