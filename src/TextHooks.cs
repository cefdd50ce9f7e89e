/*
 * Harmony prefixes on the TMP_Text and legacy Text setters send each written string through Apply
 * or ApplyLegacy. These record the English in a per-component State and store Engine.Translate's
 * result in its place. Getter postfixes swap the stored translation back for the recorded English,
 * and the GetPreferredValues prefixes swap English for the translation, so callers read English
 * but measure what is rendered. The Reverse map lets a copy of a translation be traced back to its
 * English, and Fit turns on auto-sizing for longer translations while the font setter postfixes
 * keep its saved sizes current, using _fitting to ignore Fit's own writes. The OnEnable hooks,
 * SweepNew and Refresh assign a component's current text to itself so it passes through the same
 * write path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BaconTranslations
{
    // Every text write goes through here: the English is kept per component and the translation is shown in its place.
    // Reading the text back returns the English again.
    internal static class TextHooks
    {
        /// <summary>
        /// One State per text component, made on first touch by StateOf or LegacyStateOf; Original
        /// and Translated drive the read-back swap, and Sized with FontSize, Min and Max hold what
        /// Fit saved so it can restore it.
        /// </summary>
        internal sealed class State
        {
            internal string Original;          // real English
            internal string Translated;        // last value we produced
            internal string XUnityText;        // last value written by XUnity
            /// <summary>
            /// Passed to Engine.Translate as its second argument; taken from Owners.FromStack when
            /// the state is made and replaced only by SetOwner.
            /// </summary>
            internal string Owner;
            /// <summary>
            /// Set for the chat text, multi-line or chat input fields, legacy Text under an
            /// InputField, and by Exclude; SetOwner clears it.
            /// </summary>
            internal bool Skip;
            internal bool NoMissing;           // credits: long texts are only looked up, not translated actively
            /// <summary>
            /// When true, MeasureText falls back to XUnityText and Refresh leaves the component
            /// alone; Apply and its idle path reset it to false.
            /// </summary>
            internal bool ByXUnity;
            /// <summary>
            /// The enclosing TMP_InputField: Hold checks its focus on every write, and any text
            /// inside a field is translated passively only.
            /// </summary>
            internal TMP_InputField Field;
            internal bool Sized;               // we changed the auto-size range to fit translations?
            internal bool ModOwnsAutoSize;     // someone else turned auto-sizing on: do not touch it
            /// <summary>
            /// FontSize, Min and Max are the values Fit restores; the setter postfixes keep them up
            /// to date for every tracked text, not only while Sized.
            /// </summary>
            internal float FontSize;
            internal float Min, Max;
        }

        /// <summary>
        /// Weak-keyed, so the table does not keep a destroyed component alive and its State goes
        /// with it.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, State> States =
            new ConditionalWeakTable<TMP_Text, State>();
        /// <summary>
        /// Legacy Text is tracked apart; for it only Skip, NoMissing, Owner, Original and
        /// Translated are used.
        /// </summary>
        private static readonly ConditionalWeakTable<Text, State> LegacyStates =
            new ConditionalWeakTable<Text, State>();
        // translation -> English it came from, so our own output written back is recognised and not translated again.
        private static readonly System.Collections.Generic.Dictionary<string, string> Reverse =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// True only for a non-empty string that is a key in Reverse, either a whole translation or
        /// one trimmed line of a multi-line one.
        /// </summary>
        internal static bool IsKnownTranslation(string value)
        {
            return !string.IsNullOrEmpty(value) && Reverse.ContainsKey(value);
        }

        /// <summary>
        /// Returns the English a known translation came from, otherwise the value unchanged, null
        /// included; with Reverse holding "Hola" -&gt; "Hello", "Hola" gives "Hello" and "Hi" gives
        /// "Hi".
        /// </summary>
        private static string RecoverOriginal(string value)
        {
            return value != null && Reverse.TryGetValue(value, out var original) ? original : value;
        }

        /// <summary>
        /// Null pairs and identical pairs are skipped, since a text mapping to itself would add
        /// nothing to the lookup.
        /// </summary>
        private static void RememberReverse(string original, string translated)
        {
            if (translated == null || original == null || string.Equals(translated, original, StringComparison.Ordinal))
            {
                return;
            }
            // Past 40000 entries the whole map is dropped and refilling starts with this pair, so
            // older translations written back are treated as fresh English until remembered again.
            if (Reverse.Count > 40000)
            {
                Reverse.Clear();   // bound it
            }
            // A later pair with the same translation overwrites the English stored for it.
            Reverse[translated] = original;

            // Also pair multi-line texts line by line, so a single line of ours still maps back to its English.
            if (translated.IndexOf('\n') >= 0 && original.IndexOf('\n') >= 0)
            {
                // Lines are paired by index up to the shorter count: translated "A\nB\nC" with
                // original "X\nY" adds A->X and B->Y and leaves C out; blank or unchanged trimmed
                // lines are skipped.
                var translatedLines = translated.Split('\n');
                var originalLines = original.Split('\n');
                int count = Math.Min(translatedLines.Length, originalLines.Length);
                for (int i = 0; i < count; i++)
                {
                    var lineTranslated = translatedLines[i].Trim();
                    var lineOriginal = originalLines[i].Trim();
                    if (lineTranslated.Length > 0 && lineOriginal.Length > 0 && !string.Equals(lineTranslated, lineOriginal, StringComparison.Ordinal))
                    {
                        Reverse[lineTranslated] = lineOriginal;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the existing State or builds one, reading the hierarchy only at creation;
        /// afterwards its flags change only through Mark, Exclude, SetOwner and the font setter
        /// postfixes.
        /// </summary>
        internal static State StateOf(TMP_Text text)
        {
            if (States.TryGetValue(text, out var state))
            {
                return state;
            }
            // Capture the writer while it still exists: text also arrives later from an async coroutine with no frame to ask.
            state = new State { Owner = Owners.FromStack(), };
            try
            {
                // The true argument includes inactive parents; Mark does nothing when no field is
                // found.
                Mark(state, text.GetComponentInParent<TMP_InputField>(true));
                if (HUDManager.Instance != null && text == HUDManager.Instance.chatText)
                {
                    state.Skip = true;     // chat is left as written
                }
                // Walks from the text to the scene root; any ancestor whose name contains
                // "Credit", case ignored, sets NoMissing, which keeps texts over 200 characters
                // passive in Apply.
                for (var t = text.transform; t != null; t = t.parent)
                {
                    if (t.name.IndexOf("Credit", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        state.NoMissing = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Hierarchy not ready yet; keep the defaults.
            }
            // Stored even if the try block failed, so later calls return this State without
            // reading the hierarchy again.
            States.Add(text, state);
            return state;
        }

        /// <summary>
        /// Legacy counterpart of StateOf: any Text under an InputField is skipped outright, with no
        /// line-type, focus or chat check.
        /// </summary>
        private static State LegacyStateOf(Text text)
        {
            if (LegacyStates.TryGetValue(text, out var state))
            {
                return state;
            }
            state = new State { Owner = Owners.FromStack(), };
            try
            {
                if (text.GetComponentInParent<InputField>(true) != null)
                {
                    state.Skip = true;
                }
                for (var t = text.transform; t != null; t = t.parent)
                {
                    if (t.name.IndexOf("Credit", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        state.NoMissing = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Hierarchy not ready yet; keep the defaults.
            }
            LegacyStates.Add(text, state);
            return state;
        }

        /// <summary>
        /// Stores the field so Hold can test its focus; called from StateOf and from FieldEnabled,
        /// so a field enabled after its text already has a State is still marked.
        /// </summary>
        private static void Mark(State state, TMP_InputField field)
        {
            if (field == null)
            {
                return;
            }
            state.Field = field;
            // Multi-line fields and the chat box hold what the player types; leave them alone.
            if (field.lineType != TMP_InputField.LineType.SingleLine ||
                (HUDManager.Instance != null && field == HUDManager.Instance.chatTextField))
            {
                state.Skip = true;
            }
        }

        // Skipped texts and fields being typed in are left as written.
        internal static bool Hold(State state)
        {
            // Focus is read at each write, not stored, so once the player leaves the field its
            // next write is translated again.
            return state.Skip || (state.Field != null && state.Field.isFocused);
        }

        /// <summary>
        /// Looks up without creating, so no owner is captured and the hierarchy is not read.
        /// </summary>
        internal static bool TryState(TMP_Text text, out State state)
        {
            return States.TryGetValue(text, out state);
        }

        /// <summary>
        /// True only while AfterTerminalLoadNode writes its own translated page, so Apply stores
        /// that page as given instead of translating it again.
        /// </summary>
        private static bool _updatingTerminal;

        /// <summary>
        /// True while this class changes font-size settings itself, so the setter postfixes do not
        /// take those changes as coming from elsewhere.
        /// </summary>
        private static bool _fitting;

        /// <summary>
        /// On when either Engine is active or the XUnity bridge is present; MeasureText's lookups
        /// and both terminal hooks also require Engine.Active.
        /// </summary>
        private static bool Working => Engine.Active || XUnityBridge.Present;

        /// <summary>
        /// Returns the string the setter will store. Example: the first write "Start" with Engine
        /// returning "Iniciar" sets Original "Start" and Translated "Iniciar", adds
        /// Iniciar-&gt;Start to Reverse, and lets Fit shrink since 7 &gt; 5, so the component
        /// stores "Iniciar".
        /// </summary>
        private static string Apply(TMP_Text text, string value)
        {
            if (XUnityBridge.Setting || _updatingTerminal || text == null)
            {
                return value;
            }

            // Translation is off: write the text as-is. Reset what we recorded and put the original font size back.
            if (!Working)
            {
                // Only already tracked components are reset; untracked ones get no State while
                // translation is off.
                if (States.TryGetValue(text, out var idle))
                {
                    // Writing the old translation back while idle keeps the English as Original
                    // instead of recording the translation; held texts keep their Original
                    // unchanged.
                    if (!Hold(idle) && (value == null || idle.Translated == null || !string.Equals(value, idle.Translated, StringComparison.Ordinal)))
                    {
                        idle.Original = value;
                    }
                    idle.Translated = null;
                    idle.XUnityText = null;
                    idle.ByXUnity = false;
                    // With shown null, Fit's shrink test fails, so any auto-sizing Fit turned on
                    // is undone.
                    Fit(text, idle, idle.Original ?? value, null);
                }
                return value;
            }

            var state = StateOf(text);
            if (Hold(state))
            {
                // Clearing Translated stops the getter swap and keeps MeasureText from using an
                // old translation for a held text.
                state.Translated = null;
                return value;
            }

            if (value != null && state.Translated != null && string.Equals(value, state.Translated, StringComparison.Ordinal))
            {
                return value;                  // our own output written back
            }
            // Only while no English is recorded yet; once Original is set, a value equal to
            // another translation is taken as written.
            if (state.Original == null && value != null)
            {
                value = RecoverOriginal(value);    // a copy of one of our translations
            }

            state.Original = value;
            state.ByXUnity = false;
            state.XUnityText = null;
            // Passive for any text inside an input field and for credits texts over 200
            // characters; every other text is translated actively.
            bool active = state.Field == null && !(state.NoMissing && value != null && value.Length > 200);
            state.Translated = Engine.Translate(value, state.Owner, active);
            RememberReverse(value, state.Translated);
            Fit(text, state, value, state.Translated);
            // When Engine returns null the value is stored as written, and Translated stays null,
            // so the getter returns it unchanged.
            return state.Translated ?? value;
        }

        /// <summary>
        /// Same path as Apply without XUnity fields, the terminal flag, focus checks or Fit, so
        /// legacy texts are never resized.
        /// </summary>
        private static string ApplyLegacy(Text text, string value)
        {
            if (XUnityBridge.Setting || text == null)
            {
                return value;
            }
            if (!Working)
            {
                if (LegacyStates.TryGetValue(text, out var idle))
                {
                    if (!idle.Skip && (value == null || idle.Translated == null || !string.Equals(value, idle.Translated, StringComparison.Ordinal)))
                    {
                        idle.Original = value;
                    }
                    idle.Translated = null;
                }
                return value;
            }

            var state = LegacyStateOf(text);
            if (state.Skip)
            {
                state.Translated = null;
                return value;
            }
            if (value != null && state.Translated != null && string.Equals(value, state.Translated, StringComparison.Ordinal))
            {
                return value;
            }
            if (state.Original == null && value != null)
            {
                value = RecoverOriginal(value);
            }
            state.Original = value;
            // No input-field case here, since legacy texts under an InputField were already
            // skipped in LegacyStateOf.
            bool active = !(state.NoMissing && value != null && value.Length > 200);
            state.Translated = Engine.Translate(value, state.Owner, active);
            RememberReverse(value, state.Translated);
            return state.Translated ?? value;
        }

        // -------- writes --------

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
        [HarmonyPrefix]
        private static void SetTextProperty(TMP_Text __instance, ref string value)
        {
            // Replacing the ref argument makes the setter store the translation.
            value = Apply(__instance, value);
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(string), typeof(bool), })]
        [HarmonyPrefix]
        private static void SetTextMethod(TMP_Text __instance, ref string sourceText)
        {
            // SetText(string, bool) takes the same path as the property setter.
            sourceText = Apply(__instance, sourceText);
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.SetText), new[] { typeof(StringBuilder), })]
        [HarmonyPrefix]
        private static void SetTextBuilder(TMP_Text __instance, ref StringBuilder sourceText)
        {
            // Skipped entirely while not Working, so Apply's idle reset does not run for
            // StringBuilder writes.
            if (sourceText == null || !Working)
            {
                return;
            }
            var english = sourceText.ToString();
            var translated = Apply(__instance, english);
            if (translated != null && !string.Equals(translated, english, StringComparison.Ordinal))
            {
                // A new builder only when the text changed; the caller's builder itself is not
                // modified.
                sourceText = new StringBuilder(translated);
            }
        }

        // -------- reads: give callers back English; layout already happened with the real text --------

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Getter)]
        [HarmonyPostfix]
        private static void GetText(TMP_Text __instance, ref string __result)
        {
            // Swaps only while the stored text still equals the last translation; a different
            // stored string is returned as it is.
            if (__result != null && States.TryGetValue(__instance, out var state) &&
                state.Translated != null && string.Equals(__result, state.Translated, StringComparison.Ordinal))
            {
                __result = state.Original;
            }
        }

        // -------- measurement --------

        // Callers measure the English they read back; measure the translation that is actually shown instead, or the
        // layout is computed at the wrong width.
        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.GetPreferredValues), new[] { typeof(string), })]
        [HarmonyPrefix]
        private static void MeasureString(TMP_Text __instance, ref string text)
        {
            // Same substitution for the one-argument GetPreferredValues overload.
            text = MeasureText(__instance, text);
        }

        [HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.GetPreferredValues), new[] { typeof(string), typeof(float), typeof(float), })]
        [HarmonyPrefix]
        private static void MeasureBox(TMP_Text __instance, ref string text)
        {
            // And for the overload that also takes the box width and height.
            text = MeasureText(__instance, text);
        }

        // -------- legacy UnityEngine.UI.Text --------

        [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Setter)]
        [HarmonyPrefix]
        private static void SetLegacyText(Text __instance, ref string value)
        {
            value = ApplyLegacy(__instance, value);
        }

        [HarmonyPatch(typeof(Text), nameof(Text.text), MethodType.Getter)]
        [HarmonyPostfix]
        private static void GetLegacyText(Text __instance, ref string __result)
        {
            if (__result != null && LegacyStates.TryGetValue(__instance, out var state) &&
                state.Translated != null && string.Equals(__result, state.Translated, StringComparison.Ordinal))
            {
                __result = state.Original;
            }
        }

        /// <summary>
        /// On the first enable of an untracked legacy Text, assigning its current text to itself
        /// sends it through ApplyLegacy; otherwise only a State is made, so later enables return
        /// early.
        /// </summary>
        [HarmonyPatch(typeof(Text), "OnEnable")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void EnabledLegacy(Text __instance)
        {
            if (!Working || __instance == null || LegacyStates.TryGetValue(__instance, out _))
            {
                return;
            }
            var current = __instance.text;
            if (Engine.HasLetter(current))
            {
                // The self-assignment passes through SetLegacyText, which translates and records
                // it.
                __instance.text = current;
            }
            else
            {
                LegacyStateOf(__instance);
            }
        }

        /// <summary>
        /// Example: with Original "Start" and Translated "Iniciar", measuring "Start" returns
        /// "Iniciar", measuring "Iniciar" returns it unchanged, and any other string gets a passive
        /// lookup if Engine is active.
        /// </summary>
        private static string MeasureText(TMP_Text ui, string text)
        {
            if (!Working || ui == null || string.IsNullOrEmpty(text))
            {
                return text;
            }
            if (States.TryGetValue(ui, out var state))
            {
                // Only Skip is checked, not focus, so a focused field's text is still measured
                // through lookup.
                if (state.Skip)
                {
                    return text;
                }
                // XUnityText is used only when the component is marked ByXUnity.
                var translated = state.Translated ?? (state.ByXUnity ? state.XUnityText : null);
                if (translated != null)
                {
                    if (string.Equals(text, translated, StringComparison.Ordinal))
                    {
                        return text;
                    }
                    if (string.Equals(text, state.Original, StringComparison.Ordinal))
                    {
                        return translated;          // English is being measured; report the translation that is rendered
                    }
                }
                // Passive lookup only while measuring.
                if (!Engine.Active)
                {
                    return text;
                }
                // Passing false keeps measurement to lookups of existing translations, never
                // active translation.
                return Engine.Translate(text, state.Owner, false) ?? text;
            }
            // Not one of ours: passive lookup only.
            return Engine.Active ? (Engine.Translate(text, Owners.FromStack(), false) ?? text) : text;
        }

        // -------- public controls --------

        internal static void Exclude(TMP_Text text, string shown)
        {
            // Skip is set before the write, so Hold makes Apply store shown unchanged and the
            // getter no longer swaps.
            var state = StateOf(text);
            state.Skip = true;
            state.Translated = null;
            text.text = shown;
        }

        /// <summary>
        /// The owner is replaced and Skip cleared before the write, so shown is translated under
        /// the new owner unless its field is focused.
        /// </summary>
        internal static void SetOwner(TMP_Text text, string owner, string shown)
        {
            var state = StateOf(text);
            state.Owner = owner;
            state.Skip = false;
            text.text = shown;
        }

        // -------- when a panel turns on, mods already wrote English: pair it now, before the first translated frame --------

        [HarmonyPatch(typeof(TextMeshProUGUI), "OnEnable")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void EnabledUi(TextMeshProUGUI __instance)
        {
            // Both OnEnable hooks share Enabled; Priority.First runs the pairing before other
            // postfixes on the same method.
            Enabled(__instance);
        }

        [HarmonyPatch(typeof(TextMeshPro), "OnEnable")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void EnabledWorld(TextMeshPro __instance)
        {
            Enabled(__instance);
        }

        /// <summary>
        /// Acts only the first time a component is seen while Working; tracked components return at
        /// once.
        /// </summary>
        private static void Enabled(TMP_Text text)
        {
            if (!Working || text == null || States.TryGetValue(text, out _))
            {
                return;
            }
            // The component is untracked here, so the getter returns the raw stored text.
            var current = text.text;
            if (Engine.HasLetter(current))
            {
                // Assigning the text to itself runs it through Apply, translating and pairing it.
                text.text = current;
            }
            else
            {
                // Only records Owner and flags; Original stays null, so the first later write may
                // still be recovered from Reverse.
                StateOf(text);
            }
        }

        [HarmonyPatch(typeof(TMP_InputField), "OnEnable")]
        [HarmonyPostfix]
        private static void FieldEnabled(TMP_InputField __instance)
        {
            // Runs whether or not translation is on, so the field's text is marked before any
            // write reaches Apply.
            if (__instance.textComponent == null)
            {
                return;
            }
            Mark(StateOf(__instance.textComponent), __instance);
        }

        // Terminal pages are built by Terminal.TextPostProcess; translate that shared output here.
        [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void TerminalPage(ref string __result)
        {
            // Priority.Last means it sees the page after other postfixes; the page is translated
            // actively under owner "Terminal" and remembered so the translation can be traced
            // back.
            if (!Engine.Active || string.IsNullOrEmpty(__result))
            {
                return;
            }
            var translated = Engine.Translate(__result, "Terminal", true);
            if (translated != null)
            {
                RememberReverse(__result, translated);
                __result = translated;
            }
        }

        // Translate the displayed node in place after the game builds it, keeping the text the player has typed.
        [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterTerminalLoadNode(Terminal __instance)
        {
            // Needs Engine.Active, not just Working, like TerminalPage.
            if (!Engine.Active || __instance == null || __instance.screenText == null)
            {
                return;
            }
            try
            {
                var displayed = __instance.currentText;
                if (string.IsNullOrEmpty(displayed))
                {
                    return;
                }
                // Clamped to the text length: with 50 characters shown and textAdded 8, the first
                // 42 are translated and the last 8, what the player typed, are kept; textAdded 60
                // becomes 50, leaving an empty body.
                var added = Mathf.Clamp(__instance.textAdded, 0, displayed.Length);
                var body = added > 0 ? displayed.Substring(0, displayed.Length - added) : displayed;
                var hint = added > 0 ? displayed.Substring(displayed.Length - added) : "";
                var translated = Engine.Translate(body, "Terminal", true);
                if (translated != null && !string.Equals(translated, body, StringComparison.Ordinal))
                {
                    RememberReverse(body, translated);
                    var replacement = translated + hint;
                    // Set so Apply stores the replacement unchanged when screenText.text is
                    // assigned below.
                    _updatingTerminal = true;
                    try
                    {
                        __instance.currentText = replacement;
                        __instance.screenText.text = replacement;
                    }
                    finally
                    {
                        // In finally so the flag is reset even if a write throws; left set, every
                        // later TMP write would pass through untranslated.
                        _updatingTerminal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with its message only and the page stays as the game built
                // it.
                Plugin.Log.LogWarning("Terminal LoadNewNode translation failed: " + ex.Message);
            }
        }

        // ---------- box fit ----------
        // A translation longer than its English turns on auto-sizing down to 55% of the current size; the saved size and
        // range are put back once it no longer is. Texts that already auto-size or have a ContentSizeFitter are left alone.

        /// <summary>Keeps the recorded font size current; while we auto-size, the range follows the new size.</summary>
        [HarmonyPatch(typeof(TMP_Text), "fontSize", MethodType.Setter)]
        [HarmonyPostfix]
        private static void OnSetFontSize(TMP_Text __instance, float value)
        {
            // Non-positive sizes and Fit's own writes are ignored. Example: while Sized, a size of
            // 20 sets max 20 and min 11, the same 55% range Fit uses.
            if (_fitting || __instance == null || value <= 0f)
            {
                return;
            }
            if (States.TryGetValue(__instance, out var ours))
            {
                ours.FontSize = value;
                if (ours.Sized)
                {
                    _fitting = true;
                    try
                    {
                        __instance.fontSizeMax = value;
                        __instance.fontSizeMin = value * 0.55f;
                    }
                    finally
                    {
                        _fitting = false;
                    }
                }
            }
        }

        /// <summary>Auto-sizing set from elsewhere takes it over from us.</summary>
        [HarmonyPatch(typeof(TMP_Text), "enableAutoSizing", MethodType.Setter)]
        [HarmonyPostfix]
        private static void OnSetAutoSizing(TMP_Text __instance, bool value)
        {
            // True hands auto-sizing to the caller and drops Sized without restoring the saved
            // sizes; false clears ModOwnsAutoSize so Fit may act again.
            if (_fitting || __instance == null)
            {
                return;
            }
            if (States.TryGetValue(__instance, out var ours))
            {
                ours.ModOwnsAutoSize = value;
                if (value && ours.Sized)
                {
                    ours.Sized = false;
                }
            }
        }

        /// <summary>A new minimum set from elsewhere is recorded and ends our auto-sizing.</summary>
        [HarmonyPatch(typeof(TMP_Text), "fontSizeMin", MethodType.Setter)]
        [HarmonyPostfix]
        private static void OnSetFontSizeMin(TMP_Text __instance, float value)
        {
            // The minimum is saved as the value to restore; with Sized cleared, Fit neither
            // restores the saved sizes nor shrinks again while auto-sizing stays on.
            if (_fitting || __instance == null)
            {
                return;
            }
            if (States.TryGetValue(__instance, out var ours))
            {
                ours.Min = value;
                if (ours.Sized)
                {
                    ours.Sized = false;
                }
            }
        }

        [HarmonyPatch(typeof(TMP_Text), "fontSizeMax", MethodType.Setter)]
        [HarmonyPostfix]
        private static void OnSetFontSizeMax(TMP_Text __instance, float value)
        {
            if (_fitting || __instance == null)
            {
                return;
            }
            // Same as the minimum: the maximum is recorded and Sized is cleared.
            if (States.TryGetValue(__instance, out var ours))
            {
                ours.Max = value;
                if (ours.Sized)
                {
                    ours.Sized = false;
                }
            }
        }

        /// <summary>Shrinks a text whose translation is longer than its English, or restores it when that is no longer so.</summary>
        internal static void Fit(TMP_Text text, State state, string original, string shown)
        {
            // A caller's own auto-sizing always wins over Fit.
            if (state.ModOwnsAutoSize)
            {
                return;
            }

            // Decided by character count only: "Start" (5) shown as "Iniciar" (7) shrinks; with
            // Plugin.Shrink off, any earlier shrink is undone on the next write.
            bool shrink = Plugin.Shrink.Value && shown != null && original != null && shown.Length > original.Length;
            // The Sized check keeps an already shrunk size from being saved as the size to
            // restore.
            if (shrink && !state.Sized && !text.enableAutoSizing && text.GetComponent<ContentSizeFitter>() == null)
            {
                _fitting = true;
                try
                {
                    state.Sized = true;
                    // Saved before any change. Example: size 30 gives range 16.5 to 30, with 30
                    // kept for the restore.
                    state.FontSize = text.fontSize;
                    state.Min = text.fontSizeMin;
                    state.Max = text.fontSizeMax;
                    text.fontSizeMax = text.fontSize;
                    text.fontSizeMin = text.fontSize * 0.55f;
                    // Turned on last; _fitting keeps OnSetAutoSizing from treating this as a
                    // caller's auto-sizing.
                    text.enableAutoSizing = true;
                }
                finally
                {
                    _fitting = false;
                }
            }
            else if (!shrink && state.Sized)
            {
                _fitting = true;
                try
                {
                    // Auto-sizing is turned off before the range and size are put back, so those
                    // values are not overridden.
                    state.Sized = false;
                    text.enableAutoSizing = false;
                    text.fontSizeMin = state.Min;
                    text.fontSizeMax = state.Max;
                    text.fontSize = state.FontSize;             // auto-size may have shrunk it; restore where we found it
                }
                finally
                {
                    _fitting = false;
                }
            }
        }

        /// <summary>Picks up scene texts we have no record of yet, such as ones that were never enabled while we watched.</summary>
        internal static void SweepNew()
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets; a valid scene limits
            // the sweep to objects in a loaded scene.
            if (!Working)
            {
                return;
            }
            foreach (var uiText in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (uiText == null || !uiText.gameObject.scene.IsValid())
                {
                    continue;
                }
                if (States.TryGetValue(uiText, out _))
                {
                    continue;
                }
                var current = uiText.text;
                if (Engine.HasLetter(current))
                {
                    // Self-assignment sends the text through Apply; texts for which HasLetter is
                    // false only get a State.
                    uiText.text = current;
                }
                else
                {
                    StateOf(uiText);
                }
            }
            foreach (var legacy in Resources.FindObjectsOfTypeAll<Text>())
            {
                if (legacy == null || !legacy.gameObject.scene.IsValid() || LegacyStates.TryGetValue(legacy, out _))
                {
                    continue;
                }
                var textValue = legacy.text;
                if (Engine.HasLetter(textValue))
                {
                    // Same as above for legacy Text, through ApplyLegacy.
                    legacy.text = textValue;
                }
                else
                {
                    LegacyStateOf(legacy);
                }
            }
        }

        /// <summary>
        /// Clears the engine and bridge first, then writes each component's English again so Apply
        /// translates it with the current language; skipped and XUnity-marked texts are left as
        /// they are.
        /// </summary>
        internal static void Refresh()
        {
            Engine.Clear();
            XUnityBridge.Refresh();
            int n = 0;
            foreach (var uiText in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (uiText == null || !uiText.gameObject.scene.IsValid())
                {
                    continue;
                }
                if (States.TryGetValue(uiText, out var state) && (state.Skip || state.ByXUnity))
                {
                    continue;
                }
                // Recorded English first; otherwise the current text is traced back through
                // Reverse, so a translation still on screen is rewritten from its English.
                var original = state?.Original ?? RecoverOriginal(uiText.text);
                // Untracked texts are rewritten only when HasLetter is true; tracked ones always
                // are.
                if (state == null && !Engine.HasLetter(original))
                {
                    continue;
                }
                uiText.text = original;          // let Apply translate it again now
                n++;
                // Looked up after the write, since the write may have created the State.
                if (TryState(uiText, out state) && state.Translated == null && Engine.Active)
                {
                    XUnityBridge.Offer(uiText);  // still untranslated: offer it to XUnity
                }
            }
            foreach (var legacy in Resources.FindObjectsOfTypeAll<Text>())
            {
                if (legacy == null || !legacy.gameObject.scene.IsValid())
                {
                    continue;
                }
                // Legacy texts have no XUnity state, so only Skip is checked.
                if (LegacyStates.TryGetValue(legacy, out var state) && state.Skip)
                {
                    continue;
                }
                var original = state?.Original ?? RecoverOriginal(legacy.text);
                if (state == null && !Engine.HasLetter(original))
                {
                    continue;
                }
                legacy.text = original;
                n++;
            }
            // n counts rewritten components of both kinds.
            Plugin.Log.LogInfo(string.Format("Showing {0}: {1} texts set again", Languages.ActiveName, n));
        }
    }
}
