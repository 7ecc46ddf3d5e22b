/*
 * Exercises Registry, DataIndex, Dumper and Loc against a prepared vanilla world that a shared
 * Lazy starts once, with the player spawned, before any test reads it. Registry.Collect gathers
 * the world's content. A DataIndex built from it with an empty mod list answers where items come
 * from (Sources) and what they are used for (Uses), keyed by prefab name and told apart by a
 * "type" field. Other tests check the drop odds arithmetic, that a dump clears stale JSON, and the
 * order in which Loc picks translated text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WikiDumpMods.Tests
{
    /// <summary>The plugin's own classes on the stand-in's vanilla world, started once.</summary>
    public class WorldTests
    {
        /// <summary>
        /// Static and lazy, so the world is started and the player spawned at most once for the
        /// whole class, whichever test touches it first.
        /// </summary>
        static readonly Lazy<bool> Started = new Lazy<bool>(() => { VanillaWorld.Start(); VanillaWorld.SpawnPlayer(); return true; });

        /// <summary>
        /// Reading Started.Value here guarantees the world exists before Registry.Collect walks it.
        /// </summary>
        static Registry Collect() { Assert.True(Started.Value); return Registry.Collect(); }

        static DataIndex Index(Registry r)
        {
            // The index is built with no mods and a fresh Loc. Recipes, prefabs and spawns are
            // then built before any test reads Sources or Uses or calls ScanContainer.
            var ix = new DataIndex(r, new Origin(new List<ModEntry>()), new Loc());
            ix.BuildRecipes();
            ix.BuildPrefabs();
            ix.BuildSpawns();
            return ix;
        }

        static IEnumerable<JObj> Rows(Dictionary<string, JArr> d, string key, string type)
        {
            JArr a;
            // A missing key gives an empty sequence rather than throwing, so Assert.Empty passes
            // and Single fails with a clear count.
            return d.TryGetValue(key, out a) ? a.Cast<JObj>().Where(j => (string)j["type"] == type) : new JObj[0];
        }

        [Fact]
        public void Registry_finds_the_worlds_content_and_duplicate_names()
        {
            var r = Collect();
            Assert.Empty(r.Problems);
            Assert.Subset(new HashSet<string>(r.Items.Keys), new HashSet<string> { "Wood", "KnifeFlint", "Bow", "ArrowWood", "Hammer" });
            Assert.Equal(new[] { "Hammer" }, r.PieceTools["woodwall"]);
            // woodwall is known as a prefab yet is absent from the networked set.
            Assert.True(r.Prefabs.ContainsKey("woodwall") && !r.Networked.Contains("woodwall"));
            Assert.Equal(new[] { "Recipe_KnifeFlint", "Recipe_Bow", "Recipe_ArrowWood", "Recipe_Hammer" }, r.Recipes.Select(x => ((UnityEngine.Object)x).name));
            Assert.Equal("Rested", ((UnityEngine.Object)r.StatusEffects.Single()).name);
            Assert.Equal("AbandonedHouse", ((ZoneSystem.ZoneLocation)r.Locations.Single()).m_prefabName);
            Assert.Single(r.Rooms);
            Assert.Contains(r.SpawnLists, l => ((SpawnSystemList)l).m_spawners.Any(s => s.m_name == "Boars"));
            Assert.Equal("boars", ((RandomEvent)r.Events.Single()).m_name);
            Assert.Empty(r.DuplicatePrefabs);

            // A second prefab named Wood is enough for Collect to report that name as a duplicate.
            var twin = new GameObject("Wood");
            ZNetScene.instance.m_prefabs.Add(twin);
            // The finally removes the twin because the world is shared by every test in the class.
            try { Assert.Equal(new[] { "Wood" }, Registry.Collect().DuplicatePrefabs); }
            finally { ZNetScene.instance.m_prefabs.Remove(twin); }
        }

        [Fact]
        public void A_recipe_gives_a_craft_source_and_a_use_for_each_requirement()
        {
            var ix = Index(Collect());
            var craft = Rows(ix.Sources, "KnifeFlint", "craft").Single();
            Assert.Equal("piece_workbench", ((JObj)craft["station"])["prefab"]);
            // Requirements keep the recipe's order, and each amount is printed as given, so this
            // reads Wood 2 then Stone 4.
            Assert.Equal(new[] { "Wood:2", "Stone:4" }, ((JArr)craft["requirements"]).Cast<JObj>().Select(q => q["prefab"] + ":" + q["amount"]));
            foreach (string ing in new[] { "Wood", "Stone" })
                Assert.Contains(Rows(ix.Uses, ing, "ingredient"), u => (string)u["recipe"] == "Recipe_KnifeFlint" && (string)((JObj)u["result"])["prefab"] == "KnifeFlint");
        }

        [Fact]
        public void Drops_food_conversions_and_ammo_are_indexed()
        {
            var ix = Index(Collect());
            var meat = Rows(ix.Sources, "RawMeat", "creatureDrop").Single();
            // Boar drops RawMeat always (chance 1) in a count of 1 to 2.
            Assert.Equal(("Boar", 1f, 1, 2), ((string)((JObj)meat["from"])["prefab"], (float)meat["chance"], (int)meat["min"], (int)meat["max"]));
            Assert.Equal(0.5f, (float)Rows(ix.Sources, "LeatherScraps", "creatureDrop").Single()["chance"]);
            var food = Rows(ix.Uses, "Raspberry", "creatureFood").Single();
            // A creature food row also records whether the eater can be tamed.
            Assert.Equal(("Boar", true), ((string)((JObj)food["creature"])["prefab"], (bool)food["tameable"]));

            var cook = Rows(ix.Sources, "CookedMeat", "conversion").Single();
            // Cooking RawMeat at the cooking station yields CookedMeat after 25 seconds.
            Assert.Equal(("piece_cookingstation", "RawMeat", 25.0), ((string)((JObj)cook["station"])["prefab"], (string)((JObj)cook["input"])["prefab"], (double)cook["cookTime"]));
            Assert.Single(Rows(ix.Uses, "RawMeat", "conversionInput"));
            Assert.Single(Rows(ix.Uses, "Wood", "fuel"));

            // Both arrow types point at the Bow as their weapon.
            foreach (string ammo in new[] { "ArrowWood", "ArrowFlint" })
                Assert.Equal(new[] { "Bow" }, Rows(ix.Uses, ammo, "ammoFor").Select(u => (string)((JObj)u["weapon"])["prefab"]));
            // The Bow itself is never listed as ammo.
            Assert.Empty(Rows(ix.Uses, "Bow", "ammoFor"));
        }

        [Fact]
        public void Drop_tables_give_the_chance_of_each_entry_and_random_spawns_multiply_to_the_root()
        {
            var r = Collect();
            var ix = Index(r);
            var house = ((ZoneSystem.ZoneLocation)r.Locations.Single()).m_prefab;
            house.Load();
            JArr found;
            // The location prefab is an asset that must be loaded before scanning and released
            // afterwards, even if the scan throws.
            try { found = ix.ScanContainer(house.Asset, new JObj { { "location", "AbandonedHouse" } }); }
            finally { house.Release(); }
            // One of each, one or two rolls from weights 1 and 2: (1/3 + 1) / 2 and (2/3 + 1) / 2.
            var rows = found.Cast<JObj>().Where(f => (string)f["type"] == "dropTable").ToDictionary(f => (string)f["item"]);
            // (1/3 + 1) / 2 = 0.6666…, which the index rounds to six places.
            Assert.Equal(0.666667, (double)rows["Wood"]["chanceAny"]);
            // (2/3 + 1) / 2 = 0.8333…, again rounded to six places.
            Assert.Equal(0.833333, (double)rows["Resin"]["chanceAny"]);
            // The house's own RandomSpawn halves the chance that the container exists at all.
            Assert.Equal(0.5f, (float)rows["Wood"]["presenceChance"]);

            // Independent rolls: two picks from weights 1 and 3, in a table that fires half the time.
            var table = new DropTable { m_dropMin = 2, m_dropMax = 2, m_dropChance = 0.5f };
            table.m_drops.Add(new DropTable.DropData { m_item = r.Items["Wood"], m_weight = 1f });
            table.m_drops.Add(new DropTable.DropData { m_item = r.Items["Stone"], m_weight = 3f });
            var odds = DataIndex.DropOdds(table).ToDictionary(kv => kv.Key, kv => (double)kv.Value["chanceAny"]);
            // Wood misses a single pick with chance 3/4. Both picks miss with 0.5625, so it shows
            // up with 0.4375, which times the 0.5 fire chance is 0.21875.
            Assert.Equal(0.5 * (1 - 0.75 * 0.75), odds["Wood"]);
            // Stone misses a pick with chance 1/4. Both picks miss with 0.0625, so it shows up
            // with 0.9375, which halved is 0.46875.
            Assert.Equal(0.5 * (1 - 0.25 * 0.25), odds["Stone"]);

            // Only the RandomSpawns from the component up to the scanned root count: 50% x 40%.
            var outer = new GameObject("outer");
            // outer lies above the scanned root, so its 10% is ignored.
            outer.AddComponent<RandomSpawn>().m_chance = 10f;
            var root = new GameObject("root"); root.transform.parent = outer.transform;
            var mid = new GameObject("mid"); mid.transform.parent = root.transform; mid.AddComponent<RandomSpawn>().m_chance = 50f;
            var inner = new GameObject("inner"); inner.transform.parent = mid.transform; inner.AddComponent<RandomSpawn>().m_chance = 40f;
            inner.AddComponent<Container>().m_defaultItems = table;
            var nested = ix.ScanContainer(root, new JObj { { "location", "test" } }).Cast<JObj>().First();
            // Only mid (50%) and inner (40%) count, giving 0.5 × 0.4 = 0.2, compared to five
            // decimal places.
            Assert.Equal(0.2f, (float)nested["presenceChance"], 5);
        }

        [Fact]
        public void A_dump_with_no_baseline_path_clears_the_earlier_json_files()
        {
            Assert.True(Started.Value);
            // A fresh folder under the temp path keeps this run apart from other output.
            string dir = Path.Combine(Path.GetTempPath(), "out-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "items.json"), "[]");
            // With no baseline path, the first step of the Run enumerator already removes the old
            // JSON. MoveNext returning true means further steps remain.
            Assert.True(new Dumper(new DumpOptions { OutDir = dir }, new List<ModEntry>(), null, null).Run().MoveNext());
            Assert.False(File.Exists(Path.Combine(dir, "items.json")));
        }

        [Fact]
        public void Loc_ranks_config_text_then_the_game_then_pack_text_then_the_captured_table()
        {
            string cfg = Path.Combine(Path.GetTempPath(), "loc-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(cfg, "plugins", "Mod");
            Directory.CreateDirectory(Path.Combine(folder, "Translations", "English"));
            File.WriteAllText(Path.Combine(cfg, "English.yml"), "tok_a: From config\n");
            File.WriteAllText(Path.Combine(folder, "Translations", "English", "mod.yml"), "tok_a: Folder A\ntok_b: Folder B\ntok_c: Folder C\n");
            var texts = new ModTexts(new[] { "English", "Ukrainian" });
            // The first pass reads the mod's Translations folder against a config path that does
            // not exist. The second reads only the config folder's English.yml.
            texts.Collect(new List<ModEntry> { new ModEntry { Guid = "mod", Folder = folder } }, Path.Combine(cfg, "none"), null);
            texts.Collect(new List<ModEntry>(), cfg, Path.Combine(cfg, "plugins"));

            var loc = new Loc { Mod = texts };
            loc.Capture("English");
            loc.Tables["English"]["tok_d"] = "Captured D";
            loc.Tables["English"]["tok_c"] = "Captured C";
            // tok_e resolves to null, as if the game had no text for it.
            loc.Resolved["English"] = new Dictionary<string, string> { { "tok_a", "Game A" }, { "tok_b", "Game B" }, { "tok_e", null } };
            string source;
            // Config text outranks the game's own, even though the game also has tok_a.
            Assert.Equal(("From config", "config:English.yml"), (loc.Word("tok_a", "English", out source), source));
            // The game outranks the mod folder's "Folder B".
            Assert.Equal(("Game B", "game"), (loc.Word("tok_b", "English", out source), source));
            // The folder outranks the captured "Captured C".
            Assert.Equal(("Folder C", "folder:mod/Translations/English/mod.yml"), (loc.Word("tok_c", "English", out source), source));
            // The captured table is the last resort, reported as vanilla.
            Assert.Equal(("Captured D", "vanilla"), (loc.Word("tok_d", "English", out source), source));
            // item_wood is set by none of the lines above yet still yields Wood.
            Assert.Equal("Wood", loc.Word("item_wood", "English", out source));

            // Ukrainian has no text for tok_a, so the whole string is null.
            Assert.Null(loc.Text("$tok_a", "Ukrainian"));
            // An unknown token stays as written once another token in the string resolves.
            Assert.Equal("Game B and $tok_x", loc.Text("$tok_b and $tok_x", "English"));
            // When no token resolves, counting tok_e's null, Text returns null.
            Assert.Null(loc.Text("$tok_x $tok_e", "English"));
            // A string with no tokens passes through unchanged.
            Assert.Equal("plain", loc.Text("plain", "English"));
        }
    }
}
