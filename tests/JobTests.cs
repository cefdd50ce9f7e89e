/*
 * Runs the loaded plug-in end to end through the Host helper, as a player or translator would.
 * Most tests pick a language and write its lines with Host.Use, then drive the game and the
 * settings window with Host.Do, Open and Press, and read back what the screen shows. Plugin
 * settings, the language folders and Host.StartLog are static and shared by every test, so each
 * test sets up the language and files it relies on. Assertions check both what is shown
 * (GetParsedText, Host.Shown) and what the game reads back (text), because translating must change
 * only the shown text.
 */
using System.IO;
using System.Linq;
using System.Text;
using BaconTranslations;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

// One test for each of the plug-in's jobs, run as the player and the translator run them.
public class JobTests
{
    [Fact]
    public void Load_BindsSettingsPatchesHooksPicksTheLanguageAndLogs()
    {
        // The start log is captured once at load and must name the version and the language picked
        // at start, here Polski.
        Assert.Contains("[Info   :BaconTranslations] BaconTranslations 1.2.1 loaded, showing Polski", Host.StartLog);
        Assert.IsType<Plugin>(Chainloader.PluginInfos["bacontranslations"].Instance);
        Assert.Contains("## The language to show.", File.ReadAllText(Path.Combine(Host.Config, "bacontranslations.cfg")));
        // A prefix owned by the plug-in's Harmony id on TMP_Text's text setter is what sends every
        // assignment through translation; one Runner shows loading built exactly one.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.PropertySetter(typeof(TMP_Text), "text")).Prefixes, p => p.owner == "bacontranslations");
        Assert.Single(Resources.FindObjectsOfTypeAll<Runner>());
    }

    [Fact]
    public void Languages_OwnFolderFirstThenModsInPathOrderWithoutMissing()
    {
        // A mod's pack lives under plugins/<mod>/BaconTranslations/<language>, written straight to
        // disk here so the language has a second source besides your files.
        Host.Write(Path.Combine(Host.Folder, "BepInEx", "plugins", "Author-Pack", "BaconTranslations", "Testish", "Game.txt"), "Hello=From the pack\nWorld=Pack world\n");
        string log = Host.Use("Testish", ("a.txt", "Hello=Early"), ("z-late.txt", "Hello=Mine"), ("_missing/Game.txt", "World=Missing file"));

        Assert.Contains("Testish", Languages.All());
        // Your files count 1 line because a.txt and z-late.txt both give Hello and _missing files
        // are not read; the pack counts its 2 lines.
        Assert.Contains("Testish: lines from Your files 1, Pack 2", log);
        // Files are read in path order and a later line overrides an earlier one, so z-late.txt's
        // Mine beats a.txt's Early, and your files beat the pack's From the pack.
        Assert.Equal("Mine", Languages.Raw("Hello"));
        Assert.Equal("Pack world", Languages.Raw("World"));
    }

    [Fact]
    public void Translating_EveryWayTheGameWritesReadsBackEnglish()
    {
        Host.Use("Polski", ("Game.txt", "Host=Hostuj\nQuit=Wyjdź\nScore {1}=Wynik {1}"));
        Host.Do("write Written Host");
        TMP_Text text = Host.Find<TMP_Text>("Written");
        // The screen shows the translation while text still returns the English the game wrote, so
        // code reading it back sees its own string.
        Assert.Equal("Hostuj", text.GetParsedText());
        Assert.Equal("Host", text.text);

        text.SetText("Quit", true);
        Assert.Equal("Wyjdź", text.GetParsedText());
        // Score {1} is a numbered pattern: 7 fills {1} and is carried into Wynik {1}, giving Wynik
        // 7.
        text.SetText(new StringBuilder("Score 7"));
        Assert.Equal("Wynik 7", text.GetParsedText());

        Host.Do("legacy LegacyText Quit");
        // The older UI text component is translated the same way and also reads back Quit.
        Assert.Contains("reads \"Quit\", shows \"Wyjdź\"", Host.Do("read LegacyText"));
    }

