namespace Cyvobex.Core.Rename;

/// <summary>The state of one row of a <see cref="RenamePlan"/>.</summary>
public enum RenameStatus
{
    /// <summary>Will be renamed.</summary>
    Rename,

    /// <summary>The rules leave the name as it is.</summary>
    Unchanged,

    /// <summary>Not included (unchecked, or a file/folder the rules leave out).</summary>
    Skipped,

    /// <summary>The new name is not a valid file name.</summary>
    Invalid,

    /// <summary>The new name could not be worked out.</summary>
    Error,

    /// <summary>Several items of this batch would get the same name.</summary>
    ConflictInBatch,

    /// <summary>Another item already on disk has the new name.</summary>
    ConflictOnDisk,

    /// <summary>The source is gone.</summary>
    SourceMissing,

    /// <summary>The source cannot be renamed with the user's rights.</summary>
    AccessDenied,
}

/// <summary>Which part of the name the rules act on.</summary>
public enum RenameScope
{
    All,
    NameOnly,
    ExtensionOnly,
}

/// <summary>The case change applied after find/replace.</summary>
public enum RenameCase
{
    None,
    Lower,
    Upper,
    Sentence,
    TitleCase,
}

/// <summary>Which time the template's date tokens take.</summary>
public enum RenameDateSource
{
    Taken,
    Modified,
    Created,
}
