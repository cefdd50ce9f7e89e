using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BaconTranslations;

// Whether a source's text shows, for each mod's own text separately, so one mod can
// keep its own translations while the rest use XUnity.
internal sealed class Source
{
    internal string Name;
    internal string Kind;
    internal string Folder;
    internal Dictionary Lines;
    internal readonly Dictionary<string, Dictionary> ByMod = new(StringComparer.OrdinalIgnoreCase);
}

internal static class Sources
{
    private const string Section = "Sources";

    private static readonly Dictionary<string, ConfigEntry<bool>> Switches = new(StringComparer.OrdinalIgnoreCase);
    private static ConfigFile _config;
    private static bool _dirty;
    private static bool _batching;

    /// <summary>
    /// The keys in this section depend on the languages, sources and mods, so they can't be bound
    /// ahead. They are read straight from the file and bound one by one, with saving off so each
    /// entry doesn't rewrite the file.
    /// </summary>
    internal static void Load(ConfigFile config)
    {
        _config = config;
        if (!File.Exists(config.ConfigFilePath)) return;
        bool inSection = false;
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        foreach (var raw in File.ReadAllLines(config.ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[")) { inSection = line == "[" + Section + "]"; continue; }
            int equals = line.IndexOf('=');
            if (!inSection || equals <= 0 || line.StartsWith("#")) continue;
            var parts = line.Substring(0, equals).Split(new[] { '|' }).Select(p => p.Trim()).ToArray();
            // Only keys of three parts, language | source | mod, are taken. Clean strips '|' from
            // names, so a key written by Bind never has more.
            if (parts.Length == 3) Bind(parts[0], parts[1], parts[2], fromLoad: true);
        }
        config.SaveOnConfigSet = save;
    }

    /// <summary>
    /// A null source, or a source with no switch for this mod, shows. A null mod counts as Game.
    /// </summary>
    internal static bool On(Source source, string mod)
        => source == null || !Switches.TryGetValue(Key(Languages.ActiveName, source.Name, mod ?? "Game"), out var s) || s.Value;

    private static string Key(string language, string source, string mod)
        => Clean(language) + " | " + Clean(source) + " | " + Clean(mod);

    internal static void Set(Source source, string mod, bool on)
    {
        var entry = Bind(Languages.ActiveName, source.Name, mod);
        // The batch flag and SaveOnConfigSet off keep the entry's own SettingChanged handler from
        // saving and refreshing. One save follows instead, and it also writes any new switch, so
        // _dirty is cleared.
        _batching = true;
        bool save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try { entry.Value = on; }
        finally { _config.SaveOnConfigSet = save; _batching = false; }
        _dirty = false;
        Plugin.SaveConfig();
    }

    internal static void SetAll(Source source, bool on)
    {
        if (source == null) return;
        _batching = true;
        bool save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try
        {
            // A source that isn't translating anything in the active language yet still
            // has an entry on this page, so every one has to be given its value - not
            // just the ones with lines counted so far.
            foreach (var pair in ModsOf(source)) Bind(Languages.ActiveName, source.Name, pair.Key).Value = on;
        }
        finally { _config.SaveOnConfigSet = save; _batching = false; }
        _dirty = false;
        Plugin.SaveConfig();
        // The save above makes the timed reload skip its refresh, because a save of our
        // own settings is not a change to act on. The lines are still on screen, so
        // re-apply them now instead - otherwise hiding everything here leaves every line
        // one of these sources was translating untouched until something else happens.
        Runner.ApplyNow(false);
    }

    private static ConfigEntry<bool> Bind(string language, string source, string mod, bool fromLoad = false)
    {
        string key = Key(language, source, mod);
        if (Switches.TryGetValue(key, out var existing)) return existing;
        // On is the default for everything, which leaves every source reading what it
        // reads now. Turning one off here is what leaves that mod to the game or to
        // XUnity instead.
        bool save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        var entry = _config.Bind(Section, key, true,
            "In " + language + ", " + source + " translates " + mod + "'s text. Off leaves that to the other sources, or shows the original.");
        _config.SaveOnConfigSet = save;
        // Runs only when the value changes outside Set and SetAll, such as from a settings editor.
        entry.SettingChanged += (_, _) => { if (_batching) return; _dirty = false; Plugin.SaveConfig(); Runner.Request(reload: false); };
        Switches[key] = entry;
        // Entries read from the file are already saved. A new one makes SaveIfNeeded write the
        // file.
        if (!fromLoad) _dirty = true;
        return entry;
    }

    /// <summary>
    /// Drops the characters that would break the key's line in the file or its three-part split, so
    /// "My|Mod" becomes "MyMod".
    /// </summary>
    private static string Clean(string name) => new string(name.Where(c => "=\n\t\\\"'[]|".IndexOf(c) < 0).ToArray()).Trim();

    // Writes the settings file when a new switch has been added since the last save.
    internal static void SaveIfNeeded()
    {
        if (!_dirty) return;
        _dirty = false;
        Plugin.SaveConfig();
    }

    internal static void Count(Source source, string mod, string line)
    {
        string key = Languages.ActiveName + "|" + source.Name;
        if (!Translated.TryGetValue(key, out var byMod)) Translated[key] = byMod = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        mod = string.IsNullOrEmpty(mod) ? "Game" : mod;
        if (!byMod.TryGetValue(mod, out var lines)) byMod[mod] = lines = new HashSet<string>(StringComparer.Ordinal);
        // At most 5000 distinct lines are kept per mod, so a count shown stops there.
        if (lines.Count < 5000) lines.Add(line);
    }

    internal static List<KeyValuePair<string, int>> ModsOf(Source source)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (Translated.TryGetValue(Languages.ActiveName + "|" + source.Name, out var byMod))
            foreach (var pair in byMod) counts[pair.Key] = pair.Value.Count;

        // Each .txt file in the source's folder names a mod, after any leading z- or z_.
        if (source.Folder != null && Directory.Exists(source.Folder))
            foreach (var file in Directory.GetFiles(source.Folder, "*.txt"))
            {
                // "zz_Items.txt" names the mod "Items". Only a lowercase z is stripped.
                string mod = Regex.Replace(Path.GetFileNameWithoutExtension(file), "^z+[-_]", "");
                if (!counts.ContainsKey(mod)) counts[mod] = 0;
            }

        // A mod whose turning off has been saved shows up here as well, so it can be
        // turned back on without a mod that isn't installed at the moment disappearing.
        string prefix = Clean(Languages.ActiveName) + " | " + Clean(source.Name) + " | ";
        // With the prefix "Polish | Mine | ", the key "Polish | Mine | Game" gives the mod "Game".
        foreach (string key in Switches.Keys)
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !counts.ContainsKey(key.Substring(prefix.Length)))
                counts[key.Substring(prefix.Length)] = 0;
        // Game comes first, then Terminal, then the rest by name, ignoring case.
        return counts.OrderBy(p => p.Key == "Game" ? 0 : p.Key == "Terminal" ? 1 : 2).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static readonly Dictionary<string, Dictionary<string, HashSet<string>>> Translated = new(StringComparer.OrdinalIgnoreCase);

    // The last time we wrote the settings file, so the watcher can tell our own writes
    // from changes made by others.
    internal static float SavedAt = -10;
}
