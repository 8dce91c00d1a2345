/*
 * Holds alert rules, open alerts and an alert history in concurrent dictionaries, and raises
 * events when alerts start or end. Rules are stored by Id. Once StartMonitoringAsync arms the
 * timer, every 30 seconds each enabled rule gets a metric value and compares it with its
 * threshold. On a match it builds an Alert and passes it to TriggerAlertAsync. That method stores
 * the same alert object in both the active map and the history map, so acknowledge and resolve
 * changes made through the active map also show in the history. Resolving removes an alert only
 * from the active map.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Sydario.Memory.Monitoring;

public class MemoryAlertManager : IMemoryAlertManager
{
    private readonly ILogger<MemoryAlertManager> _logger;
    /// <summary>
    /// Rules keyed by rule Id; registering an Id that is already present replaces the stored rule.
    /// </summary>
    private readonly ConcurrentDictionary<string, AlertRule> _alertRules;
    /// <summary>
    /// Open alerts keyed by alert Id. It holds both Active and Acknowledged alerts until
    /// ResolveAlertAsync removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, Alert> _activeAlerts;
    /// <summary>
    /// Every triggered alert keyed by alert Id; nothing in this class removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Alert> _alertHistory;
    private readonly Timer _monitoringTimer;
    /// <summary>
    /// Volatile so the timer callback sees start and stop changes made on other threads.
    /// </summary>
    private volatile bool _isMonitoring;

    public MemoryAlertManager(ILogger<MemoryAlertManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _alertRules = new ConcurrentDictionary<string, AlertRule>();
        _activeAlerts = new ConcurrentDictionary<string, Alert>();
        _alertHistory = new ConcurrentDictionary<string, Alert>();
        // Due time and period are both infinite, so no callback runs until StartMonitoringAsync
        // changes them.
        _monitoringTimer = new Timer(CheckAlertRules, null, Timeout.Infinite, Timeout.Infinite);
    }

    public bool IsMonitoring => _isMonitoring;

    public event EventHandler<AlertEventArgs>? AlertTriggered;
    public event EventHandler<AlertEventArgs>? AlertResolved;

    #region IMemoryAlertManager 实现

    public Task<bool> RegisterAlertRuleAsync(AlertRule rule, CancellationToken cancellationToken = default)
    {
        try
        {
            if (rule == null)
                throw new ArgumentNullException(nameof(rule));

            rule.UpdatedAt = DateTime.UtcNow;
            // Last write wins: an existing rule with this Id is replaced whole, not merged.
            _alertRules.AddOrUpdate(rule.Id, rule, (key, existing) => rule);

            _logger.LogInformation("告警规则已注册: ID={RuleId}, 名称={Name}, 类型={Type}",
                rule.Id, rule.Name, rule.Type);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // A null rule ends up here too, so callers get false instead of an exception.
            _logger.LogError(ex, "注册告警规则失败: ID={RuleId}", rule?.Id);
            return Task.FromResult(false);
        }
    }

    public Task<bool> UnregisterAlertRuleAsync(string ruleId, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrEmpty(ruleId))
                throw new ArgumentException("规则ID不能为空", nameof(ruleId));

            var removed = _alertRules.TryRemove(ruleId, out var rule);
            if (removed)
            {
                _logger.LogInformation("告警规则已取消注册: ID={RuleId}, 名称={Name}", ruleId, rule?.Name);
            }

            // Returns false for an unknown Id. Alerts the rule already raised stay in both maps.
            return Task.FromResult(removed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "取消注册告警规则失败: ID={RuleId}", ruleId);
            return Task.FromResult(false);
        }
    }

    public Task<AlertRule[]> GetAlertRulesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_alertRules.Values.ToArray());
    }

    public Task<AlertRule[]> GetActiveAlertRulesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_alertRules.Values.Where(rule => rule.IsEnabled).ToArray());
    }

    public Task<bool> TriggerAlertAsync(Alert alert, CancellationToken cancellationToken = default)
    {
        try
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));

            // 检查是否已存在相同的告警
            var existingAlert = _activeAlerts.Values.FirstOrDefault(a =>
                a.RuleId == alert.RuleId && a.Status == AlertStatus.Active);

            // Deduplicates per rule, but only an Active alert blocks a new one. Once the rule's
            // open alert is acknowledged or resolved, the next match creates a fresh alert. A
            // skipped duplicate still returns true.
            if (existingAlert != null)
            {
                _logger.LogDebug("告警已存在，跳过触发: 规则ID={RuleId}", alert.RuleId);
                return Task.FromResult(true);
            }

            // 添加到活跃告警
            _activeAlerts.AddOrUpdate(alert.Id, alert, (key, existing) => alert);

            // 记录到历史
            _alertHistory.AddOrUpdate(alert.Id, alert, (key, existing) => alert);

            // AlertTriggered handlers run synchronously after both maps are updated; a throwing
            // handler makes the call return false even though the alert is stored.
            _logger.LogWarning("告警已触发: ID={AlertId}, 规则={RuleId}, 级别={Severity}, 类型={Type}",
                alert.Id, alert.RuleId, alert.Severity, alert.Type);

            // 触发事件
            AlertTriggered?.Invoke(this, new AlertEventArgs { Alert = alert });

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "触发告警失败: ID={AlertId}", alert?.Id);
            return Task.FromResult(false);
        }
    }

    public Task<Alert[]> GetAlertHistoryAsync(AlertFilter filter, CancellationToken cancellationToken = default)
    {
        try
        {
            // Each filter narrows the previous result, so an alert must pass every criterion that
            // is set; a null or empty list means no filtering on that field. A null filter throws
            // inside the try, and the catch returns an empty array.
            var alerts = _alertHistory.Values.AsEnumerable();

            // 应用过滤器
            if (filter.Types != null && filter.Types.Any())
            {
                alerts = alerts.Where(a => filter.Types.Contains(a.Type));
            }

            if (filter.Severities != null && filter.Severities.Any())
            {
                alerts = alerts.Where(a => filter.Severities.Contains(a.Severity));
            }

            if (filter.Statuses != null && filter.Statuses.Any())
            {
                alerts = alerts.Where(a => filter.Statuses.Contains(a.Status));
            }

            if (filter.StartTime.HasValue)
            {
                alerts = alerts.Where(a => a.TriggeredAt >= filter.StartTime.Value);
            }

            if (filter.EndTime.HasValue)
            {
                alerts = alerts.Where(a => a.TriggeredAt <= filter.EndTime.Value);
            }

            if (filter.Tags != null && filter.Tags.Any())
            {
                // An alert matches if it carries at least one requested tag: filter {db, cache}
                // keeps an alert tagged {cache}.
                alerts = alerts.Where(a => a.Tags.Any(tag => filter.Tags.Contains(tag)));
            }

            // 按时间倒序排序
            var result = alerts
                .OrderByDescending(a => a.TriggeredAt)
                .Skip(filter.Skip)
                .Take(filter.MaxResults)
                .ToArray();

            // Results are newest first and paged after sorting: Skip 10 with MaxResults 10 gives
            // the 11th to 20th newest matches.
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取告警历史失败");
            return Task.FromResult(Array.Empty<Alert>());
        }
    }

    public Task<bool> AcknowledgeAlertAsync(string alertId, string acknowledgedBy, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrEmpty(alertId))
                throw new ArgumentException("告警ID不能为空", nameof(alertId));
            if (string.IsNullOrEmpty(acknowledgedBy))
                throw new ArgumentException("确认人不能为空", nameof(acknowledgedBy));

            // Only alerts still in the active map can be acknowledged, so resolved ones return
            // false. An already acknowledged alert can be acknowledged again, which overwrites the
            // time and the person.
            if (_activeAlerts.TryGetValue(alertId, out var alert))
            {
                alert.Status = AlertStatus.Acknowledged;
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = acknowledgedBy;

                _logger.LogInformation("告警已确认: ID={AlertId}, 确认人={AcknowledgedBy}", alertId, acknowledgedBy);
                return Task.FromResult(true);
            }

            _logger.LogWarning("告警不存在或已解决: ID={AlertId}", alertId);
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "确认告警失败: ID={AlertId}", alertId);
            return Task.FromResult(false);
        }
    }

    public Task<bool> ResolveAlertAsync(string alertId, string resolvedBy, string? resolution, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrEmpty(alertId))
                throw new ArgumentException("告警ID不能为空", nameof(alertId));
            if (string.IsNullOrEmpty(resolvedBy))
                throw new ArgumentException("解决人不能为空", nameof(resolvedBy));

            // Both Active and Acknowledged alerts can be resolved. The status is set before
            // removal, so the history entry, which is the same object, records Resolved.
            if (_activeAlerts.TryGetValue(alertId, out var alert))
            {
                alert.Status = AlertStatus.Resolved;
                alert.ResolvedAt = DateTime.UtcNow;
                alert.ResolvedBy = resolvedBy;
                alert.Resolution = resolution;

                // 从活跃告警中移除
                _activeAlerts.TryRemove(alertId, out _);

                // AlertResolved handlers run synchronously after removal; if one throws, the alert
                // stays resolved but the method returns false.
                _logger.LogInformation("告警已解决: ID={AlertId}, 解决人={ResolvedBy}", alertId, resolvedBy);

                // 触发事件
                AlertResolved?.Invoke(this, new AlertEventArgs { Alert = alert });

                return Task.FromResult(true);
            }

            _logger.LogWarning("告警不存在: ID={AlertId}", alertId);
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解决告警失败: ID={AlertId}", alertId);
            return Task.FromResult(false);
        }
    }

    public Task<AlertStatistics> GetAlertStatisticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ActiveAlerts counts the active map, which includes acknowledged alerts, while the
            // other counts come from history. An acknowledged alert is therefore counted in both
            // ActiveAlerts and AcknowledgedAlerts.
            var allAlerts = _alertHistory.Values.ToArray();
            var activeAlerts = _activeAlerts.Values.ToArray();

            var stats = new AlertStatistics
            {
                TotalAlerts = allAlerts.Length,
                ActiveAlerts = activeAlerts.Length,
                AcknowledgedAlerts = allAlerts.Count(a => a.Status == AlertStatus.Acknowledged),
                ResolvedAlerts = allAlerts.Count(a => a.Status == AlertStatus.Resolved),
                LastUpdated = DateTime.UtcNow
            };

            // 按类型统计
            stats.AlertsByType = allAlerts
                .GroupBy(a => a.Type)
                .ToDictionary(g => g.Key, g => (long)g.Count());

            // 按级别统计
            stats.AlertsBySeverity = allAlerts
                .GroupBy(a => a.Severity)
                .ToDictionary(g => g.Key, g => (long)g.Count());

            // 计算平均解决时间
            var resolvedAlerts = allAlerts.Where(a => a.ResolvedAt.HasValue).ToArray();
            // Averages cover only alerts that carry the timestamp. For example, two resolved
            // alerts taking 2000 ms and 4000 ms average to 3000 ms. With none, the field keeps its
            // default.
            if (resolvedAlerts.Any())
            {
                var totalResolutionTime = resolvedAlerts.Sum(a => (a.ResolvedAt!.Value - a.TriggeredAt).TotalMilliseconds);
                stats.AverageResolutionTime = TimeSpan.FromMilliseconds(totalResolutionTime / resolvedAlerts.Length);
            }

            // 计算平均确认时间
            var acknowledgedAlerts = allAlerts.Where(a => a.AcknowledgedAt.HasValue).ToArray();
            if (acknowledgedAlerts.Any())
            {
                var totalAcknowledgmentTime = acknowledgedAlerts.Sum(a => (a.AcknowledgedAt!.Value - a.TriggeredAt).TotalMilliseconds);
                stats.AverageAcknowledgmentTime = TimeSpan.FromMilliseconds(totalAcknowledgmentTime / acknowledgedAlerts.Length);
            }

            return Task.FromResult(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取告警统计信息失败");
            return Task.FromResult(new AlertStatistics { LastUpdated = DateTime.UtcNow });
        }
    }

    public Task<bool> StartMonitoringAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A repeated start returns true without resetting the timer schedule.
            if (_isMonitoring)
            {
                _logger.LogInformation("监控已在运行中");
                return Task.FromResult(true);
            }

            _isMonitoring = true;
            // A zero due time runs the first check at once, and later checks follow every 30
            // seconds.
            _monitoringTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(30));

            _logger.LogInformation("告警监控已启动");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "启动告警监控失败");
            _isMonitoring = false;
            return Task.FromResult(false);
        }
    }

    public Task<bool> StopMonitoringAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_isMonitoring)
            {
                _logger.LogInformation("监控未在运行");
                return Task.FromResult(true);
            }

            _isMonitoring = false;
            // Pauses the timer. A callback that is already running finishes, and one that starts
            // afterwards returns at the _isMonitoring check.
            _monitoringTimer.Change(Timeout.Infinite, Timeout.Infinite);

            _logger.LogInformation("告警监控已停止");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "停止告警监控失败");
            return Task.FromResult(false);
        }
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// Timer callback on a thread-pool thread. Because it is async void, this catch is the only
    /// place where errors from a pass are handled.
    /// </summary>
    private async void CheckAlertRules(object? state)
    {
        try
        {
            if (!_isMonitoring)
                return;

            // Enabled rules are copied into an array first, so rule changes during a pass take
            // effect on the next tick; each rule's check is awaited before the next begins.
            var activeRules = _alertRules.Values.Where(rule => rule.IsEnabled).ToArray();

            foreach (var rule in activeRules)
            {
                await CheckAlertRuleAsync(rule);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查告警规则时发生错误");
        }
    }

    /// <summary>
    /// Errors for one rule are caught here, so the remaining rules in the pass still run.
    /// </summary>
    private async Task CheckAlertRuleAsync(AlertRule rule)
    {
        try
        {
            // 模拟指标值获取
            var currentValue = await GetMetricValueAsync(rule.Metric);

            // 检查是否触发告警
            if (ShouldTriggerAlert(rule, currentValue))
            {
                // The alert takes the rule's fields plus the measured value; TriggerAlertAsync
                // then keeps the rule from opening a second Active alert on every tick while the
                // condition holds.
                var alert = new Alert
                {
                    RuleId = rule.Id,
                    Name = rule.Name,
                    Description = rule.Description,
                    Type = rule.Type,
                    Severity = rule.Severity,
                    CurrentValue = currentValue,
                    Threshold = rule.Threshold,
                    Metric = rule.Metric,
                    Tags = rule.Tags,
                    Metadata = rule.Metadata
                };

                await TriggerAlertAsync(alert);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查告警规则失败: ID={RuleId}", rule.Id);
        }
    }

    /// <summary>
    /// Returns a random value scaled by metric name: 0 to 1000 for response_time_ms, 0 to 10 for
    /// error_rate_percent, and 0 to 100 for the others, including unknown names.
    /// </summary>
    private async Task<double> GetMetricValueAsync(string metric)
    {
        // 模拟异步操作
        await Task.Delay(1);

        // 模拟指标值
        return metric switch
        {
            "memory_usage_percent" => new Random().NextDouble() * 100,
            "cpu_usage_percent" => new Random().NextDouble() * 100,
            "response_time_ms" => new Random().NextDouble() * 1000,
            "error_rate_percent" => new Random().NextDouble() * 10,
            "cache_hit_rate_percent" => new Random().NextDouble() * 100,
            _ => new Random().NextDouble() * 100
        };
    }

    private bool ShouldTriggerAlert(AlertRule rule, double currentValue)
    {
        // Equals and NotEquals use a 0.001 tolerance instead of exact double comparison, so
        // threshold 80 and value 80.0005 count as equal. An operator value outside these cases
        // never triggers.
        return rule.Operator switch
        {
            ComparisonOperator.Equals => Math.Abs(currentValue - rule.Threshold) < 0.001,
            ComparisonOperator.NotEquals => Math.Abs(currentValue - rule.Threshold) >= 0.001,
            ComparisonOperator.GreaterThan => currentValue > rule.Threshold,
            ComparisonOperator.GreaterThanOrEqual => currentValue >= rule.Threshold,
            ComparisonOperator.LessThan => currentValue < rule.Threshold,
            ComparisonOperator.LessThanOrEqual => currentValue <= rule.Threshold,
            _ => false
        };
    }

    public void Dispose()
    {
        // Stops and releases the timer; _isMonitoring keeps its last value.
        _monitoringTimer?.Dispose();
    }

    #endregion
}
