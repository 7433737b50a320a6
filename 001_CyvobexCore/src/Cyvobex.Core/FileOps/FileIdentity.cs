/*
 * Round-trips a volume serial and file ID through a colon-separated hex string that TryParse reads
 * back from ToString.
 */
using System;
using System.Globalization;

namespace Cyvobex.Core.FileOps;

/// <summary>NTFS 文件身份：卷序列号 + 文件 ID。文本形式为 "卷序列号(X16):文件ID(N)"。</summary>
public readonly record struct FileIdentity(ulong VolumeSerialNumber, Guid FileId)
{
    /// <summary>
    /// Neither hex field can contain a colon, so the single separator splits cleanly.
    /// </summary>
    public override string ToString() => $"{VolumeSerialNumber:X16}:{FileId:N}";

    /// <summary>解析 <see cref="ToString"/> 的文本形式；格式不符返回 false。</summary>
    public static bool TryParse(string? text, out FileIdentity identity)
    {
        identity = default;
        if (text is null) return false;
        var parts = text.Split(':');
        // Exactly one colon is allowed, the serial must be bare hex with no prefix, and the GUID
        // must be 32 digits without hyphens.
        if (parts.Length != 2
            || !ulong.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var volumeSerial)
            || !Guid.TryParseExact(parts[1], "N", out var fileId))
        {
            return false;
        }
        identity = new FileIdentity(volumeSerial, fileId);
        return true;
    }
}
