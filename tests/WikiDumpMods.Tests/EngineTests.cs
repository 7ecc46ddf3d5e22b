/*
 * Exercises the engine's parts directly, without starting a game process. Icons cuts sprite
 * regions out of an atlas texture into PNG files, and the tests read those files back with
 * StbImageSharp and compare them pixel by pixel with the atlas. Origin decides whether a
 * registered key is vanilla, a mod's, or vanilla replaced by a mod. It weighs signals such as a
 * run-time instance ID, the baseline's keys, loaded bundles and the assembly a class is declared
 * in. Each test builds its own atlas, temporary folder, baseline and Origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using UnityEngine;
using Xunit;

namespace WikiDumpMods.Tests
{
    public class IconTests
    {
        // Each pixel of the atlas has its own colour.
        static Texture2D Atlas()
        {
            // Red is x/16 and green is y/8 + 0.1, so a shifted or flipped region shows up at once.
            // For example, pixel (10, 2) is (0.625, 0.35, 0.5).
            var atlas = new Texture2D(16, 8);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 16; x++) atlas.SetPixel(x, y, new Color(x / 16f, y / 8f + 0.1f, 0.5f, 1f));
            return atlas;
        }

        /// <summary>
        /// The rect is in atlas pixels, counted from the texture's bottom-left corner as Unity
        /// does. The pivot sits at the sprite's centre.
        /// </summary>
        static Sprite Sprite(Texture2D atlas, int x, int y, int w, int h)
        {
            return UnityEngine.Sprite.Create(atlas, new Rect(x, y, w, h), new Vector2(0.5f, 0.5f));
        }

        [Fact]
        public void Each_sprite_of_an_atlas_is_saved_as_its_own_region_in_each_colour_mode()
        {
            var atlas = Atlas();
            // The second sprite starts at (10, 2) rather than the origin, so an offset that
            // ignores the rect's position fails the pixel check.
            var sprites = new[] { Sprite(atlas, 0, 0, 8, 8), Sprite(atlas, 10, 2, 4, 3) };
            string dir = Path.Combine(Path.GetTempPath(), "icons-" + Guid.NewGuid().ToString("N"));
            // Each mode gets its own Icons instance and its own subfolder of names, so no save is
            // treated as a reuse of an earlier mode's file.
            foreach (string mode in new[] { "LinearToSRGB", "Linear", "sRGB" })
                using (var icons = new Icons(mode))
                {
                    Assert.True(icons.Ready);
                    for (int i = 0; i < sprites.Length; i++)
                    {
                        var r = sprites[i].rect;
                        // Save returns the path relative to dir, and the test combines it with dir
                        // again to open the written PNG.
                        string rel = icons.Save(sprites[i], dir, mode + "/" + i + ".png");
                        var png = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(dir, rel)), ColorComponents.RedGreenBlueAlpha);
                        Assert.Equal(((int)r.width, (int)r.height), (png.Width, png.Height));
                        bool darker = false;
                        for (int py = 0; py < png.Height; py++)
                            for (int px = 0; px < png.Width; px++)
                            {
                                // The PNG's top row is the region's top row.
                                var src = atlas.GetPixel((int)r.x + px, (int)r.y + png.Height - 1 - py);
                                // Data holds RGBA bytes row by row. For the 4-wide sprite, pixel
                                // (1, 2) starts at (2*4+1)*4 = 36.
                                int at = (py * png.Width + px) * 4;
                                for (int ch = 0; ch < 3; ch++)
                                {
                                    // For example, 0.625 * 255 = 159.375 rounds to 159. Alpha is
                                    // not compared.
                                    int want = (int)Math.Round(new[] { src.r, src.g, src.b }[ch] * 255), got = png.Data[at + ch];
                                    // Linear may only darken a channel. sRGB must match the atlas
                                    // exactly, and LinearToSRGB may differ by one step of
                                    // rounding.
                                    if (mode == "Linear") { Assert.True(got <= want); darker |= got < want; }
                                    else Assert.InRange(got, want - (mode == "sRGB" ? 0 : 1), want + (mode == "sRGB" ? 0 : 1));
                                }
                            }
                        // Only the Linear branch ever sets the flag, so this asserts that Linear
                        // output is visibly darker somewhere in each sprite.
                        Assert.Equal(mode == "Linear", darker);
                    }
                    // Saved counts per instance: two sprites for each new Icons.
                    Assert.Equal(2, icons.Saved);
                }
        }

        [Fact]
        public void A_sprite_is_written_once_and_an_empty_one_fails()
        {
            var atlas = Atlas();
            var sprite = Sprite(atlas, 0, 0, 4, 4);
            string dir = Path.Combine(Path.GetTempPath(), "icons-" + Guid.NewGuid().ToString("N"));
            using (var icons = new Icons(null))
            {
                // Saving the same sprite again under a new name returns the first file's name and
                // writes nothing, counting as Reused rather than Saved.
                Assert.Equal("a.png", icons.Save(sprite, dir, "a.png"));
                Assert.Equal("a.png", icons.Save(sprite, dir, "b.png"));
                Assert.False(File.Exists(Path.Combine(dir, "b.png")));
                Assert.Equal((1, 1, 0), (icons.Saved, icons.Reused, icons.Failed));
                // A zero-width rect yields null instead of a file, adds to Failed and sets
                // LastError.
                Assert.Null(icons.Save(Sprite(atlas, 0, 0, 0, 4), dir, "c.png"));
                Assert.Equal(1, icons.Failed);
                Assert.Equal("empty sprite rect", icons.LastError);
            }
        }
    }

    /// <summary>
    /// Declared in the test assembly, so the status effect test can tie this class to a ModEntry
    /// whose Asm is that assembly.
    /// </summary>
    public class SE_OfTheTests : StatusEffect
    {
    }

    public class OriginTests
    {
        /// <summary>
        /// This constant hides System.Guid inside the class, which is why new identifiers below are
        /// written as System.Guid.
        /// </summary>
        const string Guid = "test.origin.mod";

        /// <summary>
        /// A baseline holding only the given keys, with its other members left as new.
        /// </summary>
        static Baseline BaselineOf(params string[] keys)
        {
            var b = new Baseline();
            foreach (string k in keys) b.Keys.Add(k);
            return b;
        }

        /// <summary>A mod whose folder holds a stand-in bundle file listing the paths.</summary>
        static ModEntry ModWithBundle(string bundle, params string[] paths)
        {
            string folder = Path.Combine(Path.GetTempPath(), "mod-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each path goes on its own line. Loading the file registers it under the file's name,
            // where GetAllLoadedAssetBundles and FromBundles can find it.
            File.WriteAllLines(Path.Combine(folder, bundle), paths);
            AssetBundle.LoadFromFile(Path.Combine(folder, bundle));
            return new ModEntry { Guid = Guid, Name = "OriginMod", Folder = folder };
        }

        [Fact]
        public void A_prefab_made_at_run_time_and_missing_from_the_baseline_is_a_mods()
        {
            var go = new GameObject("RuntimeThing");
            // Unity gives objects made with new a negative instance ID. Origin reports this as
            // runtime-clone.
            Assert.True(go.GetInstanceID() < 0);
            // The baseline lacks RuntimeThing, which adds not-in-vanilla-baseline. No mods are
            // listed, so no owner can be named.
            var o = new Origin(new List<ModEntry>()) { Baseline = BaselineOf("prefab:Wood") };
            o.Registered.Add("prefab:RuntimeThing");
            o.Inspect(go);
            var info = o.Get("prefab:RuntimeThing");
            Assert.Equal("mod", info.Status);
            Assert.Null(info.Mod);
            Assert.Equal(new[] { "runtime-clone", "not-in-vanilla-baseline" }, info.Signals);
        }

        [Fact]
        public void A_bundle_names_the_owner_only_when_it_loads_back_the_same_object()
        {
            string bundle = "replacer_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            var mod = ModWithBundle(bundle, "Assets/Mod/Shared.prefab", "Assets/Mod/Lookalike.prefab");
            // This object is what the bundle itself loads for its first path, so it should be
            // credited to the mod.
            var shipped = (GameObject)AssetBundle.GetAllLoadedAssetBundles().First(b => b.name == bundle).LoadAsset("Assets/Mod/Shared.prefab");
            // It carries a name the bundle also lists, but it is not what the bundle loads, so it
            // must stay plain vanilla.
            var lookalike = Host.Load(() => new GameObject("Lookalike"));
            // Both keys are in the baseline, so a bundle match marks the key vanilla_replaced
            // rather than mod.
            var o = new Origin(new List<ModEntry> { mod }) { Baseline = BaselineOf("prefab:Shared", "prefab:Lookalike") };
            o.Registered.Add("prefab:Shared");
            o.Registered.Add("prefab:Lookalike");
            // The bundles are read before anything is inspected, so Inspect can compare objects
            // with what they load.
            o.FromBundles();
            o.Inspect(shipped);
            o.Inspect(lookalike);

            var replaced = o.Get("prefab:Shared");
            Assert.Equal(("vanilla_replaced", Guid), (replaced.Status, replaced.Mod));
            Assert.Contains("bundle:" + bundle + "(" + Guid + ")", replaced.Signals);
            var other = o.Get("prefab:Lookalike");
            Assert.Equal(("vanilla", (string)null), (other.Status, other.Mod));
            // The asset count of 2 is the two paths written into the bundle file.
            Assert.Contains(o.Bundles.Cast<JObj>(), b => (string)b["name"] == bundle && (string)b["mod"] == Guid && (int)b["assets"] == 2);
            Assert.Equal(new[] { bundle }, mod.BundleNames);

            // A vanilla recipe of the replaced item stays vanilla and names no owner.
            o.Baseline.Keys.Add("recipe:Recipe_Shared");
            o.Registered.Add("recipe:Recipe_Shared");
            // Only the outcome below is checked: following the replaced prefab gives the recipe no
            // owner.
            o.Inherit("recipe:Recipe_Shared", "prefab:Shared", "result item", true);
            Assert.Equal(("vanilla", (string)null), (o.Get("recipe:Recipe_Shared").Status, o.Get("recipe:Recipe_Shared").Mod));
        }

        [Fact]
        public void A_partial_baseline_keeps_its_flag_and_covered_set_through_save_and_load()
        {
            var b = BaselineOf("prefab:Wood");
            b.Partial = true;
            b.Covered.Add("Piece");
            // The folder does not exist yet, so Save must create it before writing the gzip file.
            string path = Path.Combine(Path.GetTempPath(), "baseline-" + System.Guid.NewGuid().ToString("N"), "b.jsonl.gz");
            b.Save(path);
            var back = Baseline.Load(path);
            Assert.True(back.Partial);
            Assert.Equal(new[] { "Piece" }, back.Covered);
        }

        [Fact]
        public void A_status_effect_whose_class_lives_in_a_mods_assembly_is_that_mods()
        {
            var se = ScriptableObject.CreateInstance<SE_OfTheTests>();
            se.name = "SE_OfTheTests";
            // A base-class StatusEffect, whose type is not in the mod's assembly, so no type
            // signal can name an owner.
            var vanilla = Host.Load(() => ScriptableObject.CreateInstance<StatusEffect>());
            vanilla.name = "Vanillaish";
            var r = new Registry();
            r.StatusEffects.Add(se);
            r.StatusEffects.Add(vanilla);
            // Asm is the test assembly, where SE_OfTheTests is declared. This gives Refine a type
            // signal for that effect alone.
            var o = new Origin(new List<ModEntry> { new ModEntry { Guid = Guid, Asm = typeof(SE_OfTheTests).Assembly } });
            o.Refine(r, null);
            Assert.Equal(("mod", Guid), (o.Get("se:SE_OfTheTests").Status, o.Get("se:SE_OfTheTests").Mod));
            Assert.Contains("type:SE_OfTheTests(" + Guid + ")", o.Get("se:SE_OfTheTests").Signals);
            Assert.False(o.Get("se:Vanillaish").IsMod);
        }
    }
}
