namespace Cyvobex.Core.Browsing;
 
/// <summary>
/// One breadcrumb bar entry. <see cref="Path"/> always ends where the entry points ("C:\", "C:\Photos").
/// </summary>
public sealed record BreadcrumbSegment(string Name, string Path);

/// <summary>
/// Splitting the bar itself — the segments a breadcrumb bar lays down, computed here so the bar and
/// any "jump to ancestor" decision agree on every path; Windows drives included.
/// </summary>
public static class Breadcrumbs
{
    /// <summary>
    /// Path split into ordered segments, the volume root first: drive letters as volume entries;
    /// UNC paths kept whole through the <c>\\server\share</c> segment; forward slashes are normalised
    /// to backslashes first. Any other path comes back as a single segment.
    /// </summary>
    public static IReadOnlyList<BreadcrumbSegment> Split(string fullPath)
    {
        var segments = new List<BreadcrumbSegment>();
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return segments;
        }

        // Normalised first so "C:/Photos" and "C:\Photos" yield identical segments.
        string p = fullPath.Replace('/', '\\');
        string volume;
        string[] parts;
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
        {
            parts = p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return segments;
            }

            // A bare "\\srv" becomes the whole volume, while "\\srv\pub\a" gives the volume
            // "\\srv\pub" followed by "a".
            volume = parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : @"\\" + parts[0];
            segments.Add(new(volume, volume));
            parts = parts.Skip(2).ToArray();
        }
        else if (p.Length >= 2 && p[1] == ':')
        {
            // Drive letters are upper-cased, and the root entry's Path carries the trailing
            // backslash, so "c:\x" starts with ("C:", "C:\").
            volume = p[..2].ToUpperInvariant();
            segments.Add(new(volume, volume + @"\"));
            string rest = p.Length > 3 ? p[3..] : "";
            parts = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        }
        else
        {
            return [new(p, p)];
        }

        // Trimmed so the drive root "C:\" builds "C:\Photos" rather than a doubled separator.
        string acc = segments[0].Path.TrimEnd('\\');
        foreach (string part in parts)
        {
            acc += @"\" + part;
            segments.Add(new(part, acc));
        }

        return segments;
    }

    /// <summary>The path one segment above <paramref name="fullPath"/>, or <c>null</c> at a volume root.</summary>
    public static string? Parent(string fullPath)
    {
        IReadOnlyList<BreadcrumbSegment> segments = Split(fullPath);
        // The parent of "C:\Photos" is "C:\". A lone root or a single-segment path gives null.
        return segments.Count < 2 ? null : segments[^2].Path;
    }
}
