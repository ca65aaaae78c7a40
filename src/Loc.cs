using System;
using System.Collections.Generic;

namespace ReforgedRedux
{
    // In-code localization with English fallbacks.
    //
    // Each key is a Localizer tag of the form "#KEY". At runtime the tag is
    // looked up via Localizer.TryGetStringByTag; if the tag has no entry, the
    // inline English text is used instead.
    internal static class Loc
    {
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> nameKeys = new Dictionary<string, string>();

        internal static string T(string key, string en)
        {
            string cached;
            // A key keeps its first resolved text for the process lifetime, including an English
            // fallback.
            if (cache.TryGetValue(key, out cached)) return cached;

            string text = null;
            try
            {
                // If a translation is loaded, this returns its entry; otherwise
                // text stays null and we fall through to the English fallback.
                if (!KSP.Localization.Localizer.TryGetStringByTag(key, out text))
                    text = null;
            }
            catch
            {
                // Any exception from the lookup counts as no entry.
                text = null;
            }

            // An empty translation also falls back to English.
            cached = string.IsNullOrEmpty(text) ? en : text;
            // Common escape: "\n" inside an inline string.
            cached = cached.Replace("\\n", "\n");
            // The cache is keyed by tag only, so a later call with different English text for the
            // same tag still gets the first result.
            cache[key] = cached;
            return cached;
        }

        // Same lookup, with positional placeholders written as <<1>>, <<2>> etc.
        internal static string T(string key, string en, params object[] args)
        {
            // Placeholders are filled after caching, so the cache holds the unformatted template.
            string s = T(key, en);
            for (int i = 0; i < args.Length; i++)
                s = s.Replace("<<" + (i + 1) + ">>", args[i] == null ? "" : args[i].ToString());
            return s;
        }

        // Derive a stable Loc key from a stock name. Empty/null input returns
        // unchanged.
        internal static string N(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;

            string tag;
            if (!nameKeys.TryGetValue(name, out tag))
            {
                // "Mk1 Pod" gives "#RDX_N_Mk1Pod"; names differing only in other characters, like
                // "Mk-1" and "Mk1", share one tag.
                var sb = new System.Text.StringBuilder("#RDX_N_");
                for (int i = 0; i < name.Length; i++)
                    if (char.IsLetterOrDigit(name[i])) sb.Append(name[i]);
                tag = sb.ToString();
                nameKeys[name] = tag;
            }

            return T(tag, name);
        }
    }
    }
