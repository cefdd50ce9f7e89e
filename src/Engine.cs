using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BaconTranslations
{
    /// <summary>
    /// Looks text up in the chosen language. The lookup is tried, in order, with the whole text,
    /// then each line of it, then the visible pieces of each line between its inline tags or
    /// separators.
    /// Every line asked about and not found is recorded for the translators; pass
    /// trackMissing = false when a lookup should not be recorded.
    /// </summary>
    internal static class Engine
    {
        // Text that isn't in the translations gets looked up again on every screen refresh.
        // Record flag + owner + "\x01" + text; the "0"/"1" prefix keeps a lookup that skipped the
        // missing-lines recording from answering one that should record.
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Misses are cached too, stored as this marker, because null can't be told apart from "not
        /// cached".
        /// </summary>
        private const string Miss = "\0";

        internal static bool Active { get { return Languages.ActiveName != Plugin.Original; } }

        /// <summary>
        /// Both are cleared together. A miss left in the cache would never reach Piece again, so
        /// its line could not be recorded as untranslated again.
        /// </summary>
        internal static void Clear()
        {
            Cache.Clear();
            Untranslated.Clear();
        }

        // Text tags (<color>, <br>...) are kept whole — only the visible words between them get
        // looked up.
        private static readonly Regex Tags = new Regex(@"(<[^<>\n]+>)", RegexOptions.Compiled);
        // Separators between segments of one line, such as "A: true | B: true".
        private static readonly Regex SegmentSep = new Regex(@"(\s+[·|—]\s+)", RegexOptions.Compiled);

        internal static string Translate(string text, string owner, bool trackMissing = true)
        {
            // Null means the text is shown as it is. Text with no letter outside its tags is never
            // looked up or cached.
            if (!Active || string.IsNullOrEmpty(text) || !HasLetter(text)) return null;
            // The owner is part of the key, so the same line can translate differently for the
            // game and for a mod. The record flag is too.
            string key = (trackMissing ? "1" : "0") + owner + "\u0001" + text;
            string cached;
            if (Cache.TryGetValue(key, out cached))
                return cached == Miss ? null : cached;
            string result = null;
            try
            {
                // Keep passes a null translation through, so a miss stays null.
                result = Currency.Keep(text, Whole(text, owner, trackMissing));
            }
            catch (Exception ex)
            {
                // A text that throws is cached as a miss and is not tried again until the cache is
                // cleared.
                Plugin.Log.LogWarning("Translating \"" + Short(text) + "\" failed: " + ex.Message);
            }
            // The whole cache is dropped at once. Later lookups simply run again and refill it.
            if (Cache.Count > 30000) Cache.Clear();   // a runaway
            Cache[key] = result ?? Miss;
            return result;
        }

        // The whole text first; text with several lines or with tags then goes line by line.
        private static string Whole(string text, string owner, bool trackMissing)
        {
            // The whole text is recorded as missing only when it has no line break or tag. Other
            // texts get recorded line by line below.
            string piece = Piece(text, owner, trackMissing && text.IndexOf('\n') < 0 && text.IndexOf('<') < 0);
            // A plain single-line text with no translation has nothing left to split and stops
            // here.
            if (piece != null || (text.IndexOf('\n') < 0 && text.IndexOf('<') < 0)) return piece;
            string[] lines = text.Split('\n');
            bool done = false;
            for (int i = 0; i < lines.Length; i++)
            {
                if (!HasLetter(lines[i])) continue;
                string translated = Line(lines[i], owner, trackMissing);
                if (translated != null) { lines[i] = translated; done = true; }
            }
            // Untranslated lines keep their original text, so one block can mix languages. Null
            // only when no line changed.
            return done ? string.Join("\n", lines) : null;
        }

        private static string Line(string line, string owner, bool trackMissing)
        {
            bool hasTags = line.IndexOf('<') >= 0;
            // A separator line whose segments can't translate on their own is recorded as one line.
            bool segmented = !hasTags && SegmentSep.IsMatch(line);
            // Only a plain line is recorded whole. Tagged or segmented lines are recorded by their
            // pieces, or once at the end.
            string whole = Piece(line, owner, trackMissing && !hasTags && !segmented);
            if (whole != null) return whole;
            if (hasTags)
            {
                var parts = Tags.Split(line);
                bool changed = false;
                // With a capture group, Split keeps the tags at odd indices. "<b>Hi</b>" gives "",
                // "<b>", "Hi", "</b>", "", so only even indices hold text.
                for (int i = 0; i < parts.Length; i += 2)
                {
                    if (!HasLetter(parts[i])) continue;
                    string done = Piece(parts[i], owner, trackMissing);
                    if (done != null) { parts[i] = done; changed = true; }
                }
                return changed ? string.Concat(parts) : null;
            }
            if (segmented)
            {
                var parts = SegmentSep.Split(line);
                bool changed = false;
                for (int i = 0; i < parts.Length; i += 2)
                {
                    if (!HasLetter(parts[i])) continue;
                    // Segments are never recorded on their own; see the end of this branch.
                    string done = Piece(parts[i], owner, false);
                    if (done != null) { parts[i] = done; changed = true; }
                }
                if (changed) return string.Concat(parts);
                // Reached only when no segment translated.
                if (trackMissing) Piece(line, owner, true);  // recorded once, as the whole line
            }
            return null;
        }

        private static bool Blank(char c)
        {
            // Whitespace and the zero-width characters.
            return char.IsWhiteSpace(c) || c == '\u200B' || c == '\u200C'
                || c == '\u200D' || c == '\uFEFF';
        }

        // Splits off the blanks around the piece. Only the visible words are looked up; the blanks
        // are put back around the translation.
        private static string Piece(string piece, string owner, bool record)
        {
            int lo = 0, hi = piece.Length;
            while (lo < hi && Blank(piece[lo])) lo++;
            while (hi > lo && Blank(piece[hi - 1])) hi--;
            // A piece of only blanks or zero-width characters is neither looked up nor recorded.
            if (lo == hi) return null;
            string core = piece.Substring(lo, hi - lo);
            // Text that IsKnownTranslation accepts is left unchanged and is not recorded as seen
            // or missing.
            if (TextHooks.IsKnownTranslation(core)) return null;

            // This plugin's own text is only looked up among its own lines; other text tries its
            // owner's lines first, then every line.
            bool ownText = string.Equals(owner, "BaconTranslations", StringComparison.OrdinalIgnoreCase);
            string translation = null, source = null;
            // Pass 0 uses only the owner's own lines in each file (ByMod); pass 1 uses every line.
            // A null owner skips pass 0.
            int passes = ownText ? 1 : 2;
            for (int pass = 0; pass < passes && translation == null; pass++)
                foreach (Source file in Languages.Files)
                {
                    if (file.Lines.Count == 0 || !Sources.On(file, owner)) continue;
                    Dictionary from = file.Lines;
                    if (pass == 0 && (owner == null || !file.ByMod.TryGetValue(owner, out from))) continue;
                    translation = from.Lookup(core, out source);
                    // The first file in Languages.Files that has the text wins, so file order sets
                    // priority.
                    if (translation != null) { Sources.Count(file, owner, source ?? core); break; }
                }
            // A text with digits that was not found is still matched against the first file's keys,
            // so it is recorded under the key it fits.
            if (source == null && HasDigit(core) && Languages.Files.Count > 0)
                Languages.Files[0].Lines.Lookup(core, out source);
            Seen.Add(owner, source ?? core);   // collected for the translators, found or not

            if (translation == null)
            {
                if (record)
                {
                    Untranslated.Add(owner, source ?? core);
                    Missing.Note(source ?? core, owner);   // asked about, translated nowhere yet
                }
                return null;
            }
            // For "  Hello " lo is 2 and hi is 7, so the translation goes between the two leading
            // blanks and the trailing one.
            return piece.Substring(0, lo) + translation + piece.Substring(hi);
        }

        /// <summary>True if the text has a letter outside of its rich-text tags.</summary>
        internal static bool HasLetter(string s)
        {
            if (s == null) return false;
            bool rich = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A "<" counts as a tag start only if a ">" follows it. In "<3 love" the letters
                // after it are seen.
                if (c == '<' && s.IndexOf('>', i + 1) > i) rich = true;
                else if (c == '>') rich = false;
                else if (!rich && char.IsLetter(c)) return true;
            }
            return false;
        }

        /// <summary>True if the text holds a digit from 0 to 9.</summary>
        internal static bool HasDigit(string s)
        {
            // Only ASCII digits count; other Unicode digits don't.
            foreach (char c in s) if (c >= '0' && c <= '9') return true;
            return false;
        }

        /// <summary>True for text whose letters are all capitals, at least two of them, like
        /// "COLOR" or "NAV".</summary>
        internal static bool IsCaps(string s)
        {
            int letters = 0;
            foreach (char c in s)
                if (char.IsLetter(c)) { if (char.IsLower(c)) return false; letters++; }
            // A single capital like "A" is not caps.
            return letters >= 2;
        }

        internal static string Short(string s)
        {
            // Cuts to 60 characters plus "...", for log messages.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "...";
        }
    }
}