    [Fact]
    public void Shrink_LongerTranslationAutoSizesAndTheSwitchRestores()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź z gry teraz"));
        Host.Do("write LongLine Quit");
        TMP_Text text = Host.Find<TMP_Text>("LongLine");
        Assert.True(text.enableAutoSizing);
        // A translation longer than the English switches on auto-sizing with a floor of 55% of the
        // font size: 36 * 0.55 = 19.8.
        Assert.Equal(36 * 0.55f, text.fontSizeMin);

        Host.Open();
        // A button's label shows the current state, so clicking the one reading on turns shrinking
        // off.
        Host.Do("click shrink long lines: on");
        Assert.False(Plugin.Shrink.Value);
        Assert.False(text.enableAutoSizing);
        // Turning shrinking off puts back the sizes the text had before: 18 to 72, at 36, with
        // auto-sizing off.
        Assert.Equal((18f, 72f, 36f), (text.fontSizeMin, text.fontSizeMax, text.fontSize));
        Host.Do("click shrink long lines: off");
        Host.Do("click done");
        Assert.True(text.enableAutoSizing);
    }

    [Fact]
    public void Collect_MissingLinesGoToTheOwnersFileOnTheTimerAndTheSwitch()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź"));
        string file = Path.Combine(Languages.OwnRoot, "Polski", "_missing", "Game.txt");
        Host.Open();
        // Clicking the label reading off turns collecting on.
        Host.Do("click collect missing lines: off");
        Host.Do("write MissingLine Nothing translates this");
        // Collected lines reach the owner's _missing file on a timer, so the test waits just past
        // five seconds; each is written with an empty translation.
        Host.Do("wait 5.1");
        Assert.Contains("Nothing translates this=\n", File.ReadAllText(file));

        Host.Do("write MissingLine Nor this line");
        // Switching collecting off writes the pending line at once, without waiting for the timer.
        Host.Do("click collect missing lines: on");
        Host.Do("click done");
        Assert.False(Plugin.CollectMissing.Value);
        Assert.Contains("Nor this line=\n", File.ReadAllText(file));
    }

    [Fact]
    public void Terminal_PagesAndNodesTranslatedTypedTextKept()
    {
        Host.Use("Polski", ("Game.txt", "Welcome=Witaj\nhelp=pomoc"));
        Terminal terminal = Resources.FindObjectsOfTypeAll<Terminal>().Single();
        // Page text goes through the terminal's private TextPostProcess, reached with Traverse,
        // and comes out translated between the same blank lines.
        Assert.Equal("\n\nWitaj\n\n", Traverse.Create(terminal).Method("TextPostProcess", "Welcome", new TerminalNode()).GetValue<string>());

        Host.Do("type help");
        Host.Do("terminal Welcome");
        // What the player typed after the page stays as typed, even though help has a translation.
        Assert.Equal("\n\nWitaj\n\nhelp", terminal.screenText.textComponent.GetParsedText());
    }

    [Fact]
    public void Window_PicksLanguagesAndOptionsAndWritesFiles()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź"));
        Host.Do("write WindowLine Quit");
        Host.Do("write UntranslatedLine Seen but untranslated");
        string screen = Host.Open();
        // Window labels are shown in capitals, and the language button carries the folder name
        // with its English name.
        Assert.Contains("[ORIGINAL]", screen);
        Assert.Contains("[POLSKI (POLISH)]", screen);
        Assert.Contains("[COLLECT MISSING LINES: OFF]", screen);
        Assert.Contains("YOUR FILES   asked first", screen);

        Host.Do("click original");
        Assert.Equal("Quit", Host.Shown("WindowLine"));
        Host.Do("click polski (polish)");
        // Switching language re-translates text already on screen, and Original shows the English
        // again.
        Assert.Equal("Wyjdź", Host.Shown("WindowLine"));

        string folder = Path.Combine(Languages.OwnRoot, "Polski");
        Host.Do("click export all");
        Assert.Equal(folder, GUIUtility.systemCopyBuffer);
        // Export all writes every line seen so far into the language's Game.txt, untranslated ones
        // with an empty value, and copies the folder path.
        Assert.Contains("Seen but untranslated=", File.ReadAllLines(Path.Combine(folder, "Game.txt")));
        Host.Press(Host.Button("Game "));
        Host.Do("click copy path");
        Assert.Equal(Path.Combine(folder, "Game.txt"), GUIUtility.systemCopyBuffer);
        // The reload message may appear in the click's result or only on the next screen, so both
        // are searched.
        Assert.Contains("Reloaded languages", Host.Do("click reload") + Host.Do("screen"));

        Host.Do("click done");
        Assert.DoesNotContain("LANGUAGE AND TRANSLATIONS", Host.Do("screen"));
        Host.Open();
        Host.Do("escape");
        // Both Done and Escape close the window.
        Assert.DoesNotContain("LANGUAGE AND TRANSLATIONS", Host.Do("screen"));
    }

    [Fact]
    public void LiveChanges_FilesSettingsAndSceneLoadsApplyAtOnce()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź"));
        // The reload that Use's own file writes may start finishes first, so only the sweep can translate the scene.
        Host.Do("wait 1");
        Host.Do("scene SceneText Quit");
        Assert.True(Host.Until(() => Host.Shown("SceneText") == "Wyjdź"));

        Host.Do("write LiveLine Live line");
        // Editing the language file on disk is picked up without a reload click.
        File.WriteAllText(Path.Combine(Languages.OwnRoot, "Polski", "Game.txt"), "Quit=Wyjdź\nLive line=Żywa linia\n");
        Assert.True(Host.Until(() => Host.Shown("LiveLine") == "Żywa linia"));

        // Our own saves are passed over for two seconds.
        Host.Do("wait 2");
        string settings = Path.Combine(Host.Config, "bacontranslations.cfg");
        // Editing the settings file by hand switches language too, and text already shown goes
        // back to English.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("Language = Polski", "Language = Original"));
        Assert.True(Host.Until(() => Host.Shown("LiveLine") == "Live line"));
        Assert.Equal("Original", Plugin.Language.Value);
    }

    [Fact]
    public void Fonts_MissingLettersGetTheFallbackFont()
    {
        Assert.Contains("The game's font lacks ź; adding a font for them", Host.StartLog);
        Assert.False(TMP_Settings.defaultFontAsset.HasCharacter('ź'));
        // ź is missing from the default font itself but found once fallbacks are searched, so the
        // added font sits among its fallbacks.
        Assert.True(TMP_Settings.defaultFontAsset.HasCharacter('ź', true));
    }

    [Fact]
    public void Owners_EachModsOwnFileIsAskedFirstForItsLines()
    {
        Host.Use("Polski", ("Game.txt", "Host=Hostuj"), ("Tests.txt", "Host=Gospodarz"));
        TMP_Text mine = Host.NewText("Host");
        Host.Do("write GameLine Host");
        // Text created from the test assembly belongs to the owner Tests, so Tests.txt answers
        // before Game.txt; the game's own text still uses Game.txt.
        Assert.Equal("Gospodarz", mine.GetParsedText());
        Assert.Equal("Hostuj", Host.Shown("GameLine"));
    }

    [Fact]
    public void XUnity_ListedCountedSwitchableAndOverruled()
    {
        Host.Use("Polski", ("Game.txt", "Host=Hostuj"));
        Assert.Equal("Polski", XUnityBridge.LanguageFolder());
        Host.Do("write AutoLine Auto line");
        Host.Do("write OwnLine Host");
        // XUnity answers a line no file of ours knows, while a line in our files keeps our
        // translation.
        Assert.Equal("Linia automatyczna", Host.Shown("AutoLine"));
        Assert.Equal("Hostuj", Host.Shown("OwnLine"));

        Assert.Contains("XUNITY   asked last", Host.Open());
        // The same Switch call turns XUnity off for Game text and, pressed again, back on.
        Host.Press(Host.Switch("XUNITY", "Game"));
        Assert.Equal("Auto line", Host.Shown("AutoLine"));
        Host.Press(Host.Switch("XUNITY", "Game"));
        Assert.Equal("Linia automatyczna", Host.Shown("AutoLine"));

        Host.Do("click original");
        Host.Do("click done");
        // Under Original nothing is translated, XUnity included.
        Assert.Equal(("Auto line", "Host"), (Host.Shown("AutoLine"), Host.Shown("OwnLine")));
    }
}
