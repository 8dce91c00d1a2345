/*
 * Input for a conflict advisor; the heuristic advisor reads only the score, the two filenames and
 * the keep-both hint, and never reads the text samples or tags.
 */
namespace Sydario.Knowledge;

/// <summary>
/// 同库冲突时，供「分析意见」用的只读上下文（由 UI 填充，勿循环引用 SimilarityConflictArgs）。
/// </summary>
public sealed class KnowledgeConflictAdviceRequest
{
    public double SimilarityScore { get; init; }

    /// <summary>尝试入库的文件名（含扩展名）</summary>
    public string NewFilename { get; init; } = "";

    public string ExistingFilename { get; init; } = "";

    public string? NewTextSample { get; init; }

    public string? ExistingTextSample { get; set; }

    public IReadOnlyList<string>? NewTags { get; init; }

    public IReadOnlyList<string>? ExistingTags { get; init; }

    /// <summary>若为 true，启发式偏向「保留两者」（例如手动加菜单）。</summary>
    public bool? PreferKeepBothHint { get; set; }
}
