using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyvobex.Core.Update;

/// <summary>How an install scheduled by the previous run went, told by the version running now.</summary>
public enum PendingUpdateOutcome
{
    Success,
    Failed,
}

/// <summary>
/// An installer the program runs when it exits, written down before it exits so the next start
/// can report the outcome (<see cref="OutcomeFor"/>) and point at the installer's log.
/// </summary>
public sealed record PendingUpdate(AppVersion Version, string InstallerPath, string LogPath)
{
    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, new JsonObject
        {
            ["version"] = Version.ToString(),
            ["installerPath"] = InstallerPath,
            ["logPath"] = LogPath,
        }.ToJsonString());
    }

    /// <summary>Reads the record and deletes it, so it is reported once; null when there is none or it cannot be read.</summary>
    public static PendingUpdate? Take(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var o = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
            File.Delete(file);
            string? S(string name) => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            return AppVersion.Parse(S("version")) is { } version && S("installerPath") is { } installer && S("logPath") is { } log
                ? new PendingUpdate(version, installer, log)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Success once the running version has reached the one the installer brought.</summary>
    public PendingUpdateOutcome OutcomeFor(AppVersion? running) =>
        running >= Version ? PendingUpdateOutcome.Success : PendingUpdateOutcome.Failed;
}
