/*
 * Runs a dump of game and mod content once the player is in a world, and gathers per-language
 * translation text for it. Awake binds the settings. Update then checks each frame, by reflection,
 * whether the local player, ZNetScene and ObjectDB exist. After the configured delay, or on the
 * hotkey, it builds DumpOptions and a list of loaded plugins and steps the Dumper's enumerator as
 * a coroutine, with only one dump running at a time. ModTexts collects tokens from config files,
 * plugin folders, embedded resources, mod static fields and Jotunn, and keeps for each token the
 * text from the highest-priority source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WikiDumpMods
{
    [BepInPlugin(Guid, "WikiDumpMods", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ua.dalnotec.wikidumpmods";
        public const string Version = "1.0.4";

        /// <summary>
        /// Bound once in Awake. Update reads _key, _auto and _delay every frame, while Run reads
        /// the rest when a dump starts, so config edits apply from the next dump on.
        /// </summary>
        ConfigEntry<bool> _auto, _icons, _vanillaLocations, _includeVanilla, _tooltips, _statics, _forceBaseline;
        ConfigEntry<KeyCode> _key;
        ConfigEntry<float> _delay;
        ConfigEntry<string> _languages, _iconColor;
        ConfigEntry<int> _rawDepth;

        /// <summary>
        /// _running blocks a second coroutine while one is active. _doneThisSession is never
        /// cleared, so the timer fires at most once per process, and a hotkey dump done first also
        /// uses it up.
        /// </summary>
        bool _running, _doneThisSession;
        /// <summary>
        /// Real time at which the world was first seen ready. The value -1 means not in a world,
        /// and leaving a world resets it so the delay starts again.
        /// </summary>
        float _readySince = -1f;

        void Awake()
        {
            _auto = Config.Bind("General", "AutoDump", true, "Dump automatically once per game session after entering a world.");
            _key = Config.Bind("General", "Hotkey", KeyCode.F11, "Press in a world to dump again.");
            _delay = Config.Bind("General", "DelaySeconds", 10f, "Wait this long after the player spawns before the automatic dump (lets other mods finish registering).");
            _languages = Config.Bind("Content", "Languages", "English,Ukrainian", "Translation tables (and in-game tooltips) to export, comma separated game language names. The current language is always included.");
            _icons = Config.Bind("Content", "Icons", true, "Save icons of modded items, pieces, stations, status effects and skills as PNG, plus each mod's Thunderstore icon.");
            _iconColor = Config.Bind("Content", "IconColorMode", "LinearToSRGB", "LinearToSRGB (default, exact colour correction), sRGB (GPU conversion) or Linear (raw, too dark). Change only if icons look wrong.");
            _vanillaLocations = Config.Bind("Content", "ScanVanillaLocations", true, "Also open vanilla locations and dungeon rooms to find modded items/creatures placed in their chests, pickables and spawners (slower).");
            _includeVanilla = Config.Bind("Content", "IncludeVanilla", false, "Export vanilla content too (full game dump instead of mods only).");
            _tooltips = Config.Bind("Content", "Tooltips", true, "Export the game's own tooltip text for every quality level of modded items and for modded status effects, per language.");
            _statics = Config.Bind("Content", "ModStaticData", true, "Export static data held by each mod's code (config-driven tables etc.), size-capped.");
            _forceBaseline = Config.Bind("Baseline", "ForceBaseline", false, "Write vanilla_baseline.json on the next dump even though other plugins are installed. Only for a profile whose remaining plugins add no content; set back to false afterwards.");
            _rawDepth = Config.Bind("Content", "RawDepth", 4, "Nesting depth for the raw component dump of modded prefabs (raw/*.json).");
            Logger.LogInfo("WikiDumpMods " + Version + " loaded. Output: " + OutDir);
        }

        /// <summary>
        /// Collect excludes this folder when it scans the config directory, so output written here
        /// is not read back as translation input.
        /// </summary>
        static string OutDir { get { return Path.Combine(Paths.ConfigPath, "wikidump_mods"); } }

        void Update()
        {
            // Nothing is checked or started while a dump coroutine is still being stepped.
            if (_running) { return; }
            // All three game objects are looked up by type name through Refl. A destroyed Unity
            // object counts as absent, so the world counts as ready only when all three are live.
            var player = Refl.GetStatic("Player", "m_localPlayer") as UnityEngine.Object;
            bool inWorld = player != null && Refl.Singleton("ZNetScene") != null && Refl.Singleton("ObjectDB") != null;
            if (!inWorld) { _readySince = -1f; return; }
            if (_readySince < 0f) { _readySince = Time.realtimeSinceStartup; }

            bool key = false;
            // Any exception from the input query is treated as no key press.
            try { key = Input.GetKeyDown(_key.Value); } catch { }
            // Realtime is unaffected by time scale. With DelaySeconds 10 and the world ready at
            // t=100, the first frame after t=110 starts the dump.
            bool timeToGo = _auto.Value && !_doneThisSession && Time.realtimeSinceStartup - _readySince > _delay.Value;
            if (key || timeToGo)
            {
                // Set before the coroutine starts, so the next frame cannot trigger the timer
                // again.
                _doneThisSession = true;
                StartCoroutine(Run());
            }
        }

        IEnumerator Run()
        {
            _running = true;
            // The Languages split drops empty items and trims the rest, so "English, Ukrainian,,"
            // gives ["English","Ukrainian"]. RawDepth is clamped to 1..8, so 0 becomes 1 and 20
            // becomes 8.
            var opt = new DumpOptions
            {
                OutDir = OutDir,
                BaselinePath = Path.Combine(OutDir, "vanilla_baseline.jsonl.gz"),
                Languages = (_languages.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray(),
                Icons = _icons.Value,
                IconColor = _iconColor.Value,
                ScanVanillaLocations = _vanillaLocations.Value,
                IncludeVanilla = _includeVanilla.Value,
                Tooltips = _tooltips.Value,
                ModStatics = _statics.Value,
                RawDepth = Math.Max(1, Math.Min(8, _rawDepth.Value)),
                ForceBaseline = _forceBaseline.Value,
                ConfigDir = Paths.ConfigPath,
                PluginVersion = Version,
                SelfGuid = Guid
            };
            // The plugin list is read fresh on every dump.
            var mods = Mods();
            // The Dumper reports to the BepInEx log through the lambda and on screen through Hud.
            var dumper = new Dumper(opt, mods, s => Logger.LogInfo(s), Hud);
            var en = dumper.Run();
            while (true)
            {
                bool more;
                // C# does not allow yield return inside a try that has a catch, so only MoveNext
                // is guarded. An exception ends the dump, writes the full exception to the log and
                // shows a centred HUD message.
                try { more = en.MoveNext(); }
                catch (Exception e) { Logger.LogError("WikiDumpMods failed: " + e); Hud("WikiDumpMods: помилка, див. LogOutput.log"); break; }
                if (!more) { break; }
                // Each value the dumper yields goes to Unity unchanged, so its waits and frame
                // breaks are kept.
                yield return en.Current;
            }
            // Reached after both a normal finish and a failure, which lets the hotkey start
            // another dump.
            _running = false;
        }

        /// <summary>
        /// Builds one ModEntry per loaded BepInEx plugin with metadata, assembly, top-level plugin
        /// folder and embedded resource names. Each of these is filled best-effort, so a failure
        /// leaves that field unset but still adds the entry.
        /// </summary>
        static List<ModEntry> Mods()
        {
            var list = new List<ModEntry>();
            // Trailing separators are trimmed so the prefix test below adds exactly one separator
            // and cannot match a sibling folder whose name merely starts with "plugins".
            string pluginRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info == null || info.Metadata == null) { continue; }
                var m = new ModEntry
                {
                    Guid = info.Metadata.GUID,
                    Name = info.Metadata.Name,
                    Version = info.Metadata.Version == null ? null : info.Metadata.Version.ToString(),
                    DllPath = info.Location,
                    Instance = info.Instance
                };
                // The assembly comes from the plugin instance's type, so a plugin with no instance
                // gets no Asm and later gets no resources or static-field scan.
                try { m.Asm = info.Instance != null ? info.Instance.GetType().Assembly : null; } catch { }

                // A DLL inside a subfolder of the plugins directory gets that top-level
                // subfolder as its mod folder.
                try
                {
                    if (!string.IsNullOrEmpty(info.Location))
                    {
                        string dll = Path.GetFullPath(info.Location);
                        // For example, plugins/ModA/lib/ModA.dll gives rel "ModA/lib/ModA.dll" and
                        // parts[0] "ModA", so the Folder is plugins/ModA.
                        if (dll.StartsWith(pluginRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            string rel = dll.Substring(pluginRoot.Length + 1);
                            string[] parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            // A DLL placed directly in the plugins root has one part and gets no
                            // Folder, so ModTexts skips the folder scan for it.
                            if (parts.Length > 1)
                            {
                                m.FolderName = parts[0];
                                m.Folder = Path.Combine(pluginRoot, parts[0]);
                            }
                        }
                    }
                }
                catch { }

                // Resource names are cached here for ModTexts, which reads only those ending in
                // .yml, .yaml or .json.
                try { if (m.Asm != null) { m.Resources.AddRange(m.Asm.GetManifestResourceNames()); } } catch { }
                list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Shows text in the centre of the game HUD through reflection. The call does nothing if
        /// MessageHud or its enum is not found, and any failure is swallowed.
        /// </summary>
        static void Hud(string text)
        {
            try
            {
                var hud = Refl.Singleton("MessageHud");
                // The '+' is the reflection syntax for a nested type, here MessageType inside
                // MessageHud.
                var msgType = Refl.T("MessageHud+MessageType");
                if (hud == null || msgType == null) { return; }
                Refl.Call(hud, "ShowMessage", Enum.Parse(msgType, "Center"), text);
            }
            catch { }
        }
    }

    /// <summary>
    /// Translation tables gathered from the config folder, each mod's folder, embedded
    /// resources, static fields of mod code and Jotunn's LocalizationManager.
    /// </summary>
    internal sealed class ModTexts
    {
        /// <summary>
        /// One stored translation. A lower Rank means a higher-priority source: config 0, folder 1,
        /// embedded 2, loaded 3, code 4, Jotunn 5.
        /// </summary>
        sealed class Entry
        {
            public string Text;
            public string Source;
            public int Rank;
        }

        /// <summary>
        /// Languages are matched case-insensitively, but tokens inside each language use the
        /// default comparer and so are case-sensitive.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, Entry>> _byLang = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only these languages are taken from file names, loadedTexts, key catalogs and Jotunn.
        /// </summary>
        readonly HashSet<string> _langs;
        /// <summary>
        /// One record per parsed file or resource that added at least one new token, with its
        /// source, language and count.
        /// </summary>
        public readonly JArr SourcesRead = new JArr();

        public ModTexts(IEnumerable<string> languages)
        {
            _langs = new HashSet<string>(languages, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null, and sets source to null, when the language or token is unknown.
        /// </summary>
        public string Get(string lang, string token, out string source)
        {
            source = null;
            Dictionary<string, Entry> m;
            Entry e;
            if (!_byLang.TryGetValue(lang, out m) || !m.TryGetValue(token, out e)) { return null; }
            source = e.Source;
            return e.Text;
        }

        /// <summary>
        /// An empty token or a null text is ignored. A leading '$' is stripped, so "$item_axe" and
        /// "item_axe" share one entry. Between equal ranks the first text stored is kept.
        /// </summary>
        void Put(string lang, string token, string text, string source, int rank)
        {
            if (string.IsNullOrEmpty(token) || text == null) { return; }
            token = token.TrimStart('$');
            Dictionary<string, Entry> m;
            if (!_byLang.TryGetValue(lang, out m))
            {
                _byLang[lang] = m = new Dictionary<string, Entry>();
            }
            Entry cur;
            // An existing entry of the same or lower rank keeps its text.
            if (m.TryGetValue(token, out cur) && cur.Rank <= rank) { return; }
            m[token] = new Entry { Text = text, Source = source, Rank = rank };
        }

        /// <summary>
        /// Splits the name on '.', '/', '\\', '_', '-' and spaces, and returns the configured
        /// spelling of the first part that is a configured language. For example,
        /// "translations.english.json" gives "English" when "English" is configured.
        /// </summary>
        string LangOf(string name)
        {
            var parts = name.Split('.', '/', '\\', '_', '-', ' ');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (_langs.Contains(part)) { return _langs.First(l => l.Equals(part, StringComparison.OrdinalIgnoreCase)); }
            }
            foreach (string l in _langs)
            {
                // A configured name that contains '_' can never survive the split, so it is
                // matched as a substring of the whole name instead.
                if (l.Contains("_") && name.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0) { return l; }
            }
            return null;
        }

        /// <summary>
        /// Because rank decides which text wins, the order of these reads matters only between
        /// sources of equal rank. The config files still win over everything that follows.
        /// </summary>
        public void Collect(List<ModEntry> mods, string configDir, string ownOutput)
        {
            // A trailing separator is added so the prefix test matches only paths inside the
            // output folder.
            string own = ownOutput == null ? null : Path.GetFullPath(ownOutput).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (configDir != null && Directory.Exists(configDir))
            {
                foreach (string f in Files(configDir))
                {
                    if (own != null && Path.GetFullPath(f).StartsWith(own, StringComparison.OrdinalIgnoreCase)) { continue; }
                    ReadFile(f, "config:" + Rel(configDir, f), 0);
                }
            }

            foreach (var me in mods)
            {
                if (me.Folder != null && Directory.Exists(me.Folder))
                {
                    foreach (string f in Files(me.Folder))
                    {
                        ReadFile(f, "folder:" + me.Guid + "/" + Rel(me.Folder, f), 1);
                    }
                }

                // Translation tables embedded as resources.
                if (me.Asm == null) { continue; }
                foreach (string r in me.Resources)
                {
                    string lower = r.ToLowerInvariant();
                    // Only the same extensions that Files accepts for folders are read, and the
                    // language must be found in the resource name itself.
                    if (!lower.EndsWith(".yml") && !lower.EndsWith(".yaml") && !lower.EndsWith(".json")) { continue; }
                    string lang = LangOf(r);
                    if (lang == null) { continue; }
                    try
                    {
                        using (var s = me.Asm.GetManifestResourceStream(r))
                        using (var rd = new StreamReader(s, Encoding.UTF8))
                        {
                            string text = rd.ReadToEnd();
                            // The .json suffix selects the JSON parser; .yml and .yaml use the
                            // line parser.
                            Parse(text, lower.EndsWith(".json"), lang, "embedded:" + me.Guid + "/" + r, 2);
                        }
                    }
                    catch { }
                }

                // Tables already loaded by the mod's own code.
                FromLibraries(me);
            }

            // Runs once after all mods. Rank 5 makes Jotunn text only fill tokens that no other
            // source supplied.
            FromJotunn();
        }

        /// <summary>
        /// For example, root "C:\cfg" and file "C:\cfg\Mod\English.yml" give "Mod/English.yml".
        /// </summary>
        static string Rel(string root, string f)
        {
            return f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
        }

        static IEnumerable<string> Files(string dir)
        {
            string[] all;
            // A directory that cannot be listed yields no files.
            try { all = Directory.GetFiles(dir, "*", SearchOption.AllDirectories); } catch { yield break; }
            foreach (string f in all)
            {
                string l = f.ToLowerInvariant();
                if (l.EndsWith(".yml") || l.EndsWith(".yaml") || l.EndsWith(".json")) { yield return f; }
            }
        }

        void ReadFile(string path, string source, int rank)
        {
            // Falls back to the parent folder's name, so Translations/English/items.yml is read as
            // English. A file matching neither name is skipped.
            string lang = LangOf(Path.GetFileName(path));
            if (lang == null) { lang = LangOf(Path.GetFileName(Path.GetDirectoryName(path) ?? "")); }
            if (lang == null) { return; }
            try
            {
                var fi = new FileInfo(path);
                // Files over 4 MiB are skipped. Read or parse errors skip the file silently.
                if (fi.Length > 4 * 1024 * 1024) { return; }
                Parse(File.ReadAllText(path, Encoding.UTF8), path.EndsWith(".json", StringComparison.OrdinalIgnoreCase), lang, source, rank);
            }
            catch { }
        }

        void Parse(string text, bool json, string lang, string source, int rank)
        {
            // A replaced token leaves the count unchanged, so the difference counts only tokens
            // that are new for this language.
            int before = Count(lang);
            if (json)
            {
                JObj root;
                try { root = JsonParse.Parse(text) as JObj; } catch { return; }
                if (root == null) { return; }
                // Uses a "translations" or "Translations" object when present, otherwise the whole
                // root object.
                var body = root["translations"] as JObj ?? root["Translations"] as JObj ?? root;
                // Only string values are taken, so nested objects, numbers and arrays are ignored.
                foreach (var kv in body) { if (kv.Value is string) { Put(lang, kv.Key, (string)kv.Value, source, rank); } }
            }
            else
            {
                // Flat `key: value` lines; comments, document markers and block scalars are skipped.
                foreach (string raw in text.Replace("\r", "").Split('\n'))
                {
                    string line = raw.TrimEnd();
                    string s = line.TrimStart();
                    if (s.Length == 0 || s[0] == '#' || s.StartsWith("---")) { continue; }
                    int colon = KeySep(s);
                    // A line with no colon, or one that begins with a colon, is not a key line.
                    if (colon <= 0) { continue; }
                    string key = Unquote(s.Substring(0, colon).Trim());
                    string val = s.Substring(colon + 1).Trim();
                    // An empty value, as on a parent key, is skipped. Indented child lines are
                    // trimmed first and read as flat tokens without their parent.
                    if (val.Length == 0 || val == "|" || val == ">") { continue; }
                    Put(lang, key, Unquote(val), source, rank);
                }
            }
            int added = Count(lang) - before;
            if (added > 0)
            {
                SourcesRead.Add(new JObj { { "source", source }, { "language", lang }, { "newTokens", added } });
            }
        }

        int Count(string lang)
        {
            Dictionary<string, Entry> m;
            return _byLang.TryGetValue(lang, out m) ? m.Count : 0;
        }

        /// <summary>
        /// Finds the colon that ends the key. For a quoted key the search starts at the closing
        /// quote, so "a:b": text returns 5, not 2. It returns -1 when the quote is never closed.
        /// </summary>
        static int KeySep(string t)
        {
            if (t[0] == '"' || t[0] == '\'')
            {
                int end = t.IndexOf(t[0], 1);
                return end < 0 ? -1 : t.IndexOf(':', end);
            }
            return t.IndexOf(':');
        }

        /// <summary>
        /// Double-quoted text turns \n and \t into control characters and drops the backslash
        /// before " or \. Single-quoted text turns '' into ', so 'it''s' gives it's. Anything else
        /// is returned as it is.
        /// </summary>
        static string Unquote(string v)
        {
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
            {
                return System.Text.RegularExpressions.Regex.Replace(v.Substring(1, v.Length - 2), @"\\([nt""\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
            }
            if (v.Length >= 2 && v[0] == '\'' && v[v.Length - 1] == '\'')
            {
                return v.Substring(1, v.Length - 2).Replace("''", "'");
            }
            return v;
        }

        void FromLibraries(ModEntry me)
        {
            Type[] types;
            // When some types fail to load, the types that did load are still scanned.
            try { types = me.Asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
            catch { return; }
            foreach (var ty in types)
            {
                // Static fields cannot be read on an open generic type.
                if (ty.IsGenericTypeDefinition) { continue; }
                // Only types in a namespace ending in "Manager" whose statics are safe to read.
                string ns = ty.Namespace ?? "";
                if (!ns.EndsWith("Manager") || !Origin.SafeStatics(ty, me, true)) { continue; }
                FieldInfo[] fields;
                // DeclaredOnly keeps inherited statics from being read again under each derived
                // type.
                try { fields = ty.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                catch { continue; }
                foreach (var f in fields)
                {
                    object v;
                    try { v = f.GetValue(null); } catch { continue; }
                    if (v == null) { continue; }
                    string src = me.Guid + ":" + ty.FullName + "." + f.Name;
                    // Loaded tables: language -> token -> text.
                    if (f.Name == "loadedTexts" && v is IDictionary)
                    {
                        foreach (DictionaryEntry kv in (IDictionary)v)
                        {
                            string lang = kv.Key as string;
                            // Outer keys must be configured languages and values must be
                            // dictionaries of token to text. Other entries are skipped.
                            if (lang == null || !_langs.Contains(lang) || !(kv.Value is IDictionary)) { continue; }
                            foreach (DictionaryEntry tr in (IDictionary)kv.Value)
                            {
                                Put(lang, tr.Key as string, tr.Value as string, "loaded:" + src, 3);
                            }
                        }
                    }
                    // A key catalog: one object per token with its text per language.
                    else if (f.Name == "keys")
                    {
                        // Each item is read by the member names Key and Localizations, whatever
                        // its type. Items without both are skipped, as are empty texts.
                        foreach (var k in Refl.Enum(v))
                        {
                            string tok = Refl.S(Refl.Get(k, "Key"));
                            var local = Refl.Get(k, "Localizations") as IDictionary;
                            if (tok == null || local == null) { continue; }
                            foreach (DictionaryEntry tr in local)
                            {
                                string lang = tr.Key as string, val = tr.Value as string;
                                if (lang != null && _langs.Contains(lang) && !string.IsNullOrEmpty(val))
                                {
                                    Put(lang, tok, val, "code:" + src, 4);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads translations from Jotunn's LocalizationManager by reflection, and returns at once
        /// when that type is not loaded.
        /// </summary>
        void FromJotunn()
        {
            var lm = Refl.T("Jotunn.Managers.LocalizationManager");
            if (lm == null) { return; }
            object inst = Refl.GetStatic("Jotunn.Managers.LocalizationManager", "Instance");
            // Uses whichever of the two members is found first. For a dictionary only its values
            // are enumerated.
            object coll = Refl.Get(inst, "Localizations") ?? Refl.Get(inst, "CustomLocalizations");
            if (coll is IDictionary) { coll = ((IDictionary)coll).Values; }
            foreach (var loc in Refl.Enum(coll))
            {
                // "?" marks a localization with no readable source mod GUID.
                string guid = Refl.S(Refl.Get(Refl.Get(loc, "SourceMod"), "GUID")) ?? "?";
                foreach (string lang in _langs)
                {
                    // Asks each localization for every configured language. A null result
                    // enumerates as empty.
                    var tr = Refl.Call(loc, "GetTranslations", lang) as System.Collections.IEnumerable;
                    foreach (var kv in Refl.Enum(tr))
                    {
                        Put(lang, Refl.S(Refl.Get(kv, "Key")), Refl.S(Refl.Get(kv, "Value")), "jotunn:" + guid, 5);
                    }
                }
            }
        }
    }
}
