// Stand-in for the game's singletons (assembly_valheim): the prefab scene, the object database,
// locations, dungeon rooms, random events, the text tables, the message HUD, the player and skills.
// Only the members the plugin reads and mods call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Each game singleton sets its static instance in Awake and holds plain lists.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    void Awake()
    {
        instance = this;
        // Keys come from string.GetHashCode, not the game's GetStableHashCode, so they differ from
        // the game's keys.
        foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetHashCode()] = p;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i && i.name == name); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
    }

    void Awake() { instance = this; }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public List<RoomData> m_rooms = new List<RoomData>();

    void Awake() { instance = this; }
}

public class RoomData
{
    public bool m_enabled = true;
    public SoftReference<GameObject> m_prefab;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    void Awake() { instance = this; }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public Heightmap.Biome m_biome;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public string m_startMessage = "";
    public string m_endMessage = "";
}

public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16 }
}

/// <summary>An asset that is only there between Load() and Release().</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    readonly T _asset;
    int _loads;

    public SoftReference(T asset) { _asset = asset; }

    public T Asset { get { return _loads > 0 ? _asset : null; } }

    public void Load() { _loads++; }

    public void Release() { if (_loads > 0) _loads--; }
}

public class Localization
{
    static Localization _instance;
    public static Localization instance { get { return _instance ?? (_instance = new Localization()); } }

    static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string _language;

    Localization() { SetupLanguage("English"); }

    public string GetSelectedLanguage() { return _language; }

    /// <summary>Reloads the game's own table for the language, so words mods added are gone.</summary>
    public bool SetupLanguage(string language)
    {
        Dictionary<string, string> table;
        if (!VanillaWorld.Texts.TryGetValue(language, out table)) return false;
        m_translations = new Dictionary<string, string>(table);
        _language = language;
        return true;
    }

    /// <summary>Each $token replaced by its text; an unknown one as [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => { string v; return m_translations.TryGetValue(m.Groups[1].Value, out v) ? v : "[" + m.Groups[1].Value + "]"; });
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Writes to the console; the game shows the message on its HUD.
        Console.WriteLine("[MessageHud " + type + "] " + Localization.instance.Localize(text));
    }
}

public static class Version
{
    /// <summary>
    /// A fixed string; the game returns its own build's version.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) { return "0.1.0-standin"; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Bows = 8 }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
}
