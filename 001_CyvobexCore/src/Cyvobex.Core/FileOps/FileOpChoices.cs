namespace Cyvobex.Core.FileOps;

/// <summary>The answer to a name conflict when moving or copying.</summary>
public enum ConflictChoice
{
    /// <summary>The incoming item gets the next free name, "name (2)".</summary>
    KeepBoth,
    Skip,
    /// <summary>The existing item goes to the recycle bin first.</summary>
    Replace,
}

/// <summary>How a move across drives takes the original off a drive without a recycle bin.</summary>
public enum NoRecycleMoveMode
{
    /// <summary>Delete the original once the copy checks out.</summary>
    DeleteOriginal,
    /// <summary>Back the original up into this computer's recycle bin, then delete it.</summary>
    BackupToLocalRecycleBin,
}

/// <summary>How to delete items whose drive has no recycle bin.</summary>
public enum NoRecycleDeleteChoice
{
    /// <summary>Copy into this computer's recycle bin, then delete the original (undoable).</summary>
    BackupToLocalRecycle,
    /// <summary>Delete for good.</summary>
    DeletePermanently,
}

/// <summary>Why items are about to go to the recycle bin, for the confirmation's wording.</summary>
public enum RecycleConfirmReason
{
    Delete,
    /// <summary>Undoing a copy recycles the copies.</summary>
    UndoCopy,
    /// <summary>Undoing a move across drives recycles the copies at the target.</summary>
    UndoMove,
    UndoCreateFolder,
    RedoDelete,
}

/// <summary>The verdict of <see cref="FileOperations.CheckNewName"/>.</summary>
public enum NameCheckKind
{
    Ok,
    Unchanged,
    Invalid,
    /// <summary>Valid, but the extension changes: ask first.</summary>
    ExtensionChanged,
}
