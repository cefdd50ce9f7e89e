/*
 * Tests the rules the end-to-end jobs stand on, one part at a time: dictionary file format and
 * lookup order, splitting of text by the engine, dollar sums, noise filtering, missing-line files,
 * per-source switches, language names and the TMP_Text hooks. Dictionary tests load a file
 * directly through Load; the others go through Host.Use and the static Plugin settings, which all
 * tests share. Tests that switch a setting or a source, such as CollectMissing or XUnity for
 * Tests, set it back before they end so later tests start from the defaults.
 */
using System.IO;
using HarmonyLib;
using BaconTranslations;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Always writes the same file in the host folder, so each call replaces the last one's lines
    /// before loading them.
    /// </summary>
    private static Dictionary Load(string lines)
    {
        string file = Path.Combine(Host.Folder, "dictionary.txt");
        File.WriteAllText(file, lines);
        var dictionary = new Dictionary();
        dictionary.Load(file);
        return dictionary;
    }

    /// <summary>
    /// Drops the matched template, which only the numbered-pattern check needs.
    /// </summary>
    private static string Lookup(Dictionary dictionary, string text) => dictionary.Lookup(text, out _);

    [Fact]
    public void Dictionary_LookupTriesExactThenCapsThenNumbersThenPatterns()
    {
        Dictionary d = Load("Hello=Cześć\nHELLO=WITAJCIE\nRed=Czerwony\nScore {1} of {2}=Wynik {1} z {2}\n"
            + "You found {1}.=Znalazłeś {1}.\nr:\"Day (\\d+)\"=Dzień $1\n");
        // HELLO has a line of its own, which wins over the capitals rule applied to Hello.
        Assert.Equal("WITAJCIE", Lookup(d, "HELLO"));
        // Text in capitals with no line of its own matches Red and gets its translation in
        // capitals; lower-case red does not match Red at all.
        Assert.Equal("CZERWONY", Lookup(d, "RED"));
        Assert.Null(Lookup(d, "red"));
        // Each {n} takes a number, and the matching template is passed out: 3 and 10 fill {1} and
        // {2}.
        Assert.Equal("Wynik 3 z 10", d.Lookup("Score 3 of 10", out string template));
        Assert.Equal("Score {1} of {2}", template);
        Assert.Equal("Znalazłeś 3.", Lookup(d, "You found 3."));
        // {n} also takes a word, translated when the dictionary knows it (Red to Czerwony) and
        // copied when not (Blue), but never text holding tags.
        Assert.Equal("Znalazłeś Czerwony.", Lookup(d, "You found Red."));
        Assert.Equal("Znalazłeś Blue.", Lookup(d, "You found Blue."));
        Assert.Null(Lookup(d, "You found <b>Red</b>."));
        // r: lines are regular expressions with $1 substitution, matched against the whole text,
        // so a trailing word fails.
        Assert.Equal("Dzień 42", Lookup(d, "Day 42"));
        Assert.Null(Lookup(d, "Day 42 later"));
    }

    [Fact]
    public void Dictionary_LoadReadsEscapesAndSkipsCommentsAndBadLines()
    {
        Dictionary d = Load("# comment\n// comment\n\nA\\=B=C\\nD\nTab\\tX=Y\\\\Z\nKeep\\d=as is\nHash # mid=Hasz # mid\n"
            + "=no key\nno value=\nsr:\"x(.*)\"=y\nr:\"(\"=bad\n");
        // \= and \n are escapes in the key and value, so A\=B is the key A=B and the value spans
        // two lines.
        Assert.Equal("C\nD", Lookup(d, "A=B"));
        Assert.Equal("Y\\Z", Lookup(d, "Tab\tX"));
        // An unknown escape such as \d is kept as written, and a # inside a line does not start a
        // comment.
        Assert.Equal("as is", Lookup(d, "Keep\\d"));
        Assert.Equal("Hasz # mid", Lookup(d, "Hash # mid"));
        // Four lines load; of the four malformed lines after them only one adds to Skipped, while
        // comments and blank lines count as neither.
        Assert.Equal((4, 1), (d.Count, d.Skipped));
        const string text = "a=b\\c\nd\te";
        // Escape and Unescape undo each other for =, backslash, newline and tab.
        Assert.Equal(text, Dictionary.Unescape(Dictionary.Escape(text)));
    }

    [Fact]
    public void Engine_SplitsByLinesTagsAndSeparatorsKeepingBlanks()
    {
        Host.Use("Polski", ("Game.txt", "Hello=Cześć\nWorld=Świat"));
        // Leading and trailing spaces and the zero-width space are kept around the translated
        // core.
        Assert.Equal("  Cześć\u200B ", Engine.Translate("  Hello\u200B ", "Game"));
        // Each line is translated on its own, and an unknown line is kept unchanged inside a
        // result that did change.
        Assert.Equal("Cześć\nUnknown\nŚwiat", Engine.Translate("Hello\nUnknown\nWorld", "Game"));
        Assert.Equal("<b>Cześć</b> <color=red>Świat</color>", Engine.Translate("<b>Hello</b> <color=red>World</color>", "Game"));
        // Separators such as | and · split a line into pieces translated alone, keeping their
        // exact spacing.
        Assert.Equal("Title\nCześć | Świat  ·  Other", Engine.Translate("Title\nHello | World  ·  Other", "Game"));
        // When no piece translates the result is null, not the input; text of numbers alone is
        // also null.
        Assert.Null(Engine.Translate("Nothing | Here\nAt all", "Game"));
        Assert.Null(Engine.Translate("12 34", "Game"));
    }

    [Fact]
    public void Currency_KeepsTheGamesDollarSums()
    {
        // The translator's 1,200 dolarów is put back as the game's $1,200, and a stray dolarów
        // after a kept $1200 is dropped.
        Assert.Equal("Koszt: $1,200", Currency.Keep("Cost: $1,200", "Koszt: 1,200 dolarów"));
        Assert.Equal("Koszt: $1200", Currency.Keep("Cost: $1200", "Koszt: $1200 dolarów"));
        // A sum that opens the English, or digits that merely end in the same sum (51200), leave
        // the translation as it is.
        Assert.Equal("1200 dolarów zostało", Currency.Keep("$1200 left", "1200 dolarów zostało"));
        Assert.Equal("Za 51200 dolarów", Currency.Keep("For $1200", "Za 51200 dolarów"));
        Assert.Equal("bez", Currency.Keep("no sign", "bez"));
        Assert.Null(Currency.Keep("$5", null));
    }

    [Fact]
    public void Untranslated_NoiseIsNeverCollected()
    {
        // Versions, links, very short words, file names, the plug-in's own name, placeholders and
        // padded short text are all noise.
        foreach (string noise in new[] { "v1.2.3", "https://example.org/x", "ok", "PM", "New Text", "clip.mp3", "bacontranslations",
            "XUnity Auto Translator", "Microphone (USB Audio)", "Q{4}", " x " })
            Assert.True(Untranslated.IsNoise(noise), noise);
        Assert.False(Untranslated.IsNoise("Hello there"));
    }

    [Fact]
    public void Missing_WritesOnePerOwnerAndSkipsKnownLines()
    {
        Host.Use("Missy", ("Game.txt", "A=B"), ("_missing/Game.txt", "Known line=\n"));
        string folder = Path.Combine(Languages.OwnRoot, "Missy", "_missing");
        Plugin.CollectMissing.Value = true;
        // Known line is already in the _missing file and 12345 is only digits, so neither adds a
        // line.
        Missing.Note("Known line", "Game");
        Missing.Note("12345", "Game");
        Missing.Note("New=line\nbroken", "My/Mod");
        // The same line noted under a second owner is not written again, so Other gets no file.
        Missing.Note("New=line\nbroken", "Other");
        // Switching collecting off writes the pending lines at once, which the checks below rely
        // on.
        Plugin.CollectMissing.Value = false;
        Assert.Equal("Known line=\n", File.ReadAllText(Path.Combine(folder, "Game.txt")));
        // The / is dropped from the owner's file name, and the = and newline in the key are
        // escaped.
        Assert.Equal("New\\=line\\nbroken=\n", File.ReadAllText(Path.Combine(folder, "MyMod.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "Other.txt")));
    }

    [Fact]
    public void Sources_SwitchesAreSavedAndReadBackFromTheSettingsFile()
    {
        Host.Use("Polski", ("Game.txt", "Host=Hostuj"));
        Source yours = Languages.Files[0];
        string settings = Plugin.Instance.Config.ConfigFilePath;
        // The | is dropped from the mod name because the saved key uses " | " between language,
        // source and mod.
        Sources.Set(yours, "Te|sts", false);
        Runner.ApplyNow(false);
        Assert.False(Sources.On(yours, "Te|sts"));
        Assert.Contains("Polski | Your files | Tests = false", File.ReadAllText(settings));
        Assert.Contains(Sources.ModsOf(yours), m => m.Key == "Tests");
        // With your files off for Tests, Hostuj no longer answers and another source's result is
        // shown.
        Assert.Equal("XHost", Host.NewText("Host").GetParsedText());

        File.WriteAllText(settings, File.ReadAllText(settings).Replace("Polski | Your files | Tests = false", "Polski | Your files | Tests = true"));
        // Reload reads the edited setting back into the switch.
        Plugin.Instance.Config.Reload();
        Assert.True(Sources.On(yours, "Tests"));
    }

    [Fact]
    public void AcceptableLanguages_ClampsToTheFoldersSpellingOrOriginal()
    {
        Host.Use("Polski", ("Game.txt", "Host=Hostuj"));
        var languages = new AcceptableLanguages();
        // Clamp matches a folder ignoring case and returns the folder's spelling, or Original when
        // none matches.
        Assert.Equal("Polski", languages.Clamp("POLSKI"));
        Assert.Equal("Original", languages.Clamp("Klingon"));
        Assert.True(languages.IsValid("polski"));
        Assert.False(languages.IsValid(""));
        Plugin.Language.Value = "Klingon";
        // Being the setting's acceptable values, an unknown language assigned to the entry is
        // stored as Original.
        Assert.Equal("Original", Plugin.Language.Value);
    }

    [Fact]
    public void Languages_FolderForAndSameLanguage()
    {
        // Codes, English names and folder names of a known language all match each other, ignoring
        // case.
        Assert.True(Languages.SameLanguage("pl", "Polski"));
        Assert.True(Languages.SameLanguage("Polish", "POLSKI"));
        Assert.False(Languages.SameLanguage("pl", "Deutsch"));
        // Unknown names fall back to comparing the text, ignoring case, and FolderFor gives them
        // back unchanged.
        Assert.True(Languages.SameLanguage("Klingon", "klingon"));
        Assert.False(Languages.SameLanguage("Klingon", "Elvish"));
        Assert.Equal("Polski", Languages.FolderFor("pl"));
        Assert.Equal("Français", Languages.FolderFor("fr"));
        Assert.Equal("Klingon", Languages.FolderFor("Klingon"));
    }

    [Fact]
    public void TextHooks_ReadBackMeasuringAndFitsRestore()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź z gry"));
        TMP_Text text = Host.NewText("Quit");
        Assert.Equal("Quit", text.text);
        // Width is measured on the 11-letter translation, not the 4-letter English, both with and
        // without a size limit.
        Assert.Equal(11 * text.fontSize / 2, text.GetPreferredValues("Quit").x);
        Assert.Equal(11 * text.fontSize / 2, text.GetPreferredValues("Quit", 100, 100).x);

        text.fontSize = 20;
        // Setting the font size while translated keeps auto-sizing at 55%: 20 * 0.55 = 11 up to
        // 20.
        Assert.Equal((11f, 20f, true), (text.fontSizeMin, text.fontSizeMax, text.enableAutoSizing));
        text.text = "Something else";
        // A text with no translation gets back its earlier 18 and 72 and auto-sizing off, but
        // keeps the size 20 set since.
        Assert.Equal((18f, 72f, 20f, false), (text.fontSizeMin, text.fontSizeMax, text.fontSize, text.enableAutoSizing));

        text.text = "Quit";
        text.enableAutoSizing = true;
        text.fontSizeMin = 5;
        text.text = "Something else";
        // Sizing the game chose itself while the text was translated is left in place, not undone.
        Assert.Equal((5f, true), (text.fontSizeMin, text.enableAutoSizing));

        Traverse.Create(text).Field("m_text").SetValue("Written past us");
        // Writing m_text directly skips the setter hook, and text then returns that value rather
        // than a stale English one.
        Assert.Equal("Written past us", text.text);
    }

    [Fact]
    public void TextHooks_ChatFocusedFieldsAndCreditsAreLeftOrOnlyLookedUp()
    {
        Host.Use("Polski", ("Game.txt", "Quit=Wyjdź"));
        Host.Do("chat Quit");
        // Chat text is not translated.
        Assert.Equal("Quit", Host.Shown("ChatText"));

        var field = Host.Find<TMP_InputField>("LobbyNameField");
        field.text = "Quit";
        Assert.Equal("Wyjdź", field.textComponent.GetParsedText());
        field.ActivateInputField();
        field.text = "Quit";
        field.DeactivateInputField();
        // A focused input field keeps what was typed, even after it loses focus; unfocused it is
        // translated.
        Assert.Equal("Quit", field.textComponent.GetParsedText());

        var credits = new GameObject("Credits", typeof(RectTransform));
        credits.SetActive(false);
        var go = new GameObject("Line", typeof(RectTransform));
        go.transform.SetParent(credits.transform);
        TMP_Text line = go.AddComponent<TextMeshProUGUI>();
        line.text = "Quit\n" + new string('x', 200) + " unknown";
        Assert.StartsWith("Wyjdź\n", line.GetParsedText());
        // Under an inactive Credits object the known first line is still translated, but the long
        // unknown line is not collected for Tests.
        Assert.DoesNotContain(Untranslated.Of("Tests"), l => l.EndsWith(" unknown"));
    }

    [Fact]
    public void XUnity_RefusedUnderOriginalOtherLanguagesSwitchOffYourFilesAndHeldTexts()
    {
        Host.Use("Polski", ("Game.txt", "Host=Host"));
        // Our own line wins even when its translation equals the English, so XUnity does not
        // overrule it.
        Assert.Equal("Host", Host.NewText("Host").GetParsedText());
        Assert.Equal("Linia automatyczna", Host.NewText("Auto line").GetParsedText());
        Host.Find<TMP_Text>("ChatText").text = "";
        Host.Do("chat Auto line");
        // Chat text is never offered to XUnity.
        Assert.Equal("Auto line", Host.Shown("ChatText"));

        Sources.Set(XUnityBridge.Source, "Tests", false);
        TMP_Text offered = Host.NewText("Auto line");
        Assert.Equal("Auto line", offered.GetParsedText());
        Sources.Set(XUnityBridge.Source, "Tests", true);
        // With XUnity turned back on, a text shown before can be offered again and is translated.
        XUnityBridge.Offer(offered);
        Assert.Equal("Linia automatyczna", offered.GetParsedText());

        Host.Use("Deutsch", ("Game.txt", "Quit=Beenden"));
        Assert.Equal("Auto line", Host.NewText("Auto line").GetParsedText());
        // XUnity only serves the language whose folder it uses, and its status tells the player to
        // choose that language.
        Assert.Contains("choose it to use XUnity here", XUnityBridge.Status());
        Host.Use(Plugin.Original);
        Assert.Equal("Auto line", Host.NewText("Auto line").GetParsedText());
    }
}
