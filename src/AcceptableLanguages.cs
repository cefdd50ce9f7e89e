/*
 * Offers the language setting's choices: Original followed by each name Languages.All returns,
 * rebuilt on every query so a folder added while the game runs becomes valid. Matching ignores
 * case, and Clamp turns any unknown or non-string value into Original.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaconTranslations;

// Lists the language choices now, and again whenever a language folder is added.
internal sealed class AcceptableLanguages : AcceptableValueList<string>
{
    public AcceptableLanguages() : base(Current()) { }

    private static string[] Current()
    {
        var names = new List<string> { Plugin.Original };
        names.AddRange(Languages.All());
        return names.ToArray();
    }

    public override string[] AcceptableValues => Current();
    public override bool IsValid(object value) => value is string s && !string.IsNullOrEmpty(s)
        && Current().Any(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the listed spelling, so "original" becomes "Original".
    /// </summary>
    public override object Clamp(object value)
        => value is string s ? Current().FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) ?? Plugin.Original : Plugin.Original;
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", Current());
}
