// Stand-in for the game's items, pieces, stations, recipes, status effects, creatures and world
// components (assembly_valheim). Only the members the plugin reads and mods set.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// Game values live in plain components and assets as public fields with defaults, and these
/// objects point to one another: items to status effects, attacks and piece tables, pieces and
/// recipes to requirements and crafting stations, creatures to drops, and spawn lists to spawn
/// data. Two methods build text with $tokens. An item's tooltip shows weight and quality, and
/// scales durability, each nonzero damage type and armor by quality level minus one. A status
/// effect's tooltip gets a duration line when its time to live is positive.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Ammo = 9, Trophy = 13, Misc = 16, Tool = 19, AmmoNonEquipable = 23 }

        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        /// <summary>The item's tooltip at a quality level, as text with $tokens.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            var s = item.m_shared;
            int up = qualityLevel - 1;
            var sb = new StringBuilder(s.m_description);
            sb.Append("\n$item_quality: ").Append(qualityLevel);
            sb.Append("\n$item_weight: ").Append(N(s.m_weight));
            if (s.m_maxDurability > 0) sb.Append("\n$item_durability: ").Append(N(s.m_maxDurability + s.m_durabilityPerLevel * up));
            foreach (FieldInfo f in typeof(HitData.DamageTypes).GetFields())
            {
                float v = (float)f.GetValue(s.m_damages) + (float)f.GetValue(s.m_damagesPerLevel) * up;
                if (v != 0) sb.Append("\n$inventory_").Append(f.Name.Substring(2)).Append(": ").Append(N(v));
            }
            if (s.m_armor != 0) sb.Append("\n$item_armor: ").Append(N(s.m_armor + s.m_armorPerLevel * up));
            return sb.ToString();
        }

        static string N(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost;
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost;
    }
}

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;

    /// <summary>The effect's tooltip, as text with $tokens.</summary>
    public virtual string GetTooltipString()
    {
        return m_tooltip + (m_ttl > 0 ? "\n$se_duration: " + m_ttl.ToString(CultureInfo.InvariantCulture) + "s" : "");
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public string m_name = "";
    public float m_health = 10f;
    public Faction m_faction;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public HitData.DamageModifiers m_damageModifiers;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }
}

public class MonsterAI : MonoBehaviour
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "";
    public DropTable m_defaultItems = new DropTable();
}

public class RandomSpawn : MonoBehaviour
{
    public float m_chance = 50f;
}

public class Location : MonoBehaviour
{
    public string m_discoverLabel = "";
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public ItemDrop m_overCookedItem;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
