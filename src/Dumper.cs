/*
 * Gathers game content from a registry, decides for each entry whether a mod added it, and writes
 * JSON files and a manifest into the output directory. Run is a coroutine that yields between
 * stages: it prepares the folder, fills the registry and origin data, and then stops after writing
 * a vanilla baseline or goes on to localization, two index passes, location scans, icons and the
 * Write methods in a fixed order. Every stage goes through Step, so one failing section is logged
 * into the error list and timed, and the dump carries on. The error list, manifest, tooltip,
 * icon-path, per-mod token and content maps fill up in earlier stages and are read by later
 * writers. Finish writes manifest.json on every exit path of Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WikiDumpMods
{
    /// <summary>
    /// Holds all state for one dump: the collections below are created once with the instance and
    /// filled during Run, and BaselineMode and Summary are set by Run and Finish for code outside
    /// the class to read.
    /// </summary>
    internal sealed class Dumper
    {
        readonly DumpOptions _opt;
        readonly List<ModEntry> _mods;
        /// <summary>
        /// The log callback writes to the log and the hud callback shows on-screen status text;
        /// both are called unconditionally throughout, which relies on the constructor replacing
        /// null with an empty delegate.
        /// </summary>
        readonly Action<string> _log, _hud;

        /// <summary>
        /// Stays null if Registry.Collect throws inside its Step, in which case Run calls Finish
        /// and stops at once.
        /// </summary>
        Registry _r;
        Origin _o;
        /// <summary>
        /// _loc and _ix are only set in mods mode, so Finish checks _ix for null before reading its
        /// errors.
        /// </summary>
        Loc _loc;
        DataIndex _ix;
        Icons _icons;
        /// <summary>
        /// Gets top-level metadata plus the "counts" and "timingsMs" sub-objects that the writers
        /// and Step add to; Finish serializes it last.
        /// </summary>
        readonly JObj _manifest = new JObj();
        /// <summary>
        /// Each entry is a JObj with a "section" and either an "error" or a "warning"; the final
        /// count feeds the Summary text.
        /// </summary>
        readonly JArr _errors = new JArr();
        /// <summary>
        /// Keyed "item:&lt;prefab&gt;" or "se:&lt;name&gt;"; each value maps a language name to
        /// either a tooltip string or an object of per-quality tooltips.
        /// </summary>
        readonly Dictionary<string, JObj> _tooltips = new Dictionary<string, JObj>();
        /// <summary>
        /// Maps an origin key such as "prefab:&lt;name&gt;", a status-effect key,
        /// "skill:&lt;name&gt;" or "mod:&lt;guid&gt;" to the relative paths of the PNG files saved
        /// for it.
        /// </summary>
        readonly Dictionary<string, JArr> _iconFiles = new Dictionary<string, JArr>();
        /// <summary>
        /// Filled by Track from the texts of each mod's dumped entries and read by
        /// WriteLocalization to build per-mod coverage files.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> _modTokens = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Maps a mod GUID, or "unknown" when a modded entry has no known owner, to a JObj of named
        /// arrays such as "items" or "locations"; WriteMods writes one file per key.
        /// </summary>
        readonly Dictionary<string, JObj> _modContent = new Dictionary<string, JObj>();
        readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        public bool BaselineMode;
        public string Summary;
        /// <summary>
        /// Set when tokens that resolved in the original language no longer localize after
        /// switching back; Finish then adds a restart notice to Summary.
        /// </summary>
        bool _restoreWarning;
        /// <summary>
        /// Only stores its arguments; nothing is read from the game until Run is started.
        /// </summary>
        public Dumper(DumpOptions opt, List<ModEntry> mods, Action<string> log, Action<string> hud)
        {
            _opt = opt;
            _mods = mods;
            _log = log ?? delegate { };
            _hud = hud ?? delegate { };
        }

        /// <summary>
        /// Puts the parts under the output directory, so P("raw", "x.json") gives
        /// OutDir/raw/x.json.
        /// </summary>
        string P(params string[] parts) { return Path.Combine(_opt.OutDir, Path.Combine(parts)); }

        /// <summary>
        /// Runs one stage and turns any exception into an error entry, so later stages still run
        /// with whatever state the failed stage left behind.
        /// </summary>
        void Step(string name, Action a)
        {
            long start = _sw.ElapsedMilliseconds;
            try { a(); }
            catch (Exception e)
            {
                // Exceptions thrown inside reflected calls arrive wrapped in
                // TargetInvocationException; unwrapping reports the real type and message.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                _errors.Add(new JObj { { "section", name }, { "error", inner.GetType().Name + ": " + inner.Message }, { "stack", inner.StackTrace } });
                _log("section " + name + " failed: " + inner);
            }
            // Time accumulates under the same name: "index.references" runs once per prefab and
            // the index is built twice, so its entry is the sum of every call in both passes.
            JObj t = _manifest.Obj("timingsMs"); t[name] = (t[name] is long ? (long)t[name] : 0L) + (_sw.ElapsedMilliseconds - start);
        }

        /// <summary>
        /// With IncludeVanilla every key is in scope; otherwise only keys the origin data marks as
        /// modded.
        /// </summary>
        bool InScope(string key) { return _opt.IncludeVanilla || _o.IsModKey(key); }

        /// <summary>
        /// Returns null for vanilla keys, which callers treat as "not a mod", and "unknown" for
        /// modded keys whose owner could not be found.
        /// </summary>
        string ModOfKey(string key) { OriginInfo o = _o.Get(key); return o.IsMod ? (o.Mod ?? "unknown") : null; }

        /// <summary>
        /// Get-or-create, so callers can append to a mod's content without checking whether the mod
        /// has been seen yet.
        /// </summary>
        JObj Content(string mod) { JObj c; if (!_modContent.TryGetValue(mod, out c)) _modContent[mod] = c = new JObj(); return c; }

        /// <summary>
        /// Records the entry name under the given kind for its owning mod and collects every
        /// localization token in the text; vanilla keys return early and add nothing.
        /// </summary>
        void Track(string key, string kind, string name, string token)
        {
            string mod = ModOfKey(key);
            if (mod == null) return;
            Content(mod).Arr(kind).Add(name);
            foreach (string t in _loc.Tokens(token))
            {
                HashSet<string> set;
                if (!_modTokens.TryGetValue(mod, out set)) _modTokens[mod] = set = new HashSet<string>();
                set.Add(t);
            }
        }

        #region pipeline

        /// <summary>
        /// Each yield return null gives a frame back to the game so the dump does not freeze it;
        /// the order of stages matters because later stages read the fields earlier ones set.
        /// </summary>
        public System.Collections.IEnumerator Run()
        {
            _sw.Start();
            // The directory is created before CleanOutput because CleanOutput lists its .json
            // files, and listing a missing directory throws.
            Directory.CreateDirectory(_opt.OutDir);
            CleanOutput();
            _hud("WikiDumpMods: збираю дані…");

            _manifest["plugin"] = _opt.PluginVersion;
            _manifest["gameVersion"] = GameVersion();
            _manifest["dumpedAtUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            _manifest["includeVanilla"] = _opt.IncludeVanilla;
            // An empty mod list also counts as baseline mode, since All is true for an empty
            // sequence; otherwise every loaded mod must be this plugin or Jotunn.
            BaselineMode = _opt.ForceBaseline || _mods.All(m => m.Guid == _opt.SelfGuid || m.Guid == "com.jotunn.jotunn");
            JArr present = new JArr();
            foreach (ModEntry m in _mods) present.Add(m.Guid + " " + m.Version);
            _manifest["plugins"] = present;
            _manifest["mode"] = BaselineMode ? "vanilla-baseline" : "mods";

            // A throw here leaves _r null; the yield lets one frame pass before that is checked.
            Step("registry", delegate { _r = Registry.Collect(); });
            yield return null;
            if (_r == null) { Finish(); yield break; }
            // Non-fatal problems reported by the registry go into the same error list as section
            // failures.
            foreach (string p in _r.Problems) _errors.Add(new JObj { { "section", "registry" }, { "error", p } });

            // Origin is built in both modes; the baseline is only loaded when mods are present,
            // because in baseline mode this run is the one that writes it.
            _o = new Origin(_mods);
            if (!BaselineMode)
                Step("baseline.load", delegate
                {
                    // A baseline file at the configured path wins; the copy embedded in the
                    // assembly is only used when loading from the path gives null.
                    _o.Baseline = Baseline.Load(_opt.BaselinePath) ?? Baseline.LoadEmbedded(typeof(Dumper).Assembly, "WikiDumpMods.vanilla_baseline.jsonl.gz");
                    // A baseline from another game version still loads, but entries added by the
                    // game update can then show up as modded, so a warning is recorded.
                    if (_o.Baseline != null && _o.Baseline.GameVersion != GameVersion())
                        _errors.Add(new JObj { { "section", "baseline" }, { "warning", "baseline is for game " + _o.Baseline.GameVersion + ", running " + GameVersion() + ": things the update added may show as modded" } });
                });
            // Starting with empty objects means WriteOrigin still gets valid objects if the origin
            // step throws before assigning them.
            JObj jotunn = new JObj(), statics = new JObj();
            Step("origin", delegate
            {
                jotunn = _o.FromJotunn();
                statics = _o.FromStatics();
                _o.FromBundles();
                // Prefabs, recipes and status effects are inspected before keys are registered and
                // before inheritance runs, so the inherited origins start from inspected data.
                foreach (GameObject go in _r.Prefabs.Values) _o.Inspect(go);
                foreach (UnityEngine.Object o in _r.Recipes) _o.Inspect(o);
                foreach (UnityEngine.Object o in _r.StatusEffects) _o.Inspect(o);
                foreach (GameObject go in _r.Prefabs.Values) _o.Registered.Add("prefab:" + go.name);
                // Tells Origin whether the baseline can judge a key: non-prefab keys and items
                // always count as covered, non-networked prefabs never do, and other prefabs count
                // only if they carry one of the component types the baseline lists as covered. For
                // example, a networked prefab with none of those components returns false.
                _o.BaselineCovers = key =>
                {
                    if (!key.StartsWith("prefab:")) return true;
                    // Substring(7) drops the seven characters of "prefab:".
                    string name = key.Substring(7);
                    if (_r.Items.ContainsKey(name)) return true;
                    if (!_r.Networked.Contains(name)) return false;
                    GameObject pg;
                    if (!_r.Prefabs.TryGetValue(name, out pg)) return false;
                    foreach (string tn in _o.Baseline.Covered)
                        if (Refl.Comp(pg, tn)) return true;
                    return false;
                };
                // Recipes, status effects, locations ("loc:") and events ("event:") are registered
                // with the same key forms WriteBaseline stores, so the two sets can be compared.
                foreach (object o in _r.Recipes) _o.Registered.Add(Origin.KeyOf(o));
                foreach (object o in _r.StatusEffects) _o.Registered.Add(Origin.KeyOf(o));
                foreach (object l in _r.Locations) { string p = Refl.S(Refl.Get(l, "m_prefabName")); if (p != null) _o.Registered.Add("loc:" + p); }
                foreach (object e in _r.Events) { string n = Refl.S(Refl.Get(e, "m_name")); if (n != null) _o.Registered.Add("event:" + n); }
                // A recipe takes its origin from the item it produces, and each status effect
                // linked from an item takes the item's origin.
                foreach (object re in _r.Recipes) _o.Inherit(Origin.KeyOf(re), Origin.KeyOf(Refl.Get(re, "m_item")), "result item", true);
                foreach (GameObject go in _r.Items.Values)
                    foreach (string f in new[] { "m_consumeStatusEffect", "m_equipStatusEffect", "m_setStatusEffect", "m_attackStatusEffect" })
                        _o.Inherit(Origin.KeyOf(Refl.Get(Registry.Shared(go), f)), "prefab:" + go.name, "used by item", false);
            });
            yield return null;

            // Baseline mode stops here: localization, indexes, locations, icons and the content
            // files are not produced.
            if (BaselineMode)
            {
                Step("baseline.write", WriteBaseline);
                Finish();
                yield break;
            }

            // The current language is read before Languages switches languages, so it can be
            // restored afterwards.
            _loc = new Loc { Original = Loc.Current() };
            Step("localization", delegate
            {
                Languages();
            });
            yield return null;

            // The first index feeds Refine with its reference map; the index is then rebuilt from
            // scratch so every later writer sees a DataIndex made with the refined origins.
            IEnumerator index = BuildIndex();
            while (index.MoveNext()) yield return index.Current;
            Step("origin.refine", delegate { _o.Refine(_r, _ix.Refs); });
            yield return null;
            index = BuildIndex();
            while (index.MoveNext()) yield return index.Current;

            JArr locations = new JArr(), rooms = new JArr();
            int count = 0;
            // One Step per location or room keeps one bad asset from losing the rest; the counter
            // is shared by both loops, so a frame is yielded after every tenth scan overall.
            foreach (object loc in _r.Locations) { Step("locations", delegate { JObj l = Location(loc, false); if (l != null) locations.Add(l); }); if (++count % 10 == 0) yield return null; }
            foreach (object rm in _r.Rooms) { Step("rooms", delegate { JObj l = Location(rm, true); if (l != null) rooms.Add(l); }); if (++count % 10 == 0) yield return null; }

            // The Icons instance exists only when icons are enabled; ExportIcons fills _iconFiles,
            // which the item, piece and status-effect writers read afterwards.
            if (_opt.Icons)
            {
                _icons = new Icons(_opt.IconColor);
                Step("icons", ExportIcons);
                yield return null;
            }

            _hud("WikiDumpMods: записую файли…");
            // Writers that call Track (items, pieces, creatures, status effects, recipes) and the
            // location scans run before WriteLocalization and WriteMods, which read the collected
            // tokens and per-mod content.
            Step("items", WriteItems); yield return null;
            Step("pieces", WritePieces); yield return null;
            Step("creatures", WriteCreatures); yield return null;
            Step("status_effects", WriteStatusEffects); yield return null;
            Step("recipes", WriteRecipes); yield return null;
            Step("world", delegate { WriteWorld(locations, rooms); }); yield return null;
            Step("vanilla_links", WriteVanillaLinks); yield return null;
            Step("vanilla_changes", WriteVanillaChanges); yield return null;
            Step("references", WriteReferences); yield return null;
            Step("raw_prefabs", WriteRaw); yield return null;
            Step("localization.files", WriteLocalization); yield return null;
            Step("origin.file", delegate { WriteOrigin(jotunn, statics); }); yield return null;
            Step("mods", WriteMods); yield return null;
            // Disposed before Finish, which still reads its saved, reused and failed counters for
            // the manifest.
            if (_icons != null) _icons.Dispose();
            Finish();
        }

        /// <summary>
        /// Each call makes a fresh DataIndex from the current registry, origin and localization,
        /// replacing _ix; the old instance and its errors are dropped.
        /// </summary>
        IEnumerator BuildIndex()
        {
            _ix = new DataIndex(_r, _o, _loc);
            Step("index.recipes", _ix.BuildRecipes); yield return null;
            Step("index.prefabs", _ix.BuildPrefabs); yield return null;
            Step("index.spawns", _ix.BuildSpawns); yield return null;
            int n = 0;
            // ToList copies the prefabs first, so the loop is not affected if the dictionary
            // changes while the coroutine is suspended; a frame is yielded every 60 prefabs.
            foreach (GameObject go in _r.Prefabs.Values.ToList())
            {
                Step("index.references", () => _ix.ScanReferences(go));
                if (++n % 60 == 0) yield return null;
            }
            // Recipes and status effects are scanned one Step each, with no yield until all of
            // them are done.
            foreach (UnityEngine.Object o in _r.Recipes.Concat(_r.StatusEffects))
                Step("index.references", () => _ix.ScanReferencesOf(o));
            yield return null;
        }

        /// <summary>
        /// Removes the four generated subfolders and every top-level .json file, leaving other
        /// files in place; each delete is tried on its own and failures are ignored so a locked
        /// file does not stop the dump.
        /// </summary>
        void CleanOutput()
        {
            foreach (string sub in new[] { "icons", "raw", "mods", "localization" })
                try { string d = P(sub); if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
            foreach (string f in Directory.GetFiles(_opt.OutDir, "*.json"))
            {
                // Comparing full paths case-insensitively matches the same file written in
                // different forms. A null or empty BaselinePath matches no file.
                if (!string.IsNullOrEmpty(_opt.BaselinePath) && string.Equals(Path.GetFullPath(f), Path.GetFullPath(_opt.BaselinePath), StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(f); } catch { }
            }
        }

        /// <summary>
        /// _locDiag is handed to Registry.LoadSoft to collect loading diagnostics, and Location
        /// counts each load attempt as loaded or failed.
        /// </summary>
        readonly JObj _locDiag = new JObj();
        int _locLoaded, _locFailed;

        /// <summary>
        /// Called on every exit path of Run (registry failure, baseline mode and the full run), so
        /// the manifest is always written.
        /// </summary>
        void Finish()
        {
            // The locationLoading block appears only when at least one location or room asset was
            // loaded or failed.
            if (_locLoaded + _locFailed > 0)
                _manifest["locationLoading"] = new JObj { { "loaded", _locLoaded }, { "failed", _locFailed }, { "diagnostics", _locDiag } };
            // Components that failed in the last index pass or a location scan.
            if (_ix != null) foreach (JObj e in _ix.Errors) { e["section"] = "index"; _errors.Add(e); }
            // Assigned after the index errors are merged, so the manifest shows the full list.
            _manifest["errors"] = _errors;
            _manifest["totalMs"] = _sw.ElapsedMilliseconds;
            if (_icons != null) _manifest["icons"] = new JObj { { "saved", _icons.Saved }, { "reused", _icons.Reused }, { "failed", _icons.Failed }, { "lastError", _icons.LastError }, { "colorMode", _opt.IconColor } };
            // A baseline used for this run is described by path, version and creation time; a mods
            // run without one gets a note instead, and a baseline-mode run gets neither key here.
            if (_o != null && _o.Baseline != null)
                _manifest["baseline"] = new JObj { { "path", _o.Baseline.Path }, { "gameVersion", _o.Baseline.GameVersion }, { "created", _o.Baseline.Created } };
            else if (!BaselineMode)
                _manifest["baseline"] = "none (modded/vanilla split uses heuristics; see README)";
            Json.WriteFile(P("manifest.json"), _manifest, true);
            // The summary counts every error entry, including warnings and the registry problems,
            // and appends the restart notice when the language restore lost tokens.
            Summary = BaselineMode
                ? "WikiDumpMods: збережено ванільний еталон"
                : "WikiDumpMods: готово" + (_errors.Count > 0 ? " (помилок: " + _errors.Count + ")" : "")
                    + (_restoreWarning ? ". Перезапусти гру: частина перекладів модів зникла" : "");
            _hud(Summary);
            _log(Summary + " in " + _sw.ElapsedMilliseconds + " ms -> " + _opt.OutDir);
        }

        /// <summary>
        /// Tries GetVersionString with no arguments and then with a single false, taking the first
        /// non-empty result; otherwise falls back to CurrentVersion's ToString, and to "?" when
        /// that is also missing.
        /// </summary>
        static string GameVersion()
        {
            foreach (object[] args in new[] { new object[0], new object[] { false } })
            {
                string s = Refl.CallStatic("Version", "GetVersionString", args) as string;
                if (!string.IsNullOrEmpty(s)) return s;
            }
            object v = Refl.GetStatic("Version", "CurrentVersion");
            return v != null ? v.ToString() : "?";
        }

        void Languages()
        {
            // "English" stands in when the current language could not be read, and it heads the
            // list so it is captured without a switch.
            string original = _loc.Original ?? "English";
            List<string> wanted = new List<string> { original };
            // Entries are trimmed and empty ones skipped, so with the original English and options
            // ["German", " German ", ""] the list becomes English, German.
            foreach (string l in _opt.Languages)
                if (!string.IsNullOrEmpty(l) && !wanted.Contains(l.Trim())) wanted.Add(l.Trim());
            // Tokens are gathered once from prefabs, status effects and events and then resolved
            // in each language.
            List<string> tokens = AllTokens();
            _loc.Mod = new ModTexts(wanted);
            // A failure reading mod translation files is recorded, but the built-in languages are
            // still captured below.
            try
            {
                _loc.Mod.Collect(_mods, _opt.ConfigDir, _opt.OutDir);
                _manifest["translationSources"] = _loc.Mod.SourcesRead;
            }
            catch (Exception e) { _errors.Add(new JObj { { "section", "localization.files" }, { "error", e.Message } }); }
            bool switched = false;
            try
            {
                // For each language other than the original the game is switched first; an
                // unavailable language is recorded and skipped, and the loop moves on.
                foreach (string l in wanted)
                {
                    if (l != original)
                    {
                        if (!Loc.Switch(l)) { _errors.Add(new JObj { { "section", "localization" }, { "error", "language not available: " + l } }); continue; }
                        switched = true;
                    }
                    // Capture reads the active language's table, ResolveTokens looks up the
                    // gathered tokens in it, and item and status-effect tooltips are rendered
                    // while this language is active.
                    _loc.Capture(l);
                    _loc.ResolveTokens(l, tokens);
                    if (_opt.Tooltips) Tooltips(l);
                }
            }
            finally
            {
                if (switched) Loc.Switch(original);
            }
            Dictionary<string, string> back;
            // After switching back, every token that had a text in the original language is
            // localized again; up to 50 that now return null are listed, and ok counts all
            // non-null tokens checked, not just the surviving ones.
            if (switched && _loc.Resolved.TryGetValue(original, out back))
            {
                int ok = 0; JArr lost = new JArr();
                foreach (KeyValuePair<string, string> kv in back)
                {
                    if (kv.Value == null) continue;
                    ok++;
                    if (Loc.GameLocalize(kv.Key) == null && lost.Count < 50) lost.Add(kv.Key);
                }
                _manifest["languageRestore"] = new JObj { { "language", original }, { "tokensChecked", ok }, { "lostAfterRestore", lost } };
                if (lost.Count > 0) _restoreWarning = true;
            }
            // Lists the languages the Loc object ended up with, which can differ from the wanted
            // list when a switch failed.
            _manifest["languages"] = new JArr();
            foreach (string l in _loc.Languages) ((JArr)_manifest["languages"]).Add(l);
        }

        /// <summary>
        /// A HashSet removes duplicates; values that are not strings are passed on as null.
        /// </summary>
        List<string> AllTokens()
        {
            HashSet<string> tokens = new HashSet<string>();
            Action<object> add = o => { foreach (string t in _loc.Tokens(o as string)) tokens.Add(t); };
            foreach (GameObject go in _r.Prefabs.Values)
            {
                add(DataIndex.DisplayToken(go));
                object shared = Registry.Shared(go);
                add(Refl.Get(shared, "m_name")); add(Refl.Get(shared, "m_description")); add(Refl.Get(shared, "m_setName"));
                Component piece = Refl.Comp(go, "Piece");
                add(Refl.Get(piece, "m_name")); add(Refl.Get(piece, "m_description"));
                // The display name and override name of each of these component types are
                // collected when the prefab has the component.
                foreach (string tn in new[] { "Character", "CraftingStation", "Smelter", "CookingStation", "Trader", "OfferingBowl", "Container", "Pickable", "Fermenter", "Incinerator" })
                { Component c = Refl.Comp(go, tn); add(Refl.Get(c, "m_name")); add(Refl.Get(c, "m_overrideName")); }
            }
            foreach (object se in _r.StatusEffects) { add(Refl.Get(se, "m_name")); add(Refl.Get(se, "m_tooltip")); }
            foreach (object e in _r.Events) { add(Refl.Get(e, "m_startMessage")); add(Refl.Get(e, "m_endMessage")); }
            return tokens.ToList();
        }

        void Tooltips(string lang)
        {
            // Nested type ItemData inside ItemDrop is looked up by name; without it, or without a
            // matching method, no item tooltips are made.
            Type tID = Refl.T("ItemDrop+ItemData");
            // Picks the public static GetTooltip overload whose first parameter is ItemData and
            // that has at least two parameters, choosing the one with the fewest parameters.
            MethodInfo m = tID == null ? null : tID.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(x => x.Name == "GetTooltip" && x.GetParameters().Length >= 2 && x.GetParameters()[0].ParameterType == tID).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            foreach (GameObject go in _r.Items.Values)
            {
                if (!InScope("prefab:" + go.name)) continue;
                object data = Registry.ItemData(go);
                if (data == null || m == null) continue;
                // At least one quality level is rendered, so an item reporting zero or less still
                // gets the key "1"; with a max quality of 3 the keys are "1", "2" and "3".
                int maxQ = Math.Max(1, Refl.I(Refl.Get(Registry.Shared(go), "m_maxQuality"), 1));
                JObj qs = new JObj();
                for (int q = 1; q <= maxQ; q++)
                {
                    try
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        object[] args = new object[ps.Length];
                        // Arguments are filled by parameter name and type: ItemData first, an int
                        // whose name contains "quality" gets the level, bools are true only when
                        // named for crafting, floats are 0, other ints take their default or -1,
                        // and everything else takes its default or null.
                        for (int i = 0; i < ps.Length; i++)
                        {
                            Type pt = ps[i].ParameterType;
                            if (i == 0) args[i] = data;
                            else if (pt == typeof(int) && ps[i].Name.IndexOf("quality", StringComparison.OrdinalIgnoreCase) >= 0) args[i] = q;
                            else if (pt == typeof(bool)) args[i] = ps[i].Name.IndexOf("craft", StringComparison.OrdinalIgnoreCase) >= 0;
                            else if (pt == typeof(float)) args[i] = 0f;
                            else if (pt == typeof(int)) args[i] = ps[i].IsOptional ? ps[i].DefaultValue : -1;
                            else args[i] = ps[i].IsOptional ? ps[i].DefaultValue : null;
                        }
                        qs[q.ToString()] = m.Invoke(null, args) as string;
                    }
                    catch (Exception e) { qs[q.ToString()] = null; if (!_tooltipErr) { _tooltipErr = true; _errors.Add(new JObj { { "section", "tooltips" }, { "error", (e.InnerException ?? e).Message } }); } }
                }
                TipFor("item:" + go.name)[lang] = qs;
            }
            // Status-effect tooltips come from GetTooltipString; any exception leaves the tooltip
            // unset for that language.
            foreach (object se in _r.StatusEffects)
            {
                if (!InScope(Origin.KeyOf(se))) continue;
                string tip = null;
                try { tip = Refl.Call(se, "GetTooltipString") as string; } catch { }
                if (tip != null) TipFor("se:" + ((UnityEngine.Object)se).name)[lang] = tip;
            }
        }

        /// <summary>
        /// Returns the input unchanged when there is no Localization singleton or its Localize call
        /// gives back something that is not a string.
        /// </summary>
        static string Localize(string s) { object ls = Refl.Singleton("Localization"); return ls == null ? s : (Refl.Call(ls, "Localize", s) as string ?? s); }

        /// <summary>
        /// String values are localized for their language and per-quality objects are localized
        /// entry by entry; the raw text is kept when Text returns null, and values of other types
        /// are dropped.
        /// </summary>
        JObj LocalizedTips(JObj tips)
        {
            JObj r = new JObj();
            foreach (KeyValuePair<string, object> kv in tips)
            {
                if (kv.Value is string) { r[kv.Key] = _loc.Text((string)kv.Value, kv.Key) ?? kv.Value; continue; }
                JObj qs = kv.Value as JObj;
                if (qs == null) continue;
                JObj t = new JObj();
                foreach (KeyValuePair<string, object> q in qs) t[q.Key] = q.Value is string ? (_loc.Text((string)q.Value, kv.Key) ?? q.Value) : null;
                r[kv.Key] = t;
            }
            return r;
        }

        JObj TipFor(string key) { JObj t; if (!_tooltips.TryGetValue(key, out t)) _tooltips[key] = t = new JObj(); return t; }

        // property paths and their scalar values, for baseline and diffing
        Dictionary<string, Dictionary<string, string>> Fingerprints(bool onlyVanilla)
        {
            // Keys are "item:<prefab>", the origin key of each recipe or status effect, and
            // "<Component>:<prefab>" for each listed component; each value maps a flattened
            // property path to its serialized scalar.
            var fp = new Dictionary<string, Dictionary<string, string>>();
            Action<string, object> add = delegate(string k, object node)
            {
                // A null node leaves the key out, so WriteVanillaChanges skips it just like an
                // entry that no longer exists.
                if (node == null) return;
                Dictionary<string, string> paths = new Dictionary<string, string>();
                Ser.Flatten(node, "", paths, 4000);
                fp[k] = paths;
            };
            foreach (GameObject it in _r.Items.Values)
            {
                // With onlyVanilla, modded entries are left out so only game entries are compared
                // against the baseline.
                if (onlyVanilla && _o.IsModKey("prefab:" + it.name)) continue;
                add("item:" + it.name, Ser.Node(Registry.Shared(it), 3));
            }
            foreach (object recipe in _r.Recipes)
            {
                string k = Origin.KeyOf(recipe);
                if (onlyVanilla && _o.IsModKey(k)) continue;
                add(k, Ser.Node(recipe, 2));
            }
            foreach (object se in _r.StatusEffects)
            {
                string k = Origin.KeyOf(se);
                if (onlyVanilla && _o.IsModKey(k)) continue;
                add(k, Ser.Node(se, 2));
            }
            foreach (GameObject go in _r.Prefabs.Values)
            {
                if (onlyVanilla && _o.IsModKey("prefab:" + go.name)) continue;
                foreach (string tn in new[] { "Piece", "Character", "CharacterDrop", "Container", "Pickable", "DropOnDestroyed", "MineRock5", "MineRock", "TreeBase", "TreeLog", "Trader", "Smelter", "CookingStation", "Fermenter", "Incinerator", "MonsterAI", "Tameable", "CraftingStation", "StationExtension", "WearNTear", "Plant", "Fish", "OfferingBowl", "SpawnArea" })
                {
                    Component c = Refl.Comp(go, tn);
                    // Unity's bool conversion treats a missing or destroyed component as false.
                    if (!c) continue;
                    add(tn + ":" + go.name, Ser.Node(c, tn == "Character" || tn == "MonsterAI" ? 2 : 3));
                }
            }
            return fp;
        }

        void WriteBaseline()
        {
            // The keys collected here use the same forms the origin step registers, so a later
            // mods run can tell new keys from game keys.
            Baseline b = new Baseline { GameVersion = GameVersion(), Created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), Source = "WikiDumpMods " + _opt.PluginVersion + " vanilla run" };
            foreach (GameObject go in _r.Prefabs.Values) b.Keys.Add("prefab:" + go.name);
            foreach (object r in _r.Recipes) b.Keys.Add(Origin.KeyOf(r));
            foreach (object se in _r.StatusEffects) b.Keys.Add(Origin.KeyOf(se));
            foreach (object l in _r.Locations) { string p = Refl.S(Refl.Get(l, "m_prefabName")); if (p != null) b.Keys.Add("loc:" + p); }
            foreach (object e in _r.Events) { string n = Refl.S(Refl.Get(e, "m_name")); if (n != null) b.Keys.Add("event:" + n); }
            // Every entry is fingerprinted, since in baseline mode nothing is modded.
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in Fingerprints(false)) b.Fp[kv.Key] = kv.Value;
            // CleanOutput skips the file at BaselinePath, so a baseline saved as .json inside the
            // output folder survives the next run.
            b.Save(_opt.BaselinePath);
            _manifest["baselineWritten"] = new JObj { { "path", _opt.BaselinePath }, { "keys", b.Keys.Count }, { "fingerprints", b.Fp.Count } };
        }

        void WriteVanillaChanges()
        {
            JObj doc = new JObj();
            // Without a baseline only a note is written, so the file always exists.
            if (_o.Baseline == null)
            {
                doc["note"] = "No vanilla baseline: run once with only WikiDumpMods installed to enable this file (see README).";
                Json.WriteFile(P("vanilla_changes.json"), doc, true);
                return;
            }
            doc["baseline"] = new JObj { { "path", _o.Baseline.Path }, { "source", _o.Baseline.Source }, { "gameVersion", _o.Baseline.GameVersion }, { "partial", _o.Baseline.Partial } };
            if (_o.Baseline.GameVersion != GameVersion()) doc["warning"] = "baseline game version " + _o.Baseline.GameVersion + " differs from " + GameVersion() + ": some changes may come from the game update, not from mods";
            Dictionary<string, Dictionary<string, string>> now = Fingerprints(true);
            JArr changed = new JArr();
            // Iterates the baseline's entries; keys that are absent now, including ones that are
            // now modded and so left out by Fingerprints(true), are skipped.
            foreach (KeyValuePair<string, Dictionary<string, string>> old in _o.Baseline.EachFingerprint())
            {
                Dictionary<string, string> cur;
                if (old.Key == null || !now.TryGetValue(old.Key, out cur)) continue;
                JArr diff = Diff(old.Value, cur);
                if (diff.Count == 0) continue;
                // The display name is looked up from the text after the first colon, so
                // "item:Wood" and "Piece:Wood" both look up prefab Wood; recipe keys that name no
                // prefab get no names.
                string name = old.Key.Substring(old.Key.IndexOf(':') + 1);
                GameObject go;
                _r.Prefabs.TryGetValue(name, out go);
                JObj entry = new JObj { { "key", old.Key } };
                if (go) entry.Opt("names", _loc.Names(DataIndex.DisplayToken(go)));
                entry["changes"] = diff;
                changed.Add(entry);
            }
            doc["note"] = "Values that differ from the unmodded game. Which mod made a change cannot be read from the data; see mods.json -> harmonyPatches for candidates. Fields one side does not record are not compared.";
            doc["changed"] = changed;
            Json.WriteFile(P("vanilla_changes.json"), doc, false);
            _manifest.Obj("counts")["vanillaChanged"] = changed.Count;
        }

        /// <summary>
        /// Reports changed scalars plus list entries that exist on only one side past the other
        /// side's end; paths missing on one side but not past a list end are not reported.
        /// </summary>
        static JArr Diff(Dictionary<string, string> old, Dictionary<string, string> cur)
        {
            JArr arr = new JArr();
            foreach (KeyValuePair<string, string> kv in cur)
            {
                string was;
                if (old.TryGetValue(kv.Key, out was))
                {
                    // A path ending in ".#" holds a list length and is compared as raw text, so a
                    // list growing from 2 to 3 shows as vanilla "2", now "3".
                    if (kv.Key.EndsWith(".#"))
                    {
                        if (was != kv.Value) arr.Add(new JObj { { "path", kv.Key }, { "vanilla", was }, { "now", kv.Value } });
                        continue;
                    }
                    string a = NormVal(was), b = NormVal(kv.Value);
                    // values we could not serialize the same way on both sides (cycles, depth, errors) say nothing
                    if (a == null || b == null || Same(a, b)) continue;
                    arr.Add(new JObj { { "path", kv.Key }, { "vanilla", Show(a) }, { "now", Show(b) } });
                }
                // an item beyond the end of the old list: the list grew
                else if (BeyondList(kv.Key, old))
                {
                    string v = NormVal(kv.Value);
                    if (v != null) arr.Add(new JObj { { "path", kv.Key }, { "vanilla", null }, { "now", Show(v) } });
                }
            }
            // The same check in the other direction reports entries the list lost.
            foreach (KeyValuePair<string, string> kv in old)
                if (!cur.ContainsKey(kv.Key) && BeyondList(kv.Key, cur))
                {
                    string v = NormVal(kv.Value);
                    if (v != null) arr.Add(new JObj { { "path", kv.Key }, { "vanilla", Show(v) }, { "now", null } });
                }
            return arr;
        }

        /// <summary>
        /// Walks the bracketed indexes from the last to the first; at the first one whose list has
        /// a ".#" count on the other side, the answer is whether the index is at or past that
        /// count.
        /// </summary>
        static bool BeyondList(string path, Dictionary<string, string> other)
        {
            for (int open = path.LastIndexOf('['); open > 0; open = path.LastIndexOf('[', open - 1))
            {
                int close = path.IndexOf(']', open);
                int n;
                string final;
                // For "a[3].b[1]" the key "a[3].b.#" is tried first; if it is absent, the loop
                // moves back to "a[3]" and tries "a.#". A bracket at position 0 is not examined.
                if (close > open && int.TryParse(path.Substring(open + 1, close - open - 1), out n) && other.TryGetValue(path.Substring(0, open) + ".#", out final))
                {
                    int f;
                    return int.TryParse(final, out f) && n >= f;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives each value a tagged form so both sides compare by kind: "n:" numbers, "b:"
        /// booleans, "s:" strings and names, "null"; it returns null for values that cannot be
        /// compared.
        /// </summary>
        static string NormVal(string v)
        {
            if (v == null || v == "null") return "null";
            // the flattener either wrote a plain scalar or a {"$go":...}/{"$sprite":...} box we can compare by name
            object o;
            // Text that does not parse as JSON is compared as a plain string.
            try { o = JsonParse.Parse(v); }
            catch { return "s:" + v; }
            JObj box = o as JObj;
            if (box != null)
            {
                // Boxed game objects and sprites compare by name, components by their game object,
                // scriptable objects and assets by their name; any other object cannot be
                // compared.
                foreach (string k in new[] { "$go", "$sprite" }) if (box[k] is string) return "s:" + (string)box[k];
                if (box.Has("$comp")) return "s:" + box["go"];
                if (box.Has("$so") || box.Has("$asset")) return "s:" + box["name"];
                return null;
            }
            // The "R" format keeps full precision, so the round trip in Same and Show returns the
            // same double.
            if (o is double) return "n:" + ((double)o).ToString("R", CultureInfo.InvariantCulture);
            if (o is bool) return "b:" + ((bool)o ? "true" : "false");
            string s = o as string;
            if (s == null) return "null";
            // Serializer markers for depth limits, cycles and errors give null, so Diff skips
            // them.
            if (s.StartsWith("$depth") || s.StartsWith("$cycle") || s == "<cycle>" || s.StartsWith("$error")) return null;
            return "s:" + s;
        }

        /// <summary>
        /// Numbers count as equal within a relative tolerance of 1e-4 of the old value, with at
        /// least 1e-4 absolute: 100 and 100.005 are equal (0.005 ≤ 0.01), while 1 and 1.001 are
        /// not.
        /// </summary>
        static bool Same(string a, string b)
        {
            if (a == b) return true;
            if (a.StartsWith("n:") && b.StartsWith("n:"))
            {
                double x = double.Parse(a.Substring(2), CultureInfo.InvariantCulture), y = double.Parse(b.Substring(2), CultureInfo.InvariantCulture);
                return Math.Abs(x - y) <= 1e-4 * Math.Max(1, Math.Abs(x));
            }
            return false;
        }

        /// <summary>
        /// Turns a tagged value back into JSON output: "null" becomes null, numbers a double,
        /// booleans a bool, and strings lose their two-character tag.
        /// </summary>
        static object Show(string n)
        {
            if (n == "null") return null;
            if (n.StartsWith("n:")) return double.Parse(n.Substring(2), CultureInfo.InvariantCulture);
            if (n.StartsWith("b:")) return n == "b:true";
            return n.Substring(2);
        }

        /// <summary>
        /// Returns null when the entry is to be left out; pins gathered while soft-loading the
        /// asset are released in the finally block on every path.
        /// </summary>
        JObj Location(object holder, bool room)
        {
            string name = Refl.S(Refl.Get(holder, "m_prefabName"));
            List<object> pins = new List<object>();
            try
            {
                GameObject l = null;
                // Rooms always load their asset, and locations do when the holder has no prefab
                // name, because the name is then taken from the loaded object.
                if (name == null || room) { l = Registry.LoadSoft(holder, pins, _locDiag); name = name ?? (l ? l.name : null); }
                if (name == null) return null;
                bool mod = _o.IsModKey((room ? "room:" : "loc:") + name);
                // Vanilla locations are dropped before loading unless vanilla scanning or
                // IncludeVanilla is on, so their assets are not loaded for nothing.
                if (!mod && !_opt.ScanVanillaLocations && !_opt.IncludeVanilla) return null;
                if (!l) l = Registry.LoadSoft(holder, pins, _locDiag);
                if (l) _locLoaded++; else _locFailed++;
                // The loaded object is inspected, and a location whose own key is not modded can
                // still turn out to be modded from its object.
                if (l) _o.Inspect(l);
                if (l && _o.IsMod(l)) mod = true;

                JObj head = new JObj { { "location", name } };
                JArr contents = l ? _ix.ScanContainer(l, head) : new JArr();

                // Collects contents that name a modded item or creature, so a vanilla location
                // that holds modded content is still written.
                List<JObj> modContents = contents.Cast<JObj>()
                    .Where(f => (f["item"] is string && _o.IsModKey("prefab:" + (string)f["item"])) || (f["creature"] is string && _o.IsModKey("prefab:" + (string)f["creature"]))).ToList();
                if (!mod && !_opt.IncludeVanilla && modContents.Count == 0) return null;

                JObj o = new JObj(); o["name"] = name;
                // The owner comes from the location key, then from the loaded object, then falls
                // back to "unknown".
                if (mod) o["mod"] = ModOfKey((room ? "room:" : "loc:") + name) ?? _o.ModOf(l) ?? "unknown";
                JObj meta = Ser.Node(holder, 2) as JObj;
                // The prefab reference is removed from the holder's fields before they are written
                // out.
                if (meta != null) { meta.Remove("m_prefab"); o["meta"] = meta; }
                if (l) { Component loc = Refl.Comp(l, "Location"); if (loc) o["location"] = Ser.Node(loc, 2); }
                JArr shown = new JArr();
                // Modded locations, or any location when IncludeVanilla is on, show all their
                // contents; vanilla ones show only the modded part.
                foreach (JObj f in mod || _opt.IncludeVanilla ? contents.Cast<JObj>() : modContents) shown.Add(f);
                o["contents"] = shown;
                if (mod) Content(ModOfKey((room ? "room:" : "loc:") + name) ?? _o.ModOf(l) ?? "unknown").Arr(room ? "dungeonRooms" : "locations").Add(name);
                return o;
            }
            finally { foreach (object p in pins) { try { Refl.Call(p, "Release"); } catch { } } }
        }

        #endregion

        #region icons

        /// <summary>
        /// Files go to icons/&lt;mod or "vanilla"&gt;/&lt;kind&gt;/&lt;name&gt;.png, with "_1",
        /// "_2" and so on appended for extra variants; a null path from Save means the export
        /// failed, and nothing is recorded.
        /// </summary>
        void Icon(string key, string mod, string kind, string name, object sprite, int variant)
        {
            if (sprite == null) return;
            string rel = "icons/" + Icons.SafeName(mod ?? "vanilla") + "/" + kind + "/" + Icons.SafeName(name) + (variant > 0 ? "_" + variant : "") + ".png";
            string path = _icons.Save(sprite, _opt.OutDir, rel);
            if (path == null) return;
            JArr arr; if (!_iconFiles.TryGetValue(key, out arr)) _iconFiles[key] = arr = new JArr(); arr.Add(path);
        }

        void ExportIcons()
        {
            // Without the texture API no icons are made; the error is recorded and the rest of the
            // dump runs as normal.
            if (!_icons.Ready) { _errors.Add(new JObj { { "section", "icons" }, { "error", "Unity texture API not found" } }); return; }
            foreach (GameObject go in _r.Items.Values)
            {
                string key = "prefab:" + go.name;
                if (!InScope(key)) continue;
                int v = 0;
                // Every sprite in the item's icon list is saved, numbered from variant 0.
                foreach (object sp in Refl.Enum(Refl.Get(Registry.Shared(go), "m_icons"))) Icon(key, ModOfKey(key), "items", go.name, sp, v++);
            }
            foreach (GameObject go in _r.Prefabs.Values)
            {
                string key = "prefab:" + go.name;
                if (!InScope(key)) continue;
                Component piece = Refl.Comp(go, "Piece");
                // Pieces that are also items are skipped, since their icons were saved in the item
                // loop; a crafting station gets its own icon only when it has no Piece component.
                if (piece && !_r.Items.ContainsKey(go.name)) Icon(key, ModOfKey(key), "pieces", go.name, Refl.Get(piece, "m_icon"), 0);
                Component st = Refl.Comp(go, "CraftingStation");
                if (st && !piece) Icon(key, ModOfKey(key), "stations", go.name, Refl.Get(st, "m_icon"), 0);
            }
            foreach (object se in _r.StatusEffects)
            {
                string key = Origin.KeyOf(se);
                if (!InScope(key)) continue;
                Icon(key, ModOfKey(key), "status", ((UnityEngine.Object)se).name, Refl.Get(se, "m_icon"), 0);
            }
            GameObject player;
            if (_r.Prefabs.TryGetValue("Player", out player))
            {
                object skills = Refl.Get(Refl.Comp(player, "Skills"), "m_skills");
                // Skills are read from the Player prefab's Skills component; names that match the
                // game's SkillType enum are skipped unless IncludeVanilla is on.
                foreach (object sk in Refl.Enum(skills))
                {
                    string skill = Refl.S(Refl.Get(sk, "m_skill"));
                    if (skill == null || (!_opt.IncludeVanilla && IsVanillaSkill(skill))) continue;
                    Icon("skill:" + skill, null, "skills", skill, Refl.Get(sk, "m_icon"), 0);
                }
            }
            // An icon.png in a mod's folder is copied as its mod icon; copy failures are ignored
            // and leave no entry.
            foreach (ModEntry m in _mods)
            {
                if (m.Folder == null) continue;
                string icon = Path.Combine(m.Folder, "icon.png");
                if (File.Exists(icon))
                {
                    string rel = "icons/" + Icons.SafeName(m.Guid) + "/mod_icon.png";
                    try { Directory.CreateDirectory(Path.GetDirectoryName(P(rel))); File.Copy(icon, P(rel), true); _iconFiles["mod:" + m.Guid] = new JArr { rel }; } catch { }
                }
            }
        }

        bool _tooltipErr;

        /// <summary>
        /// Returns false when the enum type cannot be found, so in that case every skill counts as
        /// modded.
        /// </summary>
        static bool IsVanillaSkill(string s)
        {
            Type t = Refl.T("Skills+SkillType");
            return t != null && t.IsEnum && Enum.GetNames(t).Contains(s);
        }

        JArr IconsOf(string key) { JArr a; return _iconFiles.TryGetValue(key, out a) ? a : null; }

        /// <summary>
        /// Builds one row per quality level: each damage type and each PerLevel stat is its base
        /// value plus the per-level value times (level − 1), and values near zero are left out.
        /// </summary>
        JArr QualityStats(object shared)
        {
            JArr q = new JArr();
            int max = Math.Max(1, Refl.I(Refl.Get(shared, "m_maxQuality"), 1));
            object dmg = Refl.Get(shared, "m_damages");
            object per = Refl.Get(shared, "m_damagesPerLevel");
            for (int level = 1; level <= max; level++)
            {
                JObj row = new JObj { { "quality", level } };
                if (dmg != null)
                {
                    JObj d = new JObj();
                    foreach (FieldInfo f in dmg.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (f.FieldType != typeof(float)) continue;
                        // With base 20 and 6 per level, level 3 gives 20 + 6 × 2 = 32; when there
                        // is no per-level object only the base is used.
                        float v = (float)f.GetValue(dmg) + (per == null ? 0 : (float)f.GetValue(per)) * (level - 1);
                        // Substring(2) drops the two-character prefix of the field name in the
                        // output key.
                        if (Math.Abs(v) > 1e-6) d[f.Name.Substring(2)] = v;
                    }
                    row.Opt("damage", d);
                }
                foreach (string pair in PerLevel)
                {
                    string[] p = pair.Split('|');
                    object s = Refl.Get(shared, p[0]);
                    if (s == null) continue;
                    float v = Refl.F(s) + Refl.F(Refl.Get(shared, p[1])) * (level - 1);
                    if (Math.Abs(v) > 1e-6) row[p[0].Substring(2)] = v;
                }
                q.Add(row);
            }
            return q;
        }

        /// <summary>
        /// Each entry is "base field|per-level field", split on '|' in QualityStats.
        /// </summary>
        static readonly string[] PerLevel = { "m_armor|m_armorPerLevel", "m_maxDurability|m_durabilityPerLevel", "m_blockPower|m_blockPowerPerLevel", "m_deflectionForce|m_deflectionForcePerLevel" };

        /// <summary>
        /// Copies each craft source of the item and adds a cost row for each quality level; other
        /// source types are skipped.
        /// </summary>
        JArr RecipesFor(string item, int maxQ)
        {
            JArr arr = new JArr();
            JArr src;
            if (!_ix.Sources.TryGetValue(item, out src)) return arr;
            foreach (JObj s in src)
            {
                if ((string)s["type"] != "craft") continue;
                JObj r = new JObj();
                foreach (KeyValuePair<string, object> kv in s) r[kv.Key] = kv.Value;
                int baseLevel = Math.Max(1, Refl.I(s["minStationLevel"], 1));
                JArr byQ = new JArr();
                for (int level = 1; level <= maxQ; level++)
                {
                    // The station level goes up by one per quality level from the recipe's
                    // minimum, so a minimum of 2 gives 2, 3 and 4 for qualities 1 to 3.
                    JObj row = new JObj { { "quality", level }, { "stationLevel", baseLevel + level - 1 } };
                    JArr cost = new JArr();
                    foreach (JObj req in (JArr)s["requirements"])
                    {
                        // Level 1 costs the base amount; higher levels cost (level − 1) × the
                        // per-level amount, so amount 5 with 2 per level gives 5, 2 and 4; amounts
                        // of zero or less are left out.
                        int amt = level <= 1 ? Refl.I(req["amount"]) : (level - 1) * Refl.I(req["amountPerLevel"]);
                        if (amt <= 0) continue;
                        JObj c = new JObj { { "prefab", req["prefab"] }, { "name", req["name"] }, { "amount", amt } };
                        cost.Add(c);
                    }
                    row["cost"] = cost;
                    byQ.Add(row);
                }
                r["perQuality"] = byQ;
                arr.Add(r);
            }
            return arr;
        }

        JArr SourcesExceptCraft(string item)
        {
            JArr arr = new JArr(); JArr src;
            if (_ix.Sources.TryGetValue(item, out src))
                foreach (JObj s in src) if ((string)s["type"] != "craft") arr.Add(s);
            return arr;
        }

        /// <summary>
        /// Returns a new empty array when the key is missing, so callers can filter or add to the
        /// result without a null check.
        /// </summary>
        JArr Of(Dictionary<string, JArr> d, string k) { JArr a; return d.TryGetValue(k, out a) ? a : new JArr(); }

        void WriteItems()
        {
            JArr items = new JArr();
            // Sets are grouped over all items, vanilla included, so a modded set still lists
            // vanilla members.
            Dictionary<string, List<GameObject>> bySet = new Dictionary<string, List<GameObject>>();
            foreach (GameObject go in _r.Items.Values)
            {
                string set = Refl.S(Refl.Get(Registry.Shared(go), "m_setName"));
                if (string.IsNullOrEmpty(set)) continue;
                List<GameObject> l; if (!bySet.TryGetValue(set, out l)) bySet[set] = l = new List<GameObject>(); l.Add(go);
            }
            foreach (GameObject go in _r.Items.Values)
            {
                string key = "prefab:" + go.name;
                if (!InScope(key)) continue;
                object shared = Registry.Shared(go);
                string name = Refl.S(Refl.Get(shared, "m_name"));
                JObj o = new JObj();
                o["prefab"] = go.name; o["mod"] = ModOfKey(key); o["modName"] = _o.ModName(ModOfKey(key));
                o["names"] = _loc.Names(name);
                o.Opt("description", _loc.Names(Refl.S(Refl.Get(shared, "m_description"))));
                o["itemType"] = Refl.S(Refl.Get(shared, "m_itemType"));
                o.Opt("icons", IconsOf(key));
                o["maxQuality"] = Math.Max(1, Refl.I(Refl.Get(shared, "m_maxQuality"), 1));
                o["perQuality"] = QualityStats(shared);
                o.Opt("recipes", RecipesFor(go.name, Math.Max(1, Refl.I(Refl.Get(shared, "m_maxQuality"), 1))));
                o.Opt("obtain", SourcesExceptCraft(go.name));
                o.Opt("usedIn", Of(_ix.Uses, go.name));
                string setName = Refl.S(Refl.Get(shared, "m_setName"));
                if (!string.IsNullOrEmpty(setName))
                {
                    JObj s = new JObj { { "name", setName }, { "size", Refl.I(Refl.Get(shared, "m_setSize")) } };
                    s.Opt("effect", Refl.UName(Refl.Get(shared, "m_setStatusEffect")));
                    // The lookup always succeeds because bySet was filled from the same set name
                    // of every item.
                    JArr mem = new JArr(); foreach (GameObject m in bySet[setName]) mem.Add(_ix.Who(m)); s["members"] = mem;
                    o["set"] = s;
                }
                JObj effects = new JObj();
                foreach (string f in new[] { "m_consumeStatusEffect", "m_equipStatusEffect", "m_setStatusEffect", "m_attackStatusEffect" })
                    effects.Opt(f.Substring(2), Refl.UName(Refl.Get(shared, f)));
                o.Opt("statusEffects", effects);
                JObj tt;
                if (_tooltips.TryGetValue("item:" + go.name, out tt)) o["tooltips"] = LocalizedTips(tt);
                o.Opt("referencedBy", Of(_ix.Refs, key));
                o["origin"] = _o.Get(key).ToJson();
                o["shared"] = Ser.Node(shared, 5);
                JObj components = new JObj();
                // ItemDrop, networking components and Unity's own types are skipped; every other
                // MonoBehaviour is serialized by type name.
                foreach (Component c in go.GetComponents(typeof(MonoBehaviour)))
                {
                    string tn = c.GetType().Name;
                    if (tn == "ItemDrop" || tn == "ZNetView" || tn == "ZSyncTransform" || c.GetType().Assembly.GetName().Name.StartsWith("Unity")) continue;
                    components[tn] = Ser.Node(c, 3);
                }
                o.Opt("components", components);
                Track(key, "items", go.name, name);
                items.Add(o);
            }
            Json.WriteFile(P("items.json"), items);
            _manifest.Obj("counts")["items"] = items.Count;
        }

        /// <summary>
        /// Writes every non-item Piece prefab that is in scope, is built from a modded resource, or
        /// is a station that crafts a modded item; vanilla pieces kept for those links are flagged.
        /// </summary>
        void WritePieces()
        {
            JArr pieces = new JArr();
            Dictionary<string, JArr> craftedAt = new Dictionary<string, JArr>();
            // Inverts the craft sources into station prefab → items crafted there, with recipe and
            // minimum level.
            foreach (KeyValuePair<string, JArr> src in _ix.Sources)
                foreach (JObj s in src.Value)
                {
                    if ((string)s["type"] != "craft") continue;
                    JObj st = s["station"] as JObj;
                    string sp = st == null ? null : st["prefab"] as string;
                    if (sp == null) continue;
                    JArr a; if (!craftedAt.TryGetValue(sp, out a)) craftedAt[sp] = a = new JArr();
                    a.Add(new JObj { { "item", src.Key }, { "recipe", s["recipe"] }, { "minStationLevel", s["minStationLevel"] } });
                }
            // Groups extension pieces under the name of the station they extend.
            Dictionary<string, JArr> extends = new Dictionary<string, JArr>();
            foreach (GameObject go in _r.Prefabs.Values)
            {
                Component ext = Refl.Comp(go, "StationExtension");
                string st = Refl.UName(Refl.Get(ext, "m_craftingStation"));
                if (st == null) continue;
                JArr a; if (!extends.TryGetValue(st, out a)) extends[st] = a = new JArr();
                a.Add(_ix.Who(go));
            }
            foreach (GameObject go in _r.Prefabs.Values)
            {
                Component piece = Refl.Comp(go, "Piece");
                if (!piece || _r.Items.ContainsKey(go.name)) continue;
                string key = "prefab:" + go.name;
                bool modResource = Refl.Enum(Refl.Get(piece, "m_resources")).Any(q => _o.IsMod(Refl.Get(q, "m_resItem")));
                bool modStation = craftedAt.ContainsKey(go.name) && craftedAt[go.name].Cast<JObj>().Any(x => _o.IsModKey("prefab:" + x["item"]));
                if (!InScope(key) && !modResource && !modStation) continue;
                string name = Refl.S(Refl.Get(piece, "m_name"));
                JObj p = new JObj();
                p["prefab"] = go.name; p["mod"] = ModOfKey(key); p["modName"] = _o.ModName(ModOfKey(key));
                if (!InScope(key)) p["vanillaWithModdedLinks"] = true;
                p["names"] = _loc.Names(name);
                p.Opt("description", _loc.Names(Refl.S(Refl.Get(piece, "m_description"))));
                p.Opt("icons", IconsOf(key));
                List<string> tools;
                if (_r.PieceTools.TryGetValue(go.name, out tools))
                {
                    JArr arr = new JArr();
                    foreach (string t in tools) arr.Add(_ix.Who(_r.Prefabs[t]));
                    p["builtWith"] = arr;
                }
                p["category"] = Refl.S(Refl.Get(piece, "m_category"));
                p.Opt("station", _ix.Station(Refl.Get(piece, "m_craftingStation")));
                p["requirements"] = DataIndex.Requirements(Refl.Get(piece, "m_resources"), _ix.Who);
                p["comfort"] = Refl.I(Refl.Get(piece, "m_comfort"));
                p["comfortGroup"] = Refl.S(Refl.Get(piece, "m_comfortGroup"));
                JArr crafts; if (craftedAt.TryGetValue(go.name, out crafts)) p["craftsHere"] = crafts;
                JArr ext; if (extends.TryGetValue(go.name, out ext)) p["extensions"] = ext;
                p.Opt("obtain", SourcesExceptCraft(go.name));
                p.Opt("referencedBy", Of(_ix.Refs, key));
                p["origin"] = _o.Get(key).ToJson();
                JObj components = new JObj();
                foreach (Component c in go.GetComponents(typeof(MonoBehaviour)))
                {
                    string tn = c.GetType().Name;
                    if (tn == "ZNetView" || c.GetType().Assembly.GetName().Name.StartsWith("Unity")) continue;
                    components[tn] = Ser.Node(c, 3);
                }
                p["components"] = components;
                // Only in-scope pieces are tracked, so vanilla pieces kept for their modded links
                // add nothing to any mod's content.
                if (InScope(key)) Track(key, "pieces", go.name, name);
                pieces.Add(p);
            }
            Json.WriteFile(P("pieces.json"), pieces);
            _manifest.Obj("counts")["pieces"] = pieces.Count;
        }

        /// <summary>
        /// Writes every Character prefab other than Player that is in scope, drops a modded item or
        /// eats one; vanilla creatures kept for those links are flagged.
        /// </summary>
        void WriteCreatures()
        {
            JArr creatures = new JArr();
            foreach (GameObject go in _r.Prefabs.Values)
            {
                Component ch = Refl.Comp(go, "Character");
                if (!ch) continue;
                string key = "prefab:" + go.name;
                bool modDrop = Refl.Enum(Refl.Get(Refl.Comp(go, "CharacterDrop"), "m_drops")).Any(d => _o.IsMod(Refl.Get(d, "m_prefab")));
                bool modFood = Refl.Enum(Refl.Get(Refl.Comp(go, "MonsterAI"), "m_consumeItems")).Any(f => _o.IsMod(f));
                if (!InScope(key) && !modDrop && !modFood) continue;
                if (go.name == "Player") continue;
                string name = Refl.S(Refl.Get(ch, "m_name"));
                JObj o = new JObj();
                o["prefab"] = go.name; o["mod"] = ModOfKey(key); o["modName"] = _o.ModName(ModOfKey(key));
                if (!InScope(key)) o["vanillaWithModdedLinks"] = true;
                o["names"] = _loc.Names(name);
                o["health"] = Refl.F(Refl.Get(ch, "m_health"));
                o["faction"] = Refl.S(Refl.Get(ch, "m_faction"));
                o["boss"] = Refl.B(Refl.Get(ch, "m_boss"));
                o.Opt("bossEvent", Refl.S(Refl.Get(ch, "m_bossEvent")));
                o.Opt("defeatSetGlobalKey", Refl.S(Refl.Get(ch, "m_defeatSetGlobalKey")));
                o["damageModifiers"] = Ser.Node(Refl.Get(ch, "m_damageModifiers"), 2);
                Component hum = Refl.Comp(go, "Humanoid");
                if (hum)
                {
                    JArr gear = new JArr();
                    foreach (string f in new[] { "m_defaultItems", "m_randomWeapon", "m_randomArmor", "m_randomShield" })
                        foreach (object it in Refl.Enum(Refl.Get(hum, f)))
                        {
                            GameObject g = it as GameObject;
                            if (!g) continue;
                            object shared = Registry.Shared(g);
                            JObj e = new JObj { { "slot", f.Substring(2) }, { "prefab", g.name } };
                            e.Opt("names", _loc.Names(Refl.S(Refl.Get(shared, "m_name"))));
                            e["itemType"] = Refl.S(Refl.Get(shared, "m_itemType"));
                            // Row 0 is the quality-1 stats, used as the base damage of the
                            // equipped item.
                            e.Opt("damage", QualityStats(shared)[0]);
                            e["attack"] = Ser.Node(Refl.Get(shared, "m_attack"), 2);
                            gear.Add(e);
                        }
                    foreach (object set in Refl.Enum(Refl.Get(hum, "m_randomSets")))
                    {
                        JArr items = new JArr();
                        foreach (object it in Refl.Enum(Refl.Get(set, "m_items"))) items.Add(Refl.UName(it));
                        gear.Add(new JObj { { "slot", "randomSet" }, { "items", items } });
                    }
                    o.Opt("equipmentAndAttacks", gear);
                }
                JArr drops = new JArr();
                // Drops are found by scanning every item's sources for creatureDrop records from
                // this prefab; type, from and component are left out of the copy because they
                // repeat the creature.
                foreach (KeyValuePair<string, JArr> src in _ix.Sources)
                    foreach (JObj s in src.Value)
                        if ((string)s["type"] == "creatureDrop" && s["from"] is JObj && (string)((JObj)s["from"])["prefab"] == go.name)
                        {
                            JObj d = new JObj { { "item", src.Key } };
                            GameObject it;
                            if (_r.Items.TryGetValue(src.Key, out it)) d["names"] = _loc.Names(Refl.S(Refl.Get(Registry.Shared(it), "m_name")));
                            foreach (KeyValuePair<string, object> kv in s) if (kv.Key != "type" && kv.Key != "from" && kv.Key != "component") d[kv.Key] = kv.Value;
                            drops.Add(d);
                        }
                o.Opt("drops", drops);
                o.Opt("spawns", Of(_ix.Spawns, go.name));
                foreach (string f in new[] { "MonsterAI", "AnimalAI", "Tameable", "Procreation", "Growup", "Saddle" })
                {
                    Component c = Refl.Comp(go, f);
                    if (c) o[f] = Ser.Node(c, 2);
                }
                List<object> eats = Refl.Enum(Refl.Get(Refl.Comp(go, "MonsterAI"), "m_consumeItems")).Select(x => (object)_ix.Who(x)).ToList();
                if (eats.Count > 0) { JArr a = new JArr(); a.AddRange(eats); o["eats"] = a; }
                o.Opt("referencedBy", Of(_ix.Refs, key));
                o["origin"] = _o.Get(key).ToJson();
                o["character"] = Ser.Node(ch, 3);
                if (InScope(key)) Track(key, "creatures", go.name, name);
                creatures.Add(o);
            }
            Json.WriteFile(P("creatures.json"), creatures);
            _manifest.Obj("counts")["creatures"] = creatures.Count;
        }

        /// <summary>
        /// Writes status effects that are in scope or used by an item whose record names a mod;
        /// usedBy is keyed by the effect's object name.
        /// </summary>
        void WriteStatusEffects()
        {
            Dictionary<string, JArr> usedBy = new Dictionary<string, JArr>();
            foreach (GameObject go in _r.Items.Values)
            {
                object shared = Registry.Shared(go);
                foreach (string f in new[] { "m_consumeStatusEffect", "m_equipStatusEffect", "m_setStatusEffect", "m_attackStatusEffect" })
                {
                    string se = Refl.UName(Refl.Get(shared, f));
                    if (se == null) continue;
                    JArr a; if (!usedBy.TryGetValue(se, out a)) usedBy[se] = a = new JArr();
                    // Each use records which slot the effect fills, such as "equipStatusEffect".
                    JObj w = _ix.Who(go); w["as"] = f.Substring(2); a.Add(w);
                }
            }
            JArr arr = new JArr();
            foreach (object se in _r.StatusEffects)
            {
                string key = Origin.KeyOf(se);
                string name = ((UnityEngine.Object)se).name;
                if (!InScope(key) && !(usedBy.ContainsKey(name) && usedBy[name].Cast<JObj>().Any(q => q["mod"] != null))) continue;
                string label = Refl.S(Refl.Get(se, "m_name"));
                JObj o = new JObj();
                o["name"] = name; o["type"] = se.GetType().Name; o["mod"] = ModOfKey(key); o["modName"] = _o.ModName(ModOfKey(key));
                o.Opt("names", _loc.Names(label));
                o.Opt("tooltipText", _loc.Names(Refl.S(Refl.Get(se, "m_tooltip"))));
                JObj tips;
                if (_tooltips.TryGetValue(key, out tips)) o["tooltips"] = LocalizedTips(tips);
                o.Opt("icons", IconsOf(key));
                JArr used; if (usedBy.TryGetValue(name, out used)) o["usedBy"] = used;
                o.Opt("referencedBy", Of(_ix.Refs, key));
                o["origin"] = _o.Get(key).ToJson();
                o["fields"] = Ser.Node(se, 3);
                if (InScope(key)) Track(key, "statusEffects", name, label);
                arr.Add(o);
            }
            Json.WriteFile(P("status_effects.json"), arr);
            _manifest.Obj("counts")["statusEffects"] = arr.Count;
        }

        /// <summary>
        /// Keeps recipes that are in scope or touch modded content through their result, crafting
        /// station or any ingredient.
        /// </summary>
        void WriteRecipes()
        {
            JArr arr = new JArr();
            foreach (object r in _r.Recipes)
            {
                string key = Origin.KeyOf(r);
                object result = Refl.Get(r, "m_item");
                bool keep = InScope(key) || _o.IsMod(result) || _o.IsMod(Refl.Get(r, "m_craftingStation"))
                    || Refl.Enum(Refl.Get(r, "m_resources")).Any(q => _o.IsMod(Refl.Get(q, "m_resItem")));
                if (!keep) continue;
                JObj o = new JObj();
                o["name"] = ((UnityEngine.Object)r).name; o["mod"] = ModOfKey(key); o["modName"] = _o.ModName(ModOfKey(key));
                o["result"] = result == null ? null : _ix.Who(result);
                o["amount"] = Refl.I(Refl.Get(r, "m_amount"), 1);
                o["enabled"] = Refl.B(Refl.Get(r, "m_enabled"));
                o.Opt("station", _ix.Station(Refl.Get(r, "m_craftingStation")));
                o.Opt("repairStation", _ix.Station(Refl.Get(r, "m_repairStation")));
                o["minStationLevel"] = Refl.I(Refl.Get(r, "m_minStationLevel"), 1);
                o["requireOnlyOneIngredient"] = Refl.B(Refl.Get(r, "m_requireOnlyOneIngredient"));
                o["requirements"] = DataIndex.Requirements(Refl.Get(r, "m_resources"), _ix.Who);
                o["origin"] = _o.Get(key).ToJson();
                o["fields"] = Ser.Node(r, 2);
                // Recipes pass a null text, so Track adds only the recipe name and no tokens of
                // its own.
                if (InScope(key)) Track(key, "recipes", o["name"] as string, null);
                arr.Add(o);
            }
            Json.WriteFile(P("recipes.json"), arr);
            _manifest.Obj("counts")["recipes"] = arr.Count;
        }

        /// <summary>
        /// Spawn lists are filtered by the creature's scope; events are kept when modded, when they
        /// spawn a modded creature, or when IncludeVanilla is on.
        /// </summary>
        void WriteWorld(JArr locations, JArr rooms)
        {
            JObj w = new JObj();
            JObj bySpawn = new JObj();
            foreach (KeyValuePair<string, JArr> kv in _ix.Spawns)
            {
                string key = "prefab:" + kv.Key;
                if (!InScope(key)) continue;
                bySpawn[kv.Key] = kv.Value;
            }
            w["spawnsByCreature"] = bySpawn;
            JArr evs = new JArr();
            foreach (object e in _r.Events)
            {
                string name = Refl.S(Refl.Get(e, "m_name"));
                string key = "event:" + name;
                bool mod = _o.IsModKey(key);
                bool modSpawn = Refl.Enum(Refl.Get(e, "m_spawn")).Any(sd => _o.IsMod(Refl.Get(sd, "m_prefab")));
                if (!mod && !modSpawn && !_opt.IncludeVanilla) continue;
                JObj o = new JObj { { "name", name }, { "modded", mod }, { "involvesModdedCreatures", modSpawn } };
                o.Opt("startMessage", _loc.Names(Refl.S(Refl.Get(e, "m_startMessage"))));
                o.Opt("endMessage", _loc.Names(Refl.S(Refl.Get(e, "m_endMessage"))));
                o["fields"] = Ser.Node(e, 3);
                evs.Add(o);
            }
            w["events"] = evs;
            w["locations"] = locations;
            w["dungeonRooms"] = rooms;
            Json.WriteFile(P("world.json"), w);
            _manifest.Obj("counts")["locations"] = locations.Count;
            _manifest.Obj("counts")["dungeonRooms"] = rooms.Count;
            _manifest.Obj("counts")["events"] = evs.Count;
        }

        /// <summary>
        /// Lists vanilla items that mods gave new ways to obtain or new uses; items with neither
        /// are left out.
        /// </summary>
        void WriteVanillaLinks()
        {
            JArr arr = new JArr();
            foreach (GameObject go in _r.Items.Values)
            {
                string key = "prefab:" + go.name;
                if (_o.IsModKey(key)) continue;
                List<JObj> ways = Of(_ix.Sources, go.name).Cast<JObj>().Where(ModRecord).ToList();
                List<JObj> uses = Of(_ix.Uses, go.name).Cast<JObj>().Where(ModRecord).ToList();
                if (ways.Count == 0 && uses.Count == 0) continue;
                JObj o = new JObj { { "prefab", go.name }, { "names", _loc.Names(Refl.S(Refl.Get(Registry.Shared(go), "m_name"))) } };
                JArr ways2 = new JArr(); ways2.AddRange(ways.Cast<object>());
                o.Opt("newWaysToObtain", ways2);
                JArr uses2 = new JArr(); uses2.AddRange(uses.Cast<object>());
                o.Opt("newUses", uses2);
                arr.Add(o);
            }
            Json.WriteFile(P("vanilla_items_linked.json"), arr);
        }

        // a source/use record is about modded content if it names a mod or another modded thing
        static bool ModRecord(JObj r)
        {
            // Searches nested objects and arrays recursively, so a use whose station record
            // carries a "mod" value counts even when the top level has none.
            if (r["mod"] != null) return true;
            foreach (KeyValuePair<string, object> kv in r)
            {
                JObj o = kv.Value as JObj;
                if (o != null && (o["mod"] != null || ModRecord(o))) return true;
                JArr arr = kv.Value as JArr;
                if (arr != null) foreach (object x in arr) if (x is JObj && ModRecord((JObj)x)) return true;
            }
            return false;
        }

        void WriteReferences()
        {
            JObj o = new JObj();
            foreach (KeyValuePair<string, JArr> kv in _ix.Refs) o[kv.Key] = kv.Value;
            Json.WriteFile(P("references.json"), o);
        }

        /// <summary>
        /// Dumps every MonoBehaviour on modded prefabs and their children, including inactive ones,
        /// grouped into one file per mod.
        /// </summary>
        void WriteRaw()
        {
            Dictionary<string, JObj> byMod = new Dictionary<string, JObj>();
            foreach (GameObject go in _r.Prefabs.Values)
            {
                if (!_o.IsModKey("prefab:" + go.name)) continue;
                string mod = ModOfKey("prefab:" + go.name);
                JObj m; if (!byMod.TryGetValue(mod, out m)) byMod[mod] = m = new JObj();
                JObj o = new JObj();
                foreach (Component c in go.GetComponentsInChildren(typeof(MonoBehaviour), true))
                {
                    if (!c || c.GetType().Assembly.GetName().Name.StartsWith("Unity")) continue;
                    // Child components are keyed "Type@child"; repeats get "#2", "#3" and so on,
                    // so two "Light@Torch" entries become "Light@Torch" and "Light@Torch#2".
                    string k = c.GetType().Name + (c.gameObject == go ? "" : "@" + c.gameObject.name);
                    int n = 2; string baseK = k;
                    while (o.Has(k)) k = baseK + "#" + n++;
                    o[k] = Ser.Node(c, _opt.RawDepth);
                }
                m[go.name] = o;
            }
            foreach (KeyValuePair<string, JObj> kv in byMod) Json.WriteFile(P("raw", Icons.SafeName(kv.Key) + ".json"), kv.Value);
        }

        void WriteLocalization()
        {
            // One file per captured language, with keys in ordinal order so the output is stable
            // between runs.
            foreach (KeyValuePair<string, Dictionary<string, string>> tab in _loc.Tables)
            {
                JObj o = new JObj();
                foreach (KeyValuePair<string, string> kv in tab.Value.OrderBy(x => x.Key, StringComparer.Ordinal)) o[kv.Key] = kv.Value;
                Json.WriteFile(P("localization", tab.Key + ".json"), o);
            }
            // per-mod view: every token the mod's dumped texts referenced
            JObj coverage = new JObj();
            // English is the reference for "sameAsEnglish" when it was captured; otherwise the
            // first captured language takes its place.
            string english = _loc.Languages.Contains("English") ? "English" : _loc.Languages.FirstOrDefault();
            foreach (KeyValuePair<string, HashSet<string>> kv in _modTokens)
            {
                JObj perLang = new JObj();
                foreach (string lang in _loc.Languages)
                {
                    JArr missing = new JArr(), same = new JArr();
                    foreach (string t in kv.Value.OrderBy(x => x))
                    {
                        // Tokens are stored without the '$' and get it back here for lookup; a
                        // token whose text matches the reference text in another language is
                        // listed as untranslated.
                        string v = _loc.Text("$" + t, lang);
                        if (v == null) missing.Add(t);
                        else if (lang != english && v == _loc.Text("$" + t, english)) same.Add(t);
                    }
                    JObj l = new JObj();
                    l.Opt("noText", missing);
                    l.Opt("sameAsEnglish", same);
                    perLang.Opt(lang, l);
                }
                coverage.Opt(kv.Key, perLang);
                JObj rows = new JObj();
                foreach (string t in kv.Value.OrderBy(x => x))
                {
                    JObj row = new JObj();
                    JObj src = new JObj();
                    foreach (string lang in _loc.Languages)
                    {
                        string source;
                        // Each row holds the word per language together with where that word was
                        // found.
                        row[lang] = _loc.Word(t, lang, out source);
                        src[lang] = source;
                    }
                    row["source"] = src;
                    rows[t] = row;
                }
                Json.WriteFile(P("localization", "mod_" + Icons.SafeName(kv.Key) + ".json"), rows);
            }
            Json.WriteFile(P("localization", "missing_translations.json"), coverage, true);
        }

        void WriteOrigin(JObj jotunn, JObj statics)
        {
            JObj o = new JObj();
            o["note"] = "status: mod | vanilla_replaced. Signals: jotunn/manager = registered by that mod (exact); bundle = asset ships in that mod's AssetBundle; runtime-clone = created at runtime (owner may be unknown); not-in-vanilla-baseline = absent from the unmodded game; static = owner hint only.";
            o["jotunn"] = jotunn;
            o["managerLibraries"] = statics;
            o["bundles"] = _o.Bundles;
            JObj modded = new JObj();
            // Only modded entries are listed, sorted by key in ordinal order.
            foreach (OriginInfo info in _o.All().Where(x => x.IsMod).OrderBy(x => x.Key, StringComparer.Ordinal)) modded[info.Key] = info.ToJson();
            o["modded"] = modded;
            JArr dupes = new JArr(); dupes.AddRange(_r.DuplicatePrefabs.Cast<object>());
            o.Opt("duplicatePrefabNames", dupes);
            Json.WriteFile(P("origin.json"), o);
        }

        #endregion

        #region mods

        /// <summary>
        /// Writes mods.json sorted by mod name with files from each mod's folder, config, asset
        /// bundles, Harmony patches and collected content, then one content file per mod under
        /// mods/.
        /// </summary>
        void WriteMods()
        {
            Dictionary<string, JArr> harmony = HarmonyOwners();
            JArr arr = new JArr();
            foreach (ModEntry m in _mods.OrderBy(x => x.Name))
            {
                JObj o = new JObj();
                o["guid"] = m.Guid; o["name"] = m.Name; o["version"] = m.Version;
                o["folder"] = m.FolderName;
                o["dll"] = m.DllPath == null ? null : Path.GetFileName(m.DllPath);
                o.Opt("icon", IconsOf("mod:" + m.Guid));
                if (m.Folder != null)
                {
                    string manifest = Path.Combine(m.Folder, "manifest.json");
                    // A manifest that does not parse as JSON is kept as raw text.
                    if (File.Exists(manifest)) { try { o["thunderstore"] = JsonParse.Parse(File.ReadAllText(manifest)); } catch { o["thunderstore"] = File.ReadAllText(manifest); } }
                    string readme = Path.Combine(m.Folder, "README.md");
                    if (File.Exists(readme)) { try { o["readme"] = File.ReadAllText(readme); } catch { } }
                    string changelog = Path.Combine(m.Folder, "CHANGELOG.md");
                    if (File.Exists(changelog)) { try { o["changelog"] = File.ReadAllText(changelog); } catch { } }
                }
                o.Opt("config", ConfigOf(m));
                JArr bundles = new JArr(); bundles.AddRange(m.BundleNames.Cast<object>());
                o.Opt("assetBundles", bundles);
                JArr patches;
                if (harmony.TryGetValue(m.Guid, out patches)) o["harmonyPatches"] = patches;
                JObj content;
                if (_modContent.TryGetValue(m.Guid, out content)) o["content"] = content;
                // Static data is read only when enabled, for mods with a loaded assembly, and
                // never for this plugin itself.
                if (_opt.ModStatics && m.Asm != null && m.Guid != _opt.SelfGuid)
                    o.Opt("staticData", Statics(m));
                arr.Add(o);
            }
            JObj content2;
            // Content whose owner could not be found is added as an extra "unknown" entry.
            if (_modContent.TryGetValue("unknown", out content2))
                arr.Add(new JObj { { "guid", "unknown" }, { "name", "(modded, owner not determinable)" }, { "content", content2 } });
            JArr orphans = new JArr();
            // Harmony owners that match no loaded mod GUID are listed separately.
            foreach (KeyValuePair<string, JArr> kv in harmony)
                if (!_mods.Any(m => m.Guid == kv.Key))
                    orphans.Add(new JObj { { "owner", kv.Key }, { "patches", kv.Value } });
            Json.WriteFile(P("mods.json"), new JObj { { "mods", arr }, { "otherHarmonyOwners", orphans } }, true);
            foreach (KeyValuePair<string, JObj> kv in _modContent)
                Json.WriteFile(P("mods", Icons.SafeName(kv.Key) + ".json"), kv.Value, true);
        }

        /// <summary>
        /// Reads the plugin's Config collection through reflection; each element exposes Key and
        /// Value, and entries with a null value are skipped.
        /// </summary>
        JArr ConfigOf(ModEntry m)
        {
            JArr arr = new JArr();
            object cfg = Refl.Get(m.Instance, "Config");
            foreach (object de in Refl.Enum(cfg))
            {
                object key = Refl.Get(de, "Key");
                object ce = Refl.Get(de, "Value");
                if (ce == null) continue;
                object desc = Refl.Get(ce, "Description");
                JObj o = new JObj { { "section", Refl.S(Refl.Get(key, "Section")) }, { "key", Refl.S(Refl.Get(key, "Key")) },
                    { "value", Ser.Node(Refl.Get(ce, "BoxedValue"), 1) }, { "default", Ser.Node(Refl.Get(ce, "DefaultValue"), 1) },
                    { "type", Refl.Get(ce, "SettingType") as Type == null ? null : ((Type)Refl.Get(ce, "SettingType")).Name },
                    { "description", Refl.S(Refl.Get(desc, "Description")) } };
                object acceptable = Refl.Get(desc, "AcceptableValues");
                if (acceptable != null) o["acceptable"] = Refl.S(Refl.Call(acceptable, "ToDescriptionString"));
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Returns an empty map when HarmonyLib is not loaded; otherwise maps each patch owner to
        /// the methods it patches and the kind of patch.
        /// </summary>
        Dictionary<string, JArr> HarmonyOwners()
        {
            Dictionary<string, JArr> map = new Dictionary<string, JArr>();
            Type t = Refl.T("HarmonyLib.Harmony");
            if (t == null) return map;
            object originals = Refl.Invoke(t, null, "GetAllPatchedMethods", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            foreach (object m in Refl.Enum(originals))
            {
                object info = Refl.Invoke(t, null, "GetPatchInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, m);
                if (info == null) continue;
                MethodBase mb = m as MethodBase;
                // Targets are written as "DeclaringType.Method", with an empty type part when the
                // method has no declaring type.
                string target = mb == null ? Refl.S(m) : (mb.DeclaringType == null ? "" : mb.DeclaringType.FullName) + "." + mb.Name;
                foreach (string list in new[] { "Prefixes", "Postfixes", "Transpilers", "Finalizers" })
                    foreach (object p in Refl.Enum(Refl.Get(info, list)))
                    {
                        // Patches without an owner are grouped under "?".
                        string owner = Refl.S(Refl.Get(p, "owner")) ?? "?";
                        JArr a; if (!map.TryGetValue(owner, out a)) map[owner] = a = new JArr();
                        // Removes the plural ending: "Prefixes" and "Postfixes" become "Prefixe" and
                        // "Postfixe" after trimming the s, and are then fixed to "Prefix" and "Postfix".
                        a.Add(new JObj { { "target", target }, { "kind", list.TrimEnd('s').Replace("fixe", "fix") } });
                    }
            }
            return map;
        }

        /// <summary>
        /// Serializes a mod's non-empty static fields, stopping after 400 recorded fields across
        /// all types.
        /// </summary>
        JObj Statics(ModEntry m)
        {
            JObj found = new JObj();
            Type[] types;
            try { types = m.Asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
            catch { return found; }
            int budget = 400;
            // The list cap on Ser is changed for this scan and put back in the finally block, so
            // later serialization is not affected.
            int cap = Ser.MaxList; Ser.MaxList = 300;
            try
            {
                foreach (Type t in types)
                {
                    // Open generic types and types whose names begin with '<' are skipped.
                    if (t.IsGenericTypeDefinition || t.Name.StartsWith("<")) continue;
                    string ns = t.Namespace ?? "";
                    if (!Origin.SafeStatics(t, m, ns.EndsWith("Manager"))) continue;
                    // Namespaces of shared libraries are skipped, so bundled copies of those
                    // libraries are not dumped as the mod's data.
                    if (ns.StartsWith("ServerSync") || ns.StartsWith("Microsoft") || ns.StartsWith("System") || ns.StartsWith("YamlDotNet") || ns.StartsWith("Newtonsoft")) continue;
                    FieldInfo[] fields;
                    try { fields = t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (FieldInfo f in fields)
                    {
                        if (budget <= 0) return found;
                        // Constants, delegates, Unity objects, System types other than primitives,
                        // strings, enums and collections, and BepInEx or HarmonyLib types are
                        // skipped.
                        if (f.IsLiteral || f.Name.StartsWith("<") || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) continue;
                        string fns = f.FieldType.Namespace ?? "";
                        if (fns.StartsWith("System") && !f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.FieldType.IsEnum && !typeof(System.Collections.IEnumerable).IsAssignableFrom(f.FieldType)) continue;
                        if (f.FieldType.FullName != null && (f.FieldType.FullName.StartsWith("BepInEx") || f.FieldType.FullName.StartsWith("HarmonyLib"))) continue;
                        object o;
                        try { o = f.GetValue(null); } catch { continue; }
                        if (o == null) continue;
                        object node;
                        // Each field gets its own reference-equality set for cycle tracking; any
                        // exception while reading or serializing skips the field.
                        try { node = Ser.Node(o, 0, 3, new HashSet<object>(RefEq.I), true); } catch { continue; }
                        // Null and empty results are not stored and do not use up the budget.
                        if (node == null || (node is JArr && ((JArr)node).Count == 0) || (node is JObj && ((JObj)node).Count == 0)) continue;
                        found[t.FullName + "." + f.Name] = node;
                        budget--;
                    }
                }
            }
            finally { Ser.MaxList = cap; }
            return found;
        }

        #endregion
    }
}
