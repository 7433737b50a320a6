/*
 * Keeps the application's user preferences in memory and mirrors them to a single JSON file. The
 * constructor reads the file once. Each setter updates one property and, when the value actually
 * changes, rewrites the whole file through a temporary file that is then moved over the target.
 * The helper classes map each enum to the stable string key stored in JSON and back. Their Parse
 * methods return null for unknown keys, so Load can keep the default and record the problem.
 * LastError is the shared channel for read and write problems, and a successful save clears it.
 */
using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;
using System.Text.Json.Nodes;

namespace Cyvobex.Core.Settings;

public enum AppearanceMode { System, Light, Dark }
public enum EditSaveBehavior { Ask, SaveCopy, Overwrite }

/// <summary>
/// Key and Parse are inverses for the three modes; Key sends any value outside the named cases to
/// "system", and Parse is case-sensitive, so "Dark" yields null.
/// </summary>
public static class AppearanceModes
{
    public static IReadOnlyList<AppearanceMode> All { get; } = [AppearanceMode.System, AppearanceMode.Light, AppearanceMode.Dark];
    public static string Key(AppearanceMode m) => m switch { AppearanceMode.Light => "light", AppearanceMode.Dark => "dark", _ => "system" };
    public static AppearanceMode? Parse(string key) => key switch
    {
        "system" => AppearanceMode.System,
        "light" => AppearanceMode.Light,
        "dark" => AppearanceMode.Dark,
        _ => null,
    };
    /// <summary>
    /// Display labels go through Loc.L for the UI only and are never written to the settings file,
    /// so translating them cannot break stored keys.
    /// </summary>
    public static string DisplayName(AppearanceMode m) => m switch { AppearanceMode.Light => Loc.L("浅色"), AppearanceMode.Dark => Loc.L("深色"), _ => Loc.L("跟随系统") };
}

public static class EditSaveBehaviors
{
    public static IReadOnlyList<EditSaveBehavior> All { get; } = [EditSaveBehavior.Ask, EditSaveBehavior.SaveCopy, EditSaveBehavior.Overwrite];
    /// <summary>
    /// The default branch covers Ask and any out-of-range value, so Save always writes one of the
    /// three keys Parse accepts.
    /// </summary>
    public static string Key(EditSaveBehavior b) => b switch { EditSaveBehavior.SaveCopy => "saveCopy", EditSaveBehavior.Overwrite => "overwrite", _ => "ask" };
    public static EditSaveBehavior? Parse(string key) => key switch
    {
        "ask" => EditSaveBehavior.Ask,
        "saveCopy" => EditSaveBehavior.SaveCopy,
        "overwrite" => EditSaveBehavior.Overwrite,
        _ => null,
    };
    public static string DisplayName(EditSaveBehavior b) => b switch { EditSaveBehavior.SaveCopy => Loc.L("总是另存副本"), EditSaveBehavior.Overwrite => Loc.L("总是覆盖原图"), _ => Loc.L("每次询问") };
}

