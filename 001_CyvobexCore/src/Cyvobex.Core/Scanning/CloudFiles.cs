namespace Cyvobex.Core.Scanning;

/// <summary>Detects cloud-storage placeholder files that are not materialized on disk.</summary>
public static class CloudFiles
{
    // winbase.h FILE_ATTRIBUTE_RECALL_ON_OPEN / FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// True when the attributes mark a cloud (online-only) placeholder: a reparse point or an entry
    /// whose content must be recalled from the sync provider (OneDrive/Dropbox/Google Drive).
    /// </summary>
    public static bool IsCloudOnly(FileAttributes attributes) =>
        (attributes & (FileAttributes.ReparsePoint | RecallOnOpen | RecallOnDataAccess)) != 0;
}
