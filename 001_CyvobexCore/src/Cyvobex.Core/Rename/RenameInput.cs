/*
 * Builds the rename input for one path by reading its folder flag and timestamps from disk, using
 * DateTime.MinValue for times that cannot be read.
 */
using System;
using System.IO;

namespace Cyvobex.Core.Rename;

/// <summary>
/// 批量改名的输入。
/// </summary>
/// <param name="Path">完整路径，就是要拿来改名的旧路径。</param>
/// <param name="IsFolder">是不是文件夹；文件夹没有扩展名，不能按最后一个 "." 拆。</param>
/// <param name="Modified">最后修改时间。也是拍摄时间取不到时退回去用的时间。</param>
/// <param name="Created">文件创建时间。</param>
/// <param name="Checked">用户有没有勾选这一项。</param>
public sealed record RenameInput(string Path, bool IsFolder, DateTime Modified, DateTime Created, bool Checked = true)
{
    /// <summary>
    /// 读文件的真实时间。读不到（文件正好被删了、网络盘断了）就用 <see cref="DateTime.MinValue"/>：
    /// 取到 0001-01-01 比抛异常让整批改名跑不完更好。
    /// </summary>
    public static RenameInput FromDisk(string path, bool? isFolder = null, bool isChecked = true)
    {
        // An explicit isFolder wins; otherwise any path that is not an existing directory,
        // including a missing one, is treated as a file.
        bool folder = isFolder ?? Directory.Exists(path);
        DateTime modified = DateTime.MinValue;
        DateTime created = DateTime.MinValue;
        try
        {
            FileSystemInfo info = folder ? new DirectoryInfo(path) : new FileInfo(path);
            // Skipped for a missing path, so both times stay at MinValue.
            if (info.Exists)
            {
                modified = info.LastWriteTime;
                created = info.CreationTime;
            }
        }
        catch (Exception)
        {
        }

        return new RenameInput(path, folder, modified, created, isChecked);
    }
}
