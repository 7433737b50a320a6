using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Cyvobex.Core.Scanning;

namespace Cyvobex.Core.Imaging;

/// <summary>
/// Orchestrates thumbnails for the grids. The ladder, in order: our disk cache -> Shell's cache ->
/// an embedded or system thumbnail -> the full decode -> an icon.
///
/// <para>The full-decode rung is taken <b>before</b> asking Shell for the same item's icon, so an
/// image gets its actual picture instead of a generic placeholder.</para>
/// </summary>
public sealed class ThumbnailService : IDisposable
{
    private readonly ThumbnailServiceOptions options;
    private readonly IShellImageSource shell;
    private readonly ThumbnailDiskCache? disk;
    private readonly StaWorkerPool pool;
    private readonly StaWorkerPool slowPool;

    public ThumbnailService(ThumbnailServiceOptions options, IShellImageSource? shell = null)
    {
        this.options = options;
        this.shell = shell ?? ShellImages.Instance;
        disk = options.CacheDirectory is { } directory
            ? new ThumbnailDiskCache(directory, options.JpegQuality)
            : null;
        pool = new StaWorkerPool(options.MaxConcurrency, "Cyvobex thumbnail");
        slowPool = new StaWorkerPool(options.SlowDecodeConcurrency, "Cyvobex thumbnail (slow)");
    }

    /// <summary>The disk cache, if thumbnailing was configured with one.</summary>
    public ThumbnailDiskCache? DiskCache => disk;

    public Task<ThumbnailResult> GetAsync(FileEntry entry, int size, CancellationToken cancellationToken = default) =>
        GetAsync(ThumbnailRequest.For(entry, size), cancellationToken);

    public Task<ThumbnailResult> GetAsync(string path, int size, CancellationToken cancellationToken = default) =>
        GetAsync(new ThumbnailRequest(path, size, null, null, null), cancellationToken);

    public async Task<ThumbnailResult> GetAsync(ThumbnailRequest request, CancellationToken cancellationToken = default)
    {
        if (request.Size <= 0) throw new ArgumentOutOfRangeException(nameof(request), "Size must be positive");
        var first = await pool.Run(() => FirstStage(request, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
        return first.Result ?? await slowPool.Run(
            () => DecodeStage(first.Path, request.Size, first.CacheKey, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Every step that is a cache read, an extractor, or an icon. Bounded by
    /// <see cref="StaWorkerPool"/> at the caller.</summary>
    private Stage FirstStage(ThumbnailRequest req, CancellationToken ct)
    {
        var path = req.Path;
        var modified = req.ModifiedUtc;
        var attributes = req.Attributes;
        if (modified is null || attributes is null)
        {
            var entry = FolderScanner.Entry(path);
            if (entry is null)
            {
                return new Stage(new ThumbnailResult(null, ThumbnailSource.None,
                    ImageDecodeError.Simple(ImageDecodeErrorKind.NotFound, ImageContainer.Unknown, path)), path, null);
            }
            modified ??= entry.ModifiedUtc;
            attributes ??= entry.Attributes;
        }
        var kind = req.Kind
            ?? ((attributes.Value & FileAttributes.Directory) != 0
                ? MediaKind.Other
                : MediaTypes.KindOf(Path.GetExtension(path)));
        var cloud = CloudFiles.IsCloudOnly(attributes.Value);
        var size = req.Size;

        string? key = null;
        if (kind == MediaKind.Image && disk is not null)
        {
            key = ThumbnailDiskCache.Key(path, size, modified.Value);
            if (disk.TryLoad(key) is { } cached) return Result(cached, ThumbnailSource.DiskCache);
        }
        ct.ThrowIfCancellationRequested();

        // Explorer's cached thumbnail, cheap, and can come back for a file we cannot decode at all.
        if (options.UseSystemCache)
        {
            var cached = shell.FromSystemCache(path, size);
            if (cached is not null) return Result(cached, ThumbnailSource.SystemCache);
        }
        ct.ThrowIfCancellationRequested();

        if (cloud)
        {
            // Reading a cloud-only placeholder either downloads it or fails. Show Shell's own
            // icon instead.
            return Result(shell.Icon(path, size), ThumbnailSource.SystemIcon,
                ImageDecodeError.Simple(ImageDecodeErrorKind.CloudOnly, ImageContainer.Unknown, "cloud-only placeholder"));
        }

        if (kind != MediaKind.Image)
        {
            if (shell.Thumbnail(path, size) is { } native)
            {
                return Result(native, ThumbnailSource.SystemThumbnail);
            }
            ct.ThrowIfCancellationRequested();

            if (kind == MediaKind.Video && options.ExternalProvider?.Invoke(path, size, ct) is { } external)
            {
                return Result(external, ThumbnailSource.External);
            }
            ct.ThrowIfCancellationRequested();
            return Result(shell.Icon(path, size), ThumbnailSource.SystemIcon);
        }

        // An image. An embedded thumbnail is preferred whenever it is big enough for the ask.
        var embedded = WicImageDecoder.ReadEmbeddedThumbnail(path, size, out var headerForContainer);
        if (embedded is not null && Math.Max(embedded.PixelWidth, embedded.PixelHeight) >= size * options.EmbeddedThumbnailMinRatio)
        {
            if (key is not null) disk!.Save(key, embedded);
            return Result(embedded, ThumbnailSource.Embedded);
        }
        ct.ThrowIfCancellationRequested();

        var container = headerForContainer?.Container ?? SafeSniff(path);
        if (container is ImageContainer.Heif or ImageContainer.Avif or ImageContainer.Raw)
        {
            // These formats are left to the slow pool.
            return new Stage(null, path, key);
        }
        return new Stage(DecodeStage(path, size, key, ct), path, key);

        Stage Result(BitmapSource? image, ThumbnailSource source, ImageDecodeError? error = null) =>
            new(new ThumbnailResult(image, image is null ? ThumbnailSource.None : source, error), path, key);
    }

    /// <summary>The full decode via WIC, then Shell's icon as the fallback.</summary>
    private ThumbnailResult DecodeStage(string path, int size, string? key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var decoded = WicImageDecoder.DecodeUnchecked(path, DecodeOptions.LongEdge(size), ct);
        if (decoded.Image is { } picture)
        {
            if (key is not null) disk!.Save(key, picture);
            return new ThumbnailResult(picture, ThumbnailSource.Decoded, null);
        }
        // Nothing decoded: nothing is cached, and the icon stands in.
        var icon = shell.Icon(path, size);
        return new ThumbnailResult(icon, icon is null ? ThumbnailSource.None : ThumbnailSource.SystemIcon, decoded.Error);
    }

    private static ImageContainer SafeSniff(string path)
    {
        try { return ImageFormatProbe.Sniff(path); } catch { return ImageContainer.Unknown; }
    }

    public void Dispose()
    {
        pool.Dispose();
        slowPool.Dispose();
    }

    /// <summary>The value of <see cref="StaWorkerPool.Run{T}"/>. <paramref name="Result"/> is null
    /// exactly when the caller must go decode at <paramref name="Path"/> in the slow pool.</summary>
    private readonly record struct Stage(ThumbnailResult? Result, string Path, string? CacheKey);
}
