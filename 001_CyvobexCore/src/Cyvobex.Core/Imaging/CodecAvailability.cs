using Microsoft.Win32;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// Whether a Microsoft Store codec extension is installed for the current user, read from the AppX
/// package repository in the registry (each installed package has a key named by its full name).
/// </summary>
public static class CodecAvailability
{
    private const string PackagesKey =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>The package name prefix of each extension; HEVC has a paid and a device-maker package.</summary>
    private static string Prefix(StoreExtension extension) => extension switch
    {
        StoreExtension.Heif => "Microsoft.HEIFImageExtension_",
        StoreExtension.Hevc => "Microsoft.HEVCVideoExtension",
        StoreExtension.Av1 => "Microsoft.AV1VideoExtension_",
        StoreExtension.Webp => "Microsoft.WebpImageExtension_",
        _ => "Microsoft.RawImageExtension_",
    };

    /// <summary>True when a package of <paramref name="extension"/> is installed; false when none is or the registry cannot be read.</summary>
    public static bool IsInstalled(StoreExtension extension)
    {
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
            var prefix = Prefix(extension);
            return packages?.GetSubKeyNames().Any(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) == true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException
                                       or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
