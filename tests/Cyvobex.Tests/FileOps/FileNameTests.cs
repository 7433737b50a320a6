/*
 * Checks two checks in FileOperations. ValidateName returns null for an acceptable name and a
 * message otherwise. CheckNewName sorts a rename of an existing file or folder into unchanged,
 * invalid, extension changed or ok, and carries a message for the cases that need one.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Tests.FileOps;

public sealed class FileNameTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-names-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public void ValidateNameRejectsWhatWindowsCannotStore()
    {
        Assert.Null(FileOperations.ValidateName("Trip 2024.jpg"));
        // COM10 passes while con.txt and LPT1 fail, so only the reserved device names are refused,
        // in any case and with or without an extension.
        Assert.Null(FileOperations.ValidateName("COM10.txt"));
        Assert.NotNull(FileOperations.ValidateName("  "));
        Assert.NotNull(FileOperations.ValidateName("a?b.jpg"));
        Assert.NotNull(FileOperations.ValidateName("a\tb.jpg"));
        // A name that ends in a dot or a space is refused.
        Assert.NotNull(FileOperations.ValidateName("photo."));
        Assert.NotNull(FileOperations.ValidateName("photo "));
        Assert.NotNull(FileOperations.ValidateName("con.txt"));
        Assert.NotNull(FileOperations.ValidateName("LPT1"));
        // 256 characters is one over Windows' limit of 255 for a name.
        Assert.NotNull(FileOperations.ValidateName(new string('a', 256)));
    }

    [Fact]
    public void CheckNewNameAsksBeforeAFileChangesItsExtension()
    {
        string file = Path.Combine(dir, "a.jpg");
        File.WriteAllText(file, "x");
        string folder = Directory.CreateDirectory(Path.Combine(dir, "trip.2023")).FullName;

        Assert.Equal(NameCheckKind.Unchanged, FileOperations.CheckNewName(file, "a.jpg").Kind);
        NameCheck invalid = FileOperations.CheckNewName(file, "a|b.jpg");
        Assert.Equal(NameCheckKind.Invalid, invalid.Kind);
        Assert.False(string.IsNullOrEmpty(invalid.Message));
        NameCheck extension = FileOperations.CheckNewName(file, "a.png");
        Assert.Equal(NameCheckKind.ExtensionChanged, extension.Kind);
        Assert.Contains(".png", extension.Message);
        // A change only in the case of the extension is not an extension change. For a folder, the
        // part after the dot is not treated as an extension at all.
        Assert.Equal(NameCheckKind.Ok, FileOperations.CheckNewName(file, "b.JPG").Kind);
        Assert.Equal(NameCheckKind.Ok, FileOperations.CheckNewName(folder, "trip.2024").Kind);
    }
}
