/*
 * Exercises the JSON layer and the object serializer the dumps are built on. Json.Write and
 * JsonParse must round-trip a document in both layouts. JObj keeps keys in insertion order, and
 * Opt skips empty values. Ser.Node turns live objects into JObj trees, marking Unity references,
 * depth cut-offs and cycles. Ser.Flatten turns such a tree into path-to-text entries, and the
 * private Dumper.Diff compares two of them path by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace WikiDumpMods.Tests
{
    public class JsonTests
    {
        [Fact]
        public void A_document_written_pretty_or_on_one_line_parses_back_the_same()
        {
            // The text needs escaping for quote, backslash, newline, tab and a control character,
            // and it also holds non-ASCII letters.
            var doc = new JObj
            {
                { "text", "quote \" slash \\ line\nend\ttab \u0001 Дерево" },
                { "int", 3 }, { "long", 12345678901L }, { "float", 0.1f }, { "double", -2.5e-7 }, { "yes", true }, { "no", false }, { "none", null },
                { "nested", new JObj { { "list", new JArr { 1, "two", new JArr(), new JObj { { "deep", 1.5 } } } } } }
            };
            // An indent of 0 writes line breaks, and -1 writes everything on one line.
            foreach (int indent in new[] { -1, 0 })
            {
                var w = new StringWriter();
                Json.Write(w, doc, indent);
                Assert.Equal(indent >= 0, w.ToString().Contains("\n"));
                var back = (JObj)JsonParse.Parse(w.ToString());
                Assert.Equal(doc["text"], back["text"]);
                // Every number parses back as a double. 12345678901 is exact as a double.
                Assert.Equal(3.0, back["int"]);
                Assert.Equal(12345678901.0, back["long"]);
                // The float 0.1f must be written so it parses as the double 0.1, not as its wider
                // binary value.
                Assert.Equal(0.1, back["float"]);
                Assert.Equal(-2.5e-7, back["double"]);
                Assert.Equal(true, back["yes"]);
                Assert.Equal(false, back["no"]);
                Assert.True(back.Has("none") && back["none"] == null);
                var list = (JArr)((JObj)back["nested"])["list"];
                Assert.Equal(new object[] { 1.0, "two" }, list.Take(2));
                Assert.Empty((JArr)list[2]);
                Assert.Equal(1.5, ((JObj)list[3])["deep"]);
                // Keys come back in the order they were added.
                Assert.Equal(doc.Select(kv => kv.Key), back.Select(kv => kv.Key));
            }
            // Truncated input, a trailing comma, a bad literal, text after the value, a missing
            // colon and an unterminated string all raise FormatException.
            foreach (string bad in new[] { "{", "[1,]", "tru", "{} x", "{\"a\" 1}", "\"open" })
                Assert.Throws<FormatException>(() => JsonParse.Parse(bad));
        }

        [Fact]
        public void Opt_leaves_out_null_empty_text_and_empty_children()
        {
            var o = new JObj { { "first", 1 } };
            o.Opt("null", null); o.Opt("empty", ""); o.Opt("arr", new JArr()); o.Opt("obj", new JObj());
            o.Opt("text", "x"); o.Opt("list", new JArr { 1 });
            o["first"] = 2;
            // Only non-empty values were added, and reassigning first keeps its original place.
            Assert.Equal(new[] { "first", "text", "list" }, o.Select(kv => kv.Key));
            Assert.Equal(2, o["first"]);
            o.Remove("first");
            // Reading a missing key gives null rather than throwing.
            Assert.Null(o["first"]);
            Assert.Equal("x", o["text"]);
        }

        class Link { public Link next; public int v; }
        class Gear : MonoBehaviour
        {
            public GameObject go; public Sprite sprite; public Component comp; public Recipe so; public Texture2D tex;
            /// <summary>
            /// kept is private but marked SerializeField, so Ser includes it. hidden has neither,
            /// so Ser leaves it out.
            /// </summary>
            public Link chain; public List<int> many; [SerializeField] int kept = 7; int hidden = 3;
            public int Sum() { return kept + hidden; }
        }
        /// <summary>
        /// The getter always throws, to show how Ser records a failing property.
        /// </summary>
        class Plain { int secret = 4; public int Broken { get { throw new InvalidOperationException("no " + secret); } } }

        [Fact]
        public void Ser_boxes_references_below_the_root_and_marks_what_it_cuts()
        {
            var holder = new GameObject("Holder");
            var g = holder.AddComponent<Gear>();
            g.go = new GameObject("Target");
            g.sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2());
            g.sprite.name = "icon";
            g.comp = g.go.AddComponent<ItemDrop>();
            g.so = ScriptableObject.CreateInstance<Recipe>(); g.so.name = "Recipe_X";
            g.tex = new Texture2D(1, 1) { name = "atlas" };
            g.chain = new Link { v = 1, next = new Link { v = 2, next = new Link { v = 3 } } };
            // The third link points back to the first, closing a cycle of three.
            g.chain.next.next.next = g.chain;
            // Five more items than Ser.MaxList, to show the list being cut.
            g.many = Enumerable.Range(0, Ser.MaxList + 5).ToList();

            // Each Unity reference becomes a small object with a $-marker naming its kind. A
            // component also records its GameObject's name.
            var n = (JObj)Ser.Node(g, 3);
            Assert.Equal("Target", ((JObj)n["go"])["$go"]);
            Assert.Equal("icon", ((JObj)n["sprite"])["$sprite"]);
            Assert.Equal("ItemDrop", ((JObj)n["comp"])["$comp"]);
            Assert.Equal("Target", ((JObj)n["comp"])["go"]);
            Assert.Equal("Recipe", ((JObj)n["so"])["$so"]);
            Assert.Equal("Recipe_X", ((JObj)n["so"])["name"]);
            Assert.Equal("Texture2D", ((JObj)n["tex"])["$asset"]);
            Assert.Equal(7, n["kept"]);
            // Neither the non-serialized private field nor the MonoBehaviour's enabled property is
            // written.
            Assert.False(n.Has("hidden") || n.Has("enabled"));
            Assert.Equal(Ser.MaxList, ((JArr)n["many"]).Count);
            var c2 = (JObj)((JObj)n["chain"])["next"];
            // At depth 3, the third link's next is cut with the "$depth" marker.
            Assert.Equal("$depth", ((JObj)c2["next"])["next"]);
            var deep = (JObj)((JObj)((JObj)Ser.Node(g, 6))["chain"])["next"];
            // At depth 6, the walk reaches the first link again and writes "$cycle" instead.
            Assert.Equal("$cycle", ((JObj)deep["next"])["next"]);

            // With the third argument true, private fields are included, and a getter's exception
            // becomes an "$error: " string naming its type.
            var plain = (JObj)Ser.Node(new Plain(), 2, true);
            Assert.Equal(4, plain["secret"]);
            Assert.StartsWith("$error: InvalidOperationException", (string)plain["Broken"]);
            Assert.False(((JObj)Ser.Node(new Plain(), 2)).Has("secret"));
        }

        class Stats { public float weight = 1f; public List<int> list = new List<int> { 1, 2 }; public Stats inner; }

        static Dictionary<string, string> Fingerprint(object o, int max = 4000)
        {
            var paths = new Dictionary<string, string>();
            // Flatten fills paths from the node tree and stops at max entries.
            Ser.Flatten(Ser.Node(o, 3), "", paths, max);
            return paths;
        }

        [Fact]
        public void Two_fingerprints_of_an_object_differ_by_exactly_its_change()
        {
            var s = new Stats { inner = new Stats() };
            var before = Fingerprint(s);
            // Values are stored as text. A list also gets a "#" entry holding its count.
            Assert.Equal("1", before["weight"]);
            Assert.Equal("2", before["list.#"]);
            Assert.Equal("2", before["list[1]"]);
            Assert.Equal("2", before["inner.list.#"]);
            // With max 3, only three paths are kept.
            Assert.Equal(3, Fingerprint(s, 3).Count);

            s.inner.weight = 2.5f;
            s.list.Add(9);
            s.inner.list.RemoveAt(1);
            // Diff is private and static, so it is reached by reflection.
            var diff = (JArr)typeof(Dumper).GetMethod("Diff", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { before, Fingerprint(s) });
            var rows = diff.Cast<JObj>().Select(r => r["path"] + ": " + Json.ToText(r["vanilla"]) + " -> " + Json.ToText(r["now"])).OrderBy(x => x, StringComparer.Ordinal);
            // The counts differ as quoted text and the elements as numbers. A path present on only
            // one side shows null on the other.
            Assert.Equal(new[] { "inner.list.#: \"2\" -> \"1\"", "inner.list[1]: 2 -> null", "inner.weight: 1 -> 2.5", "list.#: \"2\" -> \"3\"", "list[2]: null -> 9" }, rows);
        }
    }
}
