using System.Text.Json;
using System.Collections.Concurrent;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;

namespace Sydario.Memory.Monitoring;

/// <summary>
/// 告警类型
/// </summary>
public enum AlertType
{
    /// <summary>
    /// 性能问题
    /// </summary>
    Performance,

    /// <summary>
    /// 资源使用问题
    /// </summary>
    ResourceUsage,

    /// <summary>
    /// 错误率问题
    /// </summary>
    ErrorRate,

    /// <summary>
    /// 响应时间问题
    /// </summary>
    ResponseTime,

    /// <summary>
    /// 存储空间问题
    /// </summary>
    StorageSpace,

    /// <summary>
    /// 内存使用问题
    /// </summary>
    MemoryUsage,

    /// <summary>
    /// CPU使用率问题
    /// </summary>
    CpuUsage,

    /// <summary>
    /// 网络延迟问题
    /// </summary>
    NetworkLatency,

    /// <summary>
    /// 数据库连接问题
    /// </summary>
    DatabaseConnection,

    /// <summary>
    /// 缓存命中率问题
    /// </summary>
    CacheHitRate,

    /// <summary>
    /// 自定义告警
    /// </summary>
    Custom
}

/// <summary>
/// 告警严重程度
/// </summary>
public enum AlertSeverity
{
    /// <summary>
    /// 信息
    /// </summary>
    Info,

    /// <summary>
    /// 警告
    /// </summary>
    Warning,

    /// <summary>
    /// 错误
    /// </summary>
    Error,

    /// <summary>
    /// 严重
    /// </summary>
    Critical
}

/// <summary>
/// 告警状态
/// </summary>
public enum AlertStatus
{
    /// <summary>
    /// 活跃
    /// </summary>
    Active,

    /// <summary>
    /// 已确认
    /// </summary>
    Acknowledged,

    /// <summary>
    /// 已解决
    /// </summary>
    Resolved,

    /// <summary>
    /// 已关闭
    /// </summary>
    Closed
}

/// <summary>
/// 比较操作符
/// </summary>
public enum ComparisonOperator
{
    /// <summary>
    /// 等于
    /// </summary>
    Equals,

    /// <summary>
    /// 不等于
    /// </summary>
    NotEquals,

    /// <summary>
    /// 大于
    /// </summary>
    GreaterThan,

    /// <summary>
    /// 大于等于
    /// </summary>
    GreaterThanOrEqual,

    /// <summary>
    /// 小于
    /// </summary>
    LessThan,

    /// <summary>
    /// 小于等于
    /// </summary>
    LessThanOrEqual
}

/// <summary>
/// 记忆告警管理器接口
/// </summary>
public interface IMemoryAlertManager
{
    /// <summary>
    /// 注册告警规则
    /// </summary>
    /// <param name="rule">告警规则</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>注册是否成功</returns>
    Task<bool> RegisterAlertRuleAsync(AlertRule rule, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取消注册告警规则
    /// </summary>
    /// <param name="ruleId">规则ID</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>取消注册是否成功</returns>
    Task<bool> UnregisterAlertRuleAsync(string ruleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取所有告警规则
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>告警规则数组</returns>
    Task<AlertRule[]> GetAlertRulesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取启用的告警规则
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>启用的告警规则数组</returns>
    Task<AlertRule[]> GetActiveAlertRulesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 触发告警
    /// </summary>
    /// <param name="alert">告警信息</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>触发是否成功</returns>
    Task<bool> TriggerAlertAsync(Alert alert, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取告警历史
    /// </summary>
    /// <param name="filter">告警过滤条件</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>告警记录数组</returns>
    Task<Alert[]> GetAlertHistoryAsync(AlertFilter filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 确认告警
    /// </summary>
    /// <param name="alertId">告警ID</param>
    /// <param name="acknowledgedBy">确认人</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>确认是否成功</returns>
    Task<bool> AcknowledgeAlertAsync(string alertId, string acknowledgedBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// 解决告警
    /// </summary>
    /// <param name="alertId">告警ID</param>
    /// <param name="resolvedBy">解决人</param>
    /// <param name="resolution">解决方案</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>解决是否成功</returns>
    Task<bool> ResolveAlertAsync(string alertId, string resolvedBy, string resolution, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取告警统计
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>告警统计</returns>
    Task<AlertStatistics> GetAlertStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 开始告警监控
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>开始是否成功</returns>
    Task<bool> StartMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止告警监控
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>停止是否成功</returns>
    Task<bool> StopMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 检查监控状态
    /// </summary>
    bool IsMonitoring { get; }

    /// <summary>
    /// 告警触发事件
    /// </summary>
    event EventHandler<AlertEventArgs>? AlertTriggered;

    /// <summary>
    /// 告警解决事件
    /// </summary>
    event EventHandler<AlertEventArgs>? AlertResolved;
}
