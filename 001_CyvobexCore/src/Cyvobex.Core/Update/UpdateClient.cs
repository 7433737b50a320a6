/*
 * Fetches and checks the update feed, then downloads and verifies the installer it offers.
 * CheckAsync GETs the feed, turns its JSON into an UpdateFeed through Parse and compares the
 * feed's version with the running one. The UpdateFeed in an Available result is what DownloadAsync
 * then takes. DownloadAsync streams the installer into a ".part" file, checks it with
 * UpdateSignature against the public key, and gives it its real name only once the signed comment
 * matches. HTTP, IO and parse failures come back as results with a log detail; only a cancel
 * through the caller's token is thrown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Cyvobex.Core.About;
using Cyvobex.Core.Localization;

namespace Cyvobex.Core.Update;

/// <summary>
/// Reads the update feed and downloads the installer it offers, verified with <see cref="UpdateSignature"/>
/// against the update public key. Problems come back as results; only cancellation throws.
/// </summary>
public sealed class UpdateClient(HttpClient http, Uri feedUrl, byte[] publicKey)
{
    /// <summary>Reads the feed: Available when it offers a version above <paramref name="current"/>.</summary>
    public async Task<UpdateCheckResult> CheckAsync(AppVersion current, CancellationToken ct = default)
    {
        // Assigned inside the try and read after it, so it is declared outside.
        UpdateFeed? feed;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, feedUrl).WithUserAgent();
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status becomes a Problem whose detail is the numeric code, for example
            // "HTTP 404".
            if (!response.IsSuccessStatusCode) return Problem($"HTTP {(int)response.StatusCode}");
            // Parse throws JsonException on malformed text, which the filter below catches. It
            // returns null when a required field is missing.
            feed = Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The filter treats an OperationCanceledException whose token was not cancelled (such
            // as an HttpClient timeout) as a Problem. A cancel through ct passes the filter by and
            // is thrown.
            return Problem($"{ex.GetType().Name}: {ex.Message}");
        }

        if (feed is null) return Problem("feed lacks a version, url or signature");
        // The comparison is strict, so a feed offering the running version is UpToDate. The feed
        // is still passed along in that case.
        return feed.Version > current
            ? new UpdateCheckResult(UpdateCheckKind.Available, feed, LocText.Lf("有新版本 v{0}。", feed.Version))
            : new UpdateCheckResult(UpdateCheckKind.UpToDate, feed, LocText.L("已是最新版本。"));

        // A Problem carries no feed. The detail is technical text for the log, separate from the
        // localized message.
        static UpdateCheckResult Problem(string detail) =>
            new(UpdateCheckKind.Problem, null, LocText.L("检查更新失败，请稍后再试。"), detail);
    }

    /// <summary>
    /// Downloads the feed's installer into <paramref name="dir"/> and keeps it only when its signature verifies
    /// and the signed trusted comment names this file and version.
    /// </summary>
    public async Task<UpdateDownloadResult> DownloadAsync(UpdateFeed feed, string dir,
        IProgress<(long received, long total)>? progress, CancellationToken ct)
    {
        // Declared before the try so both catch handlers can remove a partly written download.
        string part = "";
        try
        {
            // The local name is the last segment of the URL's path; for example, "/dl/Setup.exe"
            // gives "Setup.exe". The signed "file" field must equal this name.
            var name = Path.GetFileName(new Uri(feed.Url).LocalPath);
            var path = Path.Combine(dir, name);
            // Bytes are written under the ".part" name. The final name is written only by the move
            // that follows a passed verification.
            part = path + ".part";
            Directory.CreateDirectory(dir);
            // The request is sent with ResponseHeadersRead, so the body is read as a stream in
            // chunks rather than buffered whole before the loop.
            using (var request = new HttpRequestMessage(HttpMethod.Get, feed.Url).WithUserAgent())
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    return new UpdateDownloadResult(null, LocText.L("下载更新失败，请稍后再试。"), $"HTTP {(int)response.StatusCode}");
                // Without a Content-Length header the total is 0, and progress reports then carry
                // 0 as the total.
                long total = response.Content.Headers.ContentLength ?? 0, received = 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // File.Create truncates any .part file left from an earlier attempt.
                await using var target = File.Create(part);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // received is advanced inside the call, so each report holds the running
                    // count. For example, reads of 81920 and then 1000 bytes report 81920 and then
                    // 82920.
                    progress?.Report((received += read, total));
                }
            }

            // Verification runs after the using block has disposed the target stream, so the file
            // is complete and closed before it is read.
            var fields = UpdateSignature.Verify(part, feed.Signature, publicKey, out var reason);
            // The signature alone is not enough: the signed version and file name must also match
            // this feed. An installer validly signed for another release or name is therefore
            // rejected.
            if (fields is null || fields.GetValueOrDefault("version") != feed.Version.ToString() || fields.GetValueOrDefault("file") != name)
            {
                File.Delete(part);
                return new UpdateDownloadResult(null, LocText.L("下载的安装包没有通过签名校验，已删除。"),
                    fields is null ? reason : "the signed comment names another file or version");
            }
            // overwrite replaces an earlier download of the same name.
            File.Move(part, path, overwrite: true);
            return new UpdateDownloadResult(path, LocText.Lf("v{0} 已下载。", feed.Version));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (File.Exists(part)) File.Delete(part);
            // The partial file is removed before the cancellation is rethrown.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                   or UriFormatException or OperationCanceledException)
        {
            // A cancellation reaches this handler only when ct was not cancelled, because the
            // handler above takes those.
            if (File.Exists(part)) File.Delete(part);
            return new UpdateDownloadResult(null, LocText.L("下载更新失败，请稍后再试。"), $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// A JSON root that is not an object leaves o null, so every field reads as null and no feed is
    /// produced.
    /// </summary>
    private static UpdateFeed? Parse(string json)
    {
        var o = JsonNode.Parse(json) as JsonObject;
        string? S(string name) => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        // version, url and signature are required. notes and published may be null.
        return AppVersion.Parse(S("version")) is { } version && S("url") is { } url && S("signature") is { } signature
            ? new UpdateFeed(version, url, signature, S("notes"), S("published"))
            : null;
    }
}
