// Stand-in for the Jotunn modding library (Jotunn.dll, plugin com.jotunn.jotunn): mods register
// items and translations through it, and it keeps, per mod, what each registered. Written from
// what the plugin reads and mods call.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>
    /// Records which plugin registered each item and each localization by looking for the
    /// BepInPlugin attribute in the calling assembly, and Update adds the registered items to each
    /// new object database; GetMods groups the records by plugin GUID.
    /// </summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        ObjectDB _registeredIn;

        // Registered items join each new object database once it is there.
        void Update()
        {
            if (!ObjectDB.instance || ObjectDB.instance == _registeredIn) return;
            _registeredIn = ObjectDB.instance;
            ItemManager.Instance.RegisterItems(ObjectDB.instance);
        }

        /// <summary>The plugin whose assembly holds the caller's code.</summary>
        internal static BepInPlugin PluginOf(Assembly asm)
        {
            return asm.GetTypes().Select(t => t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()).OfType<BepInPlugin>().FirstOrDefault();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public BepInPlugin SourceMod { get; internal set; }

        /// <summary>
        /// The stub ignores fixReference, whereas in Jotunn passing true asks for the prefab's mock
        /// references to be resolved to the game's real assets.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> _byLanguage = new Dictionary<string, Dictionary<string, string>>();
        public BepInPlugin SourceMod { get; internal set; }

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            Dictionary<string, string> t;
            if (!_byLanguage.TryGetValue(language, out t)) _byLanguage[language] = t = new Dictionary<string, string>();
            foreach (var kv in tokens) t[kv.Key] = kv.Value;
        }

        public IEnumerable<KeyValuePair<string, string>> GetTranslations(string language)
        {
            Dictionary<string, string> t;
            return _byLanguage.TryGetValue(language, out t) ? t.ToList() : new List<KeyValuePair<string, string>>();
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        internal readonly List<CustomItem> Items = new List<CustomItem>();

        /// <summary>Records the calling mod; the item joins the game when the world starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddItem(CustomItem item)
        {
            item.SourceMod = Main.PluginOf(Assembly.GetCallingAssembly());
            Items.Add(item);
            return true;
        }

        internal void RegisterItems(ObjectDB db)
        {
            foreach (var item in Items)
            {
                db.m_items.Add(item.ItemPrefab);
                if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        public List<CustomLocalization> Localizations { get; } = new List<CustomLocalization>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLocalization(CustomLocalization localization)
        {
            localization.SourceMod = Main.PluginOf(Assembly.GetCallingAssembly());
            Localizations.Add(localization);
        }
    }
}

namespace Jotunn.Utils
{
    public static class ModRegistry
    {
        /// <summary>
        /// ModInfo here carries only the GUID and the items, while Jotunn's ModInfo also lists
        /// other kinds of content a mod registered.
        /// </summary>
        public class ModInfo
        {
            public string GUID { get; internal set; }
            public IEnumerable<CustomItem> Items { get; internal set; }
        }

        /// <summary>One entry per mod that registered anything through Jotunn.</summary>
        public static IEnumerable<ModInfo> GetMods(bool includeJotunn = false)
        {
            return ItemManager.Instance.Items.Select(i => i.SourceMod)
                .Concat(LocalizationManager.Instance.Localizations.Select(l => l.SourceMod))
                .Where(m => m != null && (includeJotunn || m.GUID != Main.ModGuid))
                .GroupBy(m => m.GUID)
                .Select(g => new ModInfo { GUID = g.Key, Items = ItemManager.Instance.Items.Where(i => i.SourceMod != null && i.SourceMod.GUID == g.Key).ToList() })
                .ToList();
        }
    }
}
