/*
 * Builds one snapshot of game content by reading singletons such as ZNetScene, ObjectDB,
 * ZoneSystem, DungeonDB and RandEventSystem through reflection. Collect first fills prefabs by
 * name from the scene's prefab lists and records those names as Networked. It then adds ObjectDB
 * items, every other prefab holding an ItemDrop, and the pieces each tool can build. Finally it
 * lists recipes, status effects, locations, rooms, spawn lists and events. Missing singletons are
 * noted in Problems. LoadSoft returns any reference it loaded through toRelease so that the caller
 * can release it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WikiDumpMods
{
    /// <summary>
    /// Everything the dump wants, read from the live game and keyed by prefab name.
    /// </summary>
    internal sealed class Registry
    {
        /// <summary>
        /// Keyed by GameObject name; the first object registered under a name stays.
        /// </summary>
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names seen again with a different object, each listed once.
        /// </summary>
        public readonly List<string> DuplicatePrefabs = new List<string>();
        /// <summary>
        /// Filled right after the scene lists are read, so it holds only those names and none of
        /// the items or pieces added later.
        /// </summary>
        public readonly HashSet<string> Networked = new HashSet<string>();
        /// <summary>
        /// Item prefabs by name; ObjectDB entries go in first and win over later matches found on
        /// other prefabs.
        /// </summary>
        public readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>(); // ItemDrop in any list

        // Held as objects and identified by name.
        public readonly List<object> Recipes = new List<object>();
        public readonly List<object> StatusEffects = new List<object>();
        public readonly List<object> Locations = new List<object>();   // ZoneSystem.m_locations
        public readonly List<object> Rooms = new List<object>();       // DungeonDB.m_rooms
        public readonly List<object> SpawnLists = new List<object>();  // SpawnSystemList
        public readonly List<object> Events = new List<object>();      // RandEventSystem.m_events
        public readonly Dictionary<string, List<string>> PieceTools = new Dictionary<string, List<string>>(); // piece -> tools
        public readonly List<string> Problems = new List<string>();

        public static Registry Collect()
        {
            var r = new Registry();
            var zns = Refl.Singleton("ZNetScene");
            var odb = Refl.Singleton("ObjectDB");
            if (zns == null) r.Problems.Add("ZNetScene not ready");
            if (odb == null) r.Problems.Add("ObjectDB not ready");

            foreach (var go in Refl.Enum(Refl.Get(zns, "m_prefabs"))) r.AddPrefab(go as GameObject);
            // The named map can repeat objects from m_prefabs; AddPrefab ignores the same object
            // seen twice and records a different object under a taken name as a duplicate.
            if (Refl.Get(zns, "m_namedPrefabs") is System.Collections.IDictionary nd)
                foreach (var go in nd.Values) r.AddPrefab(go as GameObject);
            foreach (var k in r.Prefabs.Keys) r.Networked.Add(k);

            // ObjectDB.m_items is the authority for ItemDrop prefabs.
            foreach (var go in Refl.Enum(Refl.Get(odb, "m_items")))
            {
                var g = go as GameObject;
                if (!g) continue;
                // The first item of each name wins, and an item fills Prefabs only when the scene
                // had no prefab of that name.
                if (!r.Items.ContainsKey(g.name)) r.Items[g.name] = g;
                if (!r.Prefabs.ContainsKey(g.name)) r.Prefabs[g.name] = g;
            }
            // Anything else holding an ItemDrop that prefab walking found but ObjectDB missed.
            foreach (var p in r.Prefabs.Values)
                if (!r.Items.ContainsKey(p.name) && Refl.Comp(p, "ItemDrop"))
                    r.Items[p.name] = p;

            // Unity's bool test drops null and destroyed entries.
            foreach (var o in Refl.Enum(Refl.Get(odb, "m_recipes")))
                if (o is UnityEngine.Object uo && uo) r.Recipes.Add(uo);
            foreach (var o in Refl.Enum(Refl.Get(odb, "m_StatusEffects")))
                if (o is UnityEngine.Object uo && uo) r.StatusEffects.Add(uo);

            // Which tools can place each piece, for the "used in".
            foreach (var item in r.Items.Values)
            {
                var shared = Shared(item);
                var bp = Refl.Get(shared, "m_buildPieces");
                foreach (var piece in Refl.Enum(Refl.Get(bp, "m_pieces")))
                {
                    var pg = piece as GameObject;
                    if (!pg) continue;
                    List<string> tools;
                    // Each piece gets a list of tool names without repeats, so a piece placeable
                    // by two tools lists both; pieces not yet in Prefabs are added so that later
                    // lookups by name find them.
                    if (!r.PieceTools.TryGetValue(pg.name, out tools)) r.PieceTools[pg.name] = tools = new List<string>();
                    if (!tools.Contains(item.name)) tools.Add(item.name);
                    if (!r.Prefabs.ContainsKey(pg.name)) r.Prefabs[pg.name] = pg;
                }
            }

            // World.
            var zs = Refl.Singleton("ZoneSystem");
            foreach (var o in Refl.Enum(Refl.Get(zs, "m_locations")))
                if (o != null) r.Locations.Add(o);

            var ddb = Refl.Singleton("DungeonDB");
            // Tries the m_rooms field, then an instance GetRooms, then a static GetRooms, taking
            // the first non-null result.
            var rooms = Refl.Get(ddb, "m_rooms")
                     ?? Refl.Call(ddb, "GetRooms")
                     ?? Refl.CallStatic("DungeonDB", "GetRooms");
            foreach (var o in Refl.Enum(rooms))
                if (o != null) r.Rooms.Add(o);

            // Loaded spawn lists first, then those referenced by SpawnSystem components; each kept once.
            var seen = new HashSet<object>(RefEq.I);
            var slType = Refl.T("SpawnSystemList");
            if (slType != null)
            {
                // Lists already loaded come first in SpawnLists, followed by lists reached only
                // through SpawnSystem components on prefabs.
                foreach (var found in FindAll(slType))
                    if (seen.Add(found)) r.SpawnLists.Add(found);
                foreach (var p in r.Prefabs.Values)
                    foreach (var sys in Refl.Comps(p, "SpawnSystem", true))
                        foreach (var list in Refl.Enum(Refl.Get(sys, "m_spawnLists")))
                            if (list != null && seen.Add(list)) r.SpawnLists.Add(list);
            }

            var res = Refl.Singleton("RandEventSystem");
            foreach (var o in Refl.Enum(Refl.Get(res, "m_events")))
                if (o != null) r.Events.Add(o);

            return r;
        }

        void AddPrefab(GameObject go)
        {
            // Unity's bool test drops null and destroyed objects.
            if (!go) return;
            GameObject existing;
            // Re-adding the same object falls through and rewrites its own entry; only a different
            // object under a taken name is rejected.
            if (Prefabs.TryGetValue(go.name, out existing) && !ReferenceEquals(existing, go))
            {
                if (!DuplicatePrefabs.Contains(go.name)) DuplicatePrefabs.Add(go.name);
                return;
            }
            Prefabs[go.name] = go;
        }

        /// <summary>Every loaded instance of a scene-type, active or not.</summary>
        public static IEnumerable<object> FindAll(Type t)
        {
            var res = Refl.T("UnityEngine.Resources");
            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets; the
            // result is copied into a list with destroyed entries removed.
            var arr = res == null ? null : Refl.Invoke(res, null, "FindObjectsOfTypeAll",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, new object[] { t });
            return Refl.Enum(arr).Where(o => o is UnityEngine.Object uo && uo).ToList();
        }

        /// <summary>
        /// Shared chains through this: ItemDrop component, then m_itemData, then m_shared.
        /// </summary>
        public static object ItemData(GameObject go) { return Refl.Get(Refl.Comp(go, "ItemDrop"), "m_itemData"); }
        public static object Shared(GameObject go) { return Refl.Get(ItemData(go), "m_shared"); }

        /// <summary>
        /// Resolve a SpawnSystemList entry's prefab, loading it if needed.
        /// Loaded references are recorded so the caller can release them once the row is built.
        /// </summary>
        public static GameObject LoadSoft(object holder, List<object> toRelease, JObj diag = null)
        {
            var ra = Refl.Get(holder, "m_prefab");
            // A reference that already yields a GameObject is returned with nothing loaded or
            // recorded.
            var go = Refl.GO(ra); if (go) return go;
            if (ra == null) { if (diag != null) diag["m_prefab"] = "null"; return null; }
            try
            {
                var t = ra.GetType();
                // The type name and member list are written once per diag object, so repeated
                // calls keep the first description; constructors and names starting with '<' are
                // left out.
                if (diag != null && !diag.Has("type"))
                {
                    diag["type"] = t.FullName;
                    var members = new JArr();
                    foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (!(m is ConstructorInfo) && !m.Name.StartsWith("<"))
                            members.Add(m.MemberType + " " + m.Name);
                    diag["members"] = members;
                }

                // An asset that is already available is returned without calling Load, so nothing
                // is added to toRelease.
                var asset = Refl.GO(Refl.Get(ra, "Asset"));
                if (asset) return asset;

                // Takes the first parameterless instance method named Load, public or not.
                var load = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            .FirstOrDefault(m => m.Name == "Load" && m.GetParameters().Length == 0);
                if (load == null) { if (diag != null) diag["error"] = "no Load()"; return null; }
                load.Invoke(ra, null);
                // Recorded right after Load returns, so the caller releases it even when Asset
                // still gives no GameObject.
                toRelease.Add(ra);
                var a2 = Refl.Get(ra, "Asset");
                go = Refl.GO(a2);
                if (!go && diag != null) diag["error"] = "Asset after Load(): " + (a2 == null ? "null" : a2.GetType().Name);
                return go;
            }
            catch (Exception e) { if (diag != null) diag["error"] = (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; return null; }
        }
    }
}
