// Stand-in for the game's start and main loop: the mod loader loads the plug-ins, the game builds its main menu, its
// HUD and its terminal, and then the engine runs a frame after each of the player's commands, read one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameLoop
{
    private const string Usage = "commands: screen | click LABEL[ #N] | escape | write NAME TEXT | legacy NAME TEXT | read NAME"
        + " | chat TEXT | terminal TEXT | type TEXT | scene NAME TEXT | wait SECONDS | clipboard | quit";

    private static Transform _canvas;
    private static Terminal _terminal;

    // The plug-ins are loaded first, in the order given; MenuManager.Start runs in the first frame.
    public static void Start(string gameFolder, params Type[] plugins)
    {
        Chainloader.Start(gameFolder, plugins);
        _canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        var menu = New("MenuManager", _canvas).AddComponent<MenuManager>();
        menu.menuButtons = New("MainButtons", _canvas);
        foreach (string label in new[] { "Host", "Join a crew", "Settings", "Quit" }) NewButton(menu.menuButtons.transform, label);
        menu.HostSettingsScreen = New("HostSettings", _canvas);
        NewText<TextMeshProUGUI>("Title", menu.HostSettingsScreen.transform).text = "Host settings";
        menu.lobbyNameInputField = NewField("LobbyNameField", menu.HostSettingsScreen.transform, TMP_InputField.LineType.SingleLine);
        menu.lobbyNameInputField.text = "My lobby";
        NewButton(menu.HostSettingsScreen.transform, "Back").onClick.AddListener(() => menu.HostSettingsScreen.SetActive(false));
        menu.menuButtons.transform.GetChild(0).GetComponent<Button>().onClick.AddListener(() => menu.HostSettingsScreen.SetActive(true));
        menu.HostSettingsScreen.SetActive(false);

        // Built inactive, as the game's data would be: its fields are set before its texts are first enabled.
        Transform hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
        hud.gameObject.SetActive(false);
        var manager = New("HUDManager", hud).AddComponent<HUDManager>();
        manager.chatText = NewText<TextMeshProUGUI>("ChatText", hud);
        manager.chatTextField = NewField("ChatField", hud, TMP_InputField.LineType.SingleLine);

        _terminal = New("Terminal", hud).AddComponent<Terminal>();
        _terminal.screenText = NewField("TerminalScreen", _terminal.transform, TMP_InputField.LineType.MultiLineNewline);
        hud.gameObject.SetActive(true);
        EngineLoop.RunFrame();
    }

    // Reads the player's commands until "quit" or the end of the input, then quits the game.
    public static void Run(TextReader input, TextWriter output)
    {
        string line;
        while ((line = input.ReadLine()) != null && Do(line, output)) { }
        EngineLoop.Quit();
    }

    // Runs one command and at least one frame after it; false for "quit".
    public static bool Do(string line, TextWriter output)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        string[] named = rest.Split(new[] { ' ' }, 2);
        string name = named[0], text = named.Length > 1 ? named[1].Replace("\\n", "\n") : null;
        switch (words[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "screen": foreach (Transform root in Roots()) Print(root, 0, output); break;
            case "escape": Keyboard.current.escapeKey.Press(); break;
            case "clipboard": output.WriteLine(GUIUtility.systemCopyBuffer); break;
            case "click" when rest.Length > 0: Click(rest, output); break;
            case "write" when text != null: (Find<TMP_Text>(name) ?? NewText<TextMeshProUGUI>(name, _canvas)).text = text; break;
            case "legacy" when text != null: (Find<Text>(name) ?? NewText<Text>(name, _canvas)).text = text; break;
            case "read" when rest.Length > 0: Read(name, output); break;
            case "chat" when rest.Length > 0: HUDManager.Instance.AddChatMessage(rest); break;
            case "terminal" when rest.Length > 0: _terminal.LoadNewNode(new TerminalNode { displayText = rest.Replace("\\n", "\n") }); break;
            case "type" when rest.Length > 0: _terminal.TypeText(rest); break;
            case "scene" when text != null: LoadScene(name, text); break;
            case "wait" when float.TryParse(rest, out float seconds):
                for (float end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end; Thread.Sleep(10)) EngineLoop.RunFrame();
                break;
            default: output.WriteLine(Usage); return true;
        }
        EngineLoop.RunFrame();
        return true;
    }

    private static GameObject New(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static T NewText<T>(string name, Transform parent) where T : Component => New(name, parent).AddComponent<T>();

    private static Button NewButton(Transform parent, string label)
    {
        GameObject go = New(label + "Button", parent);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        NewText<TextMeshProUGUI>("Text", go.transform).text = label;
        return button;
    }

    // Built inactive, so the field is enabled with its text component already set.
    private static TMP_InputField NewField(string name, Transform parent, TMP_InputField.LineType lineType)
    {
        GameObject go = New(name, parent);
        go.SetActive(false);
        var field = go.AddComponent<TMP_InputField>();
        field.lineType = lineType;
        field.textComponent = NewText<TextMeshProUGUI>("Text", go.transform);
        go.SetActive(true);
        return field;
    }

    private static T Find<T>(string name) where T : Component => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(t => t.gameObject.name == name);

    private static Transform[] Roots() => Resources.FindObjectsOfTypeAll<Transform>()
        .Where(t => t.parent == null && t.gameObject.activeInHierarchy && t.gameObject.hideFlags == HideFlags.None).ToArray();

    // What a text shows on screen: TextMeshPro's parsed text, or a legacy text's stored one.
    private static string Shown(Component c) => c is TMP_Text tmp ? tmp.GetParsedText() : c is Text legacy ? Shown(legacy) : null;

    private static string Shown(Text legacy) => (string)typeof(Text).GetField("m_Text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(legacy);

    private static Component TextOf(GameObject go) => (Component)go.GetComponent<TMP_Text>() ?? go.GetComponent<Text>();

    private static void Print(Transform t, int depth, TextWriter output)
    {
        if (!t.gameObject.activeInHierarchy) return;
        string shown = Shown(TextOf(t.gameObject));
        if (!string.IsNullOrEmpty(shown))
        {
            string indent = new string(' ', depth * 2);
            bool label = t.GetComponentInParent<Button>() != null;
            output.WriteLine(indent + (label ? "[" + shown + "]" : shown.Replace("\n", "\n" + indent)));
        }
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1, output);
    }

    // The transforms below a root in screen order.
    private static IEnumerable<Transform> Walk(Transform t)
        => new[] { t }.Concat(Enumerable.Range(0, t.childCount).SelectMany(i => Walk(t.GetChild(i))));

    // "LABEL #2" takes the second visible button of that label.
    private static void Click(string label, TextWriter output)
    {
        int hash = label.LastIndexOf(" #", StringComparison.Ordinal), nth = 1;
        if (hash > 0 && int.TryParse(label.Substring(hash + 2), out int n)) { nth = n; label = label.Substring(0, hash).Trim(); }
        Button button = Roots().SelectMany(Walk).Select(t => t.GetComponent<Button>())
            .Where(b => b != null && b.isActiveAndEnabled && string.Equals(Shown(b.GetComponentInChildren<TMP_Text>()), label, StringComparison.OrdinalIgnoreCase))
            .Skip(nth - 1).FirstOrDefault();
        if (button == null) output.WriteLine($"no button \"{label}\" on screen");
        else button.OnPointerClick();
    }

    private static void Read(string name, TextWriter output)
    {
        TMP_Text tmp = Find<TMP_Text>(name);
        Text legacy = tmp == null ? Find<Text>(name) : null;
        if (tmp != null)
            output.WriteLine($"{name}: reads \"{tmp.text}\", shows \"{tmp.GetParsedText()}\", size {tmp.fontSize} ({tmp.fontSizeMin} to {tmp.fontSizeMax}), auto-sizing {(tmp.enableAutoSizing ? "on" : "off")}");
        else if (legacy != null) output.WriteLine($"{name}: reads \"{legacy.text}\", shows \"{Shown(legacy)}\"");
        else output.WriteLine($"no text \"{name}\"");
    }

    // The scene's text comes from its data, not through the text's setter.
    private static void LoadScene(string name, string text) => SceneManager.LoadScene(name, () =>
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        var scenery = go.AddComponent<TextMeshProUGUI>();
        typeof(TMP_Text).GetField("m_text", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scenery, text);
    });
}