/// <summary>
/// Application settings stored as a JSON file.
/// Missing key or wrong type uses the model default; unknown value uses the default and sets <see cref="LastError"/>.
/// Write failures keep the value in memory and set <see cref="LastError"/>.
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// Written into every saved document; Load does not read it back.
    /// </summary>
    public const int CurrentVersion = 1;
    public const int DefaultBulkConfirmThreshold = 50;
    public const int DefaultSlideshowIntervalSeconds = 3;

    /// <summary>
    /// Save derives both the temporary file path and the directory to create from this path.
    /// </summary>
    private readonly string filePath;
    public AppLanguage Language { get; private set; } = AppLanguage.System;
    public AppearanceMode Appearance { get; private set; } = AppearanceMode.System;
    public bool AutoCheckUpdates { get; private set; } = true;
    public int BulkConfirmThreshold { get; private set; } = DefaultBulkConfirmThreshold;
    /// <summary>
    /// Stays null until a parsable stored value is loaded or the setter is called; Save omits the
    /// key while it is null.
    /// </summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; private set; }
    public NoRecycleMoveMode? NoRecycleMoveMode { get; private set; }
    public EditSaveBehavior EditSaveBehavior { get; private set; } = EditSaveBehavior.Ask;
    public bool OverwriteWarningShown { get; private set; }
    public bool ConfirmBeforeReplace { get; private set; } = true;
    public int SlideshowIntervalSeconds { get; private set; } = DefaultSlideshowIntervalSeconds;
    public RotationCanvasMode? RememberedRotationCanvasMode { get; private set; }
    public string? ThemeKey { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// A missing file leaves every default in place with LastError null, and nothing is written
    /// until a setter changes a value.
    /// </summary>
    public AppSettingsStore(string filePath)
    {
        this.filePath = filePath;
        Load();
    }

    public void SetLanguage(AppLanguage value) { if (Language == value) return; Language = value; Save(); }
    public void SetAppearance(AppearanceMode value) { if (Appearance == value) return; Appearance = value; Save(); }
    public void SetAutoCheckUpdates(bool value) { if (AutoCheckUpdates == value) return; AutoCheckUpdates = value; Save(); }
    /// <summary>
    /// Unlike the other setters there is no equality check, so every call rewrites the file.
    /// </summary>
    public void SetLastUpdateCheckUtc(DateTimeOffset value) { LastUpdateCheckUtc = value; Save(); }
    public void SetBulkConfirmThreshold(int value)
    {
        // Clamping happens before the comparison, so 0 becomes 1 and 20000 becomes 10000; if the
        // clamped value equals the current one, no save happens.
        value = Math.Clamp(value, 1, 10000);
        if (BulkConfirmThreshold == value) return;
        BulkConfirmThreshold = value;
        Save();
    }
    public void SetNoRecycleMoveMode(NoRecycleMoveMode? value)
    { if (NoRecycleMoveMode == value) return; NoRecycleMoveMode = value; Save(); }
    public void SetEditSaveBehavior(EditSaveBehavior value) { if (EditSaveBehavior == value) return; EditSaveBehavior = value; Save(); }
    public void SetOverwriteWarningShown(bool value) { if (OverwriteWarningShown == value) return; OverwriteWarningShown = value; Save(); }
    public void SetConfirmBeforeReplace(bool value) { if (ConfirmBeforeReplace == value) return; ConfirmBeforeReplace = value; Save(); }
    public void SetSlideshowIntervalSeconds(int value)
    {
        // Same pattern with the range 1 to 60: 0 stores 1 and 90 stores 60.
        value = Math.Clamp(value, 1, 60);
        if (SlideshowIntervalSeconds == value) return;
        SlideshowIntervalSeconds = value;
        Save();
    }

    /// <summary>The last-used rotation canvas mode.</summary>
    public void SetRememberedRotationCanvasMode(RotationCanvasMode? value)
    { if (RememberedRotationCanvasMode == value) return; RememberedRotationCanvasMode = value; Save(); }

    public void SetThemeKey(string? value)
    { if (ThemeKey == value) return; ThemeKey = value; Save(); }

    /// <summary>
    /// Keys are read independently, so a bad value in one key does not stop the others from
    /// loading; LastError keeps only the last message, so with several bad keys the earlier
    /// messages are overwritten.
    /// </summary>
    private void Load()
    {
        JsonObject? obj;
        try
        {
            if (!File.Exists(filePath)) return;
            // I/O and JSON syntax errors are caught below; valid JSON that is not an object, such
            // as an array, becomes null and is reported on the next line.
            obj = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception ex) { LastError = "read: " + ex.Message; return; }
        if (obj is null) { LastError = "read: not a JSON object"; return; }
        if (Str(obj, "language") is { } s)
        {
            if (AppLanguages.Parse(s) is { } l) Language = l;
            else LastError = "read: unknown language key '" + s + "', using " + AppLanguages.Key(AppLanguage.System);
        }
        if (Str(obj, "appearance") is { } ap)
        {
            if (AppearanceModes.Parse(ap) is { } m) Appearance = m;
            else LastError = "read: unknown appearance '" + ap + "', using system";
        }
        // A value of the wrong type, such as the string "true", fails TryGetValue and silently
        // keeps the default without setting LastError.
        if (obj["autoCheckUpdates"] is JsonValue b && b.TryGetValue<bool>(out var ac)) AutoCheckUpdates = ac;
        // A missing or non-string key gives null, which TryParse rejects, leaving the property
        // null; RoundtripKind keeps the offset written by the "O" format in Save.
        if (DateTimeOffset.TryParse(Str(obj, "lastUpdateCheckUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var lu))
            LastUpdateCheckUtc = lu;
        // Clamped to the same range as the setter, so a stored 0 loads as 1; a non-integer such as
        // 2.5 fails TryGetValue<int> and is ignored.
        if (obj["bulkConfirmThreshold"] is JsonValue n && n.TryGetValue<int>(out var t))
            BulkConfirmThreshold = Math.Clamp(t, 1, 10000);
        // The string mapping for this enum lives inline here and again in Save, so both places
        // must change together.
        switch (Str(obj, "noRecycleMoveMode"))
        {
            case "deleteOriginal": NoRecycleMoveMode = Cyvobex.Core.FileOps.NoRecycleMoveMode.DeleteOriginal; break;
            case "backupToLocalRecycleBin": NoRecycleMoveMode = Cyvobex.Core.FileOps.NoRecycleMoveMode.BackupToLocalRecycleBin; break;
            case null: break;
            // An unknown string leaves the property null, the same state as an absent key.
            case var unknown: LastError = "read: unknown noRecycleMoveMode '" + unknown + "', asking again"; break;
        }
        if (Str(obj, "editSaveBehavior") is { } eb)
        {
            if (EditSaveBehaviors.Parse(eb) is { } m) EditSaveBehavior = m;
            else LastError = "read: unknown editSaveBehavior '" + eb + "', using ask";
        }
        if (obj["overwriteWarningShown"] is JsonValue ow && ow.TryGetValue<bool>(out var owv)) OverwriteWarningShown = owv;
        if (obj["confirmBeforeReplace"] is JsonValue cbr && cbr.TryGetValue<bool>(out var cbrv)) ConfirmBeforeReplace = cbrv;
        if (obj["slideshowIntervalSeconds"] is JsonValue sec && sec.TryGetValue<int>(out var secv))
            SlideshowIntervalSeconds = Math.Clamp(secv, 1, 60);
        switch (Str(obj, "rotationCanvasMode"))
        {
            case "fullCanvas": RememberedRotationCanvasMode = RotationCanvasMode.FullCanvas; break;
            case "cropToFill": RememberedRotationCanvasMode = RotationCanvasMode.CropToFill; break;
            case null: break;
            case var unknown: LastError = "read: unknown rotationCanvasMode '" + unknown + "', asking again"; break;
        }
        // Read without validation; a missing or non-string value yields null, replacing nothing
        // but the default.
        ThemeKey = Str(obj, "theme");
    }

    /// <summary>
    /// Returns only JSON string values; numbers, booleans, JSON null and nested objects or arrays
    /// all give null, which callers treat as absent.
    /// </summary>
    private static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Rebuilds the full document from the current properties on every call, omitting nullable
    /// settings that are null, so a reload restores them as null.
    /// </summary>
    private void Save()
    {
        var doc = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["language"] = AppLanguages.Key(Language),
            ["appearance"] = AppearanceModes.Key(Appearance),
            ["autoCheckUpdates"] = AutoCheckUpdates,
        };
        // Normalised to UTC before formatting, so a time at +08:00 is stored as the equivalent
        // Z-suffixed instant.
        if (LastUpdateCheckUtc is { } luv) doc["lastUpdateCheckUtc"] = luv.ToUniversalTime().ToString("O");
        doc["bulkConfirmThreshold"] = BulkConfirmThreshold;
        // Any value other than DeleteOriginal is written as "backupToLocalRecycleBin".
        if (NoRecycleMoveMode is { } nrm) doc["noRecycleMoveMode"] = nrm == Cyvobex.Core.FileOps.NoRecycleMoveMode.DeleteOriginal ? "deleteOriginal" : "backupToLocalRecycleBin";
        doc["editSaveBehavior"] = EditSaveBehaviors.Key(EditSaveBehavior);
        doc["overwriteWarningShown"] = OverwriteWarningShown;
        doc["confirmBeforeReplace"] = ConfirmBeforeReplace;
        doc["slideshowIntervalSeconds"] = SlideshowIntervalSeconds;
        if (RememberedRotationCanvasMode is { } rcm) doc["rotationCanvasMode"] = rcm == RotationCanvasMode.CropToFill ? "cropToFill" : "fullCanvas";
        if (ThemeKey is { } tk) doc["theme"] = tk;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous settings file whole instead of truncated.
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            // Clearing here also discards any read-time message left by Load, once a save
            // succeeds.
            LastError = null;
        }
        catch (Exception ex) { LastError = "write: " + ex.Message; }
    }
}
