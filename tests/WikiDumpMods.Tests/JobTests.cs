/*
 * Drives the whole plugin end to end by starting the example host as a separate process over one
 * temporary game folder. The tests then read the JSON files the plugin wrote. xUnit builds the
 * ModdedDumps fixture once for the class, so its three game runs happen once, in a fixed order.
 * Each run needs the configuration and plugins that the previous steps leave behind. Most tests
 * read the copy of the second run's output kept in Mods. The baseline and IncludeVanilla tests
 * read the game's own output folder, which the third run overwrites.
 */
using System;
using System.IO;
using System.Linq;
using StbImageSharp;
using Xunit;

namespace WikiDumpMods.Tests
{
    /// <summary>
    /// One game folder: a baseline from the automatic dump with only the plugin and Jotunn, then
    /// the test mod installed and a hotkey dump (kept in Mods), then one with IncludeVanilla.
    /// </summary>
    public sealed class ModdedDumps
    {
        /// <summary>
        /// The test mod's plugin id, which appears with version 1.2.3 in the manifest's plugin
        /// list.
        /// </summary>
        public const string Guid = "test.wikidump.testmod";
        public readonly string Game, Mods, BaselinePrinted, BaselineManifest, ModsPrinted;

        public ModdedDumps()
        {
            // Plugin and Jotunn only; the test mod is left out so the first run sees a vanilla
            // game.
            Game = Start.NewGame(true, false);
            // Each setting is written to the .cfg before the run that should see it, since every
            // run is a fresh process.
            Start.SetConfig(Game, "General", "DelaySeconds", "0.2");
            // With waitFor set, Run types nothing and waits up to 90 seconds for the message. It
            // then closes input and waits for exit.
            BaselinePrinted = Start.Run(Game, "WikiDumpMods: збережено ванільний еталон in");
            BaselineManifest = File.ReadAllText(Start.Out(Game, "manifest.json"));
            Start.InstallTestMod(Game);
            // With AutoDump off, the second run's dump comes from the typed F11 before quit.
            Start.SetConfig(Game, "General", "AutoDump", "false");
            // With waitFor null, the keys are typed at once and Run only waits for the process to
            // exit.
            ModsPrinted = Start.Run(Game, null, "F11", "quit");
            // The third run writes into the same output folder, so the second run's files are
            // copied out first. They keep their relative layout.
            Mods = Path.Combine(Path.GetTempPath(), "wikidump-mods-" + System.Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(Start.Out(Game), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Mods, Path.GetRelativePath(Start.Out(Game), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Start.SetConfig(Game, "Content", "IncludeVanilla", "true");
            Start.Run(Game, null, "F11", "quit");
        }

        /// <summary>
        /// Parses a file of the copied second-run output, given by its path relative to Mods.
        /// </summary>
        public object Read(string rel) { return JsonParse.Parse(File.ReadAllText(Path.Combine(Mods, rel))); }

        /// <summary>
        /// Single throws unless exactly one object in the array has that value under key, so a
        /// duplicate entry fails the test.
        /// </summary>
        internal JObj Entry(string rel, string key, string value) { return ((JArr)Read(rel)).Cast<JObj>().Single(o => (string)o[key] == value); }
    }

    /// <summary>
    /// IClassFixture shares one ModdedDumps instance across every test here, so the game folder is
    /// built once.
    /// </summary>
    public class JobTests : IClassFixture<ModdedDumps>
    {
        const string Guid = ModdedDumps.Guid;
        readonly ModdedDumps _d;

        public JobTests(ModdedDumps d) { _d = d; }

        /// <summary>
        /// Follows each key into nested objects, casting at every step. With no keys, it only
        /// casts.
        /// </summary>
        static JObj O(object o, params string[] path) { foreach (string p in path) o = ((JObj)o)[p]; return (JObj)o; }

        [Fact]
        public void Baseline_the_automatic_dump_with_only_the_plugin_writes_the_vanilla_keys()
        {
            Assert.Contains("[MessageHud Center] WikiDumpMods: збережено ванільний еталон", _d.BaselinePrinted);
            Assert.Equal("vanilla-baseline", ((JObj)JsonParse.Parse(_d.BaselineManifest))["mode"]);
            var b = Baseline.Load(Start.Out(_d.Game, "vanilla_baseline.jsonl.gz"));
            Assert.Subset(b.Keys, new System.Collections.Generic.HashSet<string> { "prefab:Wood", "prefab:woodwall", "recipe:Recipe_KnifeFlint", "se:Rested", "loc:AbandonedHouse", "event:boars" });
            // The baseline was saved before the test mod was installed, so no key may come from
            // it.
            Assert.DoesNotContain(b.Keys, k => k.Contains("Test"));
            // Fingerprint values are text, and this "0.5" is the vanilla side of the change
            // checked in the vanilla changes test.
            Assert.Contains(b.EachFingerprint(), kv => kv.Key == "item:KnifeFlint" && kv.Value["m_weight"] == "0.5");
        }

        [Fact]
        public void Hotkey_dump_in_mods_mode_writes_its_manifest()
        {
            var m = (JObj)_d.Read("manifest.json");
            Assert.Equal("mods", m["mode"]);
            // The expected list is "guid version" strings in alphabetical order of guid.
            Assert.Equal(new object[] { "com.jotunn.jotunn 2.20.0", Guid + " 1.2.3", "ua.dalnotec.wikidumpmods 1.0.4" }, (JArr)m["plugins"]);
            // JsonParse returns every number as a double, so counts are compared as 2.0 and 1.0.
            Assert.Equal((2.0, 2.0, 1.0, 1.0, 1.0), ((double)O(m, "counts")["items"], (double)O(m, "counts")["pieces"], (double)O(m, "counts")["creatures"], (double)O(m, "counts")["statusEffects"], (double)O(m, "counts")["recipes"]));
            Assert.Equal(new object[] { "English", "Ukrainian" }, (JArr)m["languages"]);
            // Two YAML files from the mod's folder come first, then one embedded JSON resource
            // from its assembly.
            Assert.Equal(new[] { "folder:" + Guid + "/Translations/English/testmod.yml", "folder:" + Guid + "/Translations/Ukrainian/testmod.yml", "embedded:" + Guid + "/TestMod.Translations.English.json" },
                ((JArr)m["translationSources"]).Cast<JObj>().Select(s => (string)s["source"]));
            // The manifest records the baseline's path in the game's output folder, not in the
            // Mods copy.
            Assert.Equal(Start.Out(_d.Game, "vanilla_baseline.jsonl.gz"), O(m, "baseline")["path"]);
            Assert.Empty((JArr)m["errors"]);
            // Carriage returns are dropped first so the check holds on output with Windows line
            // endings.
            Assert.Contains("[MessageHud Center] WikiDumpMods: готово\n", _d.ModsPrinted.Replace("\r", ""));
        }

        [Fact]
        public void Origin_names_the_test_mod_for_each_of_its_objects_by_the_signal_that_says_so()
        {
            var o = (JObj)_d.Read("origin.json");
            var modded = O(o, "modded");
            // The expected keys of modded are listed sorted by ordinal order.
            Assert.Equal(new[] { "prefab:TestArrow", "prefab:TestBeast", "prefab:TestPiece", "prefab:TestSword", "recipe:Recipe_TestSword", "se:SE_TestBuff" }, modded.Select(kv => kv.Key));
            Assert.All(modded, kv => Assert.Equal(Guid, O(kv.Value)["mod"]));
            // Each modded key must hold exactly one not-in-vanilla-baseline signal, alongside its
            // specific one.
            Assert.All(modded, kv => Assert.Single((JArr)O(kv.Value)["signals"], x => (string)x == "not-in-vanilla-baseline"));
            // Each pair is the kind of evidence expected for that key, suffixed with the owning
            // guid in parentheses.
            foreach (var (key, signal) in new[] { ("prefab:TestArrow", "jotunn.Items"), ("prefab:TestBeast", "manager:TestMod.Manager.Creatures.Entries"), ("prefab:TestPiece", "bundle:testmod_assets"), ("prefab:TestSword", "type:component"), ("se:SE_TestBuff", "type:SE_TestBuff"), ("recipe:Recipe_TestSword", "name-match") })
                Assert.Contains(signal + "(" + Guid + ")", (JArr)O(modded, key)["signals"]);
            var bundle = ((JArr)o["bundles"]).Cast<JObj>().Single();
            Assert.Equal(("testmod_assets", Guid), ((string)bundle["name"], (string)bundle["mod"]));
        }

        [Fact]
        public void Items_hold_names_stats_costs_sources_uses_effects_tooltips_and_icons()
        {
            var s = _d.Entry("items.json", "prefab", "TestSword");
            Assert.Equal(("Test sword", "Тестовий меч"), ((string)O(s, "names")["English"], (string)O(s, "names")["Ukrainian"]));
            // The slash damage per quality level rises from 20 to 25 to 30.
            Assert.Equal(new object[] { 20.0, 25.0, 30.0 }, ((JArr)s["perQuality"]).Cast<JObj>().Select(q => O(q, "damage")["slash"]));
            var perQ = (JArr)((JObj)((JArr)s["recipes"])[0])["perQuality"];
            // Each cost is joined as prefab:amount. The first level's Wood:5,Resin:3 equals the
            // recipe's requirements checked in the recipe test.
            Assert.Equal(new[] { "Wood:5,Resin:3", "Wood:2,Resin:1", "Wood:4,Resin:2" }, perQ.Cast<JObj>().Select(q => string.Join(",", ((JArr)q["cost"]).Cast<JObj>().Select(c => c["prefab"] + ":" + c["amount"]))));
            var obtain = ((JArr)s["obtain"]).Cast<JObj>().ToList();
            // The 0.25 chance matches TestBeast's drop list in the creature test.
            Assert.Contains(obtain, r => (string)r["type"] == "creatureDrop" && (string)O(r, "from")["prefab"] == "TestBeast" && (double)r["chance"] == 0.25);
            // The 0.5 presence chance matches the AbandonedHouse contents in the world test.
            Assert.Contains(obtain, r => (string)r["type"] == "dropTable" && (string)O(r, "in")["location"] == "AbandonedHouse" && (double)r["presenceChance"] == 0.5);
            Assert.Contains(((JArr)s["usedIn"]).Cast<JObj>(), u => (string)u["type"] == "buildMaterial" && (string)O(u, "piece")["prefab"] == "TestPiece");
            Assert.Equal("SE_TestBuff", O(s, "statusEffects")["equipStatusEffect"]);
            // Tooltips are keyed by language and then by the quality level as text.
            Assert.Contains("Якість: 3", (string)O(s, "tooltips", "Ukrainian")["3"]);
            Assert.Contains("Slash: 25", (string)O(s, "tooltips", "English")["2"]);
            // Icon paths are relative to the output root, here the Mods copy.
            Assert.True(File.Exists(Path.Combine(_d.Mods, (string)((JArr)s["icons"]).Single())));
        }

        [Fact]
        public void Pieces_list_the_mods_piece_and_the_workbench_that_crafts_its_item()
        {
            var p = _d.Entry("pieces.json", "prefab", "TestPiece");
            Assert.Equal((Guid, "Test piece"), ((string)p["mod"], (string)O(p, "names")["English"]));
            Assert.Equal(new object[] { "Hammer" }, ((JArr)p["builtWith"]).Cast<JObj>().Select(w => w["prefab"]));
            var bench = _d.Entry("pieces.json", "prefab", "piece_workbench");
            // The workbench is vanilla, but it is the station of Recipe_TestSword, so it is listed
            // with this flag.
            Assert.Equal(true, bench["vanillaWithModdedLinks"]);
            Assert.Contains(((JArr)bench["craftsHere"]).Cast<JObj>(), c => (string)c["item"] == "TestSword");
        }

        [Fact]
        public void Creatures_hold_the_mods_creature_with_drops_spawns_and_food()
        {
            var c = _d.Entry("creatures.json", "prefab", "TestBeast");
            // Concatenating a double 1.0 with a string gives "1", which is why the meat's chance
            // reads "RawMeat:1".
            Assert.Equal(new[] { "TestSword:0.25", "RawMeat:1" }, ((JArr)c["drops"]).Cast<JObj>().Select(d => d["item"] + ":" + d["chance"]));
            Assert.Contains(((JArr)c["spawns"]).Cast<JObj>(), s => (string)s["type"] == "worldSpawn" && (string)s["m_name"] == "TestBeasts");
            Assert.Equal(new object[] { "Raspberry" }, ((JArr)c["eats"]).Cast<JObj>().Select(e => e["prefab"]));
        }

        [Fact]
        public void Status_effects_and_recipes_hold_the_mods_entries()
        {
            var se = _d.Entry("status_effects.json", "name", "SE_TestBuff");
            // SE_TestBuff must be used by exactly one prefab, the sword's equip effect.
            var by = ((JArr)se["usedBy"]).Cast<JObj>().Single();
            Assert.Equal(("TestSword", "equipStatusEffect"), ((string)by["prefab"], (string)by["as"]));
            Assert.Equal("Ти відчуваєш перевірку.\nТривалість: 60s", O(se, "tooltips")["Ukrainian"]);
            var r = _d.Entry("recipes.json", "name", "Recipe_TestSword");
            Assert.Equal(("piece_workbench", "TestSword"), ((string)O(r, "station")["prefab"], (string)O(r, "result")["prefab"]));
            Assert.Equal(new[] { "Wood:5", "Resin:3" }, ((JArr)r["requirements"]).Cast<JObj>().Select(q => q["prefab"] + ":" + q["amount"]));
        }

        [Fact]
        public void World_lists_the_creatures_spawns_and_the_location_that_holds_the_item()
        {
            var w = (JObj)_d.Read("world.json");
            // Only the test mod's creature appears, so vanilla spawns are left out of mods mode.
            Assert.Equal(new[] { "TestBeast" }, O(w, "spawnsByCreature").Select(kv => kv.Key));
            // Exactly one location, the one whose drop table holds the sword.
            var house = ((JArr)w["locations"]).Cast<JObj>().Single();
            Assert.Equal("AbandonedHouse", house["name"]);
            var held = ((JArr)house["contents"]).Cast<JObj>().Single();
            Assert.Equal(("TestSword", 0.5), ((string)held["item"], (double)held["presenceChance"]));
        }

        [Fact]
        public void Vanilla_items_linked_show_the_material_the_mods_recipe_uses()
        {
            var wood = _d.Entry("vanilla_items_linked.json", "prefab", "Wood");
            Assert.Contains(((JArr)wood["newUses"]).Cast<JObj>(), u => (string)u["recipe"] == "Recipe_TestSword");
        }

        [Fact]
        public void Vanilla_changes_hold_the_one_value_the_mod_changed()
        {
            // Exactly one vanilla key changed, with exactly one changed path.
            var changed = ((JArr)((JObj)_d.Read("vanilla_changes.json"))["changed"]).Cast<JObj>().Single();
            Assert.Equal("item:KnifeFlint", changed["key"]);
            var c = ((JArr)changed["changes"]).Cast<JObj>().Single();
            // The vanilla 0.5 is the baseline fingerprint value checked in the baseline test, now
            // 0.8 with the mod installed.
            Assert.Equal(("m_weight", 0.5, 0.8), ((string)c["path"], (double)c["vanilla"], (double)c["now"]));
        }

        [Fact]
        public void References_and_raw_components_point_at_the_mods_objects()
        {
            var refs = (JArr)((JObj)_d.Read("references.json"))["prefab:TestSword"];
            // The path names the field holding the reference, down to the list index.
            Assert.Contains(refs.Cast<JObj>(), r => (string)O(r, "from")["prefab"] == "TestBeast" && (string)r["path"] == "CharacterDrop.m_drops[0].m_prefab");
            // Raw component data is keyed by prefab name, then by component type name.
            var raw = O(_d.Read("raw/" + Guid + ".json"), "TestSword");
            Assert.Equal(2.0, O(raw, "SwordGlow")["m_intensity"]);
            Assert.Equal(20.0, O(raw, "ItemDrop", "m_itemData", "m_shared", "m_damages")["m_slash"]);
        }

        [Fact]
        public void Localization_writes_tables_the_mods_rows_and_its_missing_token()
        {
            Assert.Equal("Деревина", O(_d.Read("localization/Ukrainian.json"))["item_wood"]);
            var rows = (JObj)_d.Read("localization/mod_" + Guid + ".json");
            Assert.Equal(("Test arrow", "Тестова стріла"), ((string)O(rows, "item_testarrow")["English"], (string)O(rows, "item_testarrow")["Ukrainian"]));
            // Each language of a row keeps its source: English from the embedded file and
            // Ukrainian from Jotunn.
            Assert.Equal(("embedded:" + Guid + "/TestMod.Translations.English.json", "jotunn:" + Guid), ((string)O(rows, "item_testarrow", "source")["English"], (string)O(rows, "item_testarrow", "source")["Ukrainian"]));
            var missing = (JObj)_d.Read("localization/missing_translations.json");
            // enemy_testbeast has no Ukrainian text, and English has no missing tokens at all, so
            // it is absent.
            Assert.Equal(new object[] { "enemy_testbeast" }, (JArr)O(missing, Guid, "Ukrainian")["noText"]);
            Assert.False(O(missing, Guid).Has("English"));
        }

        [Fact]
        public void Icons_are_the_mods_sprites_and_its_icon()
        {
            string dir = Path.Combine(_d.Mods, "icons", Guid);
            var sword = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, "items", "TestSword.png")), ColorComponents.RedGreenBlueAlpha);
            // The sword's PNG has the size of its sprite region, 8 by 4.
            Assert.Equal((8, 4), (sword.Width, sword.Height));
            // The top row of the sword's region: red 0.8, green 0.75, blue rising by 1/8 a column.
            Assert.InRange(sword.Data[0], 203, 205);
            // 0.8 * 255 = 204 and 0.75 * 255 = 191.25. Each range allows one step of rounding.
            Assert.InRange(sword.Data[1], 190, 192);
            // Byte 30 is column 7's blue: 7/8 * 255 ≈ 223.
            Assert.InRange(sword.Data[7 * 4 + 2], 222, 224);
            Assert.True(File.Exists(Path.Combine(dir, "pieces", "TestPiece.png")) && File.Exists(Path.Combine(dir, "status", "SE_TestBuff.png")));
            // The mod's own icon is copied byte for byte, not re-encoded.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Start.Plugins(_d.Game, "TestMod"), "icon.png")), File.ReadAllBytes(Path.Combine(dir, "mod_icon.png")));
        }

