// A small mod for the tests, added the way mods add content: from a Harmony patch on the game,
// once the singletons exist, through Jotunn, from an asset bundle and through a Manager table.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TestMod
{
    /// <summary>
    /// Awake binds two config entries, loads an asset bundle, patches ObjectDB.Awake with
    /// AddContent as a postfix, and registers a Jotunn arrow with its name in two languages.
    /// AddContent runs when the object database wakes. It reads vanilla prefabs from it and from
    /// ZNetScene.instance, then adds a status effect, a sword with a recipe, a bundle piece on the
    /// hammer, and a creature recorded in Manager.Creatures, and it raises the flint knife's
    /// weight. Update waits for the zone system and then, once, puts the sword into a house chest
    /// and the creature into the first spawn list; it depends on AddContent having run before it.
    /// </summary>
    [BepInPlugin(Guid, "TestMod", "1.2.3")]
    public class TestModPlugin : BaseUnityPlugin
    {
        public const string Guid = "test.wikidump.testmod";
        /// <summary>
        /// Static so that the static AddContent postfix can reach it; Awake must have loaded it
        /// before ObjectDB wakes.
        /// </summary>
        static AssetBundle _bundle;
        /// <summary>
        /// Built on the first Icon call and shared by every icon after that.
        /// </summary>
        static Texture2D _atlas;
        /// <summary>
        /// Keeps Update's work to a single pass, on the first frame where ZoneSystem.instance is
        /// set.
        /// </summary>
        bool _placed;

        void Awake()
        {
            // Default 5, accepted range 1 to 10.
            Config.Bind("General", "Power", 5, new ConfigDescription("How strong the sword is.", new AcceptableValueRange<int>(1, 10)));
            Config.Bind("General", "Enabled", true, "Whether the mod adds anything.");
            // Looks for a file named testmod_assets in the folder of the plugin's own assembly.
            _bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "testmod_assets"));
            // Harmony passes the woken ObjectDB to AddContent through the parameter named
            // __instance.
            new Harmony(Guid).Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(TestModPlugin), nameof(AddContent)));

            var arrow = new GameObject("TestArrow");
            var s = arrow.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = "$item_testarrow"; s.m_description = "$item_testarrow_description"; s.m_itemType = ItemDrop.ItemData.ItemType.Ammo; s.m_ammoType = "$ammo_arrows";
            ItemManager.Instance.AddItem(new CustomItem(arrow, false));
            var loc = new CustomLocalization();
            loc.AddTranslation("English", new Dictionary<string, string> { { "item_testarrow", "Jotunn arrow" } });
            loc.AddTranslation("Ukrainian", new Dictionary<string, string> { { "item_testarrow", "Тестова стріла" } });
            // Only the name token is given here; the description text sits in
            // Manager.Creatures.loadedTexts.
            LocalizationManager.Instance.AddLocalization(loc);
        }

        /// <summary>
        /// Each region is 8 pixels wide, so region 0 covers x 0 to 7 and region 1 covers x 8 to 15
        /// of the 16-pixel atlas. For example, Icon(1, ...) cuts Rect(8, 0, 8, 4). Red is 0.8 on
        /// the left half and 0.2 on the right half, so the two regions differ.
        /// </summary>
        static Sprite Icon(int region, string name)
        {
            if (_atlas == null)
            {
                _atlas = new Texture2D(16, 4);
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 16; x++) _atlas.SetPixel(x, y, new Color(x < 8 ? 0.8f : 0.2f, y / 4f, x % 8 / 8f, 1f));
            }
            var sp = Sprite.Create(_atlas, new Rect(region * 8, 0, 8, 4), new Vector2(0.5f, 0.5f));
            sp.name = name;
            return sp;
        }

        static void AddContent(ObjectDB __instance)
        {
            // Throws if ZNetScene.instance does not yet list piece_workbench; the vanilla items
            // looked up here must also already be in the database.
            var wood = __instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            var resin = __instance.GetItemPrefab("Resin").GetComponent<ItemDrop>();
            var scene = ZNetScene.instance;
            var workbench = scene.m_prefabs.First(p => p.name == "piece_workbench").GetComponent<CraftingStation>();

            var buff = ScriptableObject.CreateInstance<SE_TestBuff>();
            // Region 1 is also used for the piece icon below, so both sprites show the same
            // pixels.
            buff.name = "SE_TestBuff"; buff.m_name = "$se_testbuff"; buff.m_tooltip = "$se_testbuff_tooltip"; buff.m_ttl = 60f; buff.m_icon = Icon(1, "testbuff");
            __instance.m_StatusEffects.Add(buff);

            var sword = new GameObject("TestSword");
            var s = sword.AddComponent<ItemDrop>().m_itemData.m_shared;
            sword.AddComponent<SwordGlow>();
            s.m_name = "$item_testsword"; s.m_description = "$item_testsword_description"; s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // In the tooltip at quality 3 the level offset is 2, giving durability 200 + 50 * 2 =
            // 300 and slash 20 + 5 * 2 = 30.
            s.m_maxQuality = 3; s.m_maxDurability = 200f; s.m_durabilityPerLevel = 50f; s.m_weight = 1.5f;
            s.m_damages.m_slash = 20f; s.m_damagesPerLevel.m_slash = 5f;
            s.m_icons = new[] { Icon(0, "testsword") };
            s.m_equipStatusEffect = buff;
            __instance.m_items.Add(sword);
            // Registered in both lists, so Update can later find it through
            // GetItemPrefab("TestSword").
            scene.m_prefabs.Add(sword);

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_TestSword"; recipe.m_item = sword.GetComponent<ItemDrop>(); recipe.m_craftingStation = workbench; recipe.m_minStationLevel = 2;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 5, m_amountPerLevel = 2 }, new Piece.Requirement { m_resItem = resin, m_amount = 3, m_amountPerLevel = 1 } };
            __instance.m_recipes.Add(recipe);

            var piece = (GameObject)_bundle.LoadAsset("Assets/TestMod/TestPiece.prefab");
            var p = piece.AddComponent<Piece>();
            p.m_name = "$piece_testpiece"; p.m_icon = Icon(1, "testpiece"); p.m_craftingStation = workbench;
            // The sword is used up when the piece is taken down (m_recover false), while the wood
            // keeps the default true.
            p.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 }, new Piece.Requirement { m_resItem = sword.GetComponent<ItemDrop>(), m_amount = 1, m_recover = false } };
            // Puts the piece on the hammer's piece table, which is the only place the piece is
            // registered.
            __instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece);

            var beast = new GameObject("TestBeast");
            var ch = beast.AddComponent<Character>();
            ch.m_name = "$enemy_testbeast"; ch.m_health = 250f; ch.m_faction = Character.Faction.ForestMonsters;
            var drops = beast.AddComponent<CharacterDrop>();
            // Amounts keep their default of 1, and the sword drops with a chance of 0.25; the meat
            // drop keeps the default chance of 1.
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = sword, m_chance = 0.25f });
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = __instance.GetItemPrefab("RawMeat"), m_amountMin = 2, m_amountMax = 3 });
            beast.AddComponent<MonsterAI>().m_consumeItems.Add(__instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>());
            scene.m_prefabs.Add(beast);
            // Update reads this entry back as Entries[0].
            Manager.Creatures.Entries.Add(new Manager.Creature { Prefab = beast, Health = 250f });

            // A change to a vanilla value.
            __instance.GetItemPrefab("KnifeFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_weight = 0.8f;
        }

        // The world's locations and spawn lists, once they are there.
        void Update()
        {
            if (_placed || ZoneSystem.instance == null) return;
            _placed = true;
            var sword = ObjectDB.instance.GetItemPrefab("TestSword");
            // Throws if no location is named AbandonedHouse.
            var house = ZoneSystem.instance.m_locations.First(l => l.m_prefabName == "AbandonedHouse").m_prefab;
            house.Load();
            // includeInactive is true, so containers under inactive children are found too; the
            // first one found is the chest. The sword joins its drops with weight 1, next to wood
            // at 1 and resin at 2.
            house.Asset.GetComponentsInChildren(typeof(Container), true).Cast<Container>().First().m_defaultItems.m_drops
                .Add(new DropTable.DropData { m_item = sword, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            house.Release();
            var list = (SpawnSystemList)Resources.FindObjectsOfTypeAll(typeof(SpawnSystemList)).First();
            // Entries[0] exists only after AddContent has run.
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "TestBeasts", m_prefab = Manager.Creatures.Entries[0].Prefab, m_biome = Heightmap.Biome.BlackForest, m_maxSpawned = 1, m_spawnChance = 10f });
        }
    }

    public class SE_TestBuff : StatusEffect
    {
        public float m_speedBonus = 0.1f;
    }

    public class SwordGlow : MonoBehaviour
    {
        public float m_intensity = 2f;
    }
}

namespace TestMod.Manager
{
    public class Creature
    {
        public GameObject Prefab;
        public float Health;
    }

    public static class Creatures
    {
        /// <summary>
        /// Filled by AddContent; Update takes the first entry's prefab.
        /// </summary>
        public static readonly List<Creature> Entries = new List<Creature>();

        // Language -> token -> text, as a mod's own loader keeps them.
        public static readonly Dictionary<string, Dictionary<string, string>> loadedTexts = new Dictionary<string, Dictionary<string, string>>
        {
            { "English", new Dictionary<string, string> { { "item_testarrow_description", "An arrow for tests." } } },
            { "Ukrainian", new Dictionary<string, string> { { "item_testarrow_description", "Стріла для тестів." } } }
        };
    }
}
