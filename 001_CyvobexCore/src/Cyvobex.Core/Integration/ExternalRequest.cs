namespace Cyvobex.Core.Integration;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// External handoff command model: a mode and the source paths, built from a launch
/// command line or parsed from a secondary-launch line. Immutable and protocol-independent.
/// </summary>
public sealed record ExternalRequest(ExternalMode Mode, IReadOnlyList<string> Paths)
{
    public const string BatchSwitch = "--batch";
    public const string ResizeSwitch = "--resize";
    public const string ConvertSwitch = "--convert";

    public bool IsBatch => Mode != ExternalMode.Open;

    /// <summary>
    /// Build from a launch command line. The first recognised switch
    /// (<c>--batch</c>, <c>--resize</c>, <c>--convert</c>, case-insensitive) picks the
    /// mode; every other token starting with '-' is skipped. Each remaining token is
    /// resolved against <paramref name="currentDirectory"/> and
    /// <c>GetFullPath</c>-normalized, case preserved; unresolvable tokens are dropped.
    /// </summary>
    public static ExternalRequest FromArgs(IReadOnlyList<string> args, string currentDirectory)
    {
        ExternalMode? mode = null;
        var paths = new List<string>();
        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            if (raw.StartsWith('-'))
            {
                mode ??= ModeOfSwitch(raw);
                continue;
            }
            var resolved = Resolve(raw, currentDirectory);
            if (resolved != null)
            {
                paths.Add(resolved);
            }
        }
        return new ExternalRequest(mode ?? ExternalMode.Open, paths);
    }

    private static ExternalMode? ModeOfSwitch(string token) =>
        token.Equals(BatchSwitch, System.StringComparison.OrdinalIgnoreCase)
            ? ExternalMode.Batch
            : token.Equals(ResizeSwitch, System.StringComparison.OrdinalIgnoreCase)
                ? ExternalMode.Resize
                : token.Equals(ConvertSwitch, System.StringComparison.OrdinalIgnoreCase)
                    ? ExternalMode.Convert
                    : null;

    private static string? Resolve(string path, string currentDirectory)
    {
        // Surrounding whitespace and quotes are cosmetics, not content.
        // The relative → full step stays mandatory (a second instance's cwd is unrelated).
        try
        {
            return Path.GetFullPath(path.Trim().Trim('"'), currentDirectory);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compact UTF-8 JSON for the secondary-launch line:
    /// <c>{"v":1,"mode":"open|batch|resize|convert","paths":["..."]}</c>.
    /// </summary>
    public string Serialize()
    {
        var paths = new JsonArray();
        foreach (var path in Paths)
        {
            paths.Add(path);
        }
        return new JsonObject
        {
            ["v"] = 1,
            ["mode"] = Mode.ToString().ToLowerInvariant(),
            ["paths"] = paths,
        }.ToJsonString();
    }

    /// <summary>
    /// Parse a secondary-launch line into a <see cref="ExternalRequest"/>, accepting both the
    /// current wrapped form and the legacy bare path-array form (read as Open); an unknown
    /// mode, a missing path array or malformed JSON returns null. Null and empty path
    /// entries are skipped.
    /// </summary>
    public static ExternalRequest? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }
        try
        {
            var node = JsonNode.Parse(line);
            if (node is JsonArray legacy)
            {
                return new ExternalRequest(ExternalMode.Open, Strings(legacy));
            }
            if (node is not JsonObject obj || obj["paths"] is not JsonArray paths)
            {
                return null;
            }
            // Ordinal match: "Batch" is unknown (null).
            var mode = obj["mode"]?.GetValue<string>() switch
            {
                "open" => ExternalMode.Open,
                "batch" => ExternalMode.Batch,
                "resize" => ExternalMode.Resize,
                "convert" => ExternalMode.Convert,
                _ => (ExternalMode?)null,
            };
            return mode is null ? null : new ExternalRequest(mode.Value, Strings(paths));
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    // Null elements are incoming external data, not a serializer contract: skip them.
    private static List<string> Strings(JsonArray arr)
    {
        var list = new List<string>();
        foreach (var item in arr)
        {
            var text = item?.GetValue<string>();
            if (text is { Length: > 0 })
            {
                list.Add(text);
            }
        }
        return list;
    }

    /// <summary>
    /// Merge a burst of pending requests for one processing turn: consecutive
    /// same-mode entries merge and paths are de-duplicated case-insensitively.
    /// </summary>
    public static IReadOnlyList<ExternalRequest> Coalesce(IEnumerable<ExternalRequest> requests)
    {
        var result = new List<ExternalRequest>();
        foreach (var request in requests)
        {
            if (result.Count > 0 && result[^1].Mode == request.Mode)
            {
                result[^1] = result[^1] with
                {
                    Paths = result[^1].Paths
                        .Concat(request.Paths)
                        .Distinct(System.StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                };
                continue;
            }
            result.Add(request with { Paths = request.Paths.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList() });
        }
        return result;
    }
}
