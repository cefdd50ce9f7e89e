// Stand-in for the optional auto-translator plug-in: it reads the language it translates into from
// BepInEx/config/AutoTranslatorConfig.ini ("[General]", "Language=pl") and its translations from
// BepInEx/Translation/<language>/Text/*.txt ("English=translation" lines), and each time a TextMeshPro text is set it
// looks the text up and writes the translation it finds through its own SetText.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using XUnity.AutoTranslator.Plugin.Core.Configuration;

namespace XUnity.AutoTranslator.Plugin.Core.Configuration
{
    public static class Settings
    {
        public static string Language { get; internal set; } = "en";
    }
}

namespace XUnity.AutoTranslator.Plugin.Core
{
    [BepInPlugin("gravydevsupreme.xunity.autotranslator", "XUnity Auto Translator", "5.0.0")]
    public class AutoTranslationPlugin : BaseUnityPlugin
    {
        public static AutoTranslationPlugin Current { get; private set; }

        private readonly Dictionary<string, string> _translations = new Dictionary<string, string>();
        // Set during its own write, so the write doesn't start another lookup.
        private bool _writing;

        private void Awake()
        {
            Current = this;
            string ini = Path.Combine(Paths.ConfigPath, "AutoTranslatorConfig.ini");
            string section = "";
            if (File.Exists(ini))
                foreach (string line in File.ReadAllLines(ini).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[")) section = line;
                    else if (section == "[General]" && line.StartsWith("Language=")) Settings.Language = line.Substring(9).Trim();
                }
            string folder = Path.Combine(Paths.GameRootPath, "BepInEx", "Translation", Settings.Language, "Text");
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*.txt").OrderBy(f => f))
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        int equals = line.IndexOf('=');
                        if (equals > 0 && !line.StartsWith("//")) _translations[line.Substring(0, equals)] = line.Substring(equals + 1);
                    }
            new Harmony("stand-in.autotranslator").Patch(AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.text)),
                postfix: new HarmonyMethod(typeof(AutoTranslationPlugin), nameof(TextSet)) { priority = Priority.Last });
            Logger.LogInfo($"Translating into {Settings.Language} with {_translations.Count} lines");
        }

        private static void TextSet(TMP_Text __instance) => Current?.Hook_TextChanged(__instance, false);

        public void Hook_TextChanged(object ui, bool onEnable)
        {
            if (_writing || !(ui is TMP_Text text)) return;
            // Text with no matching line in the files stays as it is in this stub, while XUnity
            // can also send such text to an online translation service.
            if (_translations.TryGetValue(text.text, out string translation)) SetText(ui, translation, true, text.text);
        }

        /// <summary>
        /// This stub only assigns the text and ignores isTranslated and originalText, while XUnity
        /// keeps the original with the text so it can be shown again.
        /// </summary>
        private void SetText(object ui, string text, bool isTranslated, string originalText)
        {
            _writing = true;
            try { ((TMP_Text)ui).text = text; }
            finally { _writing = false; }
        }
    }
}
