namespace Sydario.Memory.Monitoring;

/// <summary>
/// 告警规则：指标 Metric 与阈值 Threshold 按 Operator 比较，满足即触发告警
/// </summary>
public class AlertRule
{
    /// <summary>
    /// Each new instance gets a fresh GUID unless the Id is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public AlertType Type { get; set; }
    public AlertSeverity Severity { get; set; }
    public string Metric { get; set; } = string.Empty;
    public ComparisonOperator Operator { get; set; }
    public double Threshold { get; set; }
    public bool IsEnabled { get; set; } = true;
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    /// <summary>
    /// The value is set in UTC when the rule is constructed, not when it is saved.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 一条告警（由规则触发，经确认、解决）
/// </summary>
public class Alert
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string RuleId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public AlertType Type { get; set; }
    public AlertSeverity Severity { get; set; }
    public AlertStatus Status { get; set; } = AlertStatus.Active;
    public string Metric { get; set; } = string.Empty;
    public double CurrentValue { get; set; }
    public double Threshold { get; set; }
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    /// <summary>
    /// The value is set in UTC when the alert object is constructed.
    /// </summary>
    public DateTime TriggeredAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// These fields stay null until the alert is acknowledged. The Resolved fields likewise stay
    /// null until it is resolved.
    /// </summary>
    public DateTime? AcknowledgedAt { get; set; }
    public string? AcknowledgedBy { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? ResolvedBy { get; set; }
    public string? Resolution { get; set; }
}

/// <summary>
/// 告警历史过滤条件（各条件按“与”组合；空条件不限制）
/// </summary>
public class AlertFilter
{
    public AlertType[]? Types { get; set; }
    public AlertSeverity[]? Severities { get; set; }
    public AlertStatus[]? Statuses { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string[]? Tags { get; set; }
    public int Skip { get; set; }
    /// <summary>
    /// The default page size is 100 alerts.
    /// </summary>
    public int MaxResults { get; set; } = 100;
}
