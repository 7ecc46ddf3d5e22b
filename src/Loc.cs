using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WikiDumpMods
{
    /// <summary>
    /// Token resolution across the captured languages, the game's own resolution and pack texts.
    /// </summary>
    internal sealed class Loc
    {
        // Match complete words, including menus such as "$name $tool $place".
        static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

        public string Original;        // language at capture, usually "English"
        /// <summary>
        /// Word gives pack entries whose source starts with "config:" priority over the game's
        /// resolution.
        /// </summary>
        public ModTexts Mod;   // config entries win over everything, other pack text only when the game has none
        public readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>();
        public readonly List<string> Languages = new List<string>();
        // Per-language cache of the running game's own resolution of tokens.
        public readonly Dictionary<string, Dictionary<string, string>> Resolved = new Dictionary<string, Dictionary<string, string>>();

        public static string Current()
        {
            return Refl.Call(Refl.Singleton("Localization"), "GetSelectedLanguage") as string;
        }

        public static bool Switch(string lang)
        {
            var ok = Refl.Call(Refl.Singleton("Localization"), "SetupLanguage", lang);
            // A non-bool result, including null, is treated as success.
            return !(ok is bool) || (bool)ok;
        }

        /// <summary>Returns (text, source). Source is the pack's source, "game" or "vanilla".</summary>
        public string Word(string token, string lang, out string source)
        {
            // Config overrides win, then the game's own resolution, then pack text,
            // then the captured table.
            string packSource = null;
            var pack = Mod == null ? null : Mod.Get(lang, token, out packSource);
            // Config entries come before the game's own resolution; other pack text only after it.
            if (pack != null && packSource.StartsWith("config:"))
            { source = packSource; return pack; }

            Dictionary<string, string> resolved;
            string live;
            // A cached null means the game had no resolution, so the lookup falls through.
            if (Resolved.TryGetValue(lang, out resolved) && resolved.TryGetValue(token, out live) && live != null)
            { source = "game"; return live; }

            if (pack != null) { source = packSource; return pack; }

            Dictionary<string, string> t;
            string got;
            if (Tables.TryGetValue(lang, out t) && t.TryGetValue(token, out got) && got != null)
            { source = "vanilla"; return got; }
            source = null;
            return null;
        }

        /// <summary>This game's own resolution of a token, or null when it has none.</summary>
        public static string GameLocalize(string token)
        {
            var loc = Refl.Singleton("Localization");
            if (loc == null) return null;
            var r = Refl.Call(loc, "Localize", "$" + token) as string;
            // Rejects the forms that come back when the game echoes the key, bracketed or not,
            // instead of translating it.
            if (string.IsNullOrEmpty(r) || r == "$" + token || r == token || r == "[" + token + "]" || r == "[$" + token + "]") return null;
            return r;
        }

        public static string LocalizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var loc = Refl.Singleton("Localization");
            return loc == null ? text : (Refl.Call(loc, "Localize", text) as string ?? text);
        }

        /// <summary>Cache the game's own resolution of tokens for a language.</summary>
        public void ResolveTokens(string lang, IEnumerable<string> tokens)
        {
            Dictionary<string, string> cache;
            if (!Resolved.TryGetValue(lang, out cache)) Resolved[lang] = cache = new Dictionary<string, string>();
            foreach (var token in tokens)
                if (!cache.ContainsKey(token)) cache[token] = GameLocalize(token);
        }

        /// <summary>Snapshot the live translation table before anything else changes it.</summary>
        public void Capture(string lang)
        {
            var t = new Dictionary<string, string>();
            // Intended to run before the language is switched, since the table is read live.
            var tab = Refl.Get(Refl.Singleton("Localization"), "m_translations") as System.Collections.IDictionary;
            if (tab != null) foreach (System.Collections.DictionaryEntry e in tab)
                if (e.Key != null) t[e.Key.ToString()] = e.Value == null ? null : e.Value.ToString();
            Tables[lang] = t;
            if (!Languages.Contains(lang)) Languages.Add(lang);
        }

        /// <summary>
        /// Replace every token we know in a string, leaving unknown tokens alone so the
        /// log shows what still needs handling.
        /// </summary>
        /// <returns>The resolved string, or null if no token could be resolved.</returns>
        public string Text(string raw, string lang)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Languages never captured give null, not another language's text.
            if (!Languages.Contains(lang)) return null;
            bool any = false;
            var s = Token.Replace(raw, m =>
            {
                string src;
                var r = Word(m.Value.Substring(1), lang, out src);
                if (r != null) { any = true; return r; }
                return m.Value;
            });
            // Checked after the Replace so the raw string is returned unchanged when it has no
            // token at all.
            if (!Token.IsMatch(raw)) return raw;   // already plain text, nothing to say
            // Example: "$a $b" with only $a known returns $a's text plus the literal "$b"; with
            // neither known it returns null.
            return any ? s : null;                // only tokens and none were known: unresolved
        }

        /// <summary>
        /// Name columns. Never fall back to English: a missing translation stays null
        /// or keeps its raw tokens, otherwise half-translated languages look finished.
        /// </summary>
        public JObj Names(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var o = new JObj(); o["token"] = raw;
            foreach (var lang in Languages) o[lang] = Text(raw, lang);
            return o;
        }

        /// <summary>Every token used in a string, without the leading $.</summary>
        public IEnumerable<string> Tokens(string raw)
        {
            if (string.IsNullOrEmpty(raw)) yield break;
            foreach (Match m in Token.Matches(raw)) yield return m.Value.Substring(1);
        }
    }
}
