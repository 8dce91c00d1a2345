namespace Sydario.Knowledge;

/// <summary>从 PDF 抽取正文时的选项（由导入侧与 legacy 三传统一语义）。</summary>
public sealed class KnowledgePdfExtractOptions
{
    /// <summary>为 true 时不以扫描页无可提取文本而失败，并写入占位正文（供与扫描件混合时保留文件级入库）。</summary>
    public bool AllowOcr { get; set; } = true;

    /// <summary>控制整体耗时：超过则只处理前若干页并截断（与 UI「至多页数」一致）。</summary>
    public int MaxPages { get; set; } = 50;

    /// <summary>预留：后续可挂结构化抽取。</summary>
    public bool EnableStructure { get; set; }

    public static KnowledgePdfExtractOptions Normalize(KnowledgePdfExtractOptions? options)
    {
        options ??= new KnowledgePdfExtractOptions();
        // Mutates and returns the passed instance. A value of 0 or less becomes 50, and values are
        // capped at 200 (500 becomes 200).
        options.MaxPages = Math.Clamp(options.MaxPages <= 0 ? 50 : options.MaxPages,
            1, 200);
        return options;
    }
}

/// <summary>单页抽取结果，供落库与视觉 enrich 使用。</summary>
public sealed class KnowledgePdfPageText
{
    public int PageIndex { get; set; }

    public string Text { get; set; } = "";

    /// <summary>text | ocr | mixed</summary>
    public string Source { get; set; } = "text";
}

/// <summary>文件级 PDF 抽取结果。与历史 extract_tool_parts_v3 对齐，并保留按页列表供 b3 对齐。</summary>
public sealed class KnowledgePdfExtractResult
{
    public bool Success { get; set; }

    public string FullText { get; set; } = "";

    /// <summary>文件级失败原因（如无法打开）。Success=false 时有意义。</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Defaults to empty, not null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<KnowledgePdfPageText> Pages { get; set; } = Array.Empty<KnowledgePdfPageText>();
}

/// <summary>SCC / 图片在 legacy 中均先做视觉与 OCR synergy 再写入；此结果可与落库字段对齐。</summary>
public sealed class KnowledgeVisualEnrichmentResult
{
    public bool Success { get; init; }

    public string CombinedText { get; init; } = "";

    /// <summary>vision 与 OCR 是否在实现里参与过合并（与 b3 相同键可区分全文元数据）。</summary>
    public bool UsedOcr { get; init; }

    public bool UsedVision { get; init; }

    public string? Error { get; init; }
}
