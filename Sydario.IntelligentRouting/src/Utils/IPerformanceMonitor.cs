namespace Sydario.IntelligentRouting.Utils;

/// <summary>
/// 性能监控器接口
/// 提供全面的性能监控和分析功能
/// </summary>
public interface IPerformanceMonitor
{
    /// <summary>
    /// 记录操作性能
    /// </summary>
    /// <param name="operationName">操作名称</param>
    /// <param name="duration">执行时间</param>
    /// <param name="success">是否成功</param>
    /// <param name="metadata">元数据</param>
    void RecordOperation(string operationName, TimeSpan duration, bool success, Dictionary<string, object>? metadata = null);
    
    /// <summary>
    /// 记录路由决策性能
    /// </summary>
    /// <param name="decisionType">决策类型（意图分析、工具执行等）</param>
    /// <param name="duration">决策时间</param>
    /// <param name="confidence">置信度</param>
    /// <param name="toolCount">触发的工具数量</param>
    void RecordRoutingDecision(string decisionType, TimeSpan duration, float confidence, int toolCount);
    
    /// <summary>
    /// 记录工具执行性能
    /// </summary>
    /// <param name="toolName">工具名称</param>
    /// <param name="duration">执行时间</param>
    /// <param name="success">是否成功</param>
    /// <param name="errorMessage">错误信息</param>
    void RecordToolExecution(string toolName, TimeSpan duration, bool success, string? errorMessage = null);
    
    /// <summary>
    /// 记录意图分析性能
    /// </summary>
    /// <param name="duration">分析时间</param>
    /// <param name="confidence">置信度</param>
    /// <param name="intentType">意图类型</param>
    void RecordIntentAnalysis(TimeSpan duration, float confidence, string intentType);
    
    /// <summary>
    /// 获取性能报告
    /// </summary>
    /// <param name="timeWindow">时间窗口（如：最近1小时）</param>
    /// <returns>性能报告</returns>
    PerformanceReport GenerateReport(TimeSpan? timeWindow = null);
    
    /// <summary>
    /// 获取实时性能指标
    /// </summary>
    /// <returns>实时指标</returns>
    Dictionary<string, object> GetRealTimeMetrics();
    
    /// <summary>
    /// 重置性能统计
    /// </summary>
    void Reset();
}
