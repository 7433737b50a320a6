namespace Cyvobex.Core.Scanning;

/// <summary>Why a folder could not be listed.</summary>
public enum FolderScanErrorKind
{
    NotFound,
    AccessDenied,
    IoError,
}
