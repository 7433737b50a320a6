namespace Cyvobex.Core.Video;

public sealed record FfmpegPaths(string FfmpegExe, string FfprobeExe)
{
    public string Directory => Path.GetDirectoryName(FfmpegExe)!;

    public static FfmpegPaths FromDirectory(string dir) =>
        new(Path.Combine(dir, "ffmpeg.exe"), Path.Combine(dir, "ffprobe.exe"));

    public static FfmpegPaths? Locate(string baseDirectory)
    {
        // beside the app (what release zips ship as)
        var beside = Path.Combine(baseDirectory, "ffmpeg");
        if (File.Exists(Path.Combine(beside, "ffmpeg.exe")))
            return FromDirectory(beside);

        // monorepo checkout: third_party/ffmpeg-<ver>-.../bin somewhere above
        for (var dir = new DirectoryInfo(baseDirectory); dir != null; dir = dir.Parent)
        {
            var thirdParty = Path.Combine(dir.FullName, "third_party");
            // The loop uses continue rather than break, so the search keeps climbing to the root.
            if (!System.IO.Directory.Exists(thirdParty)) continue;

            // The first matching folder returned by the enumeration that contains bin/ffmpeg.exe
            // wins.
            var bin = System.IO.Directory.GetDirectories(thirdParty, "ffmpeg-*")
                .Select(d => Path.Combine(d, "bin"))
                .FirstOrDefault(b => File.Exists(Path.Combine(b, "ffmpeg.exe")));
            if (bin != null)
                return FromDirectory(bin);
        }

        return null;
    }
}
