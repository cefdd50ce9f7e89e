using System;
using System.IO;
using System.Linq;
using BaconTranslations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using XUnity.AutoTranslator.Plugin.Core;

// The plug-in's state is static and shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The game with the plug-in loaded once for the whole run, as the mod loader loads it, into a temporary game folder:
// the stand-in auto-translator first (translating into pl), then the plug-in, set to show Polski from your own folder.
internal static class Host
{
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "bacon-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly string Config = Path.Combine(Folder, "BepInEx", "config");
    internal static readonly string StartLog;

    static Host()
    {
        Write(Path.Combine(Config, "AutoTranslatorConfig.ini"), "[General]\nLanguage=pl\n");
        Write(Path.Combine(Folder, "BepInEx", "Translation", "pl", "Text", "lines.txt"), "Auto line=Linia automatyczna\nHost=XHost\n");
        Write(Path.Combine(Config, "bacontranslations.cfg"), "[General]\nLanguage = Polski\n");
        Write(Path.Combine(Config, "BaconTranslations", "Polski", "Game.txt"), "Quit=Wyjdź\n");
        StartLog = Log(() => GameLoop.Start(Folder, typeof(AutoTranslationPlugin), typeof(Plugin)));
    }

    internal static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    // What the plug-in logs while `action` runs.
    internal static string Log(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    // One of the player's commands, as the start reads them; what it prints.
    internal static string Do(string command)
    {
        var output = new StringWriter();
        GameLoop.Do(command, output);
        return output.ToString();
    }

    // Your own folder of the language holds only these files, and the language is chosen and loaded; the log.
    internal static string Use(string language, params (string File, string Text)[] files)
    {
        string folder = Path.Combine(Languages.OwnRoot, language);
        if (language != Plugin.Original)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
        }
        foreach (var (file, text) in files) Write(Path.Combine(folder, file), text);
        return Log(() => { Plugin.Language.Value = language; Runner.ApplyNow(true); });
    }

    // A text that the tests' own code writes, so its lines are the mod "Tests"'s.
    internal static TextMeshProUGUI NewText(string text)
    {
        var label = new GameObject("Tests text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    internal static T Find<T>(string name) where T : Component
        => Resources.FindObjectsOfTypeAll<T>().First(t => t.gameObject.name == name);

    // What a text the game wrote shows on screen.
    internal static string Shown(string name) => Find<TMP_Text>(name).GetParsedText();

    // The visible button whose label starts with `label`, in the order the window made them.
    internal static Button Button(string label) => Resources.FindObjectsOfTypeAll<Button>()
        .First(b => b.isActiveAndEnabled && b.GetComponentInChildren<TMP_Text>().GetParsedText().StartsWith(label, StringComparison.OrdinalIgnoreCase));

    // The ON/OFF switch of a mod's row under the window's source `heading`.
    internal static Button Switch(string heading, string mod)
    {
        var texts = Resources.FindObjectsOfTypeAll<TMP_Text>().Where(t => t.isActiveAndEnabled).ToList();
        TMP_Text pick = texts.Skip(texts.FindIndex(t => t.GetParsedText().StartsWith(heading))).First(t => t.GetParsedText().StartsWith(mod + "   "));
        return pick.transform.parent.parent.GetChild(0).GetComponent<Button>();
    }

    internal static void Press(Button button)
    {
        button.OnPointerClick();
        EngineLoop.RunFrame();
    }

    // Opens the window with the LANGUAGE button, which is labelled with the chosen language's name.
    internal static string Open()
    {
        Do("click " + Languages.Named(Plugin.Language.Value));
        return Do("screen");
    }

    // Runs frames until `done` holds, for five seconds at most.
    internal static bool Until(Func<bool> done)
    {
        for (float end = Time.realtimeSinceStartup + 5; !done(); Do("wait 0.1"))
            if (Time.realtimeSinceStartup > end) return false;
        return true;
    }
}
