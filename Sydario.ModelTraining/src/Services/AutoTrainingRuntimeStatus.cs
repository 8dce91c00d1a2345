/*
 * Keeps in memory when auto training was last checked and triggered, per source, for display. The
 * background loop writes through RecordBackgroundCheck and the trigger service through
 * RecordTrigger. Readers take a copy through GetSnapshot, and one lock keeps each update and each
 * snapshot consistent across threads. All times are UTC and are converted to local time only when
 * AutoTrainingRuntimeSnapshot formats its line.
 */
using System;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 自动训练巡检与触发运行时记录（内存态，重启清空）
/// </summary>
public class AutoTrainingRuntimeStatus
{
    /// <summary>
    /// Must match the background service's own delay, since the next check time shown to users is
    /// computed from this value rather than read from the loop.
    /// </summary>
    public static readonly TimeSpan BackgroundCheckInterval = TimeSpan.FromHours(6);

    private readonly object _lock = new();

    public DateTime? LastBackgroundCheckAt { get; private set; }
    public DateTime? LastBackgroundTriggerAt { get; private set; }
    public DateTime? LastFeedbackTriggerAt { get; private set; }
    public DateTime? LastManualTriggerAt { get; private set; }

    public string? LastTriggerSource { get; private set; }

    public void RecordBackgroundCheck(bool triggered)
    {
        lock (_lock)
        {
            // Set even when nothing was triggered, so a check that found too little data or an
            // active cooldown still counts as a check.
            LastBackgroundCheckAt = DateTime.UtcNow;
            if (triggered)
            {
                LastBackgroundTriggerAt = DateTime.UtcNow;
                LastTriggerSource = "background";
            }
        }
    }

    public void RecordTrigger(string source)
    {
        lock (_lock)
        {
            LastTriggerSource = source;
            var now = DateTime.UtcNow;
            // A source other than these three updates LastTriggerSource only, with no timestamp.
            switch (source)
            {
                case "background":
                    LastBackgroundTriggerAt = now;
                    break;
                case "feedback":
                    LastFeedbackTriggerAt = now;
                    break;
                case "manual":
                    LastManualTriggerAt = now;
                    break;
            }
        }
    }

    public AutoTrainingRuntimeSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // The next check is estimated as the last check plus six hours, so a check at 08:00
            // UTC gives 14:00 UTC; it stays null until the first check, and the line text then
            // shows the start-up hint.
            return new AutoTrainingRuntimeSnapshot
            {
                LastBackgroundCheckAt = LastBackgroundCheckAt,
                LastBackgroundTriggerAt = LastBackgroundTriggerAt,
                LastFeedbackTriggerAt = LastFeedbackTriggerAt,
                LastManualTriggerAt = LastManualTriggerAt,
                LastTriggerSource = LastTriggerSource,
                NextBackgroundCheckAt = LastBackgroundCheckAt is null
                    ? null
                    : LastBackgroundCheckAt.Value + BackgroundCheckInterval
            };
        }
    }
}

/// <summary>
/// Plain copy of the runtime times with public setters; it carries no lock, and changes made here
/// do not reach AutoTrainingRuntimeStatus.
/// </summary>
public class AutoTrainingRuntimeSnapshot
{
    public DateTime? LastBackgroundCheckAt { get; set; }
    public DateTime? LastBackgroundTriggerAt { get; set; }
    public DateTime? LastFeedbackTriggerAt { get; set; }
    public DateTime? LastManualTriggerAt { get; set; }
    public string? LastTriggerSource { get; set; }
    public DateTime? NextBackgroundCheckAt { get; set; }

    /// <summary>
    /// Builds one display line; unset times show placeholders, and the "6h" text is fixed rather
    /// than taken from the interval.
    /// </summary>
    public string FormatBackgroundLine()
    {
        var last = LastBackgroundCheckAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "尚未执行";
        var trigger = LastBackgroundTriggerAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "无";
        var next = NextBackgroundCheckAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "启动后约2分钟";
        return $"后台巡检: 每6h · 上次检查 {last} · 上次触发 {trigger} · 下次约 {next}";
    }
}
