/*
 * Turns a list of image files into new outputs. Names and folders for every item are planned
 * first. Workers then claim items by index and either copy each file as is or decode it, resize
 * it, apply adjustments and a watermark, and export it. The workers share a claim counter, a
 * completed counter, the results array and a cancelled flag. A failing item becomes an error
 * result, and the rest of the batch carries on.
 */
using Cyvobex.Core.Editing;
using Cyvobex.Core.FileOps;
using Cyvobex.Core.Localization;
using Cyvobex.Core.Scanning;
using SkiaSharp;

namespace Cyvobex.Core.Batch;

/// <summary>批量处理 UI 无关核心。
/// 原图不动：调整 → 水印 → 导出；输出到原图旁（「替换」覆盖、
/// 批次内同名追加 ` (n)`）或自定义文件夹（冲突另取可用名）。一张失败不拖垮整批。
/// 每步渲染后立即释放上一步的 `SKBitmap`，默认并发 2~4。
/// </summary>
public static class BatchProcessor
{
    /// <summary>
    /// Caps the scale factor in TargetSize: a computed factor of 5 becomes 3, and Clamped is
    /// reported as true.
    /// </summary>
    private const double MaxUpscale = 3.0;
    /// <summary>
    /// Entries have no leading dot and are matched case-insensitively. When no output format is
    /// set, a file outside this set is copied rather than rendered.
    /// </summary>
    private static readonly HashSet<string> ReencodableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic", "heif", "webp", "tiff", "tif", "bmp",
    };

    /// <summary>
    /// The leading dot is trimmed, so "photo.JPG" matches "jpg". A file with no extension yields an
    /// empty string and returns false.
    /// </summary>
    public static bool CanReencode(string path) =>
        ReencodableExtensions.Contains(Path.GetExtension(path).TrimStart('.'));

    public sealed record Plan(string SourcePath, string Folder, string OutputName, bool IsReplace)
    {
        /// <summary>
        /// When IsReplace is true, Finish sends the plan through OriginalReplacer.Replace and never
        /// uses this path.
        /// </summary>
        public string OutputPath => Path.Combine(Folder, OutputName);
    }

    /// <summary>计算每项的输出位置。
    /// 替换：批次内同名追加 ` (n)`；自定义：冲突时另取可用名，
    /// <paramref name="exists"/> 可注入存在性探针以便同批次内查重。</summary>
    public static IReadOnlyList<Plan> PlanOutputs(
        IReadOnlyList<string> sources, BatchSettings settings, Func<string, bool>? exists = null)
    {
        // Maps each folder, compared case-insensitively, to the lowercased names already claimed
        // in this batch. This stops two sources from planning the same output name.
        var taken = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var plans = new List<Plan>(sources.Count);
        for (var i = 0; i < sources.Count; i++)
        {
            var s = sources[i];
            var folder = settings.Destination != BatchDestination.CustomFolder
                ? Path.GetDirectoryName(s)!
                : settings.OutputFolder ?? throw new InvalidOperationException("no output folder");
            if (!taken.TryGetValue(folder, out var inFolder))
                taken[folder] = inFolder = [];
            var oldExt = Path.GetExtension(s).TrimStart('.');
            // The extension comes from the chosen format if one is set, otherwise from the source.
            // An extensionless source falls back to "jpg".
            var ext = settings.Format is { } fmt ? ImageExporter.Extension(fmt)
                : oldExt.Length > 0 ? oldExt : "jpg";
            // Rename numbers follow the source order: the fifth source gets RenameStartNumber + 4.
            var stem = settings.RenameEnabled
                ? settings.RenamePrefix + BatchSettings.FormatNumber(settings.RenameStartNumber + i, settings.RenameDigits)
                : Path.GetFileNameWithoutExtension(s);
            string name;
            if (settings.IsReplacing)
            {
                name = stem + "." + ext;
                var n = 1;
                // Only names claimed within this batch are checked here. If "a.jpg" is taken, the
                // loop yields "a (1).jpg", then "a (2).jpg", and so on.
                while (inFolder.Contains(name.ToLowerInvariant()))
                {
                    name = $"{stem} ({n}).{ext}";
                    n++;
                }
                inFolder.Add(name.ToLowerInvariant());
            }
            else
            {
                // Passes along the in-batch set and the optional probe, so outputs in the same
                // folder within one batch do not collide.
                name = OriginalReplacer.AvailableName(stem, ext, folder, inFolder, exists);
            }
            plans.Add(new Plan(s, folder, name, settings.IsReplacing));
        }
        return plans;
    }

    /// <summary>按尺寸规则算目标尺寸；返回 null = 不缩放（100%、原始、规则无效）。
    /// 放大倍数限制在 3 倍。</summary>
    public static (int Width, int Height, bool Clamped)? TargetSize(int width, int height, BatchSettings settings)
    {
        // Null means no resize. That covers no resize mode, a non-positive value, or a degenerate
        // source size.
        if (settings.ResizeMode == BatchResizeMode.None || settings.ResizeValue <= 0 || width <= 0 || height <= 0)
            return null;
        // With an odd number of quarter turns, a 4000×3000 source is sized as 3000×4000. This
        // makes Width and Height mean the output's width and height.
        if (settings.IsAdjusting && settings.Adjustments.NormalizedQuarterTurns % 2 == 1)
            (width, height) = (height, width); // 按输出朝向算
        double longEdge = Math.Max(width, height);
        // For example, LongEdge 2000 on 4000×3000 gives 0.5, so the result is 2000×1500. The
        // fallback branch treats the value as a percentage, so 50 gives 0.5.
        var factor = settings.ResizeMode switch
        {
            BatchResizeMode.LongEdge => settings.ResizeValue / longEdge,
            BatchResizeMode.Width => (double)settings.ResizeValue / width,
            BatchResizeMode.Height => (double)settings.ResizeValue / height,
            _ => settings.ResizeValue / 100.0,
        };
        if (Math.Abs(factor - 1) < 1e-9) return null;
        var clamped = factor > MaxUpscale;
        var f = Math.Min(factor, MaxUpscale);
        // Max(1, …) keeps every edge at least 1 pixel. For example, 10×1 at factor 0.2 rounds to
        // 2×0, which becomes 2×1.
        var w = Math.Max(1, (int)Math.Round(width * f));
        var h = Math.Max(1, (int)Math.Round(height * f));
        // Rounding can land back on the source size. In that case null is returned, so the image
        // is not resized needlessly.
        return w == width && h == height ? null : (w, h, clamped);
    }

    /// <summary>执行一批任务（取消：当前张结束后停，已完成的保留）。</summary>
    public static async Task<BatchSummary> RunAsync(
        IReadOnlyList<string> sources,
        BatchSettings settings,
        FileOpsEnvironment env,
        IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default,
        int? maxConcurrency = null)
    {
        // Empty input returns at once and never creates the output folder.
        if (sources.Count == 0) return new BatchSummary([], Cancelled: false, 0);
        if (settings.Destination == BatchDestination.CustomFolder)
        {
            try
            {
                Directory.CreateDirectory(settings.OutputFolder ?? throw new InvalidOperationException("no output folder"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be created fails every item with the same message, and
                // nothing is processed.
                var message = Loc.Lf("无法创建输出文件夹：{0}", e.Message);
                return new BatchSummary(
                    sources.Select(s => new BatchItemResult(s, null, message)).ToList(), false, sources.Count);
            }
        }

        var plans = PlanOutputs(sources, settings);
        var results = new BatchItemResult[plans.Count];
        // Half the processor count, kept between 2 and 4: 16 cores give 4 workers, and 2 cores
        // give 2.
        var dop = maxConcurrency ?? Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
        // Starts at -1, so the first Interlocked.Increment claims index 0. Each index goes to
        // exactly one worker.
        var next = -1;
        var completed = 0;
        var cancelled = false;
        async Task Worker()
        {
            while (true)
            {
                // Cancellation is checked only before claiming an item. Items already running
                // finish, because ProcessOne is started with CancellationToken.None.
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                var i = Interlocked.Increment(ref next);
                if (i >= plans.Count) break;
                var plan = plans[i];
                BatchItemResult result;
                try
                {
                    result = await Task.Run(() => ProcessOne(plan, settings, env), CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Turning any exception into an error result keeps this worker pulling further
                    // items.
                    result = new BatchItemResult(plan.SourcePath, null, OriginalReplacer.Reason(e));
                }
                results[i] = result;
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new BatchProgress(done, plans.Count, result.FileName));
            }
        }
        // No more workers start than there are items.
        await Task.WhenAll(Enumerable.Range(0, Math.Min(dop, plans.Count)).Select(_ => Worker()))
            .ConfigureAwait(false);
        // Slots that were never claimed stay null and are dropped here. The finished results keep
        // their planned order.
        var finished = results.OfType<BatchItemResult>().ToList();
        // Cancelled is reported only if some item was actually left undone. A cancel after the
        // last item was claimed reports false.
        return new BatchSummary(finished, cancelled && finished.Count < plans.Count, plans.Count);
    }

    /// <summary>单张处理：载入真实尺寸 → 缩放/调整/水印渲染 → 导出 → 写盘。
    /// 公开供其他同形流水线复用。</summary>
    public static BatchItemResult ProcessOne(Plan plan, BatchSettings settings, FileOpsEnvironment env)
    {
        // A missing source becomes an error result instead of an exception.
        if (!File.Exists(plan.SourcePath))
            return new BatchItemResult(plan.SourcePath, null, Loc.Lf("找不到“{0}”，可能已被移动或删除",
                Path.GetFileName(plan.SourcePath)));
        var source = plan.SourcePath;
        var canReencode = CanReencode(source);
        var watermarkActive = settings.Watermark.IsActive;
        var adjusting = settings.IsAdjusting;
        (int, int, bool)? target = null;
        // The size is probed only when a resize mode is set. If it can't be read, target stays
        // null.
        if (settings.ResizeMode != BatchResizeMode.None &&
            BatchImageLoader.OrientedSize(source) is (var nw, var nh) &&
            TargetSize(nw, nh, settings) is var t) { target = t; }
        var resizeClamped = target is { Item3: true };
        var needsRender = target != null || settings.RecompressOriginal || watermarkActive || adjusting;

        // With no explicit format, a file is copied when it can't be re-encoded or when nothing
        // needs rendering. An explicit format always takes the render path.
        if (settings.Format == null && (!canReencode || !needsRender))
        {
            // 无需编码：只复制。
            var wmSkip = watermarkActive && !canReencode;
            var adjSkip = adjusting && !canReencode;
            // Replacing under the same name with nothing skipped needs no write. The source itself
            // is reported as the output.
            if (!wmSkip && !adjSkip && plan.IsReplace && string.Equals(plan.OutputName, Path.GetFileName(source), StringComparison.OrdinalIgnoreCase))
                return new BatchItemResult(source, source, null); // 替换且无改动 → 无事可做
            var r = Finish(plan, env, temp => File.Copy(source, temp, overwrite: false));
            return r with { WatermarkSkipped = wmSkip, AdjustmentSkipped = adjSkip, ResizeClamped = resizeClamped };
        }

        var format = settings.Format ?? ImageExporter.FormatForSourceExtension(source);
        var options = new ImageExportOptions
        {
            Format = format,
            Quality = BatchSettings.IsLossy(format) ? Math.Clamp(settings.Quality, 1, 100) : 92,
            MetadataSourcePath = source,
        };
        var result = Finish(plan, env, temp =>
        {
            // The bitmap is disposed right after export, while still inside the writer.
            using var bmp = Render(source, target is (var w, var h, _) ? (w, h) : null, settings);
            ImageExporter.Export(bmp, temp, options);
        });
        return result with { ResizeClamped = resizeClamped };
    }

    /// <summary>渲染队列：解码 → 缩放 → 调整栈 → 水印栈 → 合成位图。
    /// 调用方负责释放返回值。</summary>
    public static SKBitmap Render(
        string source, (int Width, int Height)? target, BatchSettings settings,
        Func<string, SKBitmap?>? logoLoader = null)
    {
        var adjustments = settings.IsAdjusting ? settings.Adjustments : null;
        var flipped = adjustments != null && adjustments.NormalizedQuarterTurns % 2 == 1;
        // Target is in output orientation, so it is swapped back for decoding before rotation. A
        // 1500×2000 target with a 90° turn becomes a 2000×1500 box.
        var box = target is (var w, var h) ? (flipped ? (h, w) : (w, h)) : ((int, int)?)null;
        // The box's longer side is handed to the loader as its size limit.
        var max = box is (var bw, var bh) ? Math.Max(bw, bh) : (int?)null;
        var bmp = BatchImageLoader.Load(source, max);
        try
        {
            if (box is (var tw, var th) && (bmp.Width != tw || bmp.Height != th))
                bmp = Replace(bmp, BatchImageLoader.Resize(bmp, tw, th));
            if (adjustments != null)
                bmp = Replace(bmp, AdjustmentRenderer.Apply(bmp, adjustments));
            if (settings.Watermark.IsActive)
                bmp = Replace(bmp, WatermarkRenderer.Apply(bmp, settings.Watermark.Layers, logoLoader));
            return bmp;
        }
        catch
        {
            // Replace has already disposed earlier bitmaps, so only the current one needs freeing
            // here.
            bmp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Disposing the previous step's bitmap at once keeps at most two bitmaps alive per item.
    /// </summary>
    private static SKBitmap Replace(SKBitmap old, SKBitmap replacement)
    {
        old.Dispose();
        return replacement;
    }

    /// <summary>导出并按目标落盘（替换 = 原地替换；自定义 = 经冲突命名写单文件）。</summary>
    private static BatchItemResult Finish(Plan plan, FileOpsEnvironment env, Action<string> writer)
    {
        if (plan.IsReplace)
        {
            var replace = OriginalReplacer.Replace(plan.SourcePath, plan.OutputName, writer, env);
            // The replace path reports failure through replace.Error rather than by throwing.
            return new BatchItemResult(plan.SourcePath, replace.OutputPath, replace.Error) { RecycledOriginal = replace.Recycled };
        }
        try
        {
            var target = plan.OutputPath;
            // An empty set is passed, so only what is already on disk matters at this last check.
            if (Path.Exists(target)) // rename 模式可能跨位置撞名，取最终防线
                target = Path.Combine(plan.Folder, OriginalReplacer.AvailableName(
                    Path.GetFileNameWithoutExtension(plan.OutputName),
                    Path.GetExtension(plan.OutputName).TrimStart('.'), plan.Folder, []));
            OriginalReplacer.WriteNew(target, writer);
            return new BatchItemResult(plan.SourcePath, target, null);
        }
        catch (Exception e)
        {
            // Any write failure becomes an error result with the reason taken from
            // OriginalReplacer.Reason.
            return new BatchItemResult(plan.SourcePath, null, OriginalReplacer.Reason(e));
        }
    }

    /// <summary>成功项的 (原路径, 输出路径)，供批量撤销。</summary>
    public static IReadOnlyList<(string Source, string Output)> SucceededEntries(BatchSummary summary) =>
        summary.Results.Where(r => r.Succeeded).Select(r => (r.SourcePath, r.OutputPath!)).ToList();

    /// <summary>
    /// Classifies the file by its extension alone; the file's contents are never read.
    /// </summary>
    public static bool IsImage(string path) =>
        MediaTypes.KindOf(Path.GetExtension(path)) == MediaKind.Image;
}
