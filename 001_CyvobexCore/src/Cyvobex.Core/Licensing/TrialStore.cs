namespace Cyvobex.Core.Licensing;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The shared trial store file: written with <c>version</c> 1 and only the known fields.
/// Writes fail silently for the session — a failed write must never block the app (the
/// count may not survive the session in that case; accepted).
/// </summary>
public sealed class TrialStore
{
    private readonly string filePath;
    private readonly object gate = new();

    public TrialStore(string filePath)
    {
        this.filePath = filePath;
        Load();
    }

    /// <summary>Success count already consumed toward the free limits (floor 0).</summary>
    public int MapOpenFreeUses { get; private set; }

    public System.DateTimeOffset? ProTrialStartUtc { get; private set; }
    public System.DateTimeOffset? ProTrialHighestObservedUtc { get; private set; }

    /// <summary>
    /// Pro trial record present but unparseable (withholds forever); set on
    /// load, preserved and restampable on save.
    /// </summary>
    public bool ProTrialCorrupt { get; private set; }

    /// <summary>Last read/write failure for diagnostics; null when the last write succeeded.</summary>
    public string? LastError { get; private set; }

    public void SetMapOpenFreeUses(int value)
    {
        lock (gate)
        {
            MapOpenFreeUses = System.Math.Max(0, value);
            Save();
        }
    }

    public void SetProTrial(System.DateTimeOffset start, System.DateTimeOffset highestObserved)
    {
        lock (gate)
        {
            ProTrialStartUtc = start.ToUniversalTime();
            ProTrialHighestObservedUtc = highestObserved.ToUniversalTime();
            Save();
        }
    }

    public void SetProTrialHighestObserved(System.DateTimeOffset value)
    {
        lock (gate)
        {
            ProTrialHighestObservedUtc = value.ToUniversalTime();
            Save();
        }
    }

    private void Load()
    {
        JsonObject? root;
        try
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (System.Exception e)
        {
            // An unreadable store must not erase the rollback high-water mark — treat
            // it as corrupt (withhold forever).
            LastError = "read: " + e.Message;
            ProTrialCorrupt = true;
            return;
        }
        if (root is null)
        {
            LastError = "read: not a JSON object";
            ProTrialCorrupt = true;
            return;
        }
        if (root["mapOpenSuccessfulFreeUses"] is JsonValue uses && uses.TryGetValue(out int n))
        {
            MapOpenFreeUses = System.Math.Max(0, n);
        }
        var hasStart = root.ContainsKey("proTrialStartUtc");
        var hasHigh = root.ContainsKey("proTrialHighestObservedUtc");
        // Pro trial record (both parseable, or flagged corrupt for any malformed field).
        if (hasStart || hasHigh)
        {
            var start = ParseTime(root["proTrialStartUtc"]);
            var high = ParseTime(root["proTrialHighestObservedUtc"]);
            if (start is null || high is null)
            {
                // Malformed field: flag corrupt (withholds trial forever) — never
                // adopted, never restartable (save preserves the flag).
                ProTrialCorrupt = true;
                LastError = "read: malformed pro trial record";
                return;
            }
            ProTrialStartUtc = start;
            ProTrialHighestObservedUtc = high;
        }
    }

    private static System.DateTimeOffset? ParseTime(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out string? text) ||
            !System.DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t))
        {
            return null;
        }
        return t.ToUniversalTime();
    }

    private void Save()
    {
        var node = new JsonObject
        {
            ["version"] = 1,
            ["mapOpenSuccessfulFreeUses"] = MapOpenFreeUses,
        };
        if (ProTrialStartUtc is { } start)
        {
            // Round-trip (ISO 8601) format.
            node["proTrialStartUtc"] = start.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (ProTrialHighestObservedUtc is { } high)
        {
            node["proTrialHighestObservedUtc"] = high.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (ProTrialCorrupt)
        {
            // Keep withholding trial on every rewrite even when start/high were
            // invalid, non-ISO, or both missing — restamp the corrupt marker instead
            // of writing nothing, and never adopt a silent start after corruption.
            if (ProTrialStartUtc == null)
            {
                node["proTrialStartUtc"] = "corrupt";
            }
        }
        // Only the fields above are ever written.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            LastError = null;
        }
        catch (System.Exception e)
        {
            // Silent for the session (a failed write must never block the app); the
            // count may not survive the session in this case, which is accepted.
            LastError = "write: " + e.Message;
        }
    }
}
