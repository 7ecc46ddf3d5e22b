/*
 * Gives name-based reflection access to game, engine and mod types, so callers can probe optional
 * types and members without compile-time references. T resolves and caches types. Get, GetStatic
 * and Singleton read fields or properties, and Call, CallStatic and Invoke pick a matching
 * overload. Failures are swallowed and come back as null, empty or a default number. Destroyed
 * Unity objects, which compare equal to null through Unity's overloaded operator but are not null
 * references, are treated as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WikiDumpMods
{
    /// <summary>
    /// Field/property access by name, missing or null members return null and never throw.
    /// </summary>
    internal static class Refl
    {
        public const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags Stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Caches misses as null too, so a name not found once is not searched for again.
        /// </summary>
        static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

        public static Type T(string fullName)
        {
            Type t;
            if (TypeCache.TryGetValue(fullName, out t)) { return t; }
            // Valheim's own code first, then the engine, then everything else, so a name
            // that another loaded mod happens to shadow still resolves to the game's type.
            var all = AppDomain.CurrentDomain.GetAssemblies();
            // Pass 0 scans assembly_valheim, pass 1 scans UnityEngine* assemblies, and pass 2
            // scans the rest.
            foreach (var pass in new[] { 0, 1, 2 })
            {
                foreach (var asm in all)
                {
                    string n = asm.GetName().Name;
                    bool valheim = n == "assembly_valheim";
                    bool engine = n.StartsWith("UnityEngine");
                    if (pass == 0 && !valheim) { continue; }
                    if (pass == 1 && !engine) { continue; }
                    if (pass == 2 && (valheim || engine)) { continue; }
                    try { t = asm.GetType(fullName, false); } catch { t = null; }
                    if (t != null) { TypeCache[fullName] = t; return t; }
                }
            }
            TypeCache[fullName] = null;
            return null;
        }

        /// <summary>
        /// Walks the type and its base types using DeclaredOnly, because a plain lookup does not
        /// return private members declared on a base class. On each level a field wins over a
        /// property. Indexers and write-only properties are skipped, and an ambiguous property name
        /// moves the search to the base type.
        /// </summary>
        public static MemberInfo Member(Type t, string name, BindingFlags flags)
        {
            for (Type cur = t; cur != null; cur = cur.BaseType)
            {
                var f = cur.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (f != null) { return f; }
                PropertyInfo p = null;
                try { p = cur.GetProperty(name, flags | BindingFlags.DeclaredOnly); } catch (AmbiguousMatchException) { }
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) { return p; }
            }
            return null;
        }

        public static object Get(object o, string name)
        {
            if (o == null) { return null; }
            var uo = o as UnityEngine.Object;
            // A destroyed Unity object is a non-null reference that Unity reports as false, so it
            // reads as null here.
            if (!ReferenceEquals(uo, null) && !uo) { return null; }
            try
            {
                var m = Member(o.GetType(), name, Inst);
                if (m is FieldInfo) { return ((FieldInfo)m).GetValue(o); }
                if (m is PropertyInfo) { return ((PropertyInfo)m).GetValue(o, null); }
            }
            catch { }
            return null;
        }

        public static bool Has(object o, string name)
        {
            return o != null && Member(o.GetType(), name, Inst) != null;
        }

        public static object GetStatic(string typeName, string name)
        {
            var t = T(typeName);
            if (t == null) { return null; }
            try
            {
                var m = Member(t, name, Stat);
                if (m is FieldInfo) { return ((FieldInfo)m).GetValue(null); }
                if (m is PropertyInfo) { return ((PropertyInfo)m).GetValue(null, null); }
            }
            catch { }
            return null;
        }

        public static object Singleton(string typeName)
        {
            // Tries the three common singleton field names in order and returns the first non-null
            // value, unless it is a destroyed Unity object.
            object i = GetStatic(typeName, "instance") ?? GetStatic(typeName, "m_instance") ?? GetStatic(typeName, "Instance");
            var uo = i as UnityEngine.Object;
            if (!ReferenceEquals(uo, null) && !uo) { return null; }
            return i;
        }

        public static object Call(object o, string name, params object[] args)
        {
            if (o == null) { return null; }
            return Invoke(o.GetType(), o, name, Inst, args);
        }

        public static object CallStatic(string typeName, string name, params object[] args)
        {
            var t = T(typeName);
            return t == null ? null : Invoke(t, null, name, Stat, args);
        }

        /// <summary>
        /// Overloads are tried from fewest parameters up. Each given argument must be an instance
        /// of its parameter type, and null matches any type. Trailing optional parameters take
        /// their defaults, or null when there is none. The first overload that matches is invoked,
        /// and if it throws the result is null with no further overloads tried.
        /// </summary>
        public static object Invoke(Type t, object target, string name, BindingFlags flags, params object[] args)
        {
            args = args ?? new object[0];
            foreach (var m in t.GetMethods(flags).Where(x => x.Name == name && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length))
            {
                var ps = m.GetParameters();
                if (ps.Length < args.Length) { continue; }
                bool ok = true;
                var full = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i < args.Length)
                    {
                        if (args[i] != null && !ps[i].ParameterType.IsInstanceOfType(args[i])) { ok = false; break; }
                        full[i] = args[i];
                    }
                    else if (ps[i].IsOptional) { full[i] = ps[i].DefaultValue == DBNull.Value ? null : ps[i].DefaultValue; }
                    else { ok = false; break; }
                }
                if (!ok) { continue; }
                try { return m.Invoke(target, full); } catch { return null; }
            }
            return null;
        }

        /// <summary>Enumerates any IEnumerable, including the runtime's non-generic collections.</summary>
        public static IEnumerable<object> Enum(object v)
        {
            // Strings are excluded so that they are not enumerated as characters. An exception in
            // MoveNext or Current ends the sequence quietly.
            if (v == null || v is string) { yield break; }
            var e = v as IEnumerable;
            if (e == null) { yield break; }
            IEnumerator it;
            try { it = e.GetEnumerator(); } catch { yield break; }
            while (true)
            {
                object cur;
                try { if (!it.MoveNext()) { break; } cur = it.Current; } catch { break; }
                yield return cur;
            }
        }

        public static string UName(object o)
        {
            var uo = o as UnityEngine.Object;
            // Returns the GameObject's name for a component, the object's own name for other Unity
            // objects, and null for non-Unity or destroyed objects.
            if (ReferenceEquals(uo, null) || !uo) { return null; }
            var c = uo as Component;
            if (!ReferenceEquals(c, null) && c.gameObject) { return c.gameObject.name; }
            return uo.name;
        }

        public static GameObject GO(object o)
        {
            GameObject g = o as GameObject;
            if (g) { return g; }
            var c = o as Component;
            return c ? c.gameObject : null;
        }

        public static Component Comp(GameObject go, string typeName)
        {
            if (!go) { return null; }
            var t = T(typeName);
            return t == null ? null : go.GetComponent(t);
        }

        public static Component[] Comps(GameObject go, string typeName, bool children)
        {
            if (!go) { return new Component[0]; }
            var t = T(typeName);
            if (t == null) { return new Component[0]; }
            // Children mode includes inactive objects.
            try { return children ? go.GetComponentsInChildren(t, true) : go.GetComponents(t); }
            catch { return new Component[0]; }
        }

        public static string S(object o)
        {
            return o == null ? null : o.ToString();
        }

        public static double? Num(object o)
        {
            if (o == null) { return null; }
            try { return Convert.ToDouble(o); } catch { return null; }
        }

        public static int I(object o, int def = 0)
        {
            var d = Num(o);
            // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. The default is
            // returned for null or for a value that cannot be converted.
            return d.HasValue ? (int)d.Value : def;
        }

        public static float F(object o, float def = 0f)
        {
            var d = Num(o);
            return d.HasValue ? (float)d.Value : def;
        }

        public static bool B(object o)
        {
            // Only a boxed true returns true. Null, a non-bool value or false gives false.
            return o is bool && (bool)o;
        }
    }
}
