using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Update;

/// <summary>The outcome of downloading and verifying an update's installer.</summary>
/// <param name="InstallerPath">The verified installer; null when the download failed.</param>
/// <param name="Message">Localized text for the UI.</param>
/// <param name="LogDetail">Technical cause for the log, kept out of the UI (as in <see cref="UpdateCheckResult"/>).</param>
public sealed record UpdateDownloadResult(string? InstallerPath, LocText Message, string? LogDetail = null)
{
    public bool Succeeded => InstallerPath is not null;
}
