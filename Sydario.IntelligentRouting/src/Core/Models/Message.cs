/*
 * One message in a routing result: its text, its kind (tool result or error) and its timestamp.
 */
namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由结果中的一条消息
/// </summary>
public class Message
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Content { get; set; } = string.Empty;
    public MessageType Type { get; set; }
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// 消息类型
/// </summary>
public enum MessageType
{
    ToolResult,
    Error
}
