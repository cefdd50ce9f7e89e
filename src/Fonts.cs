using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BaconTranslations
{
    /// <summary>
    /// When the game's font lacks letters a translation uses, add one fallback font the first time
    /// that happens: Unity's built-in font first, the configured OS font as a last resort.
    /// </summary>
    internal static class Fonts
    {
        /// <summary>
        /// Only one fallback attempt is made per session. Once it has been made, later calls do
        /// nothing, even if that attempt failed.
        /// </summary>
        private static bool _tried;
        private static TMP_FontAsset _gameFont;
        private static readonly HashSet<char> Pending = new HashSet<char>();

        /// <summary>The game's own TMP font; letters asked about before it was known are checked
        /// against it now.</summary>
        internal static void SetGameFont(TMP_FontAsset font)
        {
            _gameFont = font;
            if (Pending.Count > 0) EnsureFallback(Pending.ToList());
        }

        internal static void EnsureFallback(IEnumerable<char> letters)
        {
            if (_tried) return;
            // Before the game font is known, letters are only collected.
            if (_gameFont == null) { Pending.UnionWith(letters); return; }
            Pending.Clear();
            // Searches the font's fallbacks and lets a dynamic font add the glyph before it counts
            // as missing. At most 12 letters are handled.
            List<char> missing = letters.Where(c => !char.IsWhiteSpace(c) && !_gameFont.HasCharacter(c, true, true))
                .Distinct().Take(12).ToList();
            // Nothing missing: leave _tried open for the next call.
            if (missing.Count == 0) return;
            // Set before the attempt, so a failure below is not retried.
            _tried = true;
            Plugin.Log.LogInfo("The game's font lacks " + new string(missing.ToArray())
                + "; adding a font for them");
            try
            {
                Font font = null;
                foreach (string name in new[] { "LegacyRuntime.ttf", "Arial.ttf" })
                {
                    try { font = Resources.GetBuiltinResource<Font>(name); }
                    catch (Exception) { }   // not in this build; try the next one
                    if (font != null) break;
                }
                TMP_FontAsset asset = font == null ? null : TMP_FontAsset.CreateFontAsset(font);
                if (asset == null)
                {
                    // The configured OS font, at sampling size 64.
                    font = Font.CreateDynamicFontFromOSFont(Plugin.FallbackFont.Value, 64);
                    asset = font == null ? null : TMP_FontAsset.CreateFontAsset(font);
                }
                if (asset == null)
                {
                    Plugin.Log.LogWarning("No font for " + new string(missing.ToArray())
                        + " could be loaded; those letters show as boxes");
                    return;
                }
                // The asset is only non-null when a font was found, so font is set here.
                asset.name = "BaconTranslations " + font.name;
                var fallbacks = TMP_Settings.fallbackFontAssets;
                // A new list is stored in the settings' private field so TextMeshPro reads the
                // same list this code adds to.
                if (fallbacks == null)   // the settings hold no list yet
                {
                    fallbacks = new List<TMP_FontAsset>();
                    Traverse.Create(TMP_Settings.instance).Field("m_fallbackFontAssets").SetValue(fallbacks);
                }
                // The global fallback list applies to every TMP font that falls back to it, not
                // only the game font.
                fallbacks.Add(asset);
                foreach (char letter in missing)
                    asset.TryAddCharacters(letter.ToString(), false);
                // Checked again through the fallbacks without adding glyphs, to report the letters
                // the new font can't draw either.
                char[] lacked = missing.Where(c => !_gameFont.HasCharacter(c, true, false)).ToArray();
                Plugin.Log.LogInfo("Missing letters come from " + font.name
                    + (lacked.Length > 0 ? "; it can't draw " + new string(lacked) + " either" : ""));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The fallback font failed: " + ex.Message);
            }
        }

    }
}
