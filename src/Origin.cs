using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace WikiDumpMods
{
    // Works out, for every prefab / recipe / status effect in the world, whether it came with the
    // game or was added by a mod — and which mod.
    //
    // Ownership signals are collated rather than trusted:
    //
    //   strength 3  names a mod outright      Jotunn's own registration lists, a mod manager's own
    //                                         prefab members, or a status effect whose class lives
    //                                         in a mod's assembly.
    //   strength 2  lives in a mod's bundle   the object loads back out of one of that mod's asset
    //                                         bundles as the very same object.
    //   strength 1  made after start          objects with a negative instance id.
    //   weaker      statics, bundle name matches — votes only.
    //
    // and baselined: a registered key missing from the vanilla baseline is a mod's; one present in
    // it stays vanilla unless a strong enough signal names a mod, which marks it as replaced.
    internal sealed class Origin
    {
        private readonly List<ModEntry> _mods;
        private readonly Dictionary<string, ModEntry> _byGuid;

        // key -> collected signals and the resolved owner.
        private readonly Dictionary<string, OriginInfo> _info = new Dictionary<string, OriginInfo>();

        // "<extension>:<asset name>" -> every mod bundle that lists an asset of that name.
        private readonly Dictionary<string, List<BundleAsset>> _bundleAsset
            = new Dictionary<string, List<BundleAsset>>(StringComparer.OrdinalIgnoreCase);

        public Baseline Baseline;

        // With a partial baseline, a key it does not hold is only treated as new when this says the
        // baseline covers it.
        public System.Func<string, bool> BaselineCovers;
        public readonly JArr Bundles = new JArr();
        public readonly JArr Notes = new JArr();
        public readonly HashSet<string> Registered = new HashSet<string>();

        public Origin(List<ModEntry> mods)
        {
            _mods = mods;
            // Mods sharing a GUID collapse to the first; mods with no GUID cannot be looked up by
            // name.
            _byGuid = mods.Where(m => m.Guid != null).GroupBy(m => m.Guid).ToDictionary(g => g.Key, g => g.First());
        }

        public static string KeyOf(object o)
        {
            if (o == null) return null;
            var u = o as UnityEngine.Object;
            // The implicit bool catches Unity objects that were destroyed but are still
            // referenced.
            if (ReferenceEquals(u, null) || !u) return null;
            if (u is GameObject) return "prefab:" + u.name;
            // A component is part of its GameObject, so it carries the same key.
            var c = o as Component;
            // A component whose GameObject is gone yields no key rather than a dangling prefab
            // key.
            if (!ReferenceEquals(c, null)) return c.gameObject ? "prefab:" + c.gameObject.name : null;
            var recipe = Refl.T("Recipe");
            var se = Refl.T("StatusEffect");
            if (recipe != null && recipe.IsInstanceOfType(u)) return "recipe:" + u.name;
            if (se != null && se.IsInstanceOfType(u)) return "se:" + u.name;
            // Anything that is neither prefab, recipe nor status effect is keyed by its runtime
            // type name too, so same-named assets of different types stay apart.
            return "asset:" + u.GetType().Name + ":" + u.name;
        }

        private OriginInfo Info(string key)
        {
            OriginInfo i;
            if (!_info.TryGetValue(key, out i)) { i = new OriginInfo { Key = key }; _info[key] = i; }
            return i;
        }

        public void Signal(string key, string mod, int strength, string what)
        {
            if (key == null) return;
            var i = Info(key);
            var mark = what + (mod != null ? "(" + mod + ")" : "");
            // The same source and mod pair is listed once, even when reported many times.
            if (!i.Signals.Contains(mark)) i.Signals.Add(mark);
            if (strength > i.Strength) i.Strength = strength;
            // Every naming signal is kept, so resolution can pick the strongest owner afterwards.
            if (mod != null) i.Owners.Add(new KeyValuePair<int, string>(strength, mod));
        }

        public OriginInfo Get(string key)
        {
            if (key == null) return new OriginInfo();
            var i = Info(key);
            // Resolved once; later signals only count after the key is released from _resolved.
            if (_resolved.Contains(key)) return i;
            _resolved.Add(key);
            // Only keys that were registered are checked against the baseline; an unregistered
            // key, or any key with no baseline, leaves this null and falls through to signal
            // strength.
            bool? contains = Baseline == null || !Registered.Contains(key) ? (bool?)null : Baseline.Contains(key);
            // A partial baseline that does not cover the key says nothing, so its absence there is
            // not taken as proof the key is new.
            if (contains == false && Baseline.Partial && BaselineCovers != null && !BaselineCovers(key))
                contains = null;
            // Owners sorted by strength, highest first; when none exist the default pair has a
            // null Value, so Mod stays null.
            var strongest = i.Owners.OrderByDescending(o => o.Key).FirstOrDefault();
            i.Mod = strongest.Value;
            if (contains == false) {
                i.Status = "mod";
                // A key released for re-resolution by Refine comes through here again.
                if (!i.Signals.Contains("not-in-vanilla-baseline")) i.Signals.Add("not-in-vanilla-baseline");
            } else if (contains == true) {
                // A baseline key stays vanilla unless a bundle-identity or stronger signal names a
                // mod; a runtime clone (strength 1) alone is not enough.
                if (i.Strength >= 2 && i.Mod != null) i.Status = "vanilla_replaced";
            } else if (i.Strength >= 1) {
                i.Status = "mod";
            }
            // A vanilla key never reports an owner, even when weak votes named one.
            if (i.Status == "vanilla") i.Mod = null;
            return i;
        }
        private readonly HashSet<string> _resolved = new HashSet<string>();

        public bool IsMod(object o) => KeyOf(o) is string k && Get(k).IsMod;
        public bool IsModKey(string k) => k != null && Get(k).IsMod;
        public string ModOf(object o) => KeyOf(o) is string k ? Get(k).Mod : null;

        public IEnumerable<OriginInfo> All() { foreach (var k in _info.Keys.ToList()) yield return Get(k); }

        // --- sources ---------------------------------------------------------------------------

        // Jotunn keeps, per mod, everything it registered. The property set varies between
        // Jotunn versions, so this reads whatever enumerable properties are there.
        public JObj FromJotunn()
        {
            var outp = new JObj();
            var reg = Refl.T("Jotunn.Utils.ModRegistry");
            if (reg == null) { outp["present"] = false; return outp; }
            outp["present"] = true;
            // GetMods is tried with one boolean argument first, then with none, since the
            // signature differs between versions.
            object mods = Refl.Invoke(reg, null, "GetMods", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new object[] { true }) ??
                          Refl.Invoke(reg, null, "GetMods", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new object[0]);
            foreach (var m in Refl.Enum(mods)) {
                string guid = Refl.S(Refl.Get(m, "GUID"));
                if (guid == null) continue;
                var counts = new JObj();
                foreach (var p in m.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                    // Strings are enumerable but hold no references, so they are skipped with
                    // other non-collections.
                    if (p.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)) continue;
                    if (p.GetIndexParameters().Length > 0) continue;
                    object val; try { val = p.GetValue(m, null); } catch { continue; }
                    int n = 0;
                    // Conversion lists name prefabs a mod only configures, so they are counted
                    // but not taken as ownership.
                    bool config = p.Name.IndexOf("Conversion", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (var e in Refl.Enum(val)) {
                        n++;
                        if (config) continue;
                        foreach (var u in UnityRefs(e, 2)) {
                            string key = KeyOf(u);
                            if (key == null) continue;
                            // A location list also names its GameObject under a "loc:" key.
                            if (p.Name.IndexOf("Location", StringComparison.OrdinalIgnoreCase) >= 0 && u is GameObject)
                                Signal("loc:" + u.name, guid, 3, "jotunn." + p.Name);
                            Signal(key, guid, 3, "jotunn." + p.Name);
                        }
                    }
                    // Empty lists are left out of the per-mod counts.
                    if (n > 0) counts[p.Name] = n;
                }
                outp[guid] = counts;
            }
            return outp;
        }

        // The Unity objects `e` is or points at. Plain records from Jotunn or Manager namespaces are
        // followed one level further; the depth limit keeps the walk away from cycles.
        private static IEnumerable<UnityEngine.Object> UnityRefs(object e, int depth)
        {
            if (e == null) yield break;
            var direct = e as UnityEngine.Object;
            // A destroyed object is neither yielded nor walked into.
            if (!ReferenceEquals(direct, null)) { if (direct) yield return direct; yield break; }
            var t = e.GetType();
            foreach (var m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                Type mt; object v;
                try {
                    // Compiler-generated backing fields start with "<"; their property is read
                    // instead, so the value is not counted twice.
                    if (m is FieldInfo f) { if (f.Name.StartsWith("<")) continue; mt = f.FieldType; v = f.GetValue(e); }
                    else if (m is PropertyInfo p) { if (!p.CanRead || p.GetIndexParameters().Length > 0) continue; mt = p.PropertyType; v = p.GetValue(e, null); }
                    else continue;
                } catch { continue; }
                if (v == null) continue;
                var u = v as UnityEngine.Object;
                if (!ReferenceEquals(u, null)) { if (u) yield return u; continue; }
                if (depth <= 1) continue;
                var ns = mt.Namespace;
                // Only records from Jotunn or Manager namespaces are followed, keeping arbitrary
                // object graphs out of the walk.
                if (ns == null || !(ns.StartsWith("Jotunn") || ns.EndsWith("Manager"))) continue;
                // Collections are not unrolled at depth; only single records are followed.
                if (mt.IsEnum || typeof(IEnumerable).IsAssignableFrom(mt)) continue;
                foreach (var r in UnityRefs(v, depth - 1)) yield return r;
            }
        }

        // Static fields of a mod's types. A plain static reference is only a weak vote (strength 0);
        // a record from a Manager namespace whose own prefab member holds the object is strong.
        public JObj FromStatics()
        {
            var outp = new JObj();
            foreach (var mod in _mods) {
                if (mod.Asm == null) continue;
                Type[] types;
                try { types = mod.Asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                catch { continue; }
                int nPref = 0, nRef = 0;
                foreach (var t in types) {
                    if (t.IsGenericTypeDefinition) continue;
                    bool managerNs = t.Namespace != null && t.Namespace.EndsWith("Manager");
                    if (!SafeStatics(t, mod, managerNs)) continue;
                    FieldInfo[] fields; try { fields = t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); } catch { continue; }
                    foreach (var f in fields) {
                        // Constants have no storage, and delegates are never followed into their
                        // targets.
                        if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        object val; try { val = f.GetValue(null); } catch { continue; }
                        if (val == null || val is string) continue;
                        var where = t.FullName + "." + f.Name;
                        var u = val as UnityEngine.Object;
                        IEnumerable<object> many = !ReferenceEquals(u, null) ? new object[] { u }
                            : val is IDictionary d ? Refl.Enum(d.Values) : Refl.Enum(val);
                        int guard = 0;
                        foreach (var e in many) {
                            // Caps one static collection at about 20000 elements so a huge cache
                            // cannot stall the dump.
                            if (guard++ > 20000) break;
                            var eu = e as UnityEngine.Object;
                            if (!ReferenceEquals(eu, null)) {
                                if (!eu) continue;
                                Signal(KeyOf(eu), mod.Guid, 0, "static:" + where);
                                nRef++;
                                continue;
                            }
                            if (e == null) continue;
                            var wt = e.GetType();
                            bool manager = managerNs || (wt.Namespace != null && wt.Namespace.EndsWith("Manager"));
                            foreach (var u2 in UnityRefs(e, 2)) {
                                string k = KeyOf(u2);
                                // Ownership needs both a Manager namespace and the object sitting
                                // in the record's own prefab member; anything else is a weak vote.
                                bool own = manager && IsOwnPrefabMember(e, u2);
                                Signal(k, mod.Guid, own ? 3 : 0, (own ? "manager:" : "static:") + where);
                                if (own) nPref++; else nRef++;
                            }
                        }
                    }
                }
                if (nPref + nRef > 0)
                    outp[mod.Guid] = new JObj { { "managerPrefabs", nPref }, { "staticRefs", nRef } };
            }
            return outp;
        }

        // Whether reading a type's statics is safe: types in a Manager namespace, types nested in the
        // mod's plugin class, and types whose static initializer cannot run arbitrary code on read.
        public static bool SafeStatics(Type t, ModEntry mod, bool managerNs)
        {
            if (managerNs) return true;
            if (mod.Instance != null) {
                var owner = mod.Instance.GetType();
                for (var x = t; x != null; x = x.DeclaringType) if (x == owner) return true;
            }
            // Reading a static can trigger the type initializer; with BeforeFieldInit or no
            // initializer that is treated as harmless here.
            return (t.Attributes & TypeAttributes.BeforeFieldInit) != 0 || t.TypeInitializer == null;
        }

        // A manager record owns what its own prefab-like members hold, not whatever else it points at.
        private static bool IsOwnPrefabMember(object wrapper, UnityEngine.Object u)
        {
            foreach (var m in new[] { "Prefab", "prefab", "m_prefab", "location", "Location", "Effect", "effect" }) {
                var v = Refl.Get(wrapper, m);
                if (ReferenceEquals(v, u)) return true;
                // A prefab member holding a component counts for the GameObject that component
                // sits on.
                if (v is Component c && c && ReferenceEquals(c.gameObject, u)) return true;
            }
            return false;
        }

        // Loaded bundles, attributed to a mod by file name, with the prefab and asset names they list.
        public void FromBundles()
        {
            var abType = Refl.T("UnityEngine.AssetBundle");
            if (abType == null) { Notes.Add("AssetBundle API not found"); return; }
            object list = Refl.Invoke(abType, null, "GetAllLoadedAssetBundles", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new object[0]);
            foreach (var b in Refl.Enum(list)) {
                string name = Refl.UName(b) ?? "";
                var mod = OwnerOfBundle(name);
                // Streamed scene bundles throw on GetAllAssetNames, so they are listed with zero
                // assets.
                bool isStream = Refl.B(Refl.Get(b, "isStreamedSceneAssetBundle"));
                string[] assets;
                if (isStream) {
                    // A scene bundle's asset names cannot be listed.
                    assets = new string[0];
                } else {
                    assets = Refl.Call(b, "GetAllAssetNames") as string[] ?? new string[0];
                }

                Bundles.Add(new JObj {
                    { "name", name }, { "mod", mod == null ? null : mod.Guid }, { "assets", assets.Length }
                });
                // Bundles with no owning mod are still recorded in Bundles, but feed no asset
                // index.
                if (mod == null) continue;
                mod.BundleNames.Add(name);
                foreach (var a in assets) {
                    var an = Path.GetFileNameWithoutExtension(a);
                    var x = Path.GetExtension(a).ToLowerInvariant();
                    // Only prefabs and ScriptableObject assets are indexed, matching the two
                    // extensions Inspect looks up.
                    if (x != ".prefab" && x != ".asset") continue;
                    var k = x + ":" + an;
                    List<BundleAsset> l;
                    if (!_bundleAsset.TryGetValue(k, out l)) _bundleAsset[k] = l = new List<BundleAsset>();
                    l.Add(new BundleAsset { Mod = mod.Guid, Bundle = name, Path = a, Obj = b });
                }
            }
        }

        private Dictionary<ModEntry, HashSet<string>> _files;
        private HashSet<string> FilesOf(ModEntry m)
        {
            if (_files == null) _files = new Dictionary<ModEntry, HashSet<string>>();
            HashSet<string> s;
            if (_files.TryGetValue(m, out s)) return s;
            s = new HashSet<string>();
            if (m.Folder != null && Directory.Exists(m.Folder)) {
                try {
                    foreach (var f in Directory.GetFiles(m.Folder, "*", SearchOption.AllDirectories)) {
                        var lower = Path.GetFileName(f).ToLowerInvariant();
                        // Code, docs, config and image files are ignored; what remains is likely a
                        // bundle file name.
                        if (lower.EndsWith(".dll") || lower.EndsWith(".md") || lower.EndsWith(".json") ||
                            lower.EndsWith(".png") || lower.EndsWith(".cfg") || lower.EndsWith(".txt") ||
                            lower.EndsWith(".yml") || lower.EndsWith(".yaml")) continue;
                        // Both the full name and the name without extension are stored, so bundles
                        // match with or without one.
                        s.Add(lower); s.Add(Path.GetFileNameWithoutExtension(lower));
                    }
                } catch { }
            }
            _files[m] = s;
            return s;
        }

        private ModEntry OwnerOfBundle(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName)) return null;
            string b = bundleName.ToLowerInvariant(), bWithout = Path.GetFileNameWithoutExtension(b);
            foreach (var m in _mods) {
                var set = FilesOf(m);
                // The first mod in list order whose files match wins.
                if (set.Contains(b) || set.Contains(bWithout)) return m;
                // Bundles embedded as resources are matched by the resource name's ending.
                foreach (var r in m.Resources) {
                    var rl = r.ToLowerInvariant();
                    if (rl == b || rl.EndsWith("." + b) || rl.EndsWith("." + bWithout)) return m;
                }
            }
            return null;
        }

        private sealed class BundleAsset { public string Mod, Bundle, Path; public object Obj; }

        // A bundle listing an asset of the same name is only strong evidence when loading that
        // asset from the bundle yields this very object; a bundle that lists it but yields nothing
        // is a weak name match.
        public void Inspect(UnityEngine.Object u)
        {
            if (ReferenceEquals(u, null) || !u) return;
            string key = KeyOf(u);
            if (key == null) return;
            List<BundleAsset> cands;
            // ScriptableObjects are looked up as ".asset" entries; everything else as ".prefab".
            string pext = u is ScriptableObject ? ".asset" : ".prefab";
            if (_bundleAsset.TryGetValue(pext + ":" + u.name, out cands)) {
                foreach (var c in cands) {
                    object loaded = null;
                    try { loaded = Refl.Call(c.Obj, "LoadAsset", c.Path); } catch { }
                    // Only the identical object proves the bundle is its source; one confirming
                    // bundle is enough.
                    if (ReferenceEquals(loaded, u)) { Signal(key, c.Mod, 2, "bundle:" + c.Bundle); break; }
                    // A bundle that loads a different object with that name adds no vote at all.
                    if (loaded == null) Signal(key, c.Mod, 0, "bundle-name-only:" + c.Bundle);
                }
            }
            // Runtime-created objects get negative instance ids.
            int id; try { id = u.GetInstanceID(); } catch { id = 0; }
            // Strength 1 without a mod: it marks the key as not shipped, without naming an owner.
            if (id < 0) Signal(key, null, 1, "runtime-clone");
        }

        // The mod whose assembly defines a type.
        private Dictionary<Assembly, string> _asmOwner;
        private string OwnerOfType(Type t)
        {
            if (_asmOwner == null) {
                _asmOwner = new Dictionary<Assembly, string>();
                // When two mods share an assembly, the first one listed owns its types.
                foreach (var m in _mods) if (m.Asm != null && !_asmOwner.ContainsKey(m.Asm)) _asmOwner[m.Asm] = m.Guid;
            }
            string g;
            return t != null && _asmOwner.TryGetValue(t.Assembly, out g) ? g : null;
        }

        // Status effects whose class lives in a mod's assembly belong to that mod. Then mod entries
        // that still have no owner are claimed, in turn, by the one mod whose components they carry,
        // the one mod that references them, or the one mod with a kindred name.
        public void Refine(Registry r, Dictionary<string, JArr> refs)
        {
            foreach (var s in r.StatusEffects) {
                Type cls;
                try { cls = s.GetType(); } catch { continue; }
                var owner = OwnerOfType(cls);
                if (owner == null) continue;
                var key = KeyOf(s);
                // Releasing the key makes the next Get re-resolve it with this strength-3 type
                // signal included.
                _resolved.Remove(key);
                Signal(key, owner, 3, "type:" + cls.Name);
            }
            // Prefabs whose components come from exactly one mod's assembly belong to it.
            var unknown = All().Where(x => x.IsMod && x.Mod == null).ToList();
            foreach (var orphan in unknown) {
                if (!orphan.Key.StartsWith("prefab:")) continue;
                GameObject go;
                if (!r.Prefabs.TryGetValue(orphan.Key.Substring(7), out go)) continue;
                var owners = new HashSet<string>();
                foreach (Component c in go.GetComponentsInChildren(typeof(MonoBehaviour), true)) {
                    var ct = c ? OwnerOfType(c.GetType()) : null;
                    if (ct != null) owners.Add(ct);
                }
                // Components from two or more mods leave the prefab unclaimed rather than
                // guessing.
                if (owners.Count == 1) {
                    orphan.Mod = owners.First();
                    orphan.Signals.Add("type:component(" + orphan.Mod + ")");
                }
            }
            // Referenced-by: a key referenced only from one known mod belongs to that mod.
            foreach (var orphan in All().Where(x => x.IsMod && x.Mod == null).ToList()) {
                JArr es;
                if (refs == null || !refs.TryGetValue(orphan.Key, out es)) continue;
                var owners = new HashSet<string>();
                bool fromUnscanned = false;
                foreach (JObj e in es) {
                    var fr = e["from"] as JObj;
                    string of = fr == null ? null : fr["mod"] as string;
                    // A null "mod" means the referencing source was never scanned, whereas
                    // "unknown" means scanned without an owner and is simply skipped.
                    if (of == null) fromUnscanned = true;
                    else if (of != "unknown") owners.Add(of);
                }
                // Any reference from a source without an owner leaves the key unclaimed.
                if (owners.Count == 1 && !fromUnscanned) {
                    orphan.Mod = owners.First();
                    orphan.Signals.Add("referenced-by(" + orphan.Mod + ")");
                }
            }
            // Name match: a key whose normalised name contains, or is contained in, the names of
            // exactly one mod's known keys belongs to that mod. Ambiguity stays unclaimed.
            var known = new Dictionary<string, List<string>>();
            foreach (var x in All().Where(x => x.IsMod && x.Mod != null))
                (known.TryGetValue(x.Mod, out var ks) ? ks : (known[x.Mod] = ks = new List<string>())).Add(Norm(x.Key.Substring(x.Key.IndexOf(':') + 1)));
            foreach (var orphan in All().Where(x => x.IsMod && x.Mod == null).ToList()) {
                // Common suffixes and a "recipe" prefix are stripped before matching.
                string body = Norm(orphan.Key.Substring(orphan.Key.IndexOf(':') + 1));
                foreach (var suf in new[] { "cooldown", "stacking", "recipe" })
                    if (body.EndsWith(suf) && body.Length > suf.Length + 5) body = body.Substring(0, body.Length - suf.Length);
                // After stripping, e.g. "recipeironsword" becomes "ironsword" before matching.
                if (body.StartsWith("recipe")) body = body.Substring(6);
                // Bodies shorter than six characters would match too many names, so they are
                // skipped.
                if (body.Length < 6) continue;
                // Known names shorter than six characters may still contain the body, but are
                // never searched for inside it.
                var owners = known.Where(kv => kv.Value.Any(x => x.Contains(body) || (x.Length >= 6 && body.Contains(x)))).Select(kv => kv.Key).ToList();
                if (owners.Count == 1) { orphan.Mod = owners[0]; orphan.Signals.Add("name-match(" + orphan.Mod + ")"); }
            }
        }

        // Lowercase letters and digits only.
        private static string Norm(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        // A key reached from a known mod's key inherits that mod. `markModded` also lets a target
        // that is not in the baseline be marked as a mod's, even when it was not one before.
        public void Inherit(string key, string fromKey, string why, bool markModded)
        {
            if (key == null || fromKey == null) return;
            var from = Get(fromKey);
            if (!from.IsMod || from.Mod == null) {
                // The source is a mod's object without a known owner: only the status is carried over.
                if (markModded && from.IsMod) {
                    var u = Get(key);
                    // Without an owner to pass on, a key only turns modded when the baseline does
                    // not hold it.
                    if (u.Status == "vanilla" && (Baseline == null || !Baseline.Contains(key)))
                        u.Status = "mod";
                }
                return;
            }
            var to = Get(key);
            // Without markModded, ownership only spreads to keys that are already a mod's; with it,
            // also to keys the baseline does not hold, so a vanilla key never gets an owner.
            if (!to.IsMod && (!markModded || (Baseline != null && Baseline.Contains(key)))) return;
            // An existing owner is never overwritten.
            if (to.Mod == null) { to.Mod = from.Mod; to.Signals.Add("via:" + why + "(" + from.Mod + ")"); }
            if (to.Status == "vanilla" && (Baseline == null || !Baseline.Contains(key))) to.Status = "mod";
        }

        // display only — owners are recorded by guid, never by this name
        public string ModName(string guid) => guid != null && _byGuid.TryGetValue(guid, out var m) ? m.Name : null;
    }
}
