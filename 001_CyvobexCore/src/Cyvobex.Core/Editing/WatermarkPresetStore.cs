using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Watermark presets persisted to a JSON file (<c>{"version":1,"presets":[…]}</c>), in the order they were saved.
/// </summary>
/// <remarks>
/// Like the other stores: written through a temp file and one move; a damaged file is copied to <c>.corrupt</c>
/// before the next write; <see cref="LastError"/> holds the last load/save failure for the shell to report.
/// </remarks>
public sealed class WatermarkPresetStore
{
    public const int CurrentVersion = 1;
    private readonly string filePath;
    private readonly object gate = new();
    private readonly List<WatermarkPreset> presets = new();
    /// <summary>
    /// Set when loading found damage; the next Save copies the old file to .corrupt once before
    /// overwriting it.
    /// </summary>
    private bool backupBeforeWrite;

    public WatermarkPresetStore(string filePath)
    {
        this.filePath = filePath;
        // Read failures end up in LastError; the store then starts with whatever presets were
        // readable.
        Load();
    }

    /// <summary>Last load/save failure (null = fine).</summary>
    public string? LastError { get; private set; }

    public IReadOnlyList<WatermarkPreset> Presets
    {
        // A snapshot copy, so callers can enumerate it without holding the lock.
        get { lock (gate) return presets.ToList(); }
    }

    /// <summary>Saves a new preset at the end of the list.</summary>
    public void Add(string name, WatermarkSettings settings)
    {
        lock (gate)
        {
            presets.Add(new WatermarkPreset { Name = name.Trim(), Settings = settings });
            Save();
        }
    }

    public void Remove(Guid id)
    {
        lock (gate)
        {
            // Writes only when something was removed.
            if (presets.RemoveAll(p => p.Id == id) > 0) Save();
        }
    }

    private void Load()
    {
        JsonObject? root;
        try
        {
            // A missing file means an empty store, not an error.
            if (!File.Exists(filePath)) return;
            root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception e)
        {
            LastError = $"read: {e.Message}";
            backupBeforeWrite = true;
            return;
        }
        if (root is null) { LastError = "read: not a JSON object"; backupBeforeWrite = true; return; }
        var skipped = 0;
        if (root["presets"] is JsonArray items)
            foreach (var node in items)
            {
                try
                {
                    if (node?.Deserialize<WatermarkPreset>(EditingJson.Options) is { } preset) presets.Add(preset);
                    else skipped++;
                }
                catch (JsonException) { skipped++; }
            }
        // Valid presets are kept; the flag makes sure the damaged original is backed up before it
        // is rewritten without the bad entries.
        if (skipped > 0) { LastError = $"read: skipped {skipped} bad presets"; backupBeforeWrite = true; }
    }

    private void Save()
    {
        var root = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["presets"] = JsonSerializer.SerializeToNode(presets, EditingJson.Options),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            if (backupBeforeWrite)
            {
                if (File.Exists(filePath)) File.Copy(filePath, filePath + ".corrupt", overwrite: true);
                // Cleared only after the copy succeeded; a failed copy throws first and leaves the
                // flag set for the next Save.
                backupBeforeWrite = false;
            }
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Writing a temp file and then moving it means filePath never holds a half-written
            // file.
            File.Move(tmp, filePath, overwrite: true);
            // A successful write also clears any earlier load error.
            LastError = null;
        }
        catch (Exception e) { LastError = $"write: {e.Message}"; }
    }
}
