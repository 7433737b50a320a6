namespace Cyvobex.Core.About;

/// <summary>The version the program shows and sends.</summary>
public static class AppVersionText
{
    /// <summary>
    /// The assembly's informational version without the build metadata the SDK appends
    /// (<c>0.84.2+5fc8e70…</c> → <c>0.84.2</c>); null when there is none.
    /// </summary>
    public static string? FromInformational(string? informational)
    {
        var version = informational?.Split('+', 2)[0].Trim();
        return string.IsNullOrEmpty(version) ? null : version;
    }
}