        [Fact]
        public void Mods_hold_the_mods_package_config_bundles_patches_content_and_statics()
        {
            var m = ((JArr)((JObj)_d.Read("mods.json"))["mods"]).Cast<JObj>().Single(x => (string)x["guid"] == Guid);
            Assert.Equal(("1.2.3", "TestMod"), ((string)O(m, "thunderstore")["version_number"], (string)m["folder"]));
            Assert.StartsWith("# TestMod", (string)m["readme"]);
            Assert.StartsWith("## 1.2.3", (string)m["changelog"]);
            var power = ((JArr)m["config"]).Cast<JObj>().Single(c => (string)c["key"] == "Power");
            // The default is 5, and acceptable keeps the range line as text.
            Assert.Equal((5.0, "# Acceptable value range: From 1 to 10"), ((double)power["default"], (string)power["acceptable"]));
            Assert.Equal(new object[] { "testmod_assets" }, (JArr)m["assetBundles"]);
            // Each Harmony patch is given as its target method and patch kind.
            Assert.Equal(new[] { "ObjectDB.Awake Postfix" }, ((JArr)m["harmonyPatches"]).Cast<JObj>().Select(p => p["target"] + " " + p["kind"]));
            Assert.Equal(new object[] { "TestSword", "TestArrow" }, (JArr)O(m, "content")["items"]);
            Assert.True(O(m, "staticData").Has("TestMod.Manager.Creatures.loadedTexts"));
            // The per-mod file lists the mod's creatures apart from mods.json.
            Assert.Equal(new object[] { "TestBeast" }, (JArr)O(_d.Read("mods/" + Guid + ".json"))["creatures"]);
        }

        /// <summary>
        /// Reads the game's own output folder, which holds the third run's dump made with
        /// IncludeVanilla on.
        /// </summary>
        [Fact]
        public void Include_vanilla_dumps_vanilla_items_too()
        {
            var items = ((JArr)JsonParse.Parse(File.ReadAllText(Start.Out(_d.Game, "items.json")))).Cast<JObj>().ToList();
            // The indexer returns null for a missing key, so Wood passes with mod absent or null.
            Assert.Contains(items, i => (string)i["prefab"] == "Wood" && i["mod"] == null);
            Assert.Contains(items, i => (string)i["prefab"] == "TestSword" && (string)i["mod"] == Guid);
            Assert.Equal(true, ((JObj)JsonParse.Parse(File.ReadAllText(Start.Out(_d.Game, "manifest.json"))))["includeVanilla"]);
        }
    }
}
