using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;

namespace BaconTranslations
{
    /// <summary>Collects every piece of text that the translation hooks looked up and didn't find.</summary>
    internal static class Untranslated
    {
        /// <summary>
        /// Owners are matched ignoring case, lines exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> Lines =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Text that's always the same no matter which language is chosen: version numbers,
        // links, credit and copyright lines, counters made only of placeholders, and short
        // markers ("T", "AM", "PM", "Tab").
        private static readonly Regex NoisePattern = new Regex(
            @"^(?:v\d+(?:\.\d+)*(?:\s*\([^)]+\))?|v\{\d+\}(?:\s*\([^)]+\))?"
            + @"|https?://\S+|""[^""]+""\s+by\s+.+|Copyright\s*\(C\).+"
            + @"|\{\d+\}\s+\{\d+\}\s+\S+\s+H\{\d+\}"          // counters such as "{0} {1} x H{2}"
            + @"|[A-Za-z]\{\d+\}"                             // indexed letters ("Q{4}")
            + @"|[A-Z]{1,2}|AM|PM|Tab)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Plugin names and GUIDs, taken from the plugin registry and the patchers folder.
        private static HashSet<string> _pluginNames;
        /// <summary>
        /// -1 forces the set to be built on the first call.
        /// </summary>
        private static int _pluginCount = -1;

        internal static void Clear()
        {
            Lines.Clear();
        }

        private static bool IsPluginIdentifier(string text)
        {
            int current = Chainloader.PluginInfos.Count;
            // The set is rebuilt whenever the number of registered plugins changes, so plugins
            // that load later are included.
            if (_pluginNames == null || _pluginCount != current)
            {
                _pluginCount = current;
                _pluginNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (!string.IsNullOrEmpty(info.Metadata?.Name)) _pluginNames.Add(info.Metadata.Name);
                    if (!string.IsNullOrEmpty(info.Metadata?.GUID)) _pluginNames.Add(info.Metadata.GUID);
                }
                // If the patchers folder can't be read, the registry names are still used.
                try
                {
                    if (System.IO.Directory.Exists(BepInEx.Paths.PatcherPluginPath))
                        foreach (string dll in System.IO.Directory.GetFiles(
                            BepInEx.Paths.PatcherPluginPath, "*.dll", System.IO.SearchOption.AllDirectories))
                            _pluginNames.Add(System.IO.Path.GetFileNameWithoutExtension(dll));
                }
                catch (Exception) { }
            }
            return _pluginNames.Contains(text);
        }

        /// <summary>
        /// Each trimmed line of the text is removed on its own, so a multi-line text clears every
        /// line it holds. An unknown owner is a no-op.
        /// </summary>
        internal static void Remove(string owner, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            owner = string.IsNullOrEmpty(owner) ? "Game" : owner;
            if (!Lines.TryGetValue(owner, out HashSet<string> set)) return;
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0) set.Remove(trimmed);
            }
        }

        // Placeholder texts left in UI components and mod templates, and the names of config mods
        // and of this plugin.
        private static readonly HashSet<string> PlaceholderNoise = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "New Text", "Text", "Option A", "[POPOVER PLACEHOLDER]",
            "Very cool config description", "This is a very cool mod description that you can add!",
            "My Hex Color Config", "LethalConfig v{1}", "LethalConfig", "LobbyImprovements", "BaconTranslations" };

        // Asset file names end with an extension, also with its digits swept into a placeholder
        // ("clip.mp{2}").
        private static readonly Regex AssetExt = new Regex(
            @"\.(?:wav|mp3|mp\{\d+\}|aif|aiff|ogg|jpg|jpeg|png|m4a|m\{\d+\}a)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        internal static bool IsNoise(string line)
        {
            string t = line.Trim();
            // After trimming, anything under two characters is noise.
            if (t.Length < 2) return true;
            if (PlaceholderNoise.Contains(t)) return true;
            // The pattern ignores case, so any one- or two-letter ASCII text, such as "ok" or
            // "Hi", also counts as noise.
            if (NoisePattern.IsMatch(t)) return true;
            if (AssetExt.IsMatch(t)) return true;
            if (IsPluginIdentifier(t)) return true;
            // Microphone device names.
            if (t.StartsWith("Microphone (", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("Mikrofon (", StringComparison.OrdinalIgnoreCase))
                if (t.EndsWith(")")) return true;
            return false;
        }

        internal static void Add(string owner, string line)
        {
            if (string.IsNullOrEmpty(line) || line.Length < 2 || line.Length > 2000
                || !Engine.HasLetter(line) || IsNoise(line)) return;
            owner = string.IsNullOrEmpty(owner) ? "Game" : owner;
            if (!Lines.TryGetValue(owner, out HashSet<string> set))
                Lines[owner] = set = new HashSet<string>(StringComparer.Ordinal);
            // Cap how many lines one mod can collect, so a mod that updates text every frame with
            // a changing value can't flood the report.
            if (set.Count < 2000) set.Add(line.Trim());
        }

        internal static int CountOf(string mod)
        {
            // A null, empty or unknown mod counts 0.
            return string.IsNullOrEmpty(mod) || !Lines.TryGetValue(mod, out HashSet<string> set) ? 0 : set.Count;
        }

        internal static int TotalLines()
        {
            return Lines.Values.Sum(s => s.Count);
        }

        internal static int TotalMods()
        {
            return Lines.Count(p => p.Value.Count > 0);
        }

        internal static List<KeyValuePair<string, int>> All()
        {
            // "Game" comes first, then "Terminal", then the other owners A-Z ignoring case. Owners
            // with no lines are left out.
            return Lines.Where(p => p.Value.Count > 0)
                        .OrderBy(p => p.Key == "Game" ? 0 : p.Key == "Terminal" ? 1 : 2)
                        .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(p => new KeyValuePair<string, int>(p.Key, p.Value.Count))
                        .ToList();
        }

        internal static IEnumerable<string> Of(string mod)
        {
            return !string.IsNullOrEmpty(mod) && Lines.TryGetValue(mod, out HashSet<string> set)
                ? set : Enumerable.Empty<string>();
        }
    }
}
