/*
 * Builds reverse lookup tables from the game's data, so each item, creature or mod object can be
 * listed with every recipe, drop, station, trader, spawner or mod asset that makes, consumes,
 * spawns or points at it. BuildRecipes reads recipes and Piece requirements. BuildPrefabs and
 * ScanContainer run each prefab's or object's components through Scan and Handle. BuildSpawns adds
 * world-generation lists, events and ammo-to-weapon links, and ScanReferences and ScanReferencesOf
 * walk mod data for references to mod-owned objects. Every entry point only appends rows to the
 * shared Sources, Uses, Spawns, Refs and Errors collections, so calling one twice duplicates its
 * rows. DropOdds turns a drop table's weights and roll counts into a per-entry chance of
 * appearing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace WikiDumpMods
{
    // Inverse of the game's recipe/drop/loot graph, keyed by item prefab name. Each indexed edge is
    // tagged with the mod that owns it, if any, so mod content shows up next to the game's own.
    internal sealed class DataIndex
    {
        /// <summary>
        /// Holds the recipes, prefabs, items, spawn lists and events that the Build methods
        /// enumerate.
        /// </summary>
        readonly Registry _r;
        /// <summary>
        /// Answers which mod owns an object or key; every "mod" field and every Refs entry is
        /// decided through it.
        /// </summary>
        readonly Origin _o;
        /// <summary>
        /// Turns the game's name tokens into readable names through Names().
        /// </summary>
        readonly Loc _loc;
        /// <summary>
        /// Keyed by item prefab name. Rows describe how the item is obtained: crafting, drops, loot
        /// tables, conversions, traders, fishing and similar.
        /// </summary>
        public readonly Dictionary<string, JArr> Sources = new Dictionary<string, JArr>();
        /// <summary>
        /// Keyed by item prefab name. Rows describe where the item is consumed: ingredients, build
        /// materials, fuel, ammo, food, offerings and bait.
        /// </summary>
        public readonly Dictionary<string, JArr> Uses = new Dictionary<string, JArr>();
        /// <summary>
        /// Keyed by the name of the prefab that gets spawned, grown or bred, not by what spawns it.
        /// </summary>
        public readonly Dictionary<string, JArr> Spawns = new Dictionary<string, JArr>();
        /// <summary>
        /// Keyed by the Origin key of a mod-owned object rather than by a bare prefab name. Each
        /// row names the object whose data points at it.
        /// </summary>
        public readonly Dictionary<string, JArr> Refs = new Dictionary<string, JArr>();
        // The context of each component whose handling threw, with the exception's type as "error".
        public readonly JArr Errors = new JArr();

        public DataIndex(Registry r, Origin o, Loc loc) { _r = r; _o = o; _loc = loc; }

        /// <summary>
        /// A null key drops the row silently, so rows for unnamed items vanish here. Lists are
        /// created on first use, and identical rows are appended again rather than merged.
        /// </summary>
        static void Add(Dictionary<string, JArr> d, string key, JObj rec)
        {
            if (key == null) return;
            JArr a; if (!d.TryGetValue(key, out a)) d[key] = a = new JArr();
            a.Add(rec);
        }

        // Which mod, if any, owns this object.
        string Mod(object o) { return _o.ModOf(o); }

        // {prefab, name} for anything a component can point at. Objects may be game or mod.
        public JObj Who(object o)
        {
            GameObject go = Refl.GO(o);
            JObj j = new JObj();
            // A GameObject gets "prefab". Another Unity object gets "object". Any other value gets
            // neither key.
            if (go) j["prefab"] = go.name; else if (o is UnityEngine.Object) j["object"] = ((UnityEngine.Object)o).name;

            // "name" is set only when DisplayToken finds a token, and it holds whatever Loc.Names
            // returns for it.
            string display = DisplayToken(go); if (display != null) j["name"] = _loc.Names(display);

            // The Origin key comes from the GameObject when there is one, otherwise from the
            // object itself. "mod" is written only for mod-owned keys, and a mod with no known
            // name becomes "unknown".
            string key = Origin.KeyOf(go ? go : o);
            if (key != null) { OriginInfo oi = _o.Get(key); if (oi.IsMod) j["mod"] = oi.Mod ?? "unknown"; }
            return j;
        }

        // The string key the game itself uses for this object's display name, taken from the first
        // known component that has one. Returned unlocalised so it can be passed to Loc.Names().
        public static string DisplayToken(GameObject go)
        {
            if (!go) return null;
            // Order matters: the first pair that yields a non-empty string wins. A prefab carrying
            // both Character and Container therefore reports the Character's m_name.
            string[][] probe =
            {
                new[]{ "Character", "m_name" }, new[]{ "Piece", "m_name" }, new[]{ "CraftingStation", "m_name" },
                new[]{ "Pickable", "m_overrideName" }, new[]{ "Smelter", "m_name" }, new[]{ "CookingStation", "m_name" },
                new[]{ "Trader", "m_name" }, new[]{ "OfferingBowl", "m_name" }, new[]{ "Container", "m_name" },
                new[]{ "MineRock", "m_name" }, new[]{ "Location", "m_discoverLabel" }
            };
            // A pair whose component or field gives no text falls through to the next pair.
            foreach (string[] pr in probe) { string s = Refl.S(Refl.Get(Refl.Comp(go, pr[0]), pr[1])); if (!string.IsNullOrEmpty(s)) return s; }
            object it = Registry.Shared(go);                      // item prefabs keep their name on SharedData
            string n = Refl.S(Refl.Get(it, "m_name"));
            // An empty name becomes null so callers can test for absence with a single check.
            return string.IsNullOrEmpty(n) ? null : n;
        }

        /// <summary>
        /// Every handler treats a null result as "no object here" and skips that entry or lets Add
        /// drop it.
        /// </summary>
        static string Name(object o) { return Refl.UName(o); }

        // A Piece.Requirement[] or CraftingStation.Requirement[] as a list of who + count.
        public static JArr Requirements(object reqs, Func<object, JObj> who)
        {
            JArr a = new JArr();
            // Entries without a named m_resItem are skipped, so the array can be shorter than the
            // requirement list.
            foreach (object r in Refl.Enum(reqs))
            {
                object item = Refl.Get(r, "m_resItem"); if (Name(item) == null) continue;
                JObj j = who(item);
                // Amounts read as 0 when the field gives nothing, and recover becomes false.
                j["amount"] = Refl.I(Refl.Get(r, "m_amount"), 0);
                j["amountPerLevel"] = Refl.I(Refl.Get(r, "m_amountPerLevel"), 0);
                j["recover"] = Refl.B(Refl.Get(r, "m_recover"));
                object extra = Refl.Get(r, "m_extraAmountOnlyOneIngredient");
                // Written only when the field read yields a value, so rows from objects without
                // this field have no such key.
                if (extra != null) j["extraAmountOnlyOneIngredient"] = Refl.I(extra, 0);
                a.Add(j);
            }
            return a;
        }

        // The crafting station a recipe or upgrade needs, with its translated m_name.
        public JObj Station(object station)
        {
            // A station without a name gives null. BuildRecipes passes that through Opt for
            // "station" and "repairStation".
            if (Name(station) == null) return null;
            JObj j = Who(station);
            string n = Refl.S(Refl.Get(station, "m_name"));
            // The station's own translated m_name replaces the name Who derived from DisplayToken.
            if (n != null) j["name"] = _loc.Names(n);
            return j;
        }

        // ---- recipes & crafting -----------------------------------------------------------

        public void BuildRecipes()
        {
            // Each recipe yields one "craft" row under its result in Sources, plus one
            // "ingredient" row per named requirement in Uses.
            foreach (object rec in _r.Recipes)
            {
                // res may be null. The craft row is still built, but it is only stored when res
                // names an item.
                object result = Refl.Get(rec, "m_item"); string res = Name(result);
                JObj craft = new JObj();
                craft["type"] = "craft";
                craft["recipe"] = ((UnityEngine.Object)rec).name;
                craft["enabled"] = Refl.B(Refl.Get(rec, "m_enabled"));
                // A missing amount reads as 1, the single item a recipe normally yields.
                craft["amount"] = Refl.I(Refl.Get(rec, "m_amount"), 1);
                craft.Opt("station", Station(Refl.Get(rec, "m_craftingStation")));
                craft.Opt("repairStation", Station(Refl.Get(rec, "m_repairStation")));
                craft["minStationLevel"] = Refl.I(Refl.Get(rec, "m_minStationLevel"), 1);
                craft["requireOnlyOneIngredient"] = Refl.B(Refl.Get(rec, "m_requireOnlyOneIngredient"));
                object qm = Refl.Get(rec, "m_qualityResultAmountMultiplier");
                if (qm != null) craft["qualityResultAmountMultiplier"] = Refl.F(qm, 0f);
                craft["requirements"] = Requirements(Refl.Get(rec, "m_resources"), Who);
                // Attribution follows the recipe's own origin, not the result's. A mod recipe that
                // makes a game item is therefore marked with the mod.
                OriginInfo ro = _o.Get(Origin.KeyOf(rec));
                if (ro.IsMod) craft["mod"] = ro.Mod ?? "unknown";
                if (res != null) Add(Sources, res, craft);

                // The requirement list is walked again because each Uses row is keyed by its
                // ingredient, while the craft row above is keyed by the result.
                foreach (object req in Refl.Enum(Refl.Get(rec, "m_resources")))
                {
                    string ing = Name(Refl.Get(req, "m_resItem")); if (ing == null) continue;
                    JObj u = new JObj{ { "type", "ingredient" }, { "recipe", craft["recipe"] } };
                    // The result is described through Who, or is null when the recipe has no
                    // result item.
                    u["result"] = result == null ? null : Who(result);
                    u["amount"] = Refl.I(Refl.Get(req, "m_amount"), 0);
                    u["amountPerLevel"] = Refl.I(Refl.Get(req, "m_amountPerLevel"), 0);
                    // Station and mod are copied from the craft row so both sides of the link
                    // carry the same attribution.
                    u.Opt("station", craft["station"]);
                    u.Opt("mod", craft["mod"]);
                    Add(Uses, ing, u);
                }
            }

            // Build materials live on Piece prefabs, not recipes.
            foreach (GameObject go in _r.Prefabs.Values)
            {
                Component piece = Refl.Comp(go, "Piece"); if (!piece) continue;
                foreach (object req in Refl.Enum(Refl.Get(piece, "m_resources")))
                {
                    string ing = Name(Refl.Get(req, "m_resItem")); if (ing == null) continue;
                    // The row's "piece" identifies the piece prefab, and "amount" and "recover"
                    // come from its requirement.
                    JObj u = new JObj{ { "type", "buildMaterial" }, { "piece", Who(go) } };
                    u["amount"] = Refl.I(Refl.Get(req, "m_amount"), 0);
                    u["recover"] = Refl.B(Refl.Get(req, "m_recover"));
                    u.Opt("station", Station(Refl.Get(piece, "m_craftingStation")));
                    Add(Uses, ing, u);
                }
            }
        }

        // ---- world: drops, loot, spawns, production ---------------------------------------

        // Component types, looked up by name, that drop, spawn, produce or consume items.
        static readonly string[] Interesting =
        {
            "CharacterDrop", "Container", "Pickable", "PickableItem", "DropOnDestroyed", "MineRock", "MineRock5",
            "TreeBase", "TreeLog", "LootSpawner", "Destructible", "Beehive", "SapCollector", "Smelter",
            "CookingStation", "Fermenter", "Incinerator", "Trader", "Fireplace", "ShieldGenerator", "Turret",
            "MonsterAI", "OfferingBowl", "ItemStand", "Plant", "Fish", "SpawnArea", "CreatureSpawner",
            "Humanoid", "Procreation", "Growup"
        };

        /// <summary>
        /// Only each prefab's own components are scanned, with no location. Rows go to the indexes
        /// and are not collected. Names in Interesting that Handle's switch does not list, such as
        /// Container, MineRock, TreeBase or Destructible, produce rows only through Handle's
        /// DropTable field sweep.
        /// </summary>
        public void BuildPrefabs()
        {
            foreach (GameObject go in _r.Prefabs.Values) Scan(go, null, false, 1f);
        }

        // Scan one object and its children the way BuildPrefabs scans a prefab, recording where it
        // was found on every row. The source rows produced are also returned.
        public JArr ScanContainer(GameObject root, JObj where)
        {
            // Children are included, so each row can carry a presenceChance from RandomSpawn
            // components. The collected rows come back as well as being indexed.
            JArr found = new JArr();
            Scan(root, where, true, 1f, found);
            return found;
        }

        void Scan(GameObject go, JObj where, bool children, float chance, JArr found = null)
        {
            // A null or destroyed root yields nothing.
            if (!go) return;
            // The outer loop runs by type name, so rows come out grouped by component type. An
            // object with several listed components yields rows for each of them.
            foreach (string tn in Interesting)
                foreach (Component c in Refl.Comps(go, tn, children))
                {
                    if (!c) continue;
                    GameObject holder = c.gameObject;

                    // Top-level prefab scans never look at RandomSpawn and always use 1.
                    float ch = children ? RandomSpawnOdds(c, go) : 1f;
                    JObj ctx = new JObj();
                    // Without a location, "from" is the scanned object. With one, "from" is the
                    // object that actually holds the component, and "in" records the location.
                    ctx["from"] = Who(where == null ? go : holder);
                    if (where != null)
                    {
                        ctx["in"] = where;
                        ctx["object"] = holder.name;
                        // presenceChance is written only when below 1, so its absence means the
                        // holder always exists.
                        if (ch < 1f) ctx["presenceChance"] = ch;
                    }
                    ctx["component"] = tn;
                    // A throwing component is logged in Errors with its context and the scan goes
                    // on. Rows it added before the throw stay in the indexes.
                    try { Handle(tn, c, ctx, found); }
                    catch (Exception e) { ctx["error"] = e.GetType().Name; Errors.Add(ctx); }
                }
        }

        // A RandomSpawn sets whether its own children exist. The odds are the product of the
        // m_chance of every RandomSpawn from the component up to the root.
        static float RandomSpawnOdds(Component c, GameObject root)
        {
            float odds = 1f;
            // The type is looked up by name. Without it, every object counts as always present.
            Type t = Refl.T("RandomSpawn");
            if (t == null) return 1f;
            for (Transform x = c.transform; x != null; x = x.parent)
            {
                Component rnd = x.gameObject.GetComponent(t);
                // m_chance is read as a percentage, defaulting to 100. For example, 50 on the
                // holder and 40 on its parent give 0.5 × 0.4 = 0.2.
                if (rnd) odds *= Clamp01(Refl.F(Refl.Get(rnd, "m_chance"), 100f) / 100f);
                // The root's own RandomSpawn is included because the check comes after the
                // multiply. Any RandomSpawn above the root is ignored.
                if (ReferenceEquals(x.gameObject, root)) break;
            }
            return odds;
        }
        /// <summary>
        /// Keeps each factor in [0, 1], so odds outside 0 to 100 percent cannot push the product
        /// out of range.
        /// </summary>
        static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }

        // A new row of the given type carrying everything else in ctx.
        JObj Clone(JObj ctx, string type) { JObj j = new JObj { { "type", type } }; foreach (KeyValuePair<string, object> kv in ctx) if (kv.Key != "type") j[kv.Key] = kv.Value; return j; }

        /// <summary>
        /// A null item drops the row. In a collected scan, the returned copy has "item" first,
        /// followed by the row's own fields.
        /// </summary>
        void Src(string item, JObj rec, JArr found)
        {
            if (item == null) return;
            Add(Sources, item, rec);
            // Rows from a single-object scan are also collected, with the item they name.
            if (found != null) { JObj j = new JObj { { "item", item } }; foreach (KeyValuePair<string, object> kv in rec) j[kv.Key] = kv.Value; found.Add(j); }
        }
        /// <summary>
        /// Uses rows are never added to a scan's collected list, so ScanContainer returns sources
        /// and creature spawners only.
        /// </summary>
        void Use(string item, JObj rec) { Add(Uses, item, rec); }

        void Handle(string tn, Component c, JObj ctx, JArr found)
        {
            // A DropTable field lives on the component, not nested inside its settings object, so catch it here.
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType.Name == "DropTable") {
                    object v = f.GetValue(c);
                    if (v != null) {
                        // DropOdds gives one row per named entry. Each becomes a "dropTable"
                        // source carrying the context, and the context's "from" object is shared
                        // by reference, not copied.
                        foreach (KeyValuePair<string, JObj> kv in DropOdds(v)) {
                            JObj odds = Clone(ctx, "dropTable");
                            // The field name tells apart several drop tables on one component.
                            odds["field"] = f.Name;
                            foreach (KeyValuePair<string, object> q in kv.Value) odds[q.Key] = q.Value;
                            Src(kv.Key, odds, found);
                        }
                    }
                }
            }
            // Cases that have no handler here still got their DropTable rows above.
            switch (tn)
            {
                // Creature drops.
                case "CharacterDrop":
                    foreach (object d in Refl.Enum(Refl.Get(c, "m_drops"))) {
                        string item = Name(Refl.Get(d, "m_prefab")); if (item == null) continue;
                        JObj drop = Clone(ctx, "creatureDrop");
                        // The raw per-drop m_chance is stored as it is and is not combined with
                        // the min and max amounts.
                        drop["chance"] = Refl.F(Refl.Get(d, "m_chance"), 0f);
                        drop["min"] = Refl.I(Refl.Get(d, "m_amountMin"), 0);
                        drop["max"] = Refl.I(Refl.Get(d, "m_amountMax"), 0);
                        drop["onePerPlayer"] = Refl.B(Refl.Get(d, "m_onePerPlayer"));
                        drop["levelMultiplier"] = Refl.B(Refl.Get(d, "m_levelMultiplier"));
                        drop["dontScale"] = Refl.B(Refl.Get(d, "m_dontScale"));
                        Src(item, drop, found);
                    }
                    break;

                // Gathered loot on bushes, plants and such, with its respawn time.
                case "Pickable":
                    // picked may be null, in which case Src drops the row. respawnMinutes is
                    // written only when the field yields a value.
                    string picked = Name(Refl.Get(c, "m_itemPrefab"));
                    { JObj pick = Clone(ctx, "pickable"); pick["amount"] = Refl.I(Refl.Get(c, "m_amount"), 1);
                      object rt = Refl.Get(c, "m_respawnTimeMinutes"); if (rt != null) pick["respawnMinutes"] = Refl.F(rt, 0f); Src(picked, pick, found); }
                    break;

                // Ground loot that disappears on pickup.
                case "PickableItem":
                    string once = Name(Refl.Get(c, "m_itemPrefab"));
                    if (once != null) { JObj po = Clone(ctx, "pickableItem"); po["stack"] = Refl.I(Refl.Get(c, "m_stack"), 1); Src(once, po, found); }
                    // The list is materialised because its count is the divisor below. With 4
                    // entries each row gets 0.25. The divisor counts every entry, named or not.
                    List<object> rnd = Refl.Enum(Refl.Get(c, "m_randomItemPrefabs")).ToList();
                    foreach (object d in rnd) {
                        string item = Name(Refl.Get(d, "m_itemPrefab")); if (item == null) continue;
                        JObj pr = Clone(ctx, "pickableItemRandom");
                        pr["stackMin"] = Refl.I(Refl.Get(d, "m_stackMin"), 1);
                        pr["stackMax"] = Refl.I(Refl.Get(d, "m_stackMax"), 1);
                        pr["chance"] = 1.0 / rnd.Count;                      // equal weights, picked once per spawn
                        Src(item, pr, found);
                    }
                    break;

                // One row keyed by the honey item, with the capacity and production rate.
                case "Beehive": {
                    JObj b = Clone(ctx, "beehive"); b["maxHoney"] = Refl.I(Refl.Get(c, "m_maxHoney"), 0);
                    b["secPerUnit"] = Refl.F(Refl.Get(c, "m_secPerUnit"), 0f);
                    Src(Name(Refl.Get(c, "m_honeyItem")), b, found); break; }
                // One row keyed by the produced item, with the production rate and maxLevel.
                case "SapCollector": {
                    JObj b = Clone(ctx, "sapCollector"); b["secPerUnit"] = Refl.F(Refl.Get(c, "m_secPerUnit"), 0f);
                    b["maxLevel"] = Refl.I(Refl.Get(c, "m_maxLevel"), 0);
                    Src(Name(Refl.Get(c, "m_spawnItem")), b, found); break; }

                // Smelters, kilns, smokers all share this shape.
                case "Smelter":
                case "CookingStation":
                case "Fermenter":
                    // Each conversion gives a source row for its output and a use row for its
                    // input. The fuel and overcooked rows after the loop are written once per
                    // component, not per conversion.
                    foreach (object cv in Refl.Enum(Refl.Get(c, "m_conversion")))
                    {
                        object from = Refl.Get(cv, "m_from"), to = Refl.Get(cv, "m_to");
                        // A conversion is skipped only when both ends are unnamed. With one end
                        // unnamed, that side's Src or Use receives null and drops its row.
                        if (Name(from) == null && Name(to) == null) continue;
                        JObj conv = Clone(ctx, "conversion");
                        // The producer is copied from "from" into "station" before "from" is
                        // removed, so conversion rows name it as the station.
                        conv["station"] = conv["from"]; conv.Opt("stationName", _loc.Names(Refl.S(Refl.Get(c, "m_name")))); conv["input"] = Who(from); conv["output"] = Who(to);
                        // Substring(2) strips the "m_" prefix, so m_cookTime is stored as
                        // "cookTime".
                        foreach (string f in new[]{ "m_cookTime", "m_producedItems" }) { object v = Refl.Get(cv, f); if (v != null) conv[f.Substring(2)] = Refl.Num(v); }
                        // Station-wide timings are repeated on every conversion row. Fields a
                        // given station type lacks are skipped.
                        foreach (string f in new[]{ "m_secPerProduct", "m_fuelPerProduct", "m_fermentationDuration" })
                        { object v = Refl.Get(c, f); if (v != null) conv[f.Substring(2)] = Refl.Num(v); }
                        conv.Remove("from");
                        Src(Name(to), conv, found);
                        // The input row is cloned from the finished conversion row, so it carries
                        // the output, the timings and the station.
                        Use(Name(from), Clone(conv, "conversionInput"));
                    }
                    { string fuel = Name(Refl.Get(c, "m_fuelItem")); if (fuel != null) Use(fuel, Clone(ctx, "fuel")); }
                    { string over = Name(Refl.Get(c, "m_overCookedItem")); if (over != null) Src(over, Clone(ctx, "overcooked"), found); }
                    break;

                case "Incinerator":
                    // Each conversion gives one source row keyed by its result, with every
                    // requirement listed inside it.
                    foreach (object cv in Refl.Enum(Refl.Get(c, "m_conversions")))
                    {
                        object to = Refl.Get(cv, "m_result");
                        JObj inc = Clone(ctx, "incinerator"); inc["requirements"] = new JArr();
                        foreach (object r in Refl.Enum(Refl.Get(cv, "m_requirements"))) {
                            // Every requirement also gets a Uses row, cloned from the bare
                            // context, so it does not carry the result.
                            JObj rj = Who(Refl.Get(r, "m_resItem")); rj["amount"] = Refl.I(Refl.Get(r, "m_amount"), 0);
                            ((JArr)inc["requirements"]).Add(rj); Use(Name(Refl.Get(r, "m_resItem")), Clone(ctx, "incineratorInput")); }
                        // resultAmount defaults to 1, and priority defaults to 0.
                        inc["resultAmount"] = Refl.I(Refl.Get(cv, "m_resultAmount"), 1);
                        inc["requireOnlyOneIngredient"] = Refl.B(Refl.Get(cv, "m_requireOnlyOneIngredient"));
                        inc["priority"] = Refl.I(Refl.Get(cv, "m_priority"), 0);
                        Src(Name(to), inc, found);
                    }
                    break;

                case "Trader":
                    // One source row per trade item, keyed by what is sold. The trader replaces
                    // "from".
                    foreach (object it in Refl.Enum(Refl.Get(c, "m_items"))) {
                        JObj tr = Clone(ctx, "trader"); tr["trader"] = tr["from"]; tr.Remove("from");
                        tr.Opt("traderName", _loc.Names(Refl.S(Refl.Get(c, "m_name"))));
                        tr["price"] = Refl.I(Refl.Get(it, "m_price"), 0);
                        tr["stack"] = Refl.I(Refl.Get(it, "m_stack"), 1);
                        // A required global key is written only when it is non-empty.
                        string gk = Refl.S(Refl.Get(it, "m_requiredGlobalKey")); if (!string.IsNullOrEmpty(gk)) tr["requiredGlobalKey"] = gk;
                        Src(Name(Refl.Get(it, "m_prefab")), tr, found); } break;

                case "Fireplace":
                    // One fuel row, written only when the fuel item has a name.
                    if (Name(Refl.Get(c, "m_fuelItem")) != null) Use(Name(Refl.Get(c, "m_fuelItem")), Clone(ctx, "fuel")); break;

                case "ShieldGenerator":
                    // The entries are the fuel items themselves. Unnamed entries are dropped by
                    // Add.
                    foreach (object fuel in Refl.Enum(Refl.Get(c, "m_fuelItems"))) Use(Name(fuel), Clone(ctx, "fuel")); break;

                case "Turret":
                    // The item is read from each allowed-ammo entry's m_ammo.
                    foreach (object ammo in Refl.Enum(Refl.Get(c, "m_allowedAmmo"))) Use(Name(Refl.Get(ammo, "m_ammo")), Clone(ctx, "turretAmmo")); break;

                case "MonsterAI":
                    // Each consumable item gets a "creatureFood" use naming the creature in place
                    // of "from".
                    foreach (object f in Refl.Enum(Refl.Get(c, "m_consumeItems"))) {
                        JObj c0 = Clone(ctx, "creatureFood"); c0["creature"] = c0["from"]; c0.Remove("from");
                        // True when the creature's own object also carries a Tameable component.
                        c0["tameable"] = Refl.Comp(c.gameObject, "Tameable") != null;
                        Use(Name(f), c0); } break;

                // Feeding a boss trophy into an altar summons the boss.
                case "OfferingBowl":
                    // Nothing is recorded when the bowl has no named boss item.
                    string trophy = Name(Refl.Get(c, "m_bossItem"));
                    if (trophy != null) {
                        JObj o = Clone(ctx, "offering"); o["altar"] = o["from"]; o.Remove("from");
                        // The number of trophies needed defaults to 1. "summons" is set only when
                        // the boss prefab has a name.
                        o["amount"] = Refl.I(Refl.Get(c, "m_bossItems"), 1);
                        o.Opt("summons", Name(Refl.Get(c, "m_bossPrefab")) == null ? null : Who(Refl.Get(c, "m_bossPrefab")));
                        Use(trophy, o);
                    } break;

                case "ItemStand":
                    // Every supported item gets an "itemStand" use naming the stand through the
                    // context.
                    foreach (object supported in Refl.Enum(Refl.Get(c, "m_supportedItems"))) Use(Name(supported), Clone(ctx, "itemStand")); break;

                case "Fish":
                    // Each bait gives a pair of rows: a source row for the fish and a use row for
                    // the bait, both with the same chance.
                    foreach (object bt in Refl.Enum(Refl.Get(c, "m_baits"))) {
                        object bait = Refl.Get(bt, "m_bait"); JObj f = Clone(ctx, "fishing");
                        f["bait"] = Who(bait); f["chance"] = Refl.F(Refl.Get(bt, "m_chance"), 0f);
                        // The fish row is keyed by the fish object's own name rather than by an
                        // item field.
                        Src(c.gameObject.name, f, found);
                        JObj f2 = Clone(ctx, "bait"); f2["fish"] = f2["from"]; f2.Remove("from"); f2["chance"] = f["chance"]; Use(Name(bait), f2); }
                    break;

                // Crops and saplings and what they grow into.
                case "Plant":
                    // Grown prefabs are recorded in Spawns, not Sources, keyed by what grows. The
                    // plant's grow times and biome are repeated on each row.
                    foreach (object g in Refl.Enum(Refl.Get(c, "m_grownPrefabs"))) {
                        JObj pl = Clone(ctx, "growsInto"); pl["grows"] = Who(g);
                        pl["growTime"] = Refl.F(Refl.Get(c, "m_growTime"), 0f); pl["growTimeMax"] = Refl.F(Refl.Get(c, "m_growTimeMax"), 0f);
                        pl["biome"] = Refl.S(Refl.Get(c, "m_biome")); Add(Spawns, Name(g), pl); }
                    break;

                // Natural world spawn tables (greydwarf camps, lox, deer, etc.)
                case "SpawnArea":
                    // Each entry's weight and levels are combined with the area-wide maxNear and
                    // interval on every row.
                    foreach (object s in Refl.Enum(Refl.Get(c, "m_prefabs"))) {
                        JObj sp = Clone(ctx, "spawnArea"); sp["weight"] = Refl.F(Refl.Get(s, "m_weight"), 0f);
                        sp["minLevel"] = Refl.I(Refl.Get(s, "m_minLevel"), 1); sp["maxLevel"] = Refl.I(Refl.Get(s, "m_maxLevel"), 1);
                        sp["maxNear"] = Refl.I(Refl.Get(c, "m_maxNear"), 0); sp["intervalSec"] = Refl.F(Refl.Get(c, "m_spawnIntervalSec"), 0f);
                        Add(Spawns, Name(Refl.Get(s, "m_prefab")), sp); }
                    break;

                case "CreatureSpawner": {
                    // creature may be null, in which case Add drops the Spawns row. The collected
                    // copy below is still returned.
                    JObj cs = Clone(ctx, "creatureSpawner"); string creature = Name(Refl.Get(c, "m_creaturePrefab"));
                    cs["minLevel"] = Refl.I(Refl.Get(c, "m_minLevel"), 1); cs["maxLevel"] = Refl.I(Refl.Get(c, "m_maxLevel"), 1);
                    // These two values pass through Refl.Num rather than a float read with a
                    // default.
                    cs["levelupChance"] = Refl.Num(Refl.Get(c, "m_levelupChance")); cs["respawnMinutes"] = Refl.Num(Refl.Get(c, "m_respawnTimeMinuts"));
                    cs["spawnAtDay"] = Refl.B(Refl.Get(c, "m_spawnAtDay")); cs["spawnAtNight"] = Refl.B(Refl.Get(c, "m_spawnAtNight"));
                    Add(Spawns, creature, cs);
                    // The same data, attributed to the containing object as well as the creature,
                    // since Spawns is keyed by the creature it produces.
                    if (found != null) { JObj csh = Clone(cs, "creatureSpawner"); csh["creature"] = creature; found.Add(csh); }
                    break; }

                case "Procreation": {
                    // Keyed by the offspring. The context identifies the parent, and nothing is
                    // written without a named offspring.
                    object to = Refl.Get(c, "m_offspring"); if (Name(to) != null) Add(Spawns, Name(to), Clone(ctx, "offspring")); break; }

                case "Growup": {
                    // Keyed by the adult prefab, with the growing object as the context's "from".
                    object grown = Refl.Get(c, "m_grownPrefab"); if (Name(grown) != null) { JObj g = Clone(ctx, "growsUpFrom"); g["growTime"] = Refl.Num(Refl.Get(c, "m_growTime")); Add(Spawns, Name(grown), g); } break; }
            }
        }

        // ---- drop and loot tables: say how LIKELY each entry is --------------------------

        // One row per DropTable entry. chanceAny is the chance the entry appears at least once:
        // averaged over every roll count from m_dropMin to m_dropMax and scaled by m_dropChance.
        // With m_oneOfEach the rolls draw distinct entries without replacement; otherwise each
        // roll is an independent weighted pick.
        public static List<KeyValuePair<string, JObj>> DropOdds(object table)
        {
            // Rows follow the table's entry order and skip unnamed entries.
            var rows = new List<KeyValuePair<string, JObj>>();
            List<object> drops = Refl.Enum(Refl.Get(table, "m_drops")).ToList();
            List<string> items = new List<string>(); List<double> weights = new List<double>(); List<object> settings = new List<object>();
            foreach (object d in drops)
            {
                // Unnamed entries are left out of the weights too, so they do not dilute the
                // others' share.
                string item = Refl.UName(Refl.Get(d, "m_item")); if (item == null) continue;
                // A missing weight reads as 1, and a negative weight counts as 0.
                items.Add(item); weights.Add(Math.Max(0f, Refl.F(Refl.Get(d, "m_weight"), 1f))); settings.Add(d);
            }
            // A table with no named entries gives no rows, so callers simply record nothing.
            if (items.Count == 0) return rows;

            // The table-level chance is clamped to [0, 1] and defaults to 1.
            double tableChance = Math.Min(1f, Math.Max(0f, Refl.F(Refl.Get(table, "m_dropChance"), 1f)));
            int rMin = Refl.I(Refl.Get(table, "m_dropMin"), 1), rMax = Refl.I(Refl.Get(table, "m_dropMax"), 1);
            // Inverted bounds collapse to a single roll count, rMin.
            if (rMax < rMin) rMax = rMin;
            bool oneOfEach = Refl.B(Refl.Get(table, "m_oneOfEach"));
            double total = weights.Sum();

            // P(item present | n rolls, table fired), averaged over the possible n.
            double[] present = new double[items.Count];
            // Every roll count from rMin to rMax is weighted equally. For rolls 1 to 3, each count
            // contributes one third.
            for (int n = rMin; n <= rMax; n++)
            {
                // Exact enumeration is used only for oneOfEach tables with up to 14 entries.
                // Larger or ordinary tables use the independent-draw formula.
                double[] pin = oneOfEach && items.Count <= 14 ? ExactOneOfEach(weights, n) : Independent(weights, n);
                for (int i = 0; i < items.Count; i++) present[i] += pin[i] / (rMax - rMin + 1);
            }

            for (int i = 0; i < items.Count; i++)
            {
                JObj row = new JObj();
                row["weight"] = weights[i]; row["totalWeight"] = total;
                row["rollsMin"] = rMin; row["rollsMax"] = rMax;
                row["tableChance"] = tableChance; row["oneOfEach"] = oneOfEach;
                row["stackMin"] = Refl.I(Refl.Get(settings[i], "m_stackMin"), 1);
                row["stackMax"] = Refl.I(Refl.Get(settings[i], "m_stackMax"), 1);
                // dontScale is written only for entries that have that field.
                if (Refl.Has(settings[i], "m_dontScale")) row["dontScale"] = Refl.B(Refl.Get(settings[i], "m_dontScale"));
                // Example with weights 1 and 3, rolls 1 to 2, no oneOfEach and tableChance 0.5.
                // One roll gives 0.25 and 0.75, two rolls give 0.4375 and 0.9375. The averages are
                // 0.34375 and 0.84375, so the rows get 0.171875 and 0.421875.
                row["chanceAny"] = Math.Round(tableChance * Math.Min(1d, present[i]), 6);
                rows.Add(new KeyValuePair<string, JObj>(items[i], row));
            }
            return rows;
        }

        /// <summary>
        /// Used both for ordinary tables and as the fallback for oneOfEach tables with more than 14
        /// entries.
        /// </summary>
        static double[] Independent(List<double> w, int n)
        {
            // P(item appears at least once across n independent weighted draws).
            double[] p = new double[w.Count];
            double total = w.Sum();
            for (int i = 0; i < w.Count; i++)
            {
                // When every weight is zero, the whole chance goes to the first entry.
                double q = total <= 0 ? (i == 0 ? 1d : 0d) : w[i] / total;
                // Zero or negative rolls give 0. Otherwise, for example, q = 0.25 over n = 2 gives
                // 1 − 0.75² = 0.4375.
                p[i] = n <= 0 ? 0d : 1d - Math.Pow(1d - q, n);
            }
            return p;
        }

        // Exact P(X present) after n weighted draws without replacement, tracked as a distribution
        // over bitmasks of the entries already drawn. Exponential in the item count, so DropOdds
        // uses it only for tables of up to 14 entries and falls back to Independent() otherwise.
        public static double[] ExactOneOfEach(List<double> w, int n)
        {
            // The distribution starts with nothing drawn at probability 1. Masks use one bit per
            // entry, which fits in an int at the 14-entry limit DropOdds applies.
            int count = w.Count; var dist = new Dictionary<int, double> { { 0, 1d } }; // bitmask of drawn entries
            for (int draw = 0; draw < n; draw++)
            {
                var next = new Dictionary<int, double>();
                foreach (KeyValuePair<int, double> kv in dist)
                {
                    int taken = kv.Key; double prob = kv.Value;
                    double remaining = 0d; int first = -1;
                    // first ends up as the lowest-index entry not yet drawn, or -1 when every entry
                    // is drawn.
                    for (int i = 0; i < count; i++) if (((taken >> i) & 1) == 0) { remaining += w[i]; if (first < 0) first = i; }
                    // Once every entry is drawn, further draws change nothing and the probability
                    // carries over as it is.
                    if (first < 0)             { Acc(next, taken, prob); continue; }
                    // When only zero-weight entries remain, the lowest-index one is taken with
                    // certainty.
                    if (remaining <= 0d)       { Acc(next, taken | (1 << first), prob); continue; }
                    // Example with weights 1 and 3. Draw one gives masks 01 at 0.25 and 10 at
                    // 0.75. Draw two moves both into 11, so each entry ends at probability 1.
                    for (int i = 0; i < count; i++)
                        if (((taken >> i) & 1) == 0 && w[i] > 0d) Acc(next, taken | (1 << i), prob * w[i] / remaining);
                }
                dist = next;
            }
            var pin = new double[count];
            foreach (KeyValuePair<int, double> kv in dist)
                for (int i = 0; i < count; i++) if (((kv.Key >> i) & 1) != 0) pin[i] += kv.Value;
            return pin;
        }

        /// <summary>
        /// A missing key reads as 0, so probabilities reaching the same mask add up.
        /// </summary>
        static void Acc(Dictionary<int, double> d, int k, double v) { double c; d.TryGetValue(k, out c); d[k] = c + v; }

        // ---- spawns and other world tables that aren't components ------------------------

        public void BuildSpawns()
        {
            // Group Objects / Clutter come from world-generation lists.
            foreach (object list in _r.SpawnLists)
            {
                // The list's own name is stored on every row it produces.
                string listName = Refl.UName(list);
                foreach (object s in Refl.Enum(Refl.Get(list, "m_spawners")))
                {
                    object p = Refl.Get(s, "m_prefab"); if (Name(p) == null) continue;
                    // The spawner's fields come from Ser.Node as a JObj, with m_prefab removed
                    // because the prefab is already the key.
                    JObj sp = (JObj)Ser.Node(s, 2, false); sp.Remove("m_prefab");
                    JObj j = new JObj { { "type", "worldSpawn" }, { "list", listName } };
                    // The fields are flattened into the row after "type" and "list".
                    foreach (KeyValuePair<string, object> kv in sp) j[kv.Key] = kv.Value;
                    Add(Spawns, Name(p), j);
                }
            }
            // World-event spawns.
            foreach (object ev in _r.Events)
            {
                // Each event's spawn entries are keyed by the spawned prefab, with the event's
                // name and biome.
                foreach (object e in Refl.Enum(Refl.Get(ev, "m_spawn")))
                {
                    object p = Refl.Get(e, "m_prefab"); if (Name(p) == null) continue;
                    JObj j = new JObj { { "type", "event" }, { "event", Refl.S(Refl.Get(ev, "m_name")) } };
                    j["biome"] = Refl.S(Refl.Get(ev, "m_biome"));
                    // Unlike world lists, the event spawn settings are nested under "spawn" rather
                    // than flattened.
                    JObj sp = (JObj)Ser.Node(e, 2, false); sp.Remove("m_prefab"); j["spawn"] = sp;
                    Add(Spawns, Name(p), j);
                }
            }

            // Ammo → weapons. Matched on the ammo TYPE string, which is what the game uses.
            Dictionary<string, List<GameObject>> byAmmo = new Dictionary<string, List<GameObject>>();
            // First pass: group ammunition items by their ammo type string.
            foreach (GameObject go in _r.Items.Values)
            {
                object sh = Registry.Shared(go); string at = Refl.S(Refl.Get(sh, "m_ammoType"));
                if (string.IsNullOrEmpty(at)) continue;
                // Only Ammo items are ammunition; other items with an ammo type are weapons that fire it.
                string type = Refl.S(Refl.Get(sh, "m_itemType"));
                if (type == "Ammo" || type == "AmmoNonEquipable") {
                    List<GameObject> l; if (!byAmmo.TryGetValue(at, out l)) byAmmo[at] = l = new List<GameObject>(); l.Add(go); }
            }
            // Second pass: each non-ammo item with an ammo type is a weapon. Every ammo item of
            // that type gets an "ammoFor" use naming the weapon.
            foreach (GameObject go in _r.Items.Values)
            {
                object sh = Registry.Shared(go); string at = Refl.S(Refl.Get(sh, "m_ammoType"));
                string type = Refl.S(Refl.Get(sh, "m_itemType"));
                if (string.IsNullOrEmpty(at) || type == "Ammo" || type == "AmmoNonEquipable") continue;
                // A weapon whose ammo type no ammo item shares produces nothing.
                List<GameObject> l; if (!byAmmo.TryGetValue(at, out l)) continue;
                foreach (GameObject ammo in l) Use(ammo.name, new JObj { { "type", "ammoFor" }, { "weapon", Who(go) }, { "ammoType", at } });
            }
        }

        // ---- generic fallback: any mod asset pointing at a game asset --------------------

        static bool UnityType(Type t) { string a = t.Assembly.GetName().Name; return a.StartsWith("UnityEngine") || a.StartsWith("Unity.") || a == "UnityEngine"; }

        // Recipes, components and prefabs already give the interesting links. This walk catches
        // status effects, ScriptableObjects, listed loot, name/icon lists — anything a mod's data
        // points at that no typed rule above covers — WITHOUT enumerating mod types by name.
        public void ScanReferences(GameObject go)
        {
            if (!go) return;
            // Inactive children are included. If the lookup throws, the prefab contributes
            // nothing.
            Component[] all; try { all = go.GetComponentsInChildren(typeof(MonoBehaviour), true); } catch { return; }
            foreach (Component c in all)
            {
                if (!c) continue;
                Type t = c.GetType();
                // Only components whose type lives outside Unity's assemblies are walked.
                if (UnityType(t)) continue;         // skip Unity's own components
                // Each component gets its own seen set, so an object reached from two components
                // is walked once for each.
                Walk(c, t.Name, 0, go, c, new HashSet<object>(RefEq.I));
            }
        }

        // The same fallback for a ScriptableObject outside any prefab.
        public void ScanReferencesOf(UnityEngine.Object so)
        {
            // With no root prefab, rows name the asset by its name and type in "from".
            if (!so) return;
            Walk(so, so.GetType().Name, 0, null, so, new HashSet<object>(RefEq.I));
        }

        void Walk(object v, string path, int depth, GameObject root, UnityEngine.Object holder, HashSet<object> seen)
        {
            // The depth limit counts field and element steps. A reference found deeper than four
            // steps is never seen.
            if (v == null || depth > 4) return;
            Type vt = v.GetType();
            // Leaf values cannot hold references. Strings return here, so they are never
            // enumerated as characters.
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is System.Delegate) return;

            UnityEngine.Object uo = v as UnityEngine.Object;
            // The holder itself at depth 0 is not recorded; only its fields are walked.
            if (!object.ReferenceEquals(uo, null) && depth > 0)
            {
                if (!uo) return;                    // a destroyed reference is no reference at all
                string key = Origin.KeyOf(uo);
                // Null keys and keys starting with "asset:" are ignored, as are references from a
                // prefab back to itself.
                if (key == null || key.StartsWith("asset:")) return;
                if (root && key == "prefab:" + root.name) return;
                // Only references to mod-owned objects are recorded.
                if (!_o.IsModKey(key)) return;
                JObj j = new JObj();
                j["from"] = root ? Who(root) : new JObj { { "object", holder.name }, { "kind", holder.GetType().Name } };
                // "child" names the object inside the prefab whose component holds the reference.
                if (root && holder is Component cc && cc.gameObject != root) j["child"] = cc.gameObject.name;
                j["path"] = path;
                // Keyed by the target, so Refs answers "what points at this mod object".
                Add(Refs, key, j);
                // The referenced Unity object is not descended into. Only the link itself is
                // recorded.
                return;
            }

            // Only reference types are tracked to break cycles. A boxed value type is a new object
            // each time and could never match.
            if (!vt.IsValueType)
            {
                if (seen.Contains(v)) return; seen.Add(v);
            }

            if (v is IEnumerable en)
            {
                int n = 0;
                // At most 3001 elements per collection are walked, each path tagged with its
                // index.
                foreach (object e in Refl.Enum(v)) { if (n > 3000) break; Walk(e, path + "[" + n + "]", depth + 1, root, holder, seen); n++; }
                return;
            }
            // Don't descend into unity engine objects other than UnityEngine.Object references themselves.
            if (depth > 0 && UnityType(vt)) return;

            // Declared fields are read class by class up the hierarchy, stopping at object or at
            // the first Unity base type.
            for (Type t = vt; t != null && t != typeof(object) && !UnityType(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Compiler backing fields and statics are skipped.
                    if (f.Name.StartsWith("<") || f.IsStatic) continue;
                    // Non-public fields count only with SerializeField, which follows the rule
                    // Unity uses for serialized data.
                    if (!f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), true).Length == 0) continue;
                    Type ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                    // A field whose read throws is skipped rather than aborting the walk.
                    object val; try { val = f.GetValue(v); } catch { continue; }
                    Walk(val, path + "." + f.Name, depth + 1, root, holder, seen);
                }
            }
        }
    }
}
