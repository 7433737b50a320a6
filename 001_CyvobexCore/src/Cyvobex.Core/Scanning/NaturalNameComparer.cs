using System.Runtime.InteropServices;

namespace Cyvobex.Core.Scanning;

/// <summary>
/// Orders names the way Windows Explorer does: numeric runs compare by value, case-insensitively.
/// P1.jpg, P2.jpg, P10.jpg — not the ordinal P1.jpg, P10.jpg, P2.jpg. Uses StrCmpLogicalW from shlwapi.
/// </summary>
public sealed class NaturalNameComparer : IComparer<FileEntry>, IComparer<string>
{
    public static NaturalNameComparer Instance { get; } = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string psz1, string psz2);

    public int Compare(FileEntry? x, FileEntry? y) => Compare(x?.Name, y?.Name);

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        return StrCmpLogicalW(x, y);
    }
}
