namespace Cyvobex.Core.Data;

/// <summary>
/// Representation of an <c>export</c> database record.
/// </summary>
public sealed record ExportRecord
{
    /// <summary>
    /// Identifier of the export record.
    /// </summary>
    public long? Id { get; init; }

    /// <summary>
    /// Connected <see cref="ImageRecord"/> identifier.
    /// </summary>
    public long ImageId { get; init; }

    /// <summary>
    /// The action taken on the image. 
    /// </summary>
    public required string Operation { get; init; }

    /// <summary>
    /// The file path where the exported version is stored.
    /// </summary>
    public required string OutputPath { get; init; }

    /// <summary>
    /// Operation mode, e.g. <c>copy</c>, <c>move</c>, etc.
    /// </summary>
    public required string SaveMode { get; init; }

    /// <summary>
    /// Operation parameters as a JSON string (Avoid predefined columns).
    /// </summary>
    public string? ParametersJson { get; init; }

    /// <summary>
    /// Process creation time (Unix timestamp).
    /// </summary>
    /// <remarks>
    /// Time of export.
    /// </remarks>
    public double CreatedAt { get; init; }
}
