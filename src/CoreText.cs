/*
 * Chooses between German and English text and raises Changed when the choice switches, so that
 * cached messages elsewhere can be rebuilt. Lookups go through CoreTextCatalog, where index 0
 * holds English and index 1 holds German.
 */
using System;
using System.Globalization;

namespace Welvavia.REPO.Core;

internal enum CoreLanguage { Automatic, Deutsch, English }

internal static class CoreText
{
    internal static event Action Changed;
    internal static string Language { get; private set; } = "en";
    internal static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "de" ? "de-DE" : "en-US");
    /// <summary>
    /// Automatic follows the game code: de, de-AT or DE_ch give de; deu, null or fr give en.
    /// </summary>
    internal static string ResolveLanguage(CoreLanguage selection, string gameCode)
        => selection == CoreLanguage.Deutsch ? "de" : selection == CoreLanguage.English ? "en" :
            gameCode != null && (gameCode.Equals("de", StringComparison.OrdinalIgnoreCase) ||
            gameCode.StartsWith("de-", StringComparison.OrdinalIgnoreCase) ||
            gameCode.StartsWith("de_", StringComparison.OrdinalIgnoreCase)) ? "de" : "en";
    internal static void Select(CoreLanguage selection, string gameCode)
    {
        var next = ResolveLanguage(selection, gameCode);
        if (next == Language) return;
        Language = next; Changed?.Invoke();
    }
    /// <summary>
    /// An empty German entry falls back to English.
    /// </summary>
    internal static string Choose(string english, string german, string language)
        => language == "de" && !string.IsNullOrEmpty(german) ? german : english;
    /// <summary>
    /// An unknown key is returned as it is, so a missing entry shows up as its key.
    /// </summary>
    internal static string Get(string key)
        => CoreTextCatalog.Text.TryGetValue(key, out var value) ? Choose(value[0], value[1], Language) : key;
    internal static string Format(string key, params object[] values)
        => string.Format(Culture, Get(key), values);
    /// <summary>
    /// Config help shows both languages, German first, because the config file is written before
    /// any language choice applies.
    /// </summary>
    internal static string Help(string key)
        => CoreTextCatalog.Text.TryGetValue(key, out var value) ? value[1] + " / " + value[0] : key;
    /// <summary>
    /// Host and any unknown value pass through untranslated.
    /// </summary>
    internal static string DisplayRole(string stableRole) => stableRole switch
    {
        "Menü" => Get("role.menu"),
        "Mitspieler" => Get("role.client"),
        "Verbindung wird aufgebaut" => Get("role.connecting"),
        "Einzelspieler" => Get("role.single"),
        _ => stableRole
    };
}
