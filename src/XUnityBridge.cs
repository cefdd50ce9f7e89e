using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace BaconTranslations;

// The optional XUnity auto-translator, reached by reflection only, so the plug-in loads without it. Its own text
// writes are let through or refused here, and what it writes counts as the last source.
internal static class XUnityBridge
{
    private const string Guid = "gravydevsupreme.xunity.autotranslator";

    /// <summary>
    /// The source its writes are counted and switched under. It has no lines and no folder of its own.
    /// </summary>
    internal static readonly Source Source = new() { Name = "XUnity", Kind = "asked last" };

    // True while a write of its own that was let through is under way, so Apply passes it as it is.
    internal static bool Setting;

    private static Type _plugin;

    internal static bool Present => _plugin != null && Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null;

    internal static bool ServesActive => Present && Languages.ActiveName != Plugin.Original
        && Languages.SameLanguage(Language(), Languages.ActiveName);

    internal static void Init(Harmony harmony)
    {
        _plugin = AccessTools.TypeByName("XUnity.AutoTranslator.Plugin.Core.AutoTranslationPlugin");
        MethodInfo write = _plugin == null ? null : AccessTools.Method(_plugin, "SetText");
        // A version whose text write can't be found is left alone, as if it were not installed.
        if (write == null) { _plugin = null; return; }
        harmony.Patch(write, new HarmonyMethod(typeof(XUnityBridge), nameof(Before)), new HarmonyMethod(typeof(XUnityBridge), nameof(After)));
    }

    // The language it translates into, as its settings name it, such as "pl".
    private static string Language()
        => Traverse.CreateWithType("XUnity.AutoTranslator.Plugin.Core.Configuration.Settings").Property("Language").GetValue<string>();

    // The folder its language is offered under, so "pl" is listed as an existing "Polski" folder.
    internal static string LanguageFolder()
    {
        string code = Present ? Language() : null;
        return string.IsNullOrEmpty(code) ? null : Languages.FolderFor(code);
    }

    private static TextHooks.State StateOf(object ui) => ui is TMP_Text text ? TextHooks.StateOf(text) : null;

    private static bool MayWrite(string owner) => ServesActive && Sources.On(Source, owner);

    // Refused under Original, in a language it doesn't serve, where its source is off for the text's owner, over a
    // text that your files translated, and over a text left as written (chat, fields being typed in, the window's own).
    private static bool Before(object ui, string text)
    {
        TextHooks.State state = StateOf(ui);
        if (!MayWrite(state?.Owner) || state != null && (TextHooks.Hold(state) || state.Translated != null)) return false;
        Setting = true;
        return true;
    }

    // Runs after a refused write too, which never set Setting.
    private static void After(object ui, string text)
    {
        if (!Setting) return;
        Setting = false;
        TextHooks.State state = StateOf(ui);
        if (state == null) return;
        state.ByXUnity = true;
        state.XUnityText = text;
        Sources.Count(Source, state.Owner, state.Original ?? text);
        Untranslated.Remove(state.Owner, state.Original);
    }

    // Asks it to translate, now, a text that none of your files did and that isn't left as written.
    internal static void Offer(TMP_Text text)
    {
        if (!TextHooks.TryState(text, out var state) || TextHooks.Hold(state) || !MayWrite(state.Owner)) return;
        object current = AccessTools.Property(_plugin, "Current")?.GetValue(null);
        if (current != null) AccessTools.Method(_plugin, "Hook_TextChanged")?.Invoke(current, new object[] { text, false });
    }

    /// <summary>
    /// A text it wrote that it may no longer write, or that your files now translate, loses its mark, so
    /// TextHooks.Refresh writes its English again.
    /// </summary>
    internal static void Refresh()
    {
        foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>())
            if (TextHooks.TryState(text, out var state) && state.ByXUnity
                && (!MayWrite(state.Owner) || Engine.Translate(state.Original, state.Owner, false) != null))
                state.ByXUnity = false;
    }

    // One line for the window's OPTIONS column.
    internal static string Status()
    {
        if (!Present) return "XUnity: not installed.";
        string language = Languages.Named(LanguageFolder());
        return ServesActive ? $"XUnity translates into {language}, the language chosen here."
            : $"XUnity translates into {language}; choose it to use XUnity here.";
    }
}
