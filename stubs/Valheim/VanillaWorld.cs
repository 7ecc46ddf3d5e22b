// Stand-in for the game starting a world (assembly_valheim): the singletons filled with a small
// vanilla world, loaded as the game's own assets, then the local player. Mods add their content
// from a Harmony patch on the game, or once the singletons exist.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Start passes Build to Host.Load, then activates every GameObject that Build registered through
/// Singleton, in creation order. Each manager (net scene, object database, zone system, dungeon
/// database, random events, message hud) is added to an inactive GameObject, so Unity holds back
/// its Awake until that activation, and Harmony postfixes on those Awake methods, such as a mod's
/// ObjectDB one, run then. Texts holds English and Ukrainian tables built from alternating key and
/// value strings. Build cuts icon sprites from one drawn atlas and makes the items, the pieces on
/// the hammer's piece table, a boar, a house location, a crypt room, the player prefab, and one
/// spawn entry that the spawn list and the boar event share. SpawnPlayer looks up the Player prefab
/// in the net scene, so it needs Start to have run, and gives the new player the prefab's m_skills
/// value.
/// </summary>
public static class VanillaWorld
{
    /// <summary>The game's own text tables, keyed by language.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
    {
        { "English", Table(
            "item_wood", "Wood", "item_wood_description", "Logs of wood.",
            "item_stone", "Stone", "item_stone_description", "A piece of stone.",
            "item_resin", "Resin", "item_resin_description", "Sticky tree sap.",
            "item_leatherscraps", "Leather scraps", "item_leatherscraps_description", "Scraps of hide.",
            "item_boar_meat", "Boar meat", "item_boar_meat_description", "Raw meat. Cook it first.",
            "item_boar_meat_cooked", "Cooked boar meat", "item_boar_meat_cooked_description", "Juicy and hot.",
            "item_raspberries", "Raspberries", "item_raspberries_description", "Small and sweet.",
            "item_knife_flint", "Flint knife", "item_knife_flint_description", "A sharp stone on a stick.",
            "item_bow", "Crude bow", "item_bow_description", "Wood and string.",
            "item_arrow_wood", "Wood arrow", "item_arrow_wood_description", "A sharpened stick.",
            "item_arrow_flint", "Flint arrow", "item_arrow_flint_description", "Tipped with flint.",
            "item_hammer", "Hammer", "item_hammer_description", "For building.",
            "piece_workbench", "Workbench", "piece_workbench_description", "Craft and repair here.",
            "piece_workbench_ext1", "Chopping block", "piece_cookingstation", "Cooking station",
            "piece_woodwall", "Wood wall", "piece_chestwooden", "Chest",
            "se_rested_name", "Rested", "se_rested_tooltip", "You regenerate stamina faster.",
            "se_duration", "Duration", "enemy_boar", "Boar", "location_abandonedhouse", "Abandoned house",
            "event_boars_start", "The ground is shaking", "event_boars_end", "The boars are gone",
            "item_quality", "Quality", "item_weight", "Weight", "item_durability", "Durability", "item_armor", "Armor",
            "inventory_damage", "Damage", "inventory_blunt", "Blunt", "inventory_slash", "Slash",
            "inventory_pierce", "Pierce", "inventory_fire", "Fire", "inventory_frost", "Frost") },
        { "Ukrainian", Table(
            "item_wood", "Деревина", "item_wood_description", "Колоди деревини.",
            "item_stone", "Камінь", "item_stone_description", "Шматок каменю.",
            "item_resin", "Смола", "item_resin_description", "Липкий живичний сік.",
            "item_leatherscraps", "Клапті шкіри", "item_leatherscraps_description", "Обрізки шкури.",
            "item_boar_meat", "М'ясо кабана", "item_boar_meat_description", "Сире м'ясо. Спершу приготуй.",
            "item_boar_meat_cooked", "Смажене м'ясо кабана", "item_boar_meat_cooked_description", "Соковите й гаряче.",
            "item_raspberries", "Малина", "item_raspberries_description", "Маленька й солодка.",
            "item_knife_flint", "Кремінний ніж", "item_knife_flint_description", "Гострий камінь на палиці.",
            "item_bow", "Грубий лук", "item_bow_description", "Дерево й тятива.",
            "item_arrow_wood", "Дерев'яна стріла", "item_arrow_wood_description", "Загострена палиця.",
            "item_arrow_flint", "Кремінна стріла", "item_arrow_flint_description", "З кремінним вістрям.",
            "item_hammer", "Молот", "item_hammer_description", "Для будівництва.",
            "piece_workbench", "Верстак", "piece_workbench_description", "Тут виготовляють і лагодять.",
            "piece_workbench_ext1", "Колода для рубання", "piece_cookingstation", "Рожен",
            "piece_woodwall", "Дерев'яна стіна", "piece_chestwooden", "Скриня",
            "se_rested_name", "Відпочилий", "se_rested_tooltip", "Витривалість відновлюється швидше.",
            "se_duration", "Тривалість", "enemy_boar", "Кабан", "location_abandonedhouse", "Покинутий дім",
            "event_boars_start", "Земля тремтить", "event_boars_end", "Кабани пішли",
            "item_quality", "Якість", "item_weight", "Вага", "item_durability", "Міцність", "item_armor", "Броня",
            "inventory_damage", "Шкода", "inventory_blunt", "Дробильна", "inventory_slash", "Рублена",
            "inventory_pierce", "Колота", "inventory_fire", "Вогонь", "inventory_frost", "Мороз") }
    };

