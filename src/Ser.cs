using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WikiDumpMods
{
    /// <summary>
    /// Live objects as JSON nodes, and JSON nodes as flat property paths.
    /// </summary>
    internal static class Ser
    {
        /// <summary>
        /// Longest list written. Dumper.Statics lowers it for a while, so it stays above 300.
        /// </summary>
        public static int MaxList = 1000;

        public static object Node(object o, int maxDepth) { return Node(o, 0, maxDepth, new HashSet<object>(RefEq.I), false); }

        public static object Node(object o, int maxDepth, bool props) { return Node(o, 0, maxDepth, new HashSet<object>(RefEq.I), props); }

        /// <summary>
        /// The root Unity object is expanded into its fields; one met below the root becomes a
        /// box named after it. props also takes non-public fields and public properties, for
        /// plain C# data. seen holds the objects on the current path.
        /// </summary>
        public static object Node(object o, int depth, int maxDepth, HashSet<object> seen, bool props)
        {
            if (o == null) return null;
            if (o is string || o is bool) return o;
            Type t = o.GetType();
            if (t.IsEnum || o is char || o is Type) return o is Type ? ((Type)o).Name : o.ToString();
            if (t.IsPrimitive) return o;
            if (o is decimal) return (double)(decimal)o;
            if (o is Delegate) return null;
            var uo = o as UnityEngine.Object;
            if (!ReferenceEquals(uo, null))
            {
                // A destroyed object reads as null.
                if (!uo) return null;
                bool expand = depth == 0 && (uo is Component || uo is ScriptableObject);
                if (!expand) return Box(uo);
            }
            if (depth > maxDepth) return "$depth";
            // Boxed value types are copies, so only references can close a cycle.
            if (!t.IsValueType && seen.Contains(o)) return "$cycle";
            if (!t.IsValueType) seen.Add(o);
            try
            {
                var dict = o as IDictionary;
                if (dict != null)
                {
                    var d = new JObj();
                    foreach (DictionaryEntry e in dict) d[Refl.S(e.Key) ?? "null"] = Node(e.Value, depth + 1, maxDepth, seen, props);
                    return d;
                }
                if (o is IEnumerable)
                {
                    var a = new JArr();
                    foreach (object e in Refl.Enum(o))
                    {
                        if (a.Count >= MaxList) break;
                        a.Add(Node(e, depth + 1, maxDepth, seen, props));
                    }
                    return a;
                }
                var j = new JObj();
                // Fields of base types too, up to the engine's own types.
                for (Type cur = t; cur != null && cur != typeof(object) && !EngineBase(cur); cur = cur.BaseType)
                {
                    foreach (FieldInfo f in cur.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (f.Name.StartsWith("<")) continue;
                        if (!props && !f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), true).Length == 0) continue;
                        object v;
                        try { v = f.GetValue(o); }
                        catch (Exception e) { j[f.Name] = Error(e); continue; }
                        j[f.Name] = Node(v, depth + 1, maxDepth, seen, props);
                    }
                    if (!props) continue;
                    foreach (PropertyInfo p in cur.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!p.CanRead || p.GetIndexParameters().Length > 0 || j.Has(p.Name)) continue;
                        object v;
                        try { v = p.GetValue(o, null); }
                        catch (Exception e) { j[p.Name] = Error(e); continue; }
                        j[p.Name] = Node(v, depth + 1, maxDepth, seen, props);
                    }
                }
                return j;
            }
            finally { if (!t.IsValueType) seen.Remove(o); }
        }

        static string Error(Exception e)
        {
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return "$error: " + inner.GetType().Name + ": " + inner.Message;
        }

        /// <summary>Object, Component, MonoBehaviour and the like: the engine's own base types.</summary>
        static bool EngineBase(Type t)
        {
            return typeof(UnityEngine.Object).IsAssignableFrom(t) && t.Assembly == typeof(UnityEngine.Object).Assembly;
        }

        /// <summary>A Unity object below the root, named so that Dumper.NormVal can compare it.</summary>
        static JObj Box(UnityEngine.Object u)
        {
            if (u is GameObject) return new JObj { { "$go", u.name } };
            if (u is Sprite) return new JObj { { "$sprite", u.name } };
            var c = u as Component;
            if (c != null) return new JObj { { "$comp", u.GetType().Name }, { "go", c.gameObject ? c.gameObject.name : null } };
            if (u is ScriptableObject) return new JObj { { "$so", u.GetType().Name }, { "name", u.name } };
            return new JObj { { "$asset", u.GetType().Name }, { "name", u.name } };
        }

        /// <summary>
        /// Property paths to leaf values: a.b, list items a[3], list lengths a.#. A leaf is its
        /// one-line JSON text, and a box counts as a leaf. Stops at max paths.
        /// </summary>
        public static void Flatten(object node, string prefix, Dictionary<string, string> paths, int max)
        {
            if (paths.Count >= max) return;
            var o = node as JObj;
            if (o != null && !IsBox(o))
            {
                foreach (KeyValuePair<string, object> kv in o) Flatten(kv.Value, prefix.Length == 0 ? kv.Key : prefix + "." + kv.Key, paths, max);
                return;
            }
            var a = node as JArr;
            if (a != null)
            {
                paths[prefix + ".#"] = a.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 0; i < a.Count; i++) Flatten(a[i], prefix + "[" + i + "]", paths, max);
                return;
            }
            paths[prefix] = Json.ToText(node);
        }

        static bool IsBox(JObj o)
        {
            foreach (KeyValuePair<string, object> kv in o) return kv.Key.StartsWith("$");
            return false;
        }
    }

    /// <summary>Reference equality, for sets of live objects.</summary>
    internal sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq I = new RefEq();

        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }

        public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
    }
}
