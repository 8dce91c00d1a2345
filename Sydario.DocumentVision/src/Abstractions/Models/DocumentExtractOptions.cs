namespace Sydario.DocumentVision.Abstractions.Models;

/// <summary>
/// 同步文档识图选项。
/// </summary>
public sealed class DocumentExtractOptions
{
    /// <summary>允许对扫描页执行 OCR（默认 true）。</summary>
    public bool AllowOcr { get; set; } = true;

    /// <summary>对扫描页执行表格/版面结构化。</summary>
    public bool EnableStructure { get; set; }

    /// <summary>渲染 DPI（100–400）。</summary>
    public int Dpi { get; set; } = 300;

    /// <summary>最多处理页数；null 表示整本。</summary>
    public int? MaxPages { get; set; }

    /// <summary>仅处理指定 1-based 页号；null 表示全部。</summary>
    public IReadOnlyList<int>? Pages { get; set; }

    /// <summary>检测到含图版面时是否调用 ONNX 理解（默认关闭；OCR 主链路不依赖视觉）。</summary>
    public bool AutoVisionOnFigures { get; set; }
}
