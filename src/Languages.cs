using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BaconTranslations
{
    /// <summary>
    /// The chosen language and the sources its lines were loaded from.
    /// </summary>
    internal static class Languages
    {
        internal const string YourFiles = "Your files";

        internal static string OwnRoot => Path.Combine(BepInEx.Paths.ConfigPath, "BaconTranslations");

        // The first translation of an English text, in the order of the loaded sources.
        internal static string Raw(string line)
        {
            // Files holds your own folder first, so its line wins over every mod's.
            return Files.Select(s => s.Lines.Raw(line)).FirstOrDefault(r => r != null);
        }

        // The mod a folder ships with: the part of its plugin folder's name after the first dash.
        private static string ModOf(string folder)
        {
            // Only the first folder below plugins counts: "Author-PolishPack/BaconTranslations/pl"
            // gives "PolishPack". A name with no dash, or one only at its start or end, is kept
            // whole.
            string id = folder.Substring(BepInEx.Paths.PluginPath.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0];
            int dash = id.IndexOf('-');
            return dash > 0 && dash < id.Length - 1 ? id.Substring(dash + 1) : id;
        }

        // Every place translation mods keep their files: any BaconTranslations folder inside
        // plugins, and the one of your own that is always asked first.
        private static List<string> Roots()
        {
            var roots = new List<string>();
            // A failed search is only logged and your own folder is still returned; Log may not
            // exist yet this early.
            try { roots.AddRange(Directory.GetDirectories(BepInEx.Paths.PluginPath, "BaconTranslations", SearchOption.AllDirectories)); } catch (Exception e) { Plugin.Log?.LogWarning("Can't look for translation mods: " + e.Message); }
            // Created on every call, so the own root always exists before it is listed.
            Directory.CreateDirectory(OwnRoot);
            roots.Add(OwnRoot);
            return roots;
        }

        private static IEnumerable<string> Folders(string language)
        {
            // Folder names must equal the language ignoring case; "pl" does not find a "Polski"
            // folder here.
            return Roots().SelectMany(Directory.GetDirectories).Where(d => string.Equals(Path.GetFileName(d), language, StringComparison.OrdinalIgnoreCase));
        }

        // Every language folder found. Folders whose name starts with an underscore are left out.
        internal static IEnumerable<string> Found()
        {
            // The same name in several mods is listed once.
            return Roots().SelectMany(Directory.GetDirectories).Select(Path.GetFileName)
                          .Where(n => !n.StartsWith("_")).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n);
        }

        // Every language found, plus the one XUnity uses when none of them is the same language.
        internal static IEnumerable<string> All()
        {
            var names = Found().ToList();
            string xunity = XUnityBridge.LanguageFolder();
            // Added only when no found folder names the same language in another spelling.
            if (xunity != null && !names.Any(n => SameLanguage(n, xunity))) names.Add(xunity);
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        }

        // The language whose code, native name or English name is `name`.
        internal static System.Globalization.CultureInfo CultureOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Neutral cultures only, so "pl" matches but "pl-PL" does not; the invariant culture,
            // whose name is empty, is skipped.
            foreach (var c in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures))
                if (c.Name.Length > 0 && (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.NativeName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase))) return c;
            return null;
        }

        // "pl" and "Polski" are the same language in two spellings.
        internal static bool SameLanguage(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            var ca = CultureOf(a);
            // Two names no culture knows are the same only if they are equal ignoring case.
            return ca != null && Equals(ca, CultureOf(b));
        }

        // The folder a language is saved in, so a new one is named the way the language calls itself.
        internal static string FolderFor(string code)
        {
            // An existing folder's spelling wins over the culture's own name.
            foreach (string name in Found()) if (SameLanguage(name, code)) return name;
            var c = CultureOf(code);
            if (c == null) return code;
            string n = c.NativeName;
            // The native name gets a capital first letter under its own culture's rules; a name no
            // culture knows is used as given.
            return n.Length > 0 ? char.ToUpper(n[0], c) + n.Substring(1) : code;
        }

        internal static string Named(string language)
        {
            string english = CultureOf(language)?.EnglishName;
            // Gives e.g. "pl (Polish)", or the name alone when it already is the English name or
            // is unknown.
            return english == null || string.Equals(english, language, StringComparison.OrdinalIgnoreCase) ? language : $"{language} ({english})";
        }

        internal static List<Source> Files = new List<Source>();
        internal static string       ActiveName = Plugin.Original;
        internal static System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;

        // Every .txt file in the folder and below it, outside any "_missing" folder, by name.
        private static IEnumerable<string> FilesIn(string folder)
        {
            // Files are read in path order, so later-sorting ones, such as names starting with
            // "z-", replace earlier lines with the same key.
            return Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories)
                            .Where(f => f.IndexOf(Path.DirectorySeparatorChar + Missing.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0)
                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        }

        // Loads the chosen language: the files of your own first, then every translation mod
        // found. What each file adds is also kept apart under its own name.
        internal static void Select()
        {
            string wanted   = Plugin.Language.Value;
            Files      = new List<Source>();
            ActiveName = Plugin.Original;
            Culture    = System.Globalization.CultureInfo.InvariantCulture;
            // Everything is reset first, so "Original" or an empty setting leaves no lines loaded.
            Engine.Clear();
            if (string.IsNullOrEmpty(wanted) || wanted == Plugin.Original) { Missing.Use(null); return; }

            ActiveName = wanted;
            // A name that is no known language uses invariant casing.
            Culture    = CultureOf(wanted) ?? System.Globalization.CultureInfo.InvariantCulture;
            // The folder of your own is asked first, so a mod's file never hides one of yours.
            string own = Path.Combine(OwnRoot, wanted);
            var folders = Folders(wanted).Where(f => !f.StartsWith(OwnRoot, StringComparison.OrdinalIgnoreCase)).ToList();
            // An existing own folder matching ignoring case is used; otherwise the exact path,
            // even if it does not exist.
            string loose = Folders(wanted).FirstOrDefault(f => f.StartsWith(OwnRoot, StringComparison.OrdinalIgnoreCase));
            folders.Insert(0, loose ?? own);
            var letters  = new HashSet<char>();
            var report   = new List<string>();
            foreach (string folder in folders)
            {
                bool mine = folder.StartsWith(OwnRoot, StringComparison.OrdinalIgnoreCase);
                var src = new Source { Name = mine ? YourFiles : ModOf(folder), Kind = mine ? "asked first" : "translation mod", Folder = folder, Lines = new Dictionary() };
                // A folder that does not exist still yields an empty source, so it shows with 0 in
                // the log.
                if (Directory.Exists(folder))
                    foreach (string file in FilesIn(folder))
                    {
                        try
                        {
                            // Each file is read twice: into the source's combined lines and into
                            // the group for its name.
                            src.Lines.Load(file);
                            // Grouped by file name, without a leading "z-" or "z_".
                            string mod = Regex.Replace(Path.GetFileNameWithoutExtension(file), @"^z+[-_]", "");
                            if (!src.ByMod.TryGetValue(mod, out Dictionary d)) src.ByMod[mod] = d = new Dictionary();
                            d.Load(file);
                        }
                        catch (Exception e) { Plugin.Log.LogWarning($"Can't read {file}: {e.Message}"); }
                    }
                Files.Add(src);
                // Letters come from every source, even from lines hidden by an earlier source.
                letters.UnionWith(src.Lines.Letters);
                // Count adds exact keys and patterns, so a line with placeholders is counted in
                // both.
                report.Add($"{src.Name} {src.Lines.Count}" + (src.Lines.Skipped > 0 ? $" ({src.Lines.Skipped} split-regex lines skipped)" : ""));
            }
            Missing.Use(wanted);
            if (letters.Count > 0) Fonts.EnsureFallback(letters);
            Plugin.Log.LogInfo($"{wanted}: lines from {string.Join(", ", report)}");
        }
    }
}
