// Stand-in for the game's own classes that the plug-in reads and hooks: the main menu, the HUD with its chat, and
// the terminal with its nodes.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public GameObject menuButtons;
    public TMP_InputField lobbyNameInputField;
    public GameObject HostSettingsScreen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI chatText;
    public TMP_InputField chatTextField;

    private void Awake() => Instance = this;

    // A chat line arrives below the ones before it.
    public void AddChatMessage(string line) => chatText.text = chatText.text.Length == 0 ? line : chatText.text + "\n" + line;
}

public class TerminalNode
{
    public string displayText;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public string currentText = "";
    // How many characters at the end of the screen the player has typed.
    public int textAdded;

    // The node's page replaces the screen; what the player has typed and not sent stays at its end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        string typed = currentText.Substring(currentText.Length - textAdded);
        currentText = TextPostProcess(node.displayText, node) + typed;
        screenText.text = currentText;
    }

    // A page stands between blank lines.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node) => "\n\n" + modifiedDisplayText.Trim() + "\n\n";

    public void TypeText(string typed)
    {
        currentText += typed;
        textAdded += typed.Length;
        screenText.text = currentText;
    }
}
