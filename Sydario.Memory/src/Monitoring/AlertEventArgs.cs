namespace Sydario.Memory.Monitoring;

/// <summary>
/// 告警事件参数
/// </summary>
public class AlertEventArgs : EventArgs
{
    /// <summary>
    /// 告警信息
    /// </summary>
    public Alert Alert { get; set; } = new();

    /// <summary>
    /// 事件时间
    /// </summary>
    public DateTime EventTime { get; set; } = DateTime.UtcNow;
}
