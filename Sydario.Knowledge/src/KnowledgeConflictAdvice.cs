/*
 * Result of a conflict advisor: a recommendation string that defaults to cancel, plus an
 * explanatory reason.
 */
namespace Sydario.Knowledge;

/// <summary>相似度冲突对话框的「分析意见」结果。仅作只读提示，不影响已完成的判定。</summary>
public sealed class KnowledgeConflictAdvice
{
    /// <summary>cancel | overwrite | keep_both</summary>
    public string Recommend { get; init; } = "cancel";

    public string Reason { get; init; } = "";
}
