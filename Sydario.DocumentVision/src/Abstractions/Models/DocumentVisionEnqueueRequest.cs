/*
 * Fields for queueing a file: its path, an optional user id and processing switches. Unlike
 * DocumentExtractOptions, EnableStructure defaults to true here, and Dpi defaults to 300.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>异步排队请求。</summary>
public sealed class DocumentVisionEnqueueRequest
{
    public string FilePath { get; set; } = "";

    public string? UserId { get; set; }

    public bool AllowOcr { get; set; } = true;

    public bool EnableStructure { get; set; } = true;

    public bool AutoVisionOnFigures { get; set; }

    public int Dpi { get; set; } = 300;

    public IReadOnlyList<int>? Pages { get; set; }

    public int? MaxPages { get; set; }
}
