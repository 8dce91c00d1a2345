/*
 * Extends a log entry for timed operations with an operation name, a duration, a success flag and
 * two metric dictionaries. It sets its category to Performance when constructed and formats itself
 * as a single text line.
 */
using System;

namespace Sydario.Logging.Models
{
    /// <summary>
    /// 性能监控日志条目
    /// </summary>
    public class PerformanceLogEntry : LogEntry
    {
        /// <summary>
        /// 操作名称
        /// </summary>
        public string OperationName { get; set; } = string.Empty;

        /// <summary>
        /// 执行时长
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// 是否成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 性能指标
        /// </summary>
        public Dictionary<string, object> Metrics { get; set; } = new();

        /// <summary>
        /// 资源使用情况
        /// </summary>
        public Dictionary<string, object> ResourceUsage { get; set; } = new();

        /// <summary>
        /// 构造函数
        /// </summary>
        public PerformanceLogEntry() : base()
        {
            // Set after the base constructor has run, so it replaces any category set there;
            // callers can still change it afterwards.
            Category = LogCategory.Performance;
        }

        /// <summary>
        /// 返回格式化的字符串表示
        /// </summary>
        public string ToText()
        {
            // Duration is shown as whole milliseconds, so 12.6 ms prints as 13ms. IsSuccess picks
            // the success or failure label.
            var result = $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] [{Category}] {Module}: {OperationName} - {(IsSuccess ? "成功" : "失败")} ({Duration.TotalMilliseconds:F0}ms)";
            // The OperationId suffix is added only when it is non-empty.
            if (!string.IsNullOrEmpty(OperationId))
            {
                result += $" | OperationId: {OperationId}";
            }
            
            return result;
        }
    }
}
