/*
 * Holds translations read from text files and answers lookups for English texts. Load turns each
 * line into an exact entry and an uppercased-key entry, and turns regular expression lines and
 * keys with {n} placeholders into patterns. Lookup tries the exact text, then the caps table, then
 * the text with its numbers replaced by placeholders, and last each pattern in load order; Inner
 * translates the parts a placeholder captured. Letters collects every non-ASCII character of the
 * loaded values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BaconTranslations
{
    internal sealed class Dictionary
    {
        /// <summary>
        /// A key with placeholders is stored as an exact entry and as a pattern, so it counts twice
        /// here.
        /// </summary>
        internal int Count    => _exact.Count + _patterns.Count;
        /// <summary>
        /// How many "sr:" lines Load passed over without using them.
        /// </summary>
        internal int Skipped;

        // Numbers in a text are swapped for {1} to {9}, so one line in a file covers every number.
        private static readonly Regex Placeholder = new Regex(@"\{(\d)\}", RegexOptions.Compiled);
        /// <summary>
        /// Digits joined by dots or commas count as one number, so "1,250.5" becomes a single {n}.
        /// </summary>
        private static readonly Regex Numbers     = new Regex(@"\d+(?:[.,]\d+)*", RegexOptions.Compiled);
        private readonly Dictionary<string, string>  _exact   = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the invariant uppercase of each key. It is only asked for texts that
        /// Engine.IsCaps accepts, or by Raw and Inner.
        /// </summary>
        private readonly Dictionary<string, string>  _upper   = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Kept in load order; Lookup returns the first pattern that matches the whole text.
        /// </summary>
        private readonly List<Pattern>               _patterns = new List<Pattern>();

        // Every non-ASCII letter the translated text uses. Characters are drawn on demand, so
        // Polish letters would be blank when no English text happens to use them.
        internal readonly HashSet<char> Letters = new HashSet<char>();

        /// <summary>
        /// A Prefix of null marks an "r:" line, whose Value is a regex substitution. Any other
        /// Prefix is the literal text before the first placeholder, and Template is the translation
        /// with its {n} still in place.
        /// </summary>
        private sealed class Pattern
        {
            internal Regex  Regex;
            internal string Value, Prefix, Template;
            internal bool   HasTag;
        }

        // The first "=" that is not escaped with a backslash.
        private static int Separator(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                // A backslash also skips the character after it, so "\=" never splits a line.
                if (line[i] == '\\') { i++; continue; }
                if (line[i] == '=') return i;
            }
            return -1;
        }

        internal static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A lone backslash at the very end is kept as it is.
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '=':
                    case '\\': sb.Append(c);   break;
                    // Unknown escapes keep their backslash, so "\d" stays "\d".
                    default:  sb.Append('\\').Append(c); break;
                }
            }
            return sb.ToString();
        }

        // What a text becomes in a translation file.
        internal static string Escape(string s)
        {
            // Backslashes are doubled first, so the backslashes that the later replacements add
            // are not doubled again.
            return s.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        internal string Lookup(string s, out string template)
        {
            template = null;
            if (_exact.TryGetValue(s, out string v)) return v;
            bool caps = Engine.IsCaps(s);
            // The stored value is uppercased to match the caps of the text.
            if (caps && _upper.TryGetValue(s, out v)) return v.ToUpper(Languages.Culture);

            if (Engine.HasDigit(s))
            {
                var numbers = new List<string>();
                // "Wave 12 of 30" becomes "Wave {1} of {2}", and numbers holds "12" and "30".
                template = Numbers.Replace(s, m => { numbers.Add(m.Value); return "{" + numbers.Count + "}"; });
                // A placeholder names one digit, so templates with more than nine numbers are not
                // looked up.
                if (numbers.Count <= 9)
                {
                    if (_exact.TryGetValue(template, out v)) return Fill(v, numbers);
                    if (caps && _upper.TryGetValue(template, out v)) return Fill(v, numbers).ToUpper(Languages.Culture);
                }
            }

            // A text with tags is only matched by a placeholder line whose own key has tags.
            bool hasTag = s.IndexOf('<') >= 0;
            foreach (Pattern entry in _patterns)
            {
                // A key with a prefix but no tags is skipped for a tagged text.
                if (hasTag && entry.Prefix != null && !entry.HasTag) continue;
                // This cheap prefix test comes before the regex. It ignores case, as the
                // placeholder regex does.
                if (!string.IsNullOrEmpty(entry.Prefix) && !s.StartsWith(entry.Prefix, StringComparison.OrdinalIgnoreCase)) continue;
                Match m = entry.Regex.Match(s);
                // "r:" regexes are not anchored, so only a match covering the whole text counts.
                if (!m.Success || m.Length != s.Length) continue;
                // Each captured part is translated by Inner if it can be. Otherwise the raw text
                // is put back.
                string done = entry.Prefix == null ? m.Result(entry.Value)
                    : Placeholder.Replace(entry.Template, c => { string raw = m.Groups["p" + c.Groups[1].Value].Value; return Inner(raw) ?? raw; });
                return caps && entry.Prefix != null ? done.ToUpper(Languages.Culture) : done;
            }
            return null;
        }

        // What a file says the text of `key` is, matched exactly or else ignoring case.
        internal string Raw(string key)
        {
            if (_exact.TryGetValue(key, out string v)) return v;
            return _upper.TryGetValue(key.ToUpperInvariant(), out v) ? v : null;
        }

        // The translation of a part of a line that a placeholder took in.
        private string Inner(string part)
        {
            string word = part.Trim();
            if (word.Length == 0 || !Engine.HasLetter(word)) return null;
            // Replacing inside part keeps the whitespace that Trim removed.
            if (_exact.TryGetValue(word, out string v)) return part.Replace(word, v);
            if (Engine.IsCaps(word) && _upper.TryGetValue(word, out v)) return part.Replace(word, v.ToUpper(Languages.Culture));
            // A lowercase part such as "sword" can use the key "Sword" through the uppercase
            // table, and gets a lowercased value.
            if (word == word.ToLowerInvariant() && _upper.TryGetValue(word.ToUpperInvariant(), out v))
                return part.Replace(word, v.ToLower(Languages.Culture));
            if (Engine.HasDigit(word))
            {
                var numbers = new List<string>();
                string template = Numbers.Replace(word, m => { numbers.Add(m.Value); return "{" + numbers.Count + "}"; });
                if (numbers.Count <= 9 && (_exact.TryGetValue(template, out v) || (Engine.IsCaps(word) && _upper.TryGetValue(template, out v))))
                    return part.Replace(word, Fill(v, numbers));
            }
            return null;
        }

        private static string Fill(string value, List<string> numbers)
        {
            return Placeholder.Replace(value, m =>
            {
                // "{1}" gives index 0. A "{0}", or a number past the list such as "{5}" with three
                // numbers, is left unchanged.
                int i = m.Groups[1].Value[0] - '1';
                return i >= 0 && i < numbers.Count ? numbers[i] : m.Value;
            });
        }

        internal void Load(string file)
        {
            foreach (string raw in File.ReadLines(file, Encoding.UTF8))
            {
                string line = raw.TrimEnd('\r');
                string t = line.TrimStart();
                if (t.Length == 0 || t.StartsWith("//") || t.StartsWith("#")) continue;

                // Lines of this kind are only counted.
                if (t.StartsWith("sr:")) { Skipped++; continue; }

                // A regular expression can contain the separator itself, so the value starts after
                // the closing quote and "=" of its "r:".
                if (t.StartsWith("r:\""))
                {
                    // The search starts after `r:"`, so the closing quote must come before "=".
                    int gap = t.IndexOf("\"=", 3, StringComparison.Ordinal);
                    if (gap < 0) continue;
                    string value = Unescape(t.Substring(gap + 2)).Trim();
                    if (value.Length == 0) continue;
                    try
                    {
                        // The regex is the raw text between the quotes, with no unescaping.
                        _patterns.Add(new Pattern { Regex = new Regex(t.Substring(3, gap - 3), RegexOptions.CultureInvariant), Value = value });
                        Note(value);
                    }
                    catch (ArgumentException e)
                    {
                        // A line with an invalid regex is dropped after this warning.
                        Plugin.Log.LogWarning($"{Path.GetFileName(file)}: bad pattern {t.Substring(0, gap + 1)}: {e.Message}");
                    }
                    continue;
                }

                // The separator is found on the untrimmed line. Leading spaces are removed later
                // by Trim.
                int cut = Separator(line);
                // A cut of 0 would mean an empty key.
                if (cut <= 0) continue;
                string key   = Unescape(line.Substring(0, cut)).Trim();
                string trans = Unescape(line.Substring(cut + 1)).Trim();
                if (key.Length == 0 || trans.Length == 0) continue;
                // Within one Dictionary, a later line with the same key replaces the earlier one.
                _exact[key] = trans;
                _upper[key.ToUpperInvariant()] = trans;
                Note(trans);

                // "You destroyed {1}.": a key with placeholders also matches texts with anything in their place.
                if (Placeholder.IsMatch(key)) AddPlaceholderPattern(key, trans);
            }
        }

        private void Note(string text)
        {
            foreach (char c in text) if (c > 127) Letters.Add(c);
        }

        private void AddPlaceholderPattern(string key, string value)
        {
            // Because the regex captures the digit, Split puts digits at odd indexes: "You
            // destroyed {1}." gives "You destroyed ", "1", ".", which builds ^You\ destroyed\
            // (?<p1>.+?)\.$.
            string[] parts = Placeholder.Split(key);
            var sb = new StringBuilder("^");
            for (int i = 0; i < parts.Length; i++)
                sb.Append(i % 2 == 0 ? Regex.Escape(parts[i]) : "(?<p" + parts[i] + ">.+?)");
            // "$" is doubled so it survives Match.Result, and each {n} becomes ${pn}. When the key
            // starts with a placeholder, Prefix is empty, which skips the prefix test but not the
            // tag test.
            _patterns.Add(new Pattern
            {
                Regex    = new Regex(sb + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                Value    = Placeholder.Replace(value.Replace("$", "$$"), m => "${p" + m.Groups[1].Value + "}"),
                Prefix   = parts[0],
                Template = value,
                HasTag   = key.IndexOf('<') >= 0,
            });
        }
    }
}
