namespace Cyvobex.Core.Update;

/// <summary>The release the update feed offers.</summary>
/// <param name="Url">Where the installer is downloaded from.</param>
/// <param name="Signature">The installer's minisign signature file, base64 (see <see cref="UpdateSignature.Verify"/>).</param>
/// <param name="Notes">Release notes shown with the offer.</param>
/// <param name="Published">Release date as the feed writes it.</param>
public sealed record UpdateFeed(AppVersion Version, string Url, string Signature, string? Notes = null, string? Published = null);
