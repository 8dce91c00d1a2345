namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 推理引擎的资源占用快照（MB / 百分比），InferenceEngine.GetEngineInfoAsync 填写
/// </summary>
public class ResourceUsage
{
    public long MemoryUsageMB { get; set; }
    public double CpuUsagePercent { get; set; }
    public long GpuMemoryUsageMB { get; set; }
    public double GpuUtilizationPercent { get; set; }
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