    static Dictionary<string, string> Table(params string[] pairs)
    {
        var t = new Dictionary<string, string>();
        for (int i = 0; i < pairs.Length; i += 2) t[pairs[i]] = pairs[i + 1];
        return t;
    }

    static readonly List<GameObject> Singletons = new List<GameObject>();

    /// <summary>
    /// Loads the vanilla world as the game's assets, then wakes the singletons, which is where
    /// mods' patches on them run.
    /// </summary>
    public static void Start()
    {
        Host.Load(Build);
        foreach (var go in Singletons) go.SetActive(true);
    }

    /// <summary>The local player, made at run time from the player prefab.</summary>
    public static void SpawnPlayer()
    {
        var go = new GameObject("Player(Clone)");
        Player.m_localPlayer = go.AddComponent<Player>();
        go.AddComponent<Skills>().m_skills = ZNetScene.instance.m_prefabs.First(p => p.name == "Player").GetComponent<Skills>().m_skills;
    }

    static T Singleton<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        Singletons.Add(go);
        return go.AddComponent<T>();
    }

    static int Build()
    {
        // One atlas, 8x8 regions side by side, each its own colours.
        var atlas = new Texture2D(48, 8) { name = "IconAtlas" };
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 48; x++)
                atlas.SetPixel(x, y, new Color((x / 8 + 1) * 0.15f, (x % 8) / 8f + 0.1f, y / 8f + 0.05f, 1f));
        Func<int, string, Sprite> icon = (i, n) => { var s = Sprite.Create(atlas, new Rect(i * 8, 0, 8, 8), new Vector2(0.5f, 0.5f)); s.name = n; return s; };

        var rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested"; rested.m_name = "$se_rested_name"; rested.m_tooltip = "$se_rested_tooltip"; rested.m_ttl = 480f; rested.m_icon = icon(3, "rested");

        var wood = Item("Wood", "wood", ItemType.Material, 2f);
        var stone = Item("Stone", "stone", ItemType.Material, 2f);
        var resin = Item("Resin", "resin", ItemType.Material, 0.3f);
        var scraps = Item("LeatherScraps", "leatherscraps", ItemType.Material, 0.5f);
        var meat = Item("RawMeat", "boar_meat", ItemType.Consumable, 1f);
        var cooked = Item("CookedMeat", "boar_meat_cooked", ItemType.Consumable, 1f);
        cooked.m_itemData.m_shared.m_consumeStatusEffect = rested;
        var berries = Item("Raspberry", "raspberries", ItemType.Consumable, 0.1f);
        var knife = Item("KnifeFlint", "knife_flint", ItemType.OneHandedWeapon, 0.5f, icon(0, "knife_flint"));
        var ks = knife.m_itemData.m_shared;
        ks.m_maxQuality = 4; ks.m_maxDurability = 100f; ks.m_durabilityPerLevel = 50f;
        ks.m_damages.m_slash = 10f; ks.m_damages.m_pierce = 5f; ks.m_damagesPerLevel.m_slash = 3f;
        ks.m_attack.m_attackAnimation = "knife_stab";
        var bow = Item("Bow", "bow", ItemType.Bow, 1f, icon(1, "bow"));
        bow.m_itemData.m_shared.m_maxQuality = 3; bow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        bow.m_itemData.m_shared.m_maxDurability = 100f; bow.m_itemData.m_shared.m_damages.m_pierce = 20f;
        var arrowWood = Item("ArrowWood", "arrow_wood", ItemType.Ammo, 0.1f);
        var arrowFlint = Item("ArrowFlint", "arrow_flint", ItemType.Ammo, 0.1f);
        arrowWood.m_itemData.m_shared.m_ammoType = arrowFlint.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        arrowWood.m_itemData.m_shared.m_damages.m_pierce = 22f; arrowFlint.m_itemData.m_shared.m_damages.m_pierce = 27f;

        var workbench = Piece("piece_workbench", "$piece_workbench", global::Piece.PieceCategory.Crafting, Req(wood, 10));
        workbench.GetComponent<Piece>().m_description = "$piece_workbench_description";
        workbench.GetComponent<Piece>().m_icon = icon(2, "workbench");
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench"; station.m_icon = workbench.GetComponent<Piece>().m_icon;
        var ext = Piece("piece_workbench_ext1", "$piece_workbench_ext1", global::Piece.PieceCategory.Crafting, Req(wood, 5), Req(stone, 2));
        ext.GetComponent<Piece>().m_craftingStation = station;
        ext.AddComponent<StationExtension>().m_craftingStation = station;
        var cooking = Piece("piece_cookingstation", "$piece_cookingstation", global::Piece.PieceCategory.Misc, Req(wood, 2));
        var cs = cooking.AddComponent<CookingStation>();
        cs.m_name = "$piece_cookingstation"; cs.m_fuelItem = wood;
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = cooked, m_cookTime = 25f });
        var wall = Piece("woodwall", "$piece_woodwall", global::Piece.PieceCategory.BuildingWorkbench, Req(wood, 2));

        var tableGo = new GameObject("_HammerPieceTable");
        var table = tableGo.AddComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { workbench, ext, cooking, wall });
        var hammer = Item("Hammer", "hammer", ItemType.Tool, 2f);
        hammer.m_itemData.m_shared.m_buildPieces = table;

        var boar = new GameObject("Boar");
        var ch = boar.AddComponent<Character>();
        ch.m_name = "$enemy_boar"; ch.m_health = 10f; ch.m_faction = Character.Faction.AnimalsVeg;
        ch.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
        var drops = boar.AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat.gameObject, m_amountMin = 1, m_amountMax = 2, m_chance = 1f });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = scraps.gameObject, m_amountMin = 1, m_amountMax = 1, m_chance = 0.5f });
        boar.AddComponent<MonsterAI>().m_consumeItems.Add(berries);
        boar.AddComponent<Tameable>();

        var house = new GameObject("AbandonedHouse");
        house.AddComponent<Location>().m_discoverLabel = "$location_abandonedhouse";
        var loot = new GameObject("loot");
        loot.transform.parent = house.transform;
        loot.AddComponent<RandomSpawn>().m_chance = 50f;
        var chest = new GameObject("chest");
        chest.transform.parent = loot.transform;
        var box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwooden";
        box.m_defaultItems.m_dropMin = 1; box.m_defaultItems.m_dropMax = 2; box.m_defaultItems.m_oneOfEach = true;
        box.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = wood.gameObject, m_stackMin = 2, m_stackMax = 5, m_weight = 1f });
        box.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = resin.gameObject, m_stackMin = 1, m_stackMax = 3, m_weight = 2f });

        var crypt = new GameObject("Crypt_Room1");
        var urn = new GameObject("urn");
        urn.transform.parent = crypt.transform;
        var urnBox = urn.AddComponent<Container>();
        urnBox.m_name = "$piece_chestwooden";
        urnBox.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = stone.gameObject, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });

        var player = new GameObject("Player");
        player.AddComponent<Player>().m_name = "Human";
        player.GetComponent<Player>().m_defaultItems = new[] { knife.gameObject };
        var skills = player.AddComponent<Skills>();
        skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Knives, m_icon = icon(4, "skill_knives") });
        skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Bows, m_icon = icon(5, "skill_bows") });

        var boars = new SpawnSystem.SpawnData { m_name = "Boars", m_prefab = boar, m_biome = Heightmap.Biome.Meadows, m_maxSpawned = 2, m_spawnInterval = 100f, m_spawnChance = 30f, m_maxLevel = 2 };
        var lists = new GameObject("_SpawnLists");
        lists.AddComponent<SpawnSystemList>().m_spawners.Add(boars);

        var items = new[] { wood, stone, resin, scraps, meat, cooked, berries, knife, bow, arrowWood, arrowFlint, hammer };
        var scene = Singleton<ZNetScene>("_NetScene");
        scene.m_prefabs.AddRange(items.Select(i => i.gameObject));
        // The other pieces are reached through the hammer alone.
        scene.m_prefabs.AddRange(new[] { workbench, boar, player });

        var db = Singleton<ObjectDB>("_ObjectDB");
        db.m_items.AddRange(items.Select(i => i.gameObject));
        db.m_StatusEffects.Add(rested);
        db.m_recipes.Add(Recipe("Recipe_KnifeFlint", knife, station, Req(wood, 2, 1), Req(stone, 4, 2)));
        db.m_recipes.Add(Recipe("Recipe_Bow", bow, station, Req(wood, 10, 5), Req(scraps, 4, 2)));
        db.m_recipes.Add(Recipe("Recipe_ArrowWood", arrowWood, station, Req(wood, 8, 0)));
        db.m_recipes[2].m_amount = 20;
        db.m_recipes.Add(Recipe("Recipe_Hammer", hammer, null, Req(wood, 3, 1), Req(stone, 2, 1)));

        Singleton<ZoneSystem>("_ZoneSystem").m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "AbandonedHouse", m_prefab = new SoftReference<GameObject>(house), m_biome = Heightmap.Biome.Meadows, m_quantity = 20 });
        Singleton<DungeonDB>("_DungeonDB").m_rooms.Add(new RoomData { m_prefab = new SoftReference<GameObject>(crypt) });
        Singleton<RandEventSystem>("_RandEventSystem").m_events.Add(new RandomEvent { m_name = "boars", m_biome = Heightmap.Biome.Meadows, m_spawn = { boars }, m_startMessage = "$event_boars_start", m_endMessage = "$event_boars_end" });
        Singleton<MessageHud>("_MessageHud");
        return 0;
    }

    static ItemDrop Item(string prefab, string token, ItemType type, float weight, Sprite icon = null)
    {
        var d = new GameObject(prefab).AddComponent<ItemDrop>();
        var s = d.m_itemData.m_shared;
        s.m_name = "$item_" + token; s.m_description = "$item_" + token + "_description";
        s.m_itemType = type; s.m_weight = weight;
        if (icon != null) s.m_icons = new[] { icon };
        return d;
    }

    static GameObject Piece(string prefab, string token, Piece.PieceCategory category, params Piece.Requirement[] reqs)
    {
        var go = new GameObject(prefab);
        var p = go.AddComponent<Piece>();
        p.m_name = token; p.m_category = category; p.m_resources = reqs;
        return go;
    }

    static Piece.Requirement Req(ItemDrop item, int amount, int perLevel = 0)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };
    }

    static Recipe Recipe(string name, ItemDrop item, CraftingStation station, params Piece.Requirement[] reqs)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = name; r.m_item = item; r.m_craftingStation = r.m_repairStation = station; r.m_resources = reqs;
        return r;
    }
}
