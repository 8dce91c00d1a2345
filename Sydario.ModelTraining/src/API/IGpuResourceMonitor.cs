namespace Sydario.ModelTraining.API;

/// <summary>
/// GPU资源监控接口
/// </summary>
public interface IGpuResourceMonitor
{
    /// <summary>
    /// 尝试读取GPU占用。
    /// </summary>
    /// <param name="memoryUsedMb">显存占用（MB）</param>
    /// <param name="utilizationPercent">GPU利用率百分比</param>
    /// <returns>是否成功采集到数据</returns>
    bool TryGetGpuUsage(out int memoryUsedMb, out int utilizationPercent);
}
