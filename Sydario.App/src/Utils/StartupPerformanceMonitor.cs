/*
 * Times named startup phases by wall clock and reports them through an optional text callback and
 * a structured logger. RecordPhaseStart stores a start stamp, RecordPhaseEnd turns it into a
 * duration, and GeneratePerformanceReport, GetPerformanceStats and the suggestion step read those
 * durations. Phases in AggregatePhaseNames are left out of rankings, averages and suggestions.
 * Those in NestedPhaseNames are still ranked but are listed apart from the percentage table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Utils;

/// <summary>
/// 启动性能监控器
/// </summary>
public class StartupPerformanceMonitor
{
 private readonly Action<string>? _logCallback;
 private readonly IWslContainerdLogger _logger;
 /// <summary>
 /// Keyed by phase name; a repeated start overwrites the earlier stamp, and an end records nothing
 /// unless a start exists.
 /// </summary>
 private readonly Dictionary<string, DateTime> _startTimestamps = new();
 private readonly Dictionary<string, TimeSpan> _phaseDurations = new();
 /// <summary>
 /// Every completed end appends here, so ending a phase twice adds two entries while
 /// _phaseDurations keeps only the last.
 /// </summary>
 private readonly Dictionary<string, List<TimeSpan>> _phaseHistory = new();
 private readonly DateTime _overallStartTime;
 
 // 监控项是「顶层阶段」+「子阶段」的混合集合（如「模型预热」「总体启动」）。
 // 子阶段的耗时本来就已经被计入对应顶层阶段，不能重复参与百分比/性能分析，否则会出现 >100% 的占比。
 private static readonly HashSet<string> AggregatePhaseNames = new(StringComparer.Ordinal)
 {
     "总体启动"
 };

 private static readonly HashSet<string> NestedPhaseNames = new(StringComparer.Ordinal)
 {
     "模型预热"
 };
 
 /// <summary>
 /// 构造函数
 /// </summary>
 public StartupPerformanceMonitor(Action<string>? logCallback, IWslContainerdLogger logger)
 {
  _logCallback = logCallback;
  _logger = logger;
  // Total time in reports and GetTotalStartupTime is measured from construction, not from the
  // first phase start.
  _overallStartTime = DateTime.Now;
 }
 
 /// <summary>
 /// 记录阶段开始
 /// </summary>
 public void RecordPhaseStart(string phaseName)
 {
  _startTimestamps[phaseName] = DateTime.Now;
  _logCallback?.Invoke($"⏱️ 开始阶段: {phaseName}");
  _logger.LogInformation("启动阶段开始: {PhaseName}", phaseName);
 }
 
 /// <summary>
 /// 记录阶段结束
 /// </summary>
 public void RecordPhaseEnd(string phaseName)
 {
  if (_startTimestamps.TryGetValue(phaseName, out var startTime))
  {
   var duration = DateTime.Now - startTime;
   _phaseDurations[phaseName] = duration;
   
   // 保存历史记录
   if (!_phaseHistory.ContainsKey(phaseName))
   {
    _phaseHistory[phaseName] = new List<TimeSpan>();
   }
   _phaseHistory[phaseName].Add(duration);
   
   _logCallback?.Invoke($"✅ 完成阶段: {phaseName} (耗时: {duration.TotalSeconds:F1}秒)");
   _logger.LogInformation("启动阶段完成: {PhaseName}, 耗时: {Duration:F1}秒", phaseName, duration.TotalSeconds);
  }
 }
 
 /// <summary>
 /// 生成性能报告
 /// </summary>
 public void GeneratePerformanceReport()
 {
  if (!_phaseDurations.Any())
  {
   _logCallback?.Invoke("📊 暂无性能数据");
   return;
  }

  var totalTime = DateTime.Now - _overallStartTime;

  // 仅对「顶层阶段」计算百分比；子阶段（如「模型预热」嵌套在「服务启动」内）单独明细，避免重复计数
  var sortedPhases = _phaseDurations
      .Where(p => !AggregatePhaseNames.Contains(p.Key))
      .OrderByDescending(p => p.Value.TotalSeconds)
      .ToList();

  // Keeps every phase of sortedPhases except NestedPhaseNames. Example: A 6s, B 2s, the nested
  // phase 3s and the aggregate phase 10s give sortedPhases [A, nested, B] and nestedPhases [A, B].
  var nestedPhases = sortedPhases
      .Where(p => !NestedPhaseNames.Contains(p.Key))
      .ToList();
  
  var sumNested = nestedPhases.Sum(p => p.Value.TotalSeconds);
  // With A 6s and B 2s the denominator is 8, giving 75% and 25%; elapsed time (at least 0.001s) is
  // used only when that sum is zero, so division never hits zero.
  var progressDenom = sumNested > 0 ? sumNested : Math.Max(totalTime.TotalSeconds, 0.001);
  
  _logCallback?.Invoke("📊 启动性能报告:");
  _logCallback?.Invoke($"总启动时间: {totalTime.TotalSeconds:F1}秒");
  _logCallback?.Invoke("各阶段耗时（顶层阶段，百分比相对顶层合计）:");
  
  foreach (var phase in nestedPhases)
  {
   var percentage = (phase.Value.TotalSeconds / progressDenom) * 100;
   _logCallback?.Invoke($"  {phase.Key}: {phase.Value.TotalSeconds:F1}秒 ({percentage:F1}%)");
  }
  
  // 补充打印子阶段明细，保留可见性但不参与总占比
  var nestedOnly = sortedPhases.Where(p => NestedPhaseNames.Contains(p.Key)).ToList();
  if (nestedOnly.Any())
  {
   _logCallback?.Invoke("子阶段明细（已计入对应顶层阶段，不参与百分比合计）:");
   foreach (var phase in nestedOnly)
   {
    _logCallback?.Invoke($"  {phase.Key}: {phase.Value.TotalSeconds:F1}秒");
   }
  }
  
  // Slowest and fastest come from sortedPhases, which still includes nested phases; an empty list
  // yields a default pair whose null Key skips the line.
  var slowestPhase = sortedPhases.FirstOrDefault();
  var fastestPhase = sortedPhases.LastOrDefault();
  _logCallback?.Invoke($"性能分析:");
  if (slowestPhase.Key != null)
  {
   _logCallback?.Invoke($"  最慢阶段: {slowestPhase.Key} ({slowestPhase.Value.TotalSeconds:F1}秒)");
  }
  if (fastestPhase.Key != null)
  {
   _logCallback?.Invoke($"  最快阶段: {fastestPhase.Key} ({fastestPhase.Value.TotalSeconds:F1}秒)");
  }
  
  // 性能建议
  GeneratePerformanceSuggestions();
  
  _logger.LogInformation("启动性能报告生成完成，总耗时: {TotalTime:F1}秒", totalTime.TotalSeconds);
 }
 
 /// <summary>
 /// 生成性能优化建议
 /// </summary>
 private void GeneratePerformanceSuggestions()
 {
  var suggestions = new List<string>();
  
  // 检查特定阶段的性能
  foreach (var phase in _phaseDurations.Where(p => !AggregatePhaseNames.Contains(p.Key)))
  {
   // The 30-second threshold applies to nested phases too, since only aggregate names are filtered
   // out here.
   if (phase.Value.TotalSeconds > 30)
   {
    suggestions.Add($"优化 {phase.Key} 阶段（当前耗时: {phase.Value.TotalSeconds:F1}秒）");
   }
  }
  
  if (suggestions.Any())
  {
   _logCallback?.Invoke("性能优化建议:");
   foreach (var suggestion in suggestions)
   {
    _logCallback?.Invoke($"  • {suggestion}");
   }
  }
  else
  {
   _logCallback?.Invoke("✅ 启动性能良好，无需优化");
  }
 }
 
 /// <summary>
 /// 获取阶段耗时
 /// </summary>
 public TimeSpan? GetPhaseDuration(string phaseName)
 {
  return _phaseDurations.TryGetValue(phaseName, out var duration) ? duration : null;
 }
 
 /// <summary>
 /// 获取总启动时间
 /// </summary>
 public TimeSpan GetTotalStartupTime()
 {
  return DateTime.Now - _overallStartTime;
 }
 
 /// <summary>
 /// 获取性能统计
 /// </summary>
 public StartupPerformanceStats GetPerformanceStats()
 {
  var totalTime = DateTime.Now - _overallStartTime;
  
  var phaseDurations = _phaseDurations
      .Where(p => !AggregatePhaseNames.Contains(p.Key))
      .ToList();
  
  return new StartupPerformanceStats
  {
   TotalStartupTime = totalTime,
   PhaseCount = phaseDurations.Count,
   SlowestPhase = phaseDurations.OrderByDescending(p => p.Value.TotalSeconds).FirstOrDefault(),
   FastestPhase = phaseDurations.OrderBy(p => p.Value.TotalSeconds).FirstOrDefault(),
   AveragePhaseTime = phaseDurations.Any() 
    ? TimeSpan.FromSeconds(phaseDurations.Average(d => d.Value.TotalSeconds))
    : TimeSpan.Zero
  };
 }
 
 /// <summary>
 /// 重置监控器
 /// </summary>
 public void Reset()
 {
  // The overall start time is readonly, so total time keeps counting from construction after a
  // reset.
  _startTimestamps.Clear();
  _phaseDurations.Clear();
  _logger.LogInformation("启动性能监控器已重置");
 }
}

/// <summary>
/// 启动性能统计
/// </summary>
public class StartupPerformanceStats
{
 public TimeSpan TotalStartupTime { get; set; }
 public int PhaseCount { get; set; }
 public KeyValuePair<string, TimeSpan>? SlowestPhase { get; set; }
 public KeyValuePair<string, TimeSpan>? FastestPhase { get; set; }
 public TimeSpan AveragePhaseTime { get; set; }
}
