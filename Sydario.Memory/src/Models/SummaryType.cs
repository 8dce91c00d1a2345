namespace Sydario.Memory.Models;

/// <summary>
/// 内容推理类型
/// </summary>
public enum SummaryType
{
    /// <summary>
    /// 内容摘要
    /// </summary>
    Content,

    /// <summary>
    /// 关键信息
    /// </summary>
    KeyInformation,

    /// <summary>
    /// 时间线
    /// </summary>
    Timeline,

    /// <summary>
    /// 主题分析
    /// </summary>
    Topic
}
