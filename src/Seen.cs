using System;
using System.Collections.Generic;
using System.Linq;

namespace BaconTranslations
{
    /// <summary>
    /// Every piece of text that reached the dictionary lookup, all grouped by the mod that
    /// displayed it (or "Game" for text the game owns), so translators can tell which lines
    /// actually appear on screen and which mod they belong to.
    /// </summary>
    internal static class Seen
    {
        /// <summary>
        /// Owners are matched ignoring case; lines are matched exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Lines =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static int _count;

        internal static void Add(string owner, string line)
        {
            // The 30000 cap counts lines across all owners together. Lines over 2000 characters or
            // without letters are left out.
            if (_count >= 30000 || line.Length > 2000 || !Engine.HasLetter(line)) return;
            owner = string.IsNullOrEmpty(owner) ? "Game" : owner;
            if (!Lines.TryGetValue(owner, out HashSet<string> set))
                Lines[owner] = set = new HashSet<string>(StringComparer.Ordinal);
            // A repeated line is not counted again, so it doesn't use up the cap.
            if (set.Add(line)) _count++;
        }

        internal static IEnumerable<string> Of(string mod)
        {
            return Lines.TryGetValue(mod, out HashSet<string> set) ? set : Enumerable.Empty<string>();
        }
    }
}
