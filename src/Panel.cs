/*
 * Hooks the menu's Start with a Harmony postfix to build an overlay holding a language button and
 * a hidden window, and keeps the latest one in a static field so other code can ask it to redraw.
 * LateUpdate shows the button only while the menu's buttons are up and the host settings aren't,
 * and keeps its label on the configured language. Opening the window rebuilds its lists from
 * Languages, Sources, Untranslated and the plugin's config, and fits it to the screen. Clicking a
 * language, a switch or a source writes those values and calls Runner.ApplyNow; picking a mod only
 * rebuilds the window. The file buttons write per-mod .txt files in the language's folder and put
 * a path on the clipboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using UnityEngine.InputSystem;


namespace BaconTranslations;

/// <summary>
/// Adds the LANGUAGE button to the game's menu, and runs the window where the
/// language, the options and the translation sources are picked.
/// </summary>
internal sealed class Panel : MonoBehaviour
{
    /// <summary>
    /// Runs after every menu's Start. The whole build sits in a try, so a missing menu part logs a
    /// warning and leaves the menu as it was.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "Start"), HarmonyPostfix]
    static void Build(MenuManager __instance)
    {
        try
        {
            // The init scene gets nothing, and neither does a menu without its buttons or lobby
            // name field, since the field's font is read below.
            if (__instance.isInitScene || __instance.menuButtons == null || __instance.lobbyNameInputField == null) return;

            Canvas canvas = __instance.menuButtons.GetComponentInParent<Canvas>();
            if (canvas == null) return;

            // Inside the menu's root canvas.
            GameObject root = NewObject("BaconTranslations Language", canvas.rootCanvas.transform);
            Stretch(root.transform as RectTransform);
            // Each new menu replaces _instance; an older panel's GameObject isn't touched here.
            _instance = root.AddComponent<Panel>();
            _instance._menu = __instance;
            // Every label made by NewText uses this font. The game font handed to Fonts prefers a
            // menu button's text, and falls back to this one.
            _instance._font = __instance.lobbyNameInputField.textComponent.font;

            TMP_Text sample = __instance.menuButtons.GetComponentInChildren<TMP_Text>(true);
            Fonts.SetGameFont(sample != null ? sample.font : _instance._font);

            // Both must be built before the first LateUpdate, which reads _button, _window and
            // _buttonLabel with no null checks.
            _instance.BuildButton();
            _instance.BuildWindow();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"The LANGUAGE button failed: {e}");
        }
    }

    static Panel _instance;

    /// <summary>
    /// With the window closed nothing is rebuilt, since Open calls Refresh anyway.
    /// </summary>
    internal static void RefreshIfOpen()
    {
        if (_instance != null && _instance._window.activeSelf) _instance.Refresh();
    }


    /// <summary>
    /// The right column gets Width - LanguagesWidth - 46 = 354: the 46 is the frame's 14 + 14 side
    /// padding plus the 18 between the two columns.
    /// </summary>
    const float Width = 600;

    const float LanguagesWidth = 200;
    const float ModsHeight = 250;
    static readonly Color Orange = new(1f, 0.42f, 0.13f);

    static readonly Color Dim = new(1f, 0.55f, 0.32f, 0.85f);
    static readonly Color Fill = new(0.085f, 0.012f, 0.01f, 0.98f);
    static readonly Color Border = new(0.72f, 0.05f, 0.04f);
    static readonly Color Shade = new(0f, 0f, 0f, 0.6f);
    static readonly Color ButtonOff = new(1f, 0.42f, 0.13f, 0.14f);
    static readonly Color ButtonHover = new(1f, 0.42f, 0.13f, 0.38f);
    const float ButtonHeight = 17;

    const float TitleSize = 15;

    const float HeadingSize = 11.5f;
    const float TextSize = 10.5f;
    const float SmallSize = 9;

    MenuManager _menu;
    TMP_FontAsset _font;
    GameObject _button;
    GameObject _window;
    RectTransform _frame;
    TextMeshProUGUI _buttonLabel;
    TextMeshProUGUI _status;
    /// <summary>
    /// Both list containers are emptied and refilled by every Refresh.
    /// </summary>
    Transform _languages;
    Transform _mods;
    Button _shrink;
    Button _collect;
    static Sprite _globe;
    TextMeshProUGUI _saved;
    TextMeshProUGUI _path;
    TextMeshProUGUI _sourcesTitle;

    // The mod whose files the buttons below act on, if any was clicked.
    string _mod;


    /// <summary>
    /// The button hides while the window is open, so DONE or Escape is the way back.
    /// </summary>
    void LateUpdate()
    {
        bool visible = _menu != null && _menu.menuButtons != null && _menu.menuButtons.activeInHierarchy
            && (_menu.HostSettingsScreen == null || !_menu.HostSettingsScreen.activeInHierarchy);
        // SetActive is called only when the wanted state differs from the current one.
        if (_button.activeSelf != (visible && !_window.activeSelf)) _button.SetActive(visible && !_window.activeSelf);

        // Drawn above whatever screen is on top, so it is always in reach.
        if (_window.activeSelf && transform.GetSiblingIndex() != transform.parent.childCount - 1) transform.SetAsLastSibling();

        // The label follows the config value each frame, by the name the list shows, so a language
        // set from elsewhere shows too. The text is assigned only when it differs, so TextMeshPro
        // doesn't rebuild it every frame.
        string buttonText = ShownName().ToUpperInvariant();
        if (_buttonLabel.text != buttonText) _buttonLabel.text = buttonText;
    }

    /// <summary>
    /// Turns the config value into the name the language list shows.
    /// </summary>
    static string ShownName() => Languages.Named(Plugin.Language.Value);


    /// <summary>
    /// The button sits at the overlay's top right, and the fitter sizes it to the globe plus the
    /// label.
    /// </summary>
    void BuildButton()
    {
        _button = NewObject("Button", transform);

        // At the panel's top right.
        RectTransform rect = _button.transform as RectTransform;
        rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1, 1);
        rect.anchoredPosition = new Vector2(-10, -8);

        HorizontalLayoutGroup row = _button.AddComponent<HorizontalLayoutGroup>();

        row.padding = new RectOffset(6, 9, 4, 4);
        row.spacing = 6;
        row.childAlignment = TextAnchor.MiddleLeft;
        row.childControlWidth = row.childControlHeight = true;
        row.childForceExpandWidth = row.childForceExpandHeight = false;

        ContentSizeFitter fitter = _button.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Button button = _button.AddComponent<Button>();
        button.targetGraphic = _button.AddComponent<Image>();
        button.onClick.AddListener(Open);

        GameObject icon = NewObject("Globe", _button.transform);
        Image globe = icon.AddComponent<Image>();
        globe.sprite = Globe();
        globe.color = Orange;
        globe.raycastTarget = false;

        LayoutElement glyph = icon.AddComponent<LayoutElement>();
        // The globe holds a fixed 18 by 18 size, whatever the label's height.
        glyph.minWidth = glyph.preferredWidth = glyph.minHeight = glyph.preferredHeight = 18;

        _buttonLabel = NewText(_button.transform, "", 14.5f, Orange);

        // Unlike the labels NewText tags with TextHooks.SetOwner, this one goes through
        // TextHooks.Exclude; LateUpdate fills its text.
        TextHooks.Exclude(_buttonLabel, "");

        Outline bevel = _button.AddComponent<Outline>();
        bevel.effectColor = Border;
        bevel.effectDistance = new Vector2(1, -1);

        // Darker fills than Paint's, so this button reads as solid over the menu.
        ColorBlock colors = button.colors;
        colors.normalColor = new Color(0.16f, 0.035f, 0.02f, 1);
        colors.highlightedColor = colors.selectedColor = new Color(0.36f, 0.11f, 0.04f, 1);
        colors.pressedColor = Orange;
        colors.colorMultiplier = 1;
        button.colors = colors;
    }

    // The globe, drawn once: a ring with an equator, two parallels, a meridian
    // and a longitude line.
    static Sprite Globe()
    {
        // Cached in a static field, so the texture is made once and shared by every panel built
        // later.
        if (_globe != null) return _globe;

        Texture2D texture = new(48, 48, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] pixels = new Color32[48 * 48];
        const float Center = 23.5f;
        const float Radius = 22;
        const float Stroke = 1.7f;

        // 1 on the line, fading to 0 at Stroke away: a distance of 0.85 gives 0.5, and 1.7 or more
        // gives 0.
        float Line(float distance) => Mathf.Clamp01(1 - Mathf.Abs(distance) / Stroke);

        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 48; x++)
            {
                // Center 23.5 is the middle of pixel indexes 0 to 47, so the drawing is symmetric.
                float dx = x - Center, dy = y - Center;
                float size = Mathf.Sqrt(dx * dx + dy * dy);
                float alpha = Line(size - Radius);                                              // the ball's ring

                // The inner lines are drawn only inside the ring, so they stop at its edge.
                if (size < Radius)
                {
                    alpha = Mathf.Max(alpha, Line(dy));                                         // the equator
                    // The parallels sit where |dy| is 22 × 0.55 = 12.1, and are drawn at 90%
                    // strength.
                    float latitude = Radius * 0.55f;
                    alpha = Mathf.Max(alpha, Line(Mathf.Abs(dy) - latitude) * 0.9f);            // a parallel, one either side
                    alpha = Mathf.Max(alpha, Line(dx));                                         // the meridian through both poles
                    // A narrow vertical ellipse through both poles: a longitude line.
                    float lonX = dx * dx / (Radius * Radius * 0.2f), lonY = dy * dy / (Radius * Radius);
                    alpha = Mathf.Max(alpha, Line(Mathf.Sqrt(lonX + lonY) * Radius - Radius * 0.98f));
                }

                // The pixels are white, with only alpha carrying the shape, so the Image's color
                // sets the globe's color.
                pixels[y * 48 + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
            }

        texture.SetPixels32(pixels);
        texture.Apply();
        // 100 pixels per unit, pivot at the center.
        _globe = Sprite.Create(texture, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100);
        _globe.name = "BaconTranslations globe";
        return _globe;
    }


    /// <summary>
    /// The overlay gets a full-screen shade holding a centered frame; the frame's column holds the
    /// title, the two columns, the file section and the bottom buttons.
    /// </summary>
    void BuildWindow()
    {
        _window = NewObject("Window", transform);
        RectTransform stretch = _window.transform as RectTransform;
        Stretch(stretch);

        // A little past the screen's edges, so the shade covers all of it.
        stretch.offsetMin = new Vector2(-100, -100);
        stretch.offsetMax = new Vector2(100, 100);
        // The shade's Image takes the raycasts meant for the menu beneath while the window is
        // open.
        _window.AddComponent<Image>().color = Shade;

        GameObject frame = NewObject("Frame", _window.transform);
        _frame = frame.transform as RectTransform;
        _frame.pivot = _frame.anchorMin = _frame.anchorMax = new Vector2(0.5f, 0.5f);
        // The height starts at 0, since the fitter below sizes it from the content.
        _frame.sizeDelta = new Vector2(Width, 0);
        MakeFrame(frame);

        VerticalLayoutGroup column = NewVertical(frame, 7);
        column.padding = new RectOffset(14, 14, 10, 10);
        frame.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        NewText(frame.transform, "LANGUAGE AND TRANSLATIONS", TitleSize, Orange);

        // Two columns: the languages, beside the mods that translate.
        Transform rows = NewRow(frame.transform, 18);
        rows.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        Transform left = NewColumn(rows, LanguagesWidth, 4);
        Transform right = NewColumn(rows, Width - LanguagesWidth - 46, 4);

        NewText(left, "LANGUAGE", HeadingSize, Orange);
        _languages = NewObject("Languages", left).transform;
        NewVertical(_languages.gameObject, 3);

        // The switches below your languages: how translated lines are fitted
        // and what happens to lines with no translation.
        NewText(left, "OPTIONS", HeadingSize, Orange).margin = new Vector4(0, 6, 0, 0);
        // Each switch flips its config value and applies it; their label text is written by
        // Refresh.
        _shrink = NewButton(left, "", 0, () => { Plugin.Shrink.Value = !Plugin.Shrink.Value; Runner.ApplyNow(false); });
        _collect = NewButton(left, "", 0, () => { Plugin.CollectMissing.Value = !Plugin.CollectMissing.Value; Runner.ApplyNow(false); });
        _status = NewWrapped(left, "");
        _status.margin = new Vector4(0, 6, 0, 0);

        _sourcesTitle = NewText(right, "", HeadingSize, Orange);
        NewWrapped(right, "Each source of this language, and what it translates. A switch off leaves that mod to the next source, or to its own text. Your files are asked first.");
        // Sources and mod rows go into the scroll list's content, not the column itself.
        _mods = NewScrollList(right, ModsHeight);

        NewText(frame.transform, "TRANSLATION FILES", HeadingSize, Orange).margin = new Vector4(0, 6, 0, 0);
        NewWrapped(frame.transform, "Click a mod's name, then COPY PATH: its .txt file in your files is made with every text of that mod seen so far, as \"text=\" lines. Write the translation after each =, in any text editor. Saving the file updates the game at once. A translation the same as the text keeps it as it is, also against XUnity.");
        _saved = NewWrapped(frame.transform, "");
        _saved.color = Orange;

        Transform files = NewRow(frame.transform, 6);
        _path = NewWrapped(files, "");
        // The path takes the row's spare width, keeping COPY PATH at its fixed 104.
        _path.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        NewButton(files, "COPY PATH", 104, CopyPath);

        Transform buttons = NewRow(frame.transform, 4);
        buttons.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
        // A flexible spacer pushes RELOAD and DONE to the right end.
        NewObject("Space", buttons).AddComponent<LayoutElement>().flexibleWidth = 1;
        NewButton(buttons, "RELOAD", 86, Reload);
        NewButton(buttons, "DONE", 80, Close);

        // Hidden until Open.
        _window.SetActive(false);
    }


    void Reload()
    {
        // ApplyNow gets true here, as when a language is picked; the option and source switches
        // pass false.
        Runner.ApplyNow(true);
        _saved.text = "Reloaded languages and translation files.";
    }

    /// <summary>
    /// Reached from EXPORT ALL: every mod with untranslated texts gets them appended as empty
    /// "text=" lines in its file.
    /// </summary>
    void ExportUntranslated()
    {
        string folder = Folder();
        if (folder == null)
        {
            _saved.text = "Pick a language first: its folder is made then.";
            return;
        }

        int files = 0, lines = 0;
        foreach (KeyValuePair<string, int> mod in Untranslated.All())
        {
            try
            {
                string file = FileFor(folder, mod.Key);
                // A new file starts with one comment line naming the mod and the language.
                List<string> content = File.Exists(file)
                    ? File.ReadAllLines(file, Encoding.UTF8).ToList()
                    : new List<string> { $"// {mod.Key} in {Languages.ActiveName}. Write the translation after each =; lines left empty are skipped." };

                // The texts already asked for, however they were asked for.
                HashSet<string> asked = new(content.Select(l => {
                    int i = l.IndexOf('=');
                    return i > 0 ? l[..(i + 1)] : l;
                }));

                int added = 0;
                // Sorted ignoring case, so new lines come in a stable order.
                foreach (string text in Untranslated.Of(mod.Key).OrderBy(l => l, StringComparer.OrdinalIgnoreCase))
                {
                    string line = Dictionary.Escape(text) + "=";
                    // Add also returns false for repeats within this batch, so each line is added
                    // once.
                    if (!asked.Add(line)) continue;
                    content.Add(line);
                    added++;
                }

                // An existing file with nothing new is left untouched and not counted. E.g. one
                // mod with 5 new lines, one with none and a file, and one new file with 2 lines:
                // "Exported 7 untranslated lines into 2 files".
                if (added > 0 || !File.Exists(file))
                {
                    File.WriteAllLines(file, content, new UTF8Encoding(false));
                    files++;
                    lines += added;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't export {mod.Key}: {e.Message}");
            }
        }

        // The folder path is copied even when no file was written.
        GUIUtility.systemCopyBuffer = folder;
        _saved.text = $"Exported {lines} untranslated lines into {files} files; folder path copied.";
    }

    /// <summary>
    /// The file that <paramref name="mod"/> translates into, without the characters a file name can't hold.
    /// </summary>
    static string FileFor(string folder, string mod)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string name = new(mod.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        return Path.Combine(folder, $"{name}.txt");
    }

    /// <summary>
    /// Like ExportUntranslated, but for the one chosen mod, using every text Seen for it rather
    /// than only the untranslated ones.
    /// </summary>
    void CopyPath()
    {
        string folder = Folder();
        if (folder == null)
        {
            _saved.text = "Pick a language first: its folder is made then.";
            return;
        }


        // With no mod chosen: the language's folder, to paste into Explorer's
        // address bar.
        if (_mod == null)
        {
            GUIUtility.systemCopyBuffer = folder;
            _saved.text = "The folder's path is copied: paste it into File Explorer's address bar.";
            return;
        }

        try
        {
            string file = FileFor(folder, _mod);
            List<string> content = File.Exists(file)
                ? File.ReadAllLines(file, Encoding.UTF8).ToList()
                : new List<string> { $"// {_mod} in {Languages.ActiveName}. Write the translation after each =; lines left empty are skipped." };

            // The texts already asked for, however they were asked for.
            HashSet<string> asked = new(content.Select(l => {
                int i = l.IndexOf('=');
                return i > 0 ? l[..(i + 1)] : l;
            }));

            int added = 0;
            foreach (string text in Seen.Of(_mod).OrderBy(l => l, StringComparer.OrdinalIgnoreCase))
            {
                string line = Dictionary.Escape(text) + "=";
                if (!asked.Add(line)) continue;
                // When Languages.Raw gives a value for the text, it is written escaped after the
                // '=', so the line starts out filled; otherwise it stays empty.
                string raw = Languages.Raw(text);
                content.Add($"{line}{(raw != null ? Dictionary.Escape(raw) : "")}");
                added++;
            }

            // The file is always rewritten, even with nothing added, so it exists before its path
            // is copied.
            File.WriteAllLines(file, content, new UTF8Encoding(false));

            // The file's own path is copied here, not its folder.
            GUIUtility.systemCopyBuffer = file;
            _saved.text = $"Copied the path of {Path.GetFileName(file)}" + (added > 0 ? $"; {added} lines of {_mod} seen so far were added to it, ready to fill in." : ".");
        }
        catch (Exception e)
        {
            _saved.text = $"Couldn't write the file: {e.Message}";
        }
    }

    /// <summary>
    /// Null while Original is active. Otherwise OwnRoot/&lt;language&gt; is created if needed, so
    /// each Refresh makes the active language's folder.
    /// </summary>
    static string Folder()
    {
        if (Languages.ActiveName == Plugin.Original) return null;
        string folder = Path.Combine(Languages.OwnRoot, Languages.ActiveName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Refresh comes before FitOnScreen, which measures the layout that Refresh builds.
    /// </summary>
    void Open()
    {
        _window.SetActive(true);
        Refresh();
        FitOnScreen();
    }

    void Close() { _window.SetActive(false); }


    void Update()
    {
        // Keyboard.current is null with no keyboard; the ?. and == true then skip the check.
        if (_window.activeSelf && Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close();
    }


    /// <summary>
    /// The window is sized by its own words, and scaled down to stay whole on
    /// the screen.
    /// </summary>
    void FitOnScreen()
    {
        RectTransform screen = transform.parent as RectTransform;

        // The scale is reset to 1 first, so the size measured below is unscaled, and the forced
        // rebuild applies this frame's content.
        _frame.localScale = Vector3.one;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_frame);

        Vector2 size = _frame.rect.size;
        Vector2 room = screen.rect.size * 0.95f;
        if (size.x <= 0 || size.y <= 0) return;

        // Never scales up. E.g. a 600 × 700 frame on a 1280 × 600 canvas: room is 1216 × 570, so
        // scale = min(1, 2.03, 0.81) = 0.81.
        float scale = Mathf.Min(1, room.x / size.x, room.y / size.y);
        _frame.localScale = new Vector3(scale, scale, 1);
    }

    /// <summary>
    /// Rebuilds the window from current state: the language list, the switch labels, the status,
    /// the path, then the sources and the untranslated mods.
    /// </summary>
    void Refresh()
    {
        Clear(_languages);
        // Original is always first, ahead of Languages.All.
        AddLanguage(Plugin.Original, "Original");
        foreach (string name in Languages.All()) AddLanguage(name, Languages.Named(name));

        SetLabel(_shrink, "SHRINK LONG LINES: " + (Plugin.Shrink.Value ? "ON" : "OFF"));
        SetLabel(_collect, "COLLECT MISSING LINES: " + (Plugin.CollectMissing.Value ? "ON" : "OFF"));
        _status.text = XUnityBridge.Status();

        string folder = Folder();

        // That path is a file layout, not the game's words: it is kept as it is.
        TextHooks.Exclude(_path, folder ?? "BepInEx/config/BaconTranslations/<language>/");

        // Everything below is rebuilt from nothing on each call.
        Clear(_mods);
        bool original = Languages.ActiveName == Plugin.Original;

        _sourcesTitle.text = original ? "SOURCES" : $"SOURCES FOR {Languages.Named(Languages.ActiveName).ToUpperInvariant()}";

        if (original)
        {
            NewWrapped(_mods, "Every mod shows its own text. Pick a language to see what translates into it.");
            return;
        }

        // Every source of this language in order, as one list: the switches
        // decide, and the list shows what each of them translates.
        List<Source> sources = Languages.Files.ToList();
        if (XUnityBridge.ServesActive) sources.Add(XUnityBridge.Source);

        // Mods listed under any source, so the untranslated section can tag each mod PART or NEW.
        HashSet<string> seenMods = new(StringComparer.OrdinalIgnoreCase);
        foreach (Source from in sources)
        {
            List<KeyValuePair<string, int>> rows = Sources.ModsOf(from);

            Transform head = NewRow(_mods, 4);
            // "Your files" is a word of ours, so it is translated as ours.
            string name = string.Equals(from.Name, Languages.YourFiles, StringComparison.OrdinalIgnoreCase)
                ? Engine.Translate("YOUR FILES", "BaconTranslations", true) ?? "YOUR FILES"
                : from.Name.ToUpperInvariant();

            string kind = Engine.Translate(from.Kind, "BaconTranslations", true) ?? from.Kind;
            TextMeshProUGUI heading = NewText(head, "", TextSize, Orange);
            TextHooks.Exclude(heading, $"{name}   <size=80%>{kind}</size>");
            heading.margin = new Vector4(0, 4, 0, 0);
            heading.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

            if (rows.Count > 0)
            {
                // These buttons call only Sources.SetAll, without ApplyNow or a Refresh.
                NewButton(head, "ALL ON", 56, () => { Sources.SetAll(from, true); });
                NewButton(head, "ALL OFF", 60, () => { Sources.SetAll(from, false); });
            }

            // Languages.Files[0] is matched by reference and gets the COPY PATH hint; any other
            // empty source gets the session message.
            if (rows.Count == 0) NewWrapped(_mods, ReferenceEquals(from, Languages.Files[0]) ? "Nothing yet. Click any mod's name, then COPY PATH, to start a file for it here." : "Nothing translated yet this session.");

            foreach (KeyValuePair<string, int> row in rows)
            {
                string modName = row.Key;
                seenMods.Add(modName);
                Transform line = NewRow(_mods, 6);
                bool on = Sources.On(from, modName);
                // The click reads Sources.On again rather than the captured on, so it flips
                // whatever the state is by then.
                Paint(NewButton(line, on ? "ON" : "OFF", 40, () => { Sources.Set(from, modName, !Sources.On(from, modName)); Runner.ApplyNow(false); }), on);

                // Clicking the chosen mod again clears _mod; any other click chooses this one.
                // Refresh then redraws the highlight.
                Button pick = NewButton(line, "", 0, () => { _mod = string.Equals(_mod, modName, StringComparison.OrdinalIgnoreCase) ? null : modName; Refresh(); });
                pick.GetComponent<LayoutElement>().flexibleWidth = 1;

                TextMeshProUGUI mod = pick.GetComponentInChildren<TextMeshProUGUI>();
                mod.alignment = TextAlignmentOptions.MidlineLeft;
                mod.rectTransform.offsetMin = new Vector2(4, 0);
                bool chosen = string.Equals(_mod, modName, StringComparison.OrdinalIgnoreCase);
                Paint(pick, chosen);
                // A chosen row keeps the Fill-colored text Paint gave it; others show orange when
                // on and dim when off.
                if (!chosen) mod.color = on ? Orange : Dim;

                // How many lines each mod has here, and how many it still misses.
                int lacking = on ? Untranslated.CountOf(modName) : 0;
                string linesWord = Engine.Translate("lines", "BaconTranslations", true) ?? "lines", missingWord = Engine.Translate("missing", "BaconTranslations", true) ?? "missing";
                string suffix = row.Value > 0 && lacking > 0 ? $"   {row.Value} {linesWord} · {lacking} {missingWord}"
                    : row.Value > 0 ? $"   {row.Value} {linesWord}"
                    : lacking > 0 ? $"   {lacking} {missingWord}" : "";
                TextHooks.Exclude(mod, $"{modName}{suffix}");
            }
        }

        // Mods with untranslated lines, saved per mod.
        List<KeyValuePair<string, int>> partial = Untranslated.All();
        if (partial.Count > 0)
        {
            Transform head = NewRow(_mods, 4);
            TextMeshProUGUI title = NewText(head, $"UNTRANSLATED PARTS ({partial.Count} mods, {Untranslated.TotalLines()} lines)", TextSize, Orange);
            title.margin = new Vector4(0, 6, 0, 0);
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            NewButton(head, "EXPORT ALL", 84, ExportUntranslated);

            foreach (KeyValuePair<string, int> row in partial)
            {
                string name = row.Key;
                Transform line = NewRow(_mods, 6);
                // PART when the mod was listed under a source above, NEW when it wasn't.
                TextMeshProUGUI tag = NewText(line, seenMods.Contains(name) ? "PART" : "NEW", SmallSize, Dim);
                tag.alignment = TextAlignmentOptions.Center;
                LayoutElement fixedTag = tag.gameObject.AddComponent<LayoutElement>();
                fixedTag.preferredWidth = fixedTag.minWidth = 40;

                Button pick = NewButton(line, "", 0, () => { _mod = string.Equals(_mod, name, StringComparison.OrdinalIgnoreCase) ? null : name; Refresh(); });
                pick.GetComponent<LayoutElement>().flexibleWidth = 1;

                TextMeshProUGUI mod = pick.GetComponentInChildren<TextMeshProUGUI>();
                mod.alignment = TextAlignmentOptions.MidlineLeft;
                mod.rectTransform.offsetMin = new Vector2(4, 0);
                bool chosen = string.Equals(_mod, name, StringComparison.OrdinalIgnoreCase);
                Paint(pick, chosen);
                // The tag beside it already says PART or NEW, so an unchosen name is orange here
                // regardless of any switch.
                if (!chosen) mod.color = Orange;
                string untranslatedWord = Engine.Translate("untranslated", "BaconTranslations", true) ?? "untranslated";
                TextHooks.Exclude(mod, $"{name}   {row.Value} {untranslatedWord}");
            }
        }
    }

    /// <summary>
    /// Picking writes and saves the config, then applies it. The row matching the config value is
    /// painted as selected.
    /// </summary>
    void AddLanguage(string value, string label)
    {
        Button button = NewButton(_languages, "", 0, () => { Plugin.Language.Value = value; Plugin.SaveConfig(); Runner.ApplyNow(true); });
        Paint(button, Plugin.Language.Value == value);
        TextMeshProUGUI line = button.GetComponentInChildren<TextMeshProUGUI>();
        // Original's label is set as plain text; every other name goes through TextHooks.Exclude.
        if (value == Plugin.Original) line.text = label.ToUpperInvariant();
        else TextHooks.Exclude(line, label.ToUpperInvariant());
    }

    /// <summary>
    /// A tall scrolling list, for dozens of mods.
    /// </summary>
    Transform NewScrollList(Transform parent, float height)
    {
        GameObject viewport = NewObject("Mods", parent);
        viewport.AddComponent<LayoutElement>().preferredHeight = height;
        viewport.AddComponent<Image>().color = new Color(0, 0, 0, 0.25f);
        viewport.AddComponent<RectMask2D>();

        GameObject content = NewObject("Content", viewport.transform);
        RectTransform rect = content.transform as RectTransform;
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1);
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        NewVertical(content, 3).padding = new RectOffset(4, 4, 4, 4);
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = viewport.AddComponent<ScrollRect>();
        scroll.content = rect;
        scroll.viewport = viewport.transform as RectTransform;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 18;
        // The content is returned, so the rows are added inside the scrolling part.
        return content.transform;
    }

    static void Clear(Transform parent)
    {
        // Children are walked back to front while being removed.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            GameObject child = parent.GetChild(i).gameObject;
            // Destroy waits for the frame's end, and layout groups skip inactive children, so
            // deactivating first keeps the old rows out of a rebuild in this same frame, such as
            // FitOnScreen's.
            child.SetActive(false);
            Destroy(child);
        }
    }

    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    static GameObject NewObject(string name, Transform parent)
    {
        // Every object gets a RectTransform and its parent's layer; worldPositionStays false keeps
        // its local values as set.
        GameObject gameObject = new(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    static void MakeFrame(GameObject target)
    {
        target.AddComponent<Image>().color = Fill;

        Outline bevel = target.AddComponent<Outline>();
        bevel.effectColor = Border;
        bevel.effectDistance = new Vector2(1, -1);
    }

    /// <summary>
    /// The children fill the width but keep their own heights.
    /// </summary>
    static VerticalLayoutGroup NewVertical(GameObject target, float spacing)
    {
        VerticalLayoutGroup group = target.AddComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        return group;
    }

    /// <summary>
    /// One of the window's two columns, holding its width.
    /// </summary>
    static Transform NewColumn(Transform parent, float width, float spacing)
    {
        GameObject target = NewObject("Column", parent);
        NewVertical(target, spacing);

        LayoutElement sized = target.AddComponent<LayoutElement>();
        // The same min and preferred width hold the column at exactly that size.
        sized.preferredWidth = sized.minWidth = width;
        return target.transform;
    }


    /// <summary>
    /// Children keep their own widths unless given a flexibleWidth, as the name buttons and
    /// headings are.
    /// </summary>
    static Transform NewRow(Transform parent, float spacing)
    {
        GameObject target = NewObject("Row", parent);
        HorizontalLayoutGroup group = target.AddComponent<HorizontalLayoutGroup>();
        group.spacing = spacing;
        group.childAlignment = TextAnchor.MiddleLeft;
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        return target.transform;
    }

    TextMeshProUGUI NewText(Transform parent, string text, float size, Color color)
    {
        TextMeshProUGUI label = NewObject("Text", parent).AddComponent<TextMeshProUGUI>();
        label.font = _font;
        label.fontSize = size;
        label.color = color;
        // Not a raycast target, so clicks on a button's label reach the button.
        label.raycastTarget = false;
        // Off by default; NewWrapped turns it back on.
        label.enableWordWrapping = false;

        // Owned by this mod: its words are translated as the mod's own.
        TextHooks.SetOwner(label, "BaconTranslations", text);
        return label;
    }

    TextMeshProUGUI NewWrapped(Transform parent, string text)
    {
        TextMeshProUGUI label = NewText(parent, text, SmallSize, Dim);
        label.enableWordWrapping = true;
        return label;
    }

    /// <summary>
    /// Every button holds 17 high; a width of 0 leaves the width to the layout, as the language and
    /// mod buttons use.
    /// </summary>
    Button NewButton(Transform parent, string text, float width, Action onClick)
    {
        GameObject gameObject = NewObject("Button", parent);
        Button button = gameObject.AddComponent<Button>();
        button.targetGraphic = gameObject.AddComponent<Image>();
        button.onClick.AddListener(() => onClick());

        LayoutElement sized = gameObject.AddComponent<LayoutElement>();
        sized.preferredHeight = sized.minHeight = ButtonHeight;
        if (width > 0) sized.preferredWidth = sized.minWidth = width;

        TextMeshProUGUI label = NewText(gameObject.transform, text, TextSize, Orange);
        label.alignment = TextAlignmentOptions.Center;
        // The label fills the button, so its centered text sits in the middle.
        Stretch(label.transform as RectTransform);

        // Each button starts unselected; Refresh and AddLanguage repaint the ones that are chosen.
        Paint(button, false);
        return button;
    }

    static void SetLabel(Button button, string text)
    {
        button.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    /// <summary>
    /// Selected: solid orange with Fill-colored text. Otherwise: faint orange, brighter on hover,
    /// with orange text.
    /// </summary>
    static void Paint(Button button, bool selected)
    {
        ColorBlock colors = button.colors;
        colors.normalColor = selected ? Orange : ButtonOff;
        colors.highlightedColor = colors.selectedColor = selected ? Orange : ButtonHover;
        colors.pressedColor = Orange;
        colors.colorMultiplier = 1;
        button.colors = colors;

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
        label.color = selected ? Fill : Orange;
        // A duration of 0 shows the new normal color at once, rather than at the button's next
        // state change.
        button.targetGraphic.CrossFadeColor(colors.normalColor, 0, true, true);
    }
}
