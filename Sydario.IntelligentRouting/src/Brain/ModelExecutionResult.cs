/*
 * Holds the text of one expert model call and whether that call succeeded.
 */
namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 一次专家模型调用（call_model）的结果。
/// </summary>
public class ModelExecutionResult
{
    /// <summary>模型写出的正文（失败时为给用户的说明）。</summary>
    public string Content { get; set; } = string.Empty;

    public bool Success { get; set; }
}
