/*
 * Exports sprites to PNG files through Unity types found by name at run time, so every engine call
 * goes through reflection via SCall and ICall. Save takes a sprite and reads its rectangle. It
 * then gets a readable copy of the sprite's atlas from Readable, reads that region's pixels,
 * optionally converts them from linear to sRGB, and writes an encoded PNG under an output root.
 * Readable keeps up to four atlas copies in a most-recently-used list, which Dispose destroys.
 * Save remembers each sprite it wrote, so a sprite instance is written only once. The mode string
 * fixed at construction picks linear or sRGB reads and whether conversion happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WikiDumpMods
{
    /// <summary>
    /// Sprite to PNG by blitting the atlas into a readable copy and reading the sprite's
    /// region, via reflection. In LinearToSRGB mode the linear read is converted to sRGB
    /// before encoding.
    /// </summary>
    internal sealed class Icons : IDisposable
    {
        /// <summary>
        /// Unity types resolved by full name in the constructor; any of them may be null when a
        /// name does not resolve.
        /// </summary>
        readonly Type _tSprite, _tTex2D, _tRT, _tRTFmt, _tRTRW, _tTexFmt, _tRect, _tGraphics, _tImgConv, _tObject, _tTexture, _tColor;
        readonly string _mode;
        /// <summary>
        /// The front entry is the most recently used; keys are matched by reference, and Readable
        /// trims the list to four entries, destroying each copy it drops.
        /// </summary>
        readonly LinkedList<KeyValuePair<object, object>> _cache = new LinkedList<KeyValuePair<object, object>>(); // atlas -> readable copy
        /// <summary>
        /// Maps a sprite instance ID to the relative path it was first saved under; it is filled
        /// only after a successful write, so failed sprites are tried again on the next call.
        /// </summary>
        readonly Dictionary<string, string> _savedBySprite = new Dictionary<string, string>();
        /// <summary>
        /// Set once the float path throws; after that, every atlas uses the 8-bit path for the rest
        /// of this object's life.
        /// </summary>
        bool _floatFailed;
        public int Saved, Failed, Reused;
        public string LastError;

        public Icons(string mode)
        {
            // A null mode means LinearToSRGB; surrounding spaces are trimmed, and the comparisons
            // below ignore case.
            _mode = (mode ?? "LinearToSRGB").Trim();
            _tSprite = Refl.T("UnityEngine.Sprite");
            _tTex2D = Refl.T("UnityEngine.Texture2D");
            _tTexture = Refl.T("UnityEngine.Texture");
            _tRT = Refl.T("UnityEngine.RenderTexture");
            _tRTFmt = Refl.T("UnityEngine.RenderTextureFormat");
            _tRTRW = Refl.T("UnityEngine.RenderTextureReadWrite");
            _tTexFmt = Refl.T("UnityEngine.TextureFormat");
            _tRect = Refl.T("UnityEngine.Rect");
            _tGraphics = Refl.T("UnityEngine.Graphics");
            _tImgConv = Refl.T("UnityEngine.ImageConversion");
            _tObject = Refl.T("UnityEngine.Object");
            _tColor = Refl.T("UnityEngine.Color");
        }

        /// <summary>
        /// True only when seven of the resolved types are present; the format enums, Object and
        /// Texture are not checked here.
        /// </summary>
        public bool Ready
        {
            get
            {
                return _tSprite != null && _tTex2D != null && _tRT != null
                    && _tGraphics != null && _tImgConv != null && _tRect != null && _tColor != null;
            }
        }

        /// <summary>
        /// The exact parameter list in sig selects one overload; without it, names such as Blit or
        /// GetTemporary would match several methods.
        /// </summary>
        static object SCall(Type t, string name, Type[] sig, params object[] args)
        {
            var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, sig, null);
            if (m == null) throw new MissingMethodException(t.Name + "." + name);
            return m.Invoke(null, args);
        }

        static object ICall(object o, string name, Type[] sig, params object[] args)
        {
            var m = o.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, sig, null);
            if (m == null) throw new MissingMethodException(o.GetType().Name + "." + name);
            return m.Invoke(o, args);
        }
        /// <summary>
        /// Any mode other than sRGB reads through a linear render target, including unknown
        /// strings.
        /// </summary>
        bool LinearRead { get { return !_mode.Equals("sRGB", StringComparison.OrdinalIgnoreCase); } }
        // Converting reads through a float render target when possible; the pixels are
        // then written to an 8-bit texture before encoding.
        bool Convert { get { return _mode.Equals("LinearToSRGB", StringComparison.OrdinalIgnoreCase); } }

        // Readable copy of an atlas, kept in a small most-recently-used cache.
        object Readable(object tex)
        {
            foreach (var kv in _cache)
                if (ReferenceEquals(kv.Key, tex))
                {
                    _cache.Remove(kv); _cache.AddFirst(kv);
                    return kv.Value;
                }
            int w = Refl.I(Refl.Get(tex, "width"), 0), h = Refl.I(Refl.Get(tex, "height"), 0);
            object copy = null;
            // Only the converting mode tries float formats; if that throws once, _floatFailed
            // stops later attempts and this atlas falls back to ARGB32/RGBA32 on the next line.
            if (LinearRead && Convert && !_floatFailed)
            {
                try { copy = Blit(tex, w, h, "ARGBFloat", "RGBAFloat"); }
                catch { _floatFailed = true; }
            }
            if (copy == null) copy = Blit(tex, w, h, "ARGB32", "RGBA32");
            _cache.AddFirst(new KeyValuePair<object, object>(tex, copy));
            // Keeps at most four copies; the least recently used copy is destroyed before it is
            // removed from the list.
            while (_cache.Count > 4) { Destroy(_cache.Last.Value.Value); _cache.RemoveLast(); }
            return copy;
        }

        object Blit(object tex, int w, int h, string rtFormat, string texFormat)
        {
            // The render target's read/write mode follows LinearRead, as does the linear flag of
            // the Texture2D created below, so both agree on colour space.
            var cs = Enum.Parse(_tRTRW, LinearRead ? "Linear" : "sRGB");
            // Depth buffer size 0, since only colour is copied.
            var rt = SCall(_tRT, "GetTemporary", new[] { typeof(int), typeof(int), typeof(int), _tRTFmt, _tRTRW }
                , w, h, 0, Enum.Parse(_tRTFmt, rtFormat), cs);
            var prop = _tRT.GetProperty("active");
            var prev = prop.GetValue(null, null);
            try
            {
                // Graphics.Blit draws the whole atlas into rt, and ReadPixels reads from whichever
                // render target is active, which is why rt is made active next.
                SCall(_tGraphics, "Blit", new[] { _tTexture, _tRT }, tex, rt);
                prop.SetValue(null, rt, null);
                var copy = Activator.CreateInstance(_tTex2D, new object[] { w, h, Enum.Parse(_tTexFmt, texFormat), false, LinearRead });
                var rect = Activator.CreateInstance(_tRect, new object[] { 0f, 0f, (float)w, (float)h });
                // Reads the full w by h area into the copy at origin 0,0; Apply commits the read
                // pixels to the texture.
                ICall(copy, "ReadPixels", new[] { _tRect, typeof(int), typeof(int) }, rect, 0, 0);
                ICall(copy, "Apply", Type.EmptyTypes);
                return copy;
            }
            finally
            {
                // Restores the previously active render target and releases the temporary even
                // when a step throws, so a failed atlas leaves neither rt bound nor held.
                prop.SetValue(null, prev, null);
                SCall(_tRT, "ReleaseTemporary", new[] { _tRT }, rt);
            }
        }

        /// <summary>
        /// The sRGB transfer curve with input clamped to 0..1. For example, 0.5 gives
        /// 1.055·0.5^(1/2.4) − 0.055 ≈ 0.735, and 0.002 falls in the linear segment and gives
        /// 0.0258.
        /// </summary>
        static float ToSrgb(float c)
        {
            if (c <= 0f) return 0f;
            if (c >= 1f) return 1f;
            return c <= 0.0031308f ? c * 12.92f : 1.055f * (float)Math.Pow(c, 1.0 / 2.4) - 0.055f;
        }

        public string Save(object sprite, string outRoot, string relPath)
        {
            // Returns null for null input or anything that is not a Sprite, without touching the
            // counters.
            if (sprite == null || !_tSprite.IsInstanceOfType(sprite)) return null;
            var uo = sprite as UnityEngine.Object;
            // The bool test uses Unity's overloaded check, so a destroyed sprite is also skipped.
            if (ReferenceEquals(uo, null) || !uo) return null;
            string key = uo.GetInstanceID().ToString();
            string existing;
            // A sprite already written returns its first relPath and counts as reused, even if the
            // caller now passes a different path.
            if (_savedBySprite.TryGetValue(key, out existing))
            {
                Reused++;
                return existing;
            }
            try
            {
                var tex = Refl.Get(sprite, "texture");
                if (tex == null) { Failed++; LastError = "sprite has no texture"; return null; }
                object rect = null;
                // If textureRect throws or gives null, the sprite's rect is used instead.
                try { rect = Refl.Get(sprite, "textureRect"); } catch { }
                if (rect == null) rect = Refl.Get(sprite, "rect");
                // Rect values are floats; rounding turns 127.9999 into 128, where a plain cast
                // would truncate it to 127.
                int x = (int)Math.Round(Refl.F(Refl.Get(rect, "x"), 0));
                int y = (int)Math.Round(Refl.F(Refl.Get(rect, "y"), 0));
                int w = (int)Math.Round(Refl.F(Refl.Get(rect, "width"), 0));
                int h = (int)Math.Round(Refl.F(Refl.Get(rect, "height"), 0));
                if (w <= 0 || h <= 0) { Failed++; LastError = "empty sprite rect"; return null; }

                var src = Readable(tex);
                // Mip level 0; x and y count from the bottom-left of the atlas copy.
                var px = (Array)ICall(src, "GetPixels", new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) }, x, y, w, h, 0);
                if (Convert)
                {
                    // Only red, green and blue go through ToSrgb; alpha is left as read.
                    var cols = (UnityEngine.Color[])px;
                    for (int i = 0; i < cols.Length; i++)
                    {
                        cols[i].r = ToSrgb(cols[i].r);
                        cols[i].g = ToSrgb(cols[i].g);
                        cols[i].b = ToSrgb(cols[i].b);
                    }
                }

                // The output is always 8-bit RGBA, whatever the copy's format, so float pixels are
                // quantised here.
                var outTex = Activator.CreateInstance(_tTex2D, new object[] { w, h, Enum.Parse(_tTexFmt, "RGBA32"), false, LinearRead });
                ICall(outTex, "SetPixels", new[] { _tColor.MakeArrayType() }, px);
                ICall(outTex, "Apply", Type.EmptyTypes);
                var png = (byte[])SCall(_tImgConv, "EncodeToPNG", new[] { _tTex2D }, outTex);
                Destroy(outTex);

                // relPath uses '/' as its separator, which is mapped to the platform separator
                // before joining with outRoot; missing directories are created.
                string path = Path.Combine(outRoot, relPath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, png);
                Saved++;
                _savedBySprite[key] = relPath;
                return relPath;
            }
            catch (Exception e)
            {
                Failed++;
                // Reflection wraps engine exceptions in an inner exception, so the inner one gives
                // the meaningful type and message.
                var inner = e.InnerException ?? e;
                LastError = inner.GetType().Name + ": " + inner.Message;
                return null;
            }
        }

        void Destroy(object o)
        {
            // Errors from Destroy are ignored so that cleanup never throws out of Readable or
            // Dispose.
            try { SCall(_tObject, "Destroy", new[] { _tObject }, o); } catch { }
        }

        public void Dispose()
        {
            foreach (var kv in _cache) Destroy(kv.Value);
            _cache.Clear();
        }

        /// <summary>
        /// Null or empty input gives "_"; otherwise, invalid file-name characters and spaces become
        /// underscores, so "Iron Sword" gives "Iron_Sword".
        /// </summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "_";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }
    }
}
