namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 工具注册统计信息
/// </summary>
public class ToolRegistrationStatistics
{
    /// <summary>
    /// 总工具数量
    /// </summary>
    public int TotalTools { get; set; }

    /// <summary>
    /// 可用工具数量
    /// </summary>
    public int AvailableTools { get; set; }

    /// <summary>
    /// 不可用工具数量
    /// </summary>
    public int UnavailableTools { get; set; }

    /// <summary>
    /// 按类别统计的工具数量
    /// </summary>
    public Dictionary<string, int> ToolCategories { get; set; } = new();

    /// <summary>
    /// 按意图类型统计的工具数量
    /// </summary>
    public Dictionary<string, List<string>> ToolsByIntent { get; set; } = new();
}
