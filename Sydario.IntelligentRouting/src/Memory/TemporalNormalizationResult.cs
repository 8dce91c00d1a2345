using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// 时序参考标准化结果。
/// 将用户输入中的相对/绝对时间表达统一转换为精确换算后的绝对时间。
/// </summary>
public sealed class TemporalNormalizationResult
{
    /// <summary>
    /// 参考时间（UTC，基于对话开始时间）
    /// </summary>
    public DateTime ReferenceTime { get; set; }

    /// <summary>
    /// 原始文本
    /// </summary>
    public string OriginalText { get; set; } = string.Empty;

    /// <summary>
    /// 标准化后的文本（所有时间表达已替换为绝对时间）
    /// </summary>
    public string NormalizedText { get; set; } = string.Empty;

    /// <summary>
    /// 检测到的绝对时间表达列表：(原始表达, 绝对时间)
    /// </summary>
    public Dictionary<string, DateTime> AbsoluteTimes { get; set; } = new();
}
