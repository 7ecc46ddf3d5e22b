/*
 * Keeps a baseline made of a key set, a covered set and per-key fingerprints, which are
 * string-to-string maps. Save writes it as gzip-compressed lines: a first metadata object that
 * holds the sorted keys and covered lists, then one object per fingerprint, sorted by key. Loading
 * parses only that first line and keeps a stream factory. EachFingerprint then reopens the source
 * and lazily yields the remaining lines, so Fp is written by Save but never filled by loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WikiDumpMods
{
    internal sealed class Baseline
    {
        public string GameVersion;
        public string Created;
        public string Path;
        public string Source;
        public bool Partial;
        public readonly HashSet<string> Covered = new HashSet<string>();
        public readonly HashSet<string> Keys = new HashSet<string>();
        public readonly Dictionary<string, Dictionary<string, string>> Fp = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Set only by Open, and each Reader call invokes it for a fresh stream, so a loaded
        /// baseline can be enumerated any number of times; on an instance built in code it stays
        /// null.
        /// </summary>
        private Func<Stream> _open;

        public bool Contains(string key)
        {
            return Keys.Contains(key);
        }

        public void Save(string path)
        {
            JObj top = new JObj();
            top["format"] = 2;
            top["gameVersion"] = GameVersion;
            top["created"] = Created;
            top["source"] = Source ?? "WikiDumpMods vanilla run";
            top["partial"] = Partial;
            JArr keys = new JArr();
            // Ordinal sorting makes the output depend only on the set contents, not on hash set
            // iteration order.
            foreach (string s in Keys.OrderBy(x => x, StringComparer.Ordinal)) keys.Add(s);
            top["keys"] = keys;
            JArr covered = new JArr();
            foreach (string s in Covered.OrderBy(x => x, StringComparer.Ordinal)) covered.Add(s);
            top["covered"] = covered;

            // GetFullPath makes sure a bare file name still yields a real directory, not an empty
            // string that CreateDirectory would reject.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            // Disposal runs inner to outer, so the writer flushes into the gzip stream, which
            // writes its trailer before the file closes.
            using (var f = File.Create(path))
            using (var g = new GZipStream(f, CompressionMode.Compress))
            using (var w = new StreamWriter(g, new UTF8Encoding(false)))
            {
                Json.Write(w, top, -1);
                w.Write('\n');
                foreach (var kv in Fp.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    JObj o = new JObj();
                    foreach (var f2 in kv.Value) o[f2.Key] = f2.Value;
                    // Each entry line has the form {"k": key, "fp": {field: value}}.
                    Json.Write(w, new JObj { { "k", kv.Key }, { "fp", o } }, -1);
                    w.Write('\n');
                }
            }
        }

        // Loads only the key set from the first line; the per-entry lines are stream-read later.
        public static Baseline Load(string path)
        {
            // A missing file gives null rather than an exception.
            if (!File.Exists(path)) return null;
            return Open(() => File.OpenRead(path), path);
        }

        // The same thing from an embedded resource.
        public static Baseline LoadEmbedded(Assembly asm, string resource)
        {
            if (asm == null || asm.GetManifestResourceInfo(resource) == null) return null;
            return Open(() => asm.GetManifestResourceStream(resource), "embedded:" + resource);
        }

        private static Baseline Open(Func<Stream> open, string label)
        {
            Baseline b = new Baseline { Path = label, _open = open };
            // The reader is disposed after the header, so no stream stays open; fingerprint reads
            // reopen through _open.
            using (StreamReader r = b.Reader())
            {
                JObj top = JsonParse.Parse(r.ReadLine()) as JObj;
                if (top == null) return null;
                b.GameVersion = top["gameVersion"] as string;
                b.Created = top["created"] as string;
                b.Source = top["source"] as string;
                // Partial is true only for a JSON boolean true; a missing or non-boolean value
                // counts as false.
                b.Partial = top["partial"] is bool && (bool)top["partial"];
                // Missing arrays act as empty, and non-string elements are dropped.
                foreach (object k in (top["keys"] as JArr) ?? new JArr()) if (k is string) b.Keys.Add((string)k);
                foreach (object k in (top["covered"] as JArr) ?? new JArr()) if (k is string) b.Covered.Add((string)k);
            }
            return b;
        }

        private StreamReader Reader()
        {
            Stream s = _open();
            // Plain text or gzip; sniff the magic rather than trusting the extension.
            BufferedStream b = new BufferedStream(s);
            // ReadByte returns -1 at end of stream, so an empty or one-byte source is treated as
            // plain text.
            int b0 = b.ReadByte(), b1 = b.ReadByte();
            // The stream is rewound so that the decoder or the reader sees the two sniffed bytes
            // again.
            b.Seek(0, SeekOrigin.Begin);
            Stream src = (b0 == 0x1F && b1 == 0x8B) ? (Stream)new GZipStream(b, CompressionMode.Decompress) : b;
            return new StreamReader(src, Encoding.UTF8);
        }

        public IEnumerable<KeyValuePair<string, Dictionary<string, string>>> EachFingerprint()
        {
            // With no factory there is nothing to read, so the sequence is empty.
            if (_open == null) yield break;
            using (StreamReader r = Reader())
            {
                // The first line is metadata, which Open has already parsed.
                r.ReadLine();    // metadata
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    JObj o = JsonParse.Parse(line) as JObj;
                    JObj fp = o == null ? null : o["fp"] as JObj;
                    // Blank lines and lines with no "fp" object are skipped silently.
                    if (fp == null) continue;
                    var d = new Dictionary<string, string>();
                    // Non-string values become null, and a missing "k" gives a null key.
                    foreach (var kv in fp) d[kv.Key] = kv.Value as string;
                    yield return new KeyValuePair<string, Dictionary<string, string>>(o["k"] as string, d);
                }
            }
        }
    }
}
