namespace Cyvobex.Core.Data;

/// <summary>Why the database file could not be opened (the program then runs on an in-memory database).</summary>
public enum DatabaseOpenErrorKind
{
    /// <summary>No cause could be told apart.</summary>
    Unknown,
    /// <summary>Another process holds the file (busy, locked, sharing violation).</summary>
    InUse,
    AccessDenied,
    /// <summary>The file or its medium is read-only.</summary>
    ReadOnly,
    DiskFull,
    PathIsDirectory,
    /// <summary>The file is damaged and could not be renamed out of the way.</summary>
    DamagedNotSetAside,
}
