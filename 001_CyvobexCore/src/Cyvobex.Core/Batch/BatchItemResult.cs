/*
 * An immutable per-file batch outcome. Succeeded depends only on OutputPath being non-null, not on
 * Error, and init-only flags record skipped layers, clamped resizing and an undo handle for a
 * removed original.
 */
namespace Cyvobex.Core.Batch;

public sealed record BatchItemResult(string SourcePath, string? OutputPath, string? Error)
{
    public string FileName => System.IO.Path.GetFileName(SourcePath);

    public bool Succeeded => OutputPath != null;

    /// <summary>此源文件的活体水印图层因画布过小被安全分片跳过。</summary>
    public bool WatermarkSkipped { get; init; }

    /// <summary>活体调整层因画布过小被安全分片跳过。</summary>
    public bool AdjustmentSkipped { get; init; }

    /// <summary>Width/Height 绝对尺寸输入被钳制。</summary>
    public bool ResizeClamped { get; init; }

    /// <summary>原文件已移除时可执行的撤销句柄。</summary>
    public Cyvobex.Core.FileOps.RecycledItem? RecycledOriginal { get; init; }
}
