using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BaconTranslations
{
    /// <summary>
    /// The lines the hooks asked about and the current language had no translation for, written
    /// in its own language folder as [ModName].txt. New lines are appended; existing lines are
    /// never rewritten.
    /// </summary>
    internal static class Missing
    {
        internal const string Folder = "_missing";

        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, StringBuilder> Pending =
            new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
        private static string _folder;
        private static int _count;

        /// <summary>Called whenever a language is loaded or unloaded; the folder is the language's
        /// own, so switching languages starts a fresh list.</summary>
        internal static void Use(string language)
        {
            // Pending lines are written before switching, so they go into the previous language's
            // folder.
            Flush();
            Known.Clear();
            _count = 0;
            // With no language there is no folder. Note then records nothing, and Flush discards
            // anything pending.
            _folder = language == null ? null : Path.Combine(Languages.OwnRoot, language, Folder);
            if (_folder == null || !Directory.Exists(_folder)) return;
            // Lines from earlier runs count as known.
            foreach (string file in Directory.GetFiles(_folder, "*.txt"))
                foreach (string raw in File.ReadLines(file, Encoding.UTF8))
                {
                    // Entries are "key=value", and the key is what comes before the last "=".
                    // Lines with no "=", or with "=" first, are skipped.
                    int eq = raw.LastIndexOf('=');
                    if (eq > 0) Known.Add(Dictionary.Unescape(raw.Substring(0, eq)));
                }
        }

        /// <summary>
        /// Records a text the languages had no translation for. Texts that don't look
        /// translatable at all (symbols, numbers, version strings...) and texts recorded before
        /// are skipped; the whole list is capped.
        /// </summary>
        internal static void Note(string text, string owner)
        {
            // The 5000 cap counts since the last Use, so each language gets its own.
            if (_folder == null || !Plugin.CollectMissing.Value || _count >= 5000 || text.Length > 2000) return;
            // Known holds texts, not owners. A text is written once, under the first owner that
            // asks about it.
            if (!Engine.HasLetter(text) || Untranslated.IsNoise(text) || !Known.Add(text)) return;
            _count++;
            // One sheet per owner; the game's own lines go to "Game". Characters a file name
            // can't hold are dropped from the owner's name.
            char[] invalid = Path.GetInvalidFileNameChars();
            // Names that differ only in case share one sheet. A name left empty after stripping is
            // written as "Game".
            string mod = new string((owner ?? "Game").Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
            if (!Pending.TryGetValue(mod, out StringBuilder sb)) Pending[mod] = sb = new StringBuilder();
            // A "line=" entry with an empty value, so the translator just needs to open the file
            // and fill the right side in.
            sb.Append(Dictionary.Escape(text)).Append("=\n");
        }

        internal static void Flush()
        {
            if (Pending.Count == 0 || _folder == null) { Pending.Clear(); return; }
            try
            {
                // The folder is created only when there is something to write.
                Directory.CreateDirectory(_folder);
                foreach (KeyValuePair<string, StringBuilder> part in Pending)
                    File.AppendAllText(Path.Combine(_folder, (part.Key.Length > 0 ? part.Key : "Game") + ".txt"),
                        part.Value.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Can't write missing lines: " + ex.Message); }
            Pending.Clear();
        }
    }
}
