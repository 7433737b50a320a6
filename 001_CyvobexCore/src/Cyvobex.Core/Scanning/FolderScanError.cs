/*
 * Pairs a scan failure's category with the caught exception's message.
 */
namespace Cyvobex.Core.Scanning;

public sealed record FolderScanError(FolderScanErrorKind Kind, string Message);
