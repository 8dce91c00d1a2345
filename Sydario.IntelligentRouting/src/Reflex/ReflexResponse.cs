/*
 * Holds one reflex model reply: model identity, raw output, confidence, latency, and the user and
 * session it answered, as plain settable data.
 */
namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// 条件反射模型（Habit）对一条输入的响应
/// </summary>
public class ReflexResponse
{
    public string ModelName { get; set; } = string.Empty;

    /// <summary>模型输出原文（路由标签 / 决策 JSON）。</summary>
    public string Response { get; set; } = string.Empty;

    public float Confidence { get; set; }

    public TimeSpan ResponseTime { get; set; }

    public string ModelId { get; set; } = string.Empty;

    /// <summary>模型文件路径（旁边存放路由标签范例）。</summary>
    public string ModelFilePath { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;

    public string SessionId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }
}
