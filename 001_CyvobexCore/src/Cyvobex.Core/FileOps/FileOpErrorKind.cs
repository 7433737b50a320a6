namespace Cyvobex.Core.FileOps;

/// <summary>What went wrong with one item of a file operation.</summary>
public enum FileOpErrorKind
{
    /// <summary>Any other I/O failure.</summary>
    IoError,
    NotFound,
    DestinationExists,
    InvalidName,
    /// <summary>Another program holds the item (<see cref="FileOpFailure.LockedPath"/> names it).</summary>
    InUse,
    Cancelled,
    /// <summary>A folder dropped into itself or one of its subfolders.</summary>
    IntoItself,
    /// <summary>The item to be replaced could not go to the recycle bin, so nothing was replaced.</summary>
    ReplaceFailed,
    TransferFailed,
    /// <summary>Moved across drives: the copy is in place, the original could not go to the recycle bin.</summary>
    OriginalNotRecycled,
    /// <summary>Moved across drives without a recycle bin: the copy is in place, the original stayed.</summary>
    OriginalNotRemoved,
    /// <summary>Undo kept the copy because the original could not be put back.</summary>
    CopyKept,
    /// <summary>The item's drive has no recycle bin (network share, recycle bin turned off).</summary>
    RecycleBinUnavailable,
    /// <summary>The drive's recycle bin cannot take the item (too large).</summary>
    NoRecycleBinSpace,
    RecycleFailed,
    /// <summary>The item is gone but did not reach the recycle bin.</summary>
    PermanentlyDeleted,
    /// <summary>The recycle bin no longer holds the item to put back.</summary>
    MissingInRecycleBin,
}
