// Stand-in for the engine's TextMeshPro package (TMPro): texts, input fields, font assets and their settings. No
// renderer: a text shows what it stores, with its rich-text tags taken out (GetParsedText), and is measured by a
// fixed width per character.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, MidlineLeft = 4097, Midline = 4098 }

    public class TMP_Text : MaskableGraphic
    {
        // The rich-text tags it knows; any other "<...>" is shown as written.
        private static readonly Regex Tags = new Regex(@"</?(?:b|i|u|s|color|size|br|alpha|mark|sup|sub|font|align|link|sprite|style|noparse|nobr|indent|margin|voffset|cspace|width)(?:=[^<>]*)?>");

        // What the text holds, set by its setters or read from the scene's data.
        protected string m_text = "";
        private float _fontSize = 36, _fontSizeMin = 18, _fontSizeMax = 72;
        private bool _autoSizing;

        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public bool enableWordWrapping { get; set; } = true;
        public Vector4 margin { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)] set => m_text = value ?? "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox = true) => m_text = sourceText ?? "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(StringBuilder sourceText) => m_text = sourceText?.ToString() ?? "";

        // What is on screen: the text without its tags.
        public string GetParsedText() => Tags.Replace(m_text, "");

        // Half the font size a character, and the font size a line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetPreferredValues(string text)
        {
            string[] lines = Tags.Replace(text ?? "", "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize / 2, lines.Length * fontSize);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text);

        public float fontSize
        {
            get => _fontSize;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _fontSize = value;
        }

        public float fontSizeMin
        {
            get => _fontSizeMin;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _fontSizeMin = value;
        }

        public float fontSizeMax
        {
            get => _fontSizeMax;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _fontSizeMax = value;
        }

        public bool enableAutoSizing
        {
            get => _autoSizing;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _autoSizing = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }

        // The field shows what it holds in its text component.
        public string text
        {
            set { if (textComponent != null) textComponent.text = value ?? ""; }
        }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { }
    }

    // A font asset holds the letters it can draw. One made from a Font is dynamic: it adds any letter when asked.
    public class TMP_FontAsset : Object
    {
        private readonly HashSet<char> _characters = new HashSet<char>();
        private Font _source;

        internal TMP_FontAsset(string name, IEnumerable<char> characters) { this.name = name; _characters.UnionWith(characters); }

        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset(font.name + " SDF", new char[0]) { _source = font };

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (_characters.Contains(character)) return true;
            if (tryAddCharacter && TryAddCharacters(character.ToString())) return true;
            return searchFallbacks && (TMP_Settings.fallbackFontAssets ?? new List<TMP_FontAsset>())
                .Any(f => f != this && f.HasCharacter(character, false, tryAddCharacter));
        }

        public bool TryAddCharacters(string characters, bool includeFontFeatures = false)
        {
            if (_source == null) return false;
            _characters.UnionWith(characters);
            return true;
        }
    }

    public class TMP_Settings : Object
    {
        private static TMP_Settings _instance;
        // The default font has the ASCII letters only.
        private readonly TMP_FontAsset m_defaultFontAsset = new TMP_FontAsset("LiberationSans SDF",
            Enumerable.Range(32, 95).Select(i => (char)i));
        private List<TMP_FontAsset> m_fallbackFontAssets = null;

        public static TMP_Settings instance => _instance ??= new TMP_Settings();
        public static TMP_FontAsset defaultFontAsset => instance.m_defaultFontAsset;
        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;
    }
}
