namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由上下文
/// </summary>
public class RoutingContext
{
    /// <summary>
    /// 会话ID
    /// </summary>
    public string SessionId { get; set; } = string.Empty;
    
    /// <summary>
    /// 用户输入
    /// </summary>
    public UserInput UserInput { get; set; } = new();
    
    /// <summary>
    /// 上下文数据
    /// </summary>
    public Dictionary<string, object> ContextData { get; set; } = new();
    
    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
