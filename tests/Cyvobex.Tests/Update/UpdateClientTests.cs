/*
 * Each test gets its own temporary folder holding a 300,000-byte installer, a server script
 * serving that folder as version 1.3.0, and an UpdateClient built from the two space-separated
 * values the script prints first. The tests check the version comparison, a full download with
 * progress reports, and the refusal of an installer changed after its feed was read. Dispose stops
 * the server before deleting the folder it serves.
 */
using Cyvobex.Core.Update;

namespace Cyvobex.Tests.Update;

public sealed class UpdateClientTests : IDisposable
{
    private const string Installer = "Cyvobex-Setup-1.3.0.exe";
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-update-").FullName;
    private readonly StandIn server;
    private readonly UpdateClient client;

    public UpdateClientTests()
    {
        // Casting i to byte wraps at 256, so the content cycles 0 to 255, and 300,000 is the total
        // the progress must reach.
        File.WriteAllBytes(Path.Combine(dir, Installer), Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        server = new StandIn("update_server.py", dir, "1.3.0", Installer);
        // The first part is the server's base address; the second is base64 and is decoded into
        // the client's third argument.
        var parts = server.Line.Split(' ');
        client = new UpdateClient(new HttpClient(), new Uri(parts[0]), Convert.FromBase64String(parts[1]));
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task TheSameVersionIsUpToDate()
    {
        var result = await client.CheckAsync(new AppVersion(1, 3, 0));
        Assert.Equal(UpdateCheckKind.UpToDate, result.Kind);
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedAndVerified()
    {
        var check = await client.CheckAsync(new AppVersion(1, 2, 9));
        Assert.Equal(UpdateCheckKind.Available, check.Kind);
        Assert.Equal(new AppVersion(1, 3, 0), check.Feed!.Version);

        long reported = 0;
        var download = await client.DownloadAsync(check.Feed, Path.Combine(dir, "updates"), new SyncProgress<(long received, long total)>(p => reported = p.received), CancellationToken.None);

        Assert.True(download.Succeeded, download.LogDetail);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, Installer)), File.ReadAllBytes(download.InstallerPath!));
        // The last report must carry the full file length, which shows progress ran to the end.
        Assert.Equal(300_000, reported);
    }

    [Fact]
    public async Task ATamperedInstallerIsRefusedAndDeleted()
    {
        var check = await client.CheckAsync(new AppVersion(1, 2, 9));
        // OpenWrite does not truncate, so only byte 0 changes, from 0 to 0xFF, and the length
        // stays 300,000; the feed was read before this change.
        using (var file = File.OpenWrite(Path.Combine(dir, Installer))) file.WriteByte(0xFF);

        var download = await client.DownloadAsync(check.Feed!, Path.Combine(dir, "updates"), null, CancellationToken.None);

        Assert.False(download.Succeeded);
        Assert.Equal("file signature mismatch", download.LogDetail);
        // The updates folder exists but is empty, so the refused download was deleted.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "updates")));
    }
}
