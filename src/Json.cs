/*
 * Builds, writes and reads JSON trees made of JObj, JArr and plain values. JObj keeps an ordered
 * list of pairs and a dictionary from key to position, and every change to it updates both.
 * Json.Write walks a tree recursively, writing objects and arrays either on one line or with two
 * spaces of indent per level, and writing plain values by their type; ToText and WriteFile call it
 * for text and for files. JsonParse reads one string with a single cursor by recursive descent and
 * gives back JObj, JArr, string, double, bool or null, so numbers always come back as double.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WikiDumpMods
{
    /// <summary>
    /// A JSON object that keeps its keys in insertion order. Reading a missing key gives null, and
    /// setting an existing key replaces its value in place.
    /// </summary>
    internal sealed class JObj : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// _items holds the order and the values, and _index gives each key's position in _items;
        /// because both change together, a key appears at most once.
        /// </summary>
        readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();
        readonly Dictionary<string, int> _index = new Dictionary<string, int>();

        public int Count { get { return _items.Count; } }

        public object this[string key]
        {
            get { int i; return _index.TryGetValue(key, out i) ? _items[i].Value : null; }
            set
            {
                int i;
                // An existing key is overwritten at its old position, so the order stays that of
                // first insertion: setting a, b and then a again gives a (with the new value)
                // followed by b.
                if (_index.TryGetValue(key, out i)) { _items[i] = new KeyValuePair<string, object>(key, value); return; }
                _index[key] = _items.Count;
                _items.Add(new KeyValuePair<string, object>(key, value));
            }
        }

        public void Add(string key, object value) { this[key] = value; }

        public bool Has(string key) { return _index.ContainsKey(key); }

        public void Remove(string key)
        {
            int i;
            if (!_index.TryGetValue(key, out i)) return;
            // Removal costs time in proportion to the keys after it: removing a from a, b, c
            // renumbers b to 0 and c to 1.
            _items.RemoveAt(i);
            _index.Remove(key);
            // Later keys move up one place.
            for (int j = i; j < _items.Count; j++) _index[_items[j].Key] = j;
        }

        /// <summary>Sets the value only when it says something: not null, "" or an empty array or object.</summary>
        public void Opt(string key, object value)
        {
            // Zero and false are still written; only null, "", an empty JArr and an empty JObj are
            // skipped.
            if (value == null || (value is string && ((string)value).Length == 0)) return;
            if ((value is JArr && ((JArr)value).Count == 0) || (value is JObj && ((JObj)value).Count == 0)) return;
            this[key] = value;
        }

        /// <summary>The child object under key, created when absent.</summary>
        public JObj Obj(string key)
        {
            // A key holding any value that is not an object, a string for instance, gets that
            // value replaced by a new empty object; Arr below does the same for arrays.
            JObj o = this[key] as JObj;
            if (o == null) this[key] = o = new JObj();
            return o;
        }

        /// <summary>The child array under key, created when absent.</summary>
        public JArr Arr(string key)
        {
            JArr a = this[key] as JArr;
            if (a == null) this[key] = a = new JArr();
            return a;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Arrays have their own type so that Write can tell them apart; any other list given to Write
    /// is written as its quoted ToString text.
    /// </summary>
    internal sealed class JArr : List<object>
    {
    }

    internal static class Json
    {
        /// <summary>
        /// Indent -1 writes one line. 0 and up pretty-print, the number being the nesting level
        /// the node starts at.
        /// </summary>
        public static void Write(TextWriter w, object node, int indent)
        {
            JObj o = node as JObj;
            JArr a = node as JArr;
            if (o != null || a != null)
            {
                // open becomes true with the first item. It decides the comma before each later
                // item and whether the closing bracket goes on its own line, so an empty object
                // writes {} at any indent.
                bool open = false;
                w.Write(o != null ? '{' : '[');
                IEnumerable items = o != null ? (IEnumerable)o : a;
                foreach (object item in items)
                {
                    if (open) w.Write(',');
                    open = true;
                    // With indent 0, {a:1} is written as "{", then newline and two spaces, then
                    // "a": 1, then newline and "}"; with indent -1 the level stays -1, NewLine
                    // writes nothing, and the result is {"a":1}.
                    NewLine(w, indent < 0 ? -1 : indent + 1);
                    object v = item;
                    if (o != null)
                    {
                        // Enumerating a JObj yields its key-value pairs, so the item is unboxed
                        // here.
                        var kv = (KeyValuePair<string, object>)item;
                        Str(w, kv.Key);
                        w.Write(indent < 0 ? ":" : ": ");
                        v = kv.Value;
                    }
                    Write(w, v, indent < 0 ? -1 : indent + 1);
                }
                if (open) NewLine(w, indent);
                w.Write(o != null ? '}' : ']');
                return;
            }
            if (node == null) { w.Write("null"); return; }
            if (node is bool) { w.Write((bool)node ? "true" : "false"); return; }
            if (node is string) { Str(w, (string)node); return; }
            if (node is double || node is float)
            {
                double d = Convert.ToDouble(node, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity.
                if (double.IsNaN(d) || double.IsInfinity(d)) { w.Write("null"); return; }
                // A float is formatted as a float, so 0.1f writes 0.1 and not the longer digits of
                // its value as a double.
                w.Write(node is float ? ((float)node).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Enums are written by name, below.
            if (node is IConvertible && !(node is Enum))
            {
                TypeCode tc = ((IConvertible)node).GetTypeCode();
                // TypeCode SByte through Decimal covers the integer types, Single, Double and
                // Decimal, so integers and decimals are written in invariant form, e.g. 1234567m
                // as 1234567 with no separators. Char, DateTime and other IConvertible values fall
                // through to a quoted string.
                if (tc >= TypeCode.SByte && tc <= TypeCode.Decimal) { w.Write(((IFormattable)node).ToString(null, CultureInfo.InvariantCulture)); return; }
            }
            // Any other object, a DateTime for example, is written as its ToString text in quotes.
            Str(w, node.ToString());
        }

        static void NewLine(TextWriter w, int indent)
        {
            if (indent < 0) return;
            w.Write('\n');
            // Two spaces per level: level 3 writes six spaces.
            w.Write(new string(' ', indent * 2));
        }

        static void Str(TextWriter w, string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            w.Write(sb.ToString());
        }

        public static string ToText(object node)
        {
            var w = new StringWriter(CultureInfo.InvariantCulture);
            Write(w, node, -1);
            return w.ToString();
        }

        /// <summary>Creates the folder and writes UTF-8 without a byte order mark.</summary>
        public static void WriteFile(string path, object node, bool pretty = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // false overwrites an existing file; the JSON is followed by exactly one newline.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                Write(w, node, pretty ? 0 : -1);
                w.Write('\n');
            }
        }
    }

    /// <summary>
    /// Gives JObj, JArr, string, double (every number), bool or null. Throws FormatException on
    /// bad input.
    /// </summary>
    internal sealed class JsonParse
    {
        readonly string _s;
        /// <summary>
        /// The one cursor shared by every reading method; each method consumes input from it and
        /// leaves it just after what it read.
        /// </summary>
        int _i;

        JsonParse(string s) { _s = s; }

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("no JSON text");
            var p = new JsonParse(text);
            object v = p.Value();
            // Only whitespace may follow the value: "1 2" fails with trailing text at 2.
            p.Space();
            if (p._i < text.Length) throw p.Bad("trailing text");
            return v;
        }

        /// <summary>
        /// The position in the message is the cursor index into the text.
        /// </summary>
        FormatException Bad(string what) { return new FormatException("JSON: " + what + " at " + _i); }

        void Space() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }

        /// <summary>
        /// Skips whitespace and looks at the next character without consuming it; callers move _i
        /// on themselves.
        /// </summary>
        char Next()
        {
            Space();
            if (_i >= _s.Length) throw Bad("unexpected end");
            return _s[_i];
        }

        void Expect(char c) { if (Next() != c) throw Bad("expected '" + c + "'"); _i++; }

        object Value()
        {
            char c = Next();
            if (c == '{')
            {
                _i++;
                var o = new JObj();
                // Empty objects and arrays are handled before the loop, so a trailing comma fails:
                // in {"a":1,} the loop meets '}' where it needs a key.
                if (Next() == '}') { _i++; return o; }
                while (true)
                {
                    if (Next() != '"') throw Bad("expected a key");
                    string k = Str();
                    Expect(':');
                    // A repeated key keeps its first position and takes the last value, through
                    // JObj's setter.
                    o[k] = Value();
                    if (Next() == ',') { _i++; continue; }
                    Expect('}');
                    return o;
                }
            }
            if (c == '[')
            {
                _i++;
                var a = new JArr();
                if (Next() == ']') { _i++; return a; }
                while (true)
                {
                    a.Add(Value());
                    if (Next() == ',') { _i++; continue; }
                    Expect(']');
                    return a;
                }
            }
            if (c == '"') return Str();
            // Word matches a prefix only, so in "[truex]" true is read and the x then fails at
            // Expect(']').
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;
            int start = _i;
            while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
            double d;
            if (_i == start || !double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                // Moving back makes the error position point at the start of the bad token.
                _i = start;
                throw Bad("unexpected character");
            }
            return d;
        }

        bool Word(string w)
        {
            // The cursor moves only on a match, so the next word test starts from the same place.
            if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) return false;
            _i += w.Length;
            return true;
        }

        string Str()
        {
            // Called with _i on the opening quote, which is skipped here.
            _i++;
            var sb = new StringBuilder();
            while (true)
            {
                if (_i >= _s.Length) throw Bad("unterminated string");
                char c = _s[_i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (_i >= _s.Length) throw Bad("unterminated string");
                char e = _s[_i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (_i + 4 > _s.Length) throw Bad("bad escape");
                        // Exactly four hex digits give one UTF-16 unit, so a surrogate pair comes
                        // in as two escapes and is rebuilt by appending both halves. A non-hex
                        // digit makes int.Parse throw a FormatException that carries no position.
                        sb.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _i += 4;
                        break;
                    // An escaped slash is read, but Write never writes one.
                    case '"': case '\\': case '/': sb.Append(e); break;
                    default: throw Bad("bad escape");
                }
            }
        }
    }
}
