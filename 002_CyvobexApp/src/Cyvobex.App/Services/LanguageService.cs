/*
 * Holds the user's chosen UI language, resolves it into the active localization through Loc using
 * the Windows preferred-language list, and applies the resulting culture as the UI culture.
 * Initialize reads the saved choice at startup. Apply saves a new choice, re-resolves it, and
 * raises Changed only when the resolved language code differs, so switching from following the
 * system to the language the system already resolves to raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Cyvobex.Core.Localization;

namespace Cyvobex.App.Services;

public static class LanguageService
{
    public static AppLanguage Selected { get; private set; }

    public static event Action? Changed;

    public static void Initialize()
    {
        Selected = SettingsService.Load().Language;
        var preferred = PreferredUiLanguages();
        Loc.Apply(Selected, preferred);
        ApplyUiCulture();
        AppLog.Write("settings", $"language={AppLanguages.Key(Selected)} resolved={Loc.Code} " +
                                 $"system=[{string.Join(",", preferred)}]");
    }

    public static void Apply(AppLanguage language)
    {
        // Re-selecting the current choice skips saving, resolving and logging.
        if (language == Selected) return;
        Selected = language;

        var store = SettingsService.Load();
        store.SetLanguage(language);
        // A failed save is only logged; the in-memory switch still goes ahead.
        if (store.LastError is { } saveError) AppLog.Write("settings", AppPaths.SettingsFile + ": " + saveError);

        string before = Loc.Code;
        Loc.Apply(language, PreferredUiLanguages());
        ApplyUiCulture();
        AppLog.Write("settings", $"language -> {AppLanguages.Key(language)} (resolved {before} -> {Loc.Code})");

        if (before != Loc.Code) Changed?.Invoke();
    }

    private static void ApplyUiCulture()
    {
        var ui = Loc.Culture;
        // The default covers threads created later, and the second assignment updates the thread
        // already running.
        CultureInfo.DefaultThreadCurrentUICulture = ui;
        Thread.CurrentThread.CurrentUICulture = ui;
    }

    // "Follow the system" follows the *Windows* language list. Ask Windows,
    // because CultureInfo.InstalledUICulture can be a language the user never chose.
    private const uint MuiLanguageName = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    private static extern bool GetUserPreferredUILanguages(uint flags, out uint numLanguages,
        [Out] char[]? buffer, ref uint bufferSize);

    public static IReadOnlyList<string> PreferredUiLanguages()
    {
        try
        {
            uint count = 0, size = 0;
            // The first call passes no buffer to learn the needed size in characters; the second
            // fills the buffer.
            if (GetUserPreferredUILanguages(MuiLanguageName, out count, null, ref size) && size > 0)
            {
                var buffer = new char[size];
                if (GetUserPreferredUILanguages(MuiLanguageName, out count, buffer, ref size))
                {
                    // The result is a list of language names separated by '\0' and ending in a
                    // double '\0'; splitting with RemoveEmptyEntries leaves only the names.
                    var list = new string(buffer, 0, (int)size).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                    if (list.Length > 0) return list;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("settings", "GetUserPreferredUILanguages failed: " + ex.Message);
        }
        // Reached when either call fails, throws, or yields no names; the list then holds one
        // entry.
        return [CultureInfo.InstalledUICulture.Name];
    }
}
