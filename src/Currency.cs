using System;
using System.Text.RegularExpressions;

namespace BaconTranslations
{
    /// <summary>
    /// Keeps the game's dollar sums as the game writes them. Where the original has "$1200" with no
    /// word after it, a translation that dropped the sign for a currency word ("1200 dollars") or
    /// put a word after the sum ("$1200 dollars") gets the original's "$1200" back.
    /// </summary>
    internal static class Currency
    {
        // The sign and the sum after it, separators included.
        private static readonly Regex Amount = new Regex(@"\$(\d(?:[\d,. ]*\d)?)", RegexOptions.CultureInvariant);
        // A word right after the sum: the original names a unit itself and is left as translated.
        private static readonly Regex WordNext = new Regex(@"^[ \t]*\p{L}", RegexOptions.CultureInvariant);

        /// <summary>
        /// A null original or translation comes back unchanged, and so does a translation whose
        /// original has no "$".
        /// </summary>
        internal static string Keep(string original, string translated)
        {
            if (original == null || translated == null || original.IndexOf('$') < 0)
                return translated;
            foreach (Match amount in Amount.Matches(original))
            {
                // A sum that the original follows with a word names its own unit, so the
                // translation keeps its wording there.
                if (WordNext.IsMatch(original.Substring(amount.Index + amount.Length))) continue;
                string sum = amount.Groups[1].Value;
                string signed = "$" + sum;
                // "$" starts a substitution in a replacement pattern, so it is doubled there.
                string replacement = signed.Replace("$", "$$");
                // Only the first match is replaced. If the translation already has "$1200", only
                // the word after it goes: "$1200 dollars" becomes "$1200". Otherwise "1200
                // dollars" becomes "$1200", unless a digit or "$" comes right before the sum.
                translated = translated.IndexOf(signed, StringComparison.Ordinal) >= 0
                    ? new Regex(Regex.Escape(signed) + @"[ \t]+\p{L}+\.?").Replace(translated, replacement, 1)
                    : new Regex(@"(?<![\d$])" + Regex.Escape(sum) + @"[ \t]+\p{L}+\.?").Replace(translated, replacement, 1);
            }
            return translated;
        }
    }
}
