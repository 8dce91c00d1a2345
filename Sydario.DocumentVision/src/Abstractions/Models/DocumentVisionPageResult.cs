/*
 * Per-page result graph. Each page carries its extraction mode, its text, OCR blocks with
 * confidences and boxes, optional table and layout structure, vision regions and flags. The
 * structure engine fills PageStructureResult with LayoutBlock and TableStructureResult entries.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>单页识图结果（可持久化）。</summary>
public sealed class DocumentVisionPageResult
{
    public Guid? Id { get; set; }

    public Guid JobId { get; set; }

    public int PageIndex { get; set; }

    public PageExtractionMode ExtractionMode { get; set; }

    public string Text { get; set; } = "";

    public double? MeanConfidence { get; set; }

    public bool NeedsOcr { get; set; }

    public List<OcrBlock> Blocks { get; set; } = new();

    public PageStructureResult? Structure { get; set; }

    public List<VisionRegionResult> VisionRegions { get; set; } = new();

    public bool NeedsVision { get; set; }

    public string? VisionSummary { get; set; }

    public long? DurationMs { get; set; }

    public bool FromCache { get; set; }
}

public sealed class OcrBlock
{
    public string Text { get; set; } = "";

    public double Confidence { get; set; }

    /// <summary>
    /// Stays empty when the worker supplied no box for this block.
    /// </summary>
    public float[] Bbox { get; set; } = Array.Empty<float>();
}

public sealed class PageStructureResult
{
    public List<LayoutBlock> LayoutBlocks { get; set; } = new();

    public List<TableStructureResult> Tables { get; set; } = new();
}

public sealed class LayoutBlock
{
    /// <summary>
    /// StructureResultBuilder sets this to "table", "figure" or "text".
    /// </summary>
    public string Type { get; set; } = "text";

    public float[] Bbox { get; set; } = Array.Empty<float>();
}

public sealed class TableStructureResult
{
    /// <summary>
    /// Html, Markdown and Csv are three renderings of one table. The builder derives Markdown and
    /// Csv from Html and uses empty strings rather than null when nothing parses.
    /// </summary>
    public string? Html { get; set; }

    public string? Markdown { get; set; }

    public string? Csv { get; set; }
}

public sealed class VisionRegionResult
{
    public int PageIndex { get; set; }

    public float[] Bbox { get; set; } = Array.Empty<float>();

    public string? Summary { get; set; }

    public string? Hint { get; set; }
}
