/*
 * Starts the mod and keeps its translations current. Awake binds the four settings, loads the
 * per-source switches, patches TextHooks and Panel, picks the language and creates a hidden,
 * persistent object running Runner. Setting changes, file watchers and scene loads only set flags
 * in Runner under one lock. Runner.Update reads and clears them on the main thread, then reselects
 * the language, refreshes text, redraws the panel or sweeps the scene. It also saves the settings
 * file when Sources needs it and writes out collected missing lines every five seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace BaconTranslations;

[BepInPlugin(Guid, "BaconTranslations", Version)]
[BepInDependency("gravydevsupreme.xunity.autotranslator", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "bacontranslations";
    internal const string Version = "1.2.1";
    /// <summary>
    /// Used as the default language, as the first choice offered, and as what an unknown choice is
    /// turned into.
    /// </summary>
    internal const string Original = "Original";

    internal static ManualLogSource Log;
    internal static Plugin Instance;

    internal static ConfigEntry<string> Language;
    internal static ConfigEntry<bool> Shrink;
    internal static ConfigEntry<bool> CollectMissing;
    internal static ConfigEntry<string> FallbackFont;

    private void Awake()
    {
        // Set first, since SaveConfig does nothing while Instance is null.
        Log = Logger;
        Instance = this;
        var harmony = new Harmony(Guid);
        XUnityBridge.Init(harmony);

        Language = Config.Bind("General", "Language", Original, new ConfigDescription(
            "The language to show. Original shows every mod's own text, also over XUnity. " +
            "The others are the language folders found in BepInEx/config/BaconTranslations and in translation mods.",
            new AcceptableLanguages()));

        Shrink = Config.Bind("General", "Shrink long lines", true,
            "A translated line that is longer than the original gets smaller until it fits its box.");

        CollectMissing = Config.Bind("Translators", "Collect missing lines", false,
            "Writes each line of text that has no translation yet into the language's _missing folder," +
            " one file per mod, as \"original=\" lines ready to fill in.");

        FallbackFont = Config.Bind("General", "Font for missing letters", "Arial",
            "A Windows font used for letters the game's fonts don't have, such as ą or ж.");

        // Reads the Sources section of the settings file and keeps Config for the switches bound
        // later, so it runs before the patches and the language choice.
        Sources.Load(Config);
        harmony.PatchAll(typeof(TextHooks));
        harmony.PatchAll(typeof(Panel));

        Languages.Select();

        // A language change needs Languages.Select again, so it asks for a reload, while the
        // shrink switch only needs the text refreshed. Request sets the due time to zero, so the
        // next frame does it.
        Language.SettingChanged += delegate { SaveConfig(); Runner.Request(reload: true); };
        Shrink.SettingChanged += delegate { SaveConfig(); Runner.Request(reload: false); };
        CollectMissing.SettingChanged += delegate { SaveConfig(); if (!CollectMissing.Value) Missing.Flush(); Runner.Request(reload: false); };
        FallbackFont.SettingChanged += delegate { SaveConfig(); };

        var go = new GameObject("BaconTranslations");
        // Hidden, unsaved and kept across scene loads, so Runner's Update keeps running for the
        // whole game.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<Runner>();

        UnityEngine.SceneManagement.SceneManager.sceneLoaded += delegate { Runner.RequestSweep(); };

        Log.LogInfo($"BaconTranslations {Version} loaded, showing {Languages.ActiveName}");
    }

    internal static void SaveConfig()
    {
        if (Instance == null) return;
        try
        {
            // Stamped before and after the write. Runner ignores a change to the settings file
            // seen within two seconds of the later stamp, so its own save causes no reload.
            Sources.SavedAt = Time.realtimeSinceStartup;
            Instance.Config.Save();
            Sources.SavedAt = Time.realtimeSinceStartup;
        }
        catch (Exception e) { Log?.LogWarning("Saving settings failed: " + e.Message); }
    }
}

internal sealed class Runner : MonoBehaviour
{
    /// <summary>
    /// Watcher events arrive on other threads than Update, so the flags and times below are read
    /// and written only under Gate.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _reload, _refresh, _configChanged, _sweep;
    /// <summary>
    /// A _due of zero means due now, and -1 means the next Update starts a half-second wait from
    /// that frame.
    /// </summary>
    private static float _due, _sweepAt;

    private System.IO.FileSystemWatcher _files, _config;

    // Loading a scene also creates the mod's own parts, such as its menu panels. Wait for
    // them before looking through the scene, so the ones already there are read only once.
    internal static void RequestSweep()
    {
        lock (Gate) { _sweep = true; _sweepAt = Time.realtimeSinceStartup + 0.35f; }
    }

    internal static void Request(bool reload)
    {
        // Or-ing keeps a reload that is already waiting when only a refresh is asked for.
        lock (Gate) { _refresh = true; _reload |= reload; _due = 0; }
    }

    // The same refresh as the timed one, done now.
    internal static void ApplyNow(bool reload)
    {
        // Clearing the waiting flags stops Update from repeating this same refresh. A waiting
        // reload is done here instead, and a waiting config change is kept.
        lock (Gate) { reload |= _reload; _reload = _refresh = false; }
        try
        {
            if (reload) Languages.Select();
            TextHooks.Refresh();
            Panel.RefreshIfOpen();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Refreshing translations failed: {e}"); }
        Sources.SaveIfNeeded();
    }

    private void Start()
    {
        try
        {
            _files = Watch(Languages.OwnRoot, "*", true, delegate
            {
                // Each event sets _due back to -1, so a burst of writes is handled once, half a
                // second after the last event Update saw: events at 3.0 s and 3.2 s lead to a
                // refresh around 3.7 s.
                lock (Gate) { _reload = _refresh = true; _due = -1; }
            });
            _config = Watch(System.IO.Path.GetDirectoryName(Plugin.Instance.Config.ConfigFilePath),
                System.IO.Path.GetFileName(Plugin.Instance.Config.ConfigFilePath), false, delegate
            {
                lock (Gate) { _configChanged = true; _due = -1; }
            });
        }
        catch (Exception e) { Plugin.Log.LogWarning("Can't watch the translation files: " + e.Message); }
    }

    private static System.IO.FileSystemWatcher Watch(string folder, string filter,
        bool includeSubfolders, Action changed)
    {
        var watcher = new System.IO.FileSystemWatcher(folder, filter)
        {
            IncludeSubdirectories = includeSubfolders,
            NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName
                | System.IO.NotifyFilters.LastWrite
        };
        void Anything(object _, System.IO.FileSystemEventArgs e)
        {
            // Files under the missing-lines folder are written by the mod itself, so changes there
            // are ignored. Renames skip this check.
            if (e.FullPath.IndexOf(System.IO.Path.DirectorySeparatorChar + Missing.Folder + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) >= 0) return;
            changed();
        }
        watcher.Changed += Anything;
        watcher.Created += Anything;
        watcher.Deleted += Anything;
        watcher.Renamed += (_, _) => changed();
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private void Update()
    {
        bool reload = false, refresh = false, configChanged = false, due = false;
        // Flags are copied and cleared under the lock and the work runs after it, so a change
        // arriving meanwhile sets them again for a later frame.
        lock (Gate)
        {
            if (_due < 0) _due = Time.realtimeSinceStartup + 0.5f;
            if ((_reload || _refresh || _configChanged) && Time.realtimeSinceStartup >= _due)
            {
                due = true;
                reload = _reload; refresh = _refresh; configChanged = _configChanged;
                _configChanged = _refresh = _reload = false;
            }
        }
        if (due)
        {
            try
            {
                // A write of our own just before is not a change to act on.
                if (configChanged && Time.realtimeSinceStartup - Sources.SavedAt > 2)
                {
                    Plugin.Instance.Config.Reload();
                    // The reloaded file may name another language, so both the language choice and
                    // the text are redone.
                    reload = refresh = true;
                }

                if (reload) Languages.Select();
                if (refresh || reload) TextHooks.Refresh();
                Panel.RefreshIfOpen();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Refreshing translations failed: {e}"); }
        }

        bool sweep = false;
        lock (Gate) { if (_sweep && Time.realtimeSinceStartup >= _sweepAt) { _sweep = false; sweep = true; } }
        if (sweep)
        {
            try { TextHooks.SweepNew(); }
            catch (Exception e) { Plugin.Log.LogWarning("Scene sweep failed: " + e.Message); }
        }

        Sources.SaveIfNeeded();

        // Write out the missing lines seen so far every few seconds.
        if (Time.realtimeSinceStartup >= _nextFlush)
        {
            _nextFlush = Time.realtimeSinceStartup + 5;
            Missing.Flush();
        }
    }

    /// <summary>
    /// Starts at zero, so the first Update flushes at once.
    /// </summary>
    private float _nextFlush;

    private void OnDestroy()
    {
        _files?.Dispose();
        _config?.Dispose();
        Missing.Flush();
    }
}
