namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 训练轨迹导出接口
/// </summary>
public interface ITrainingTrajectoryExporter
{
    /// <summary>
    /// 导出为 JSONL
    /// </summary>
    Task<TrajectoryExportResult> ExportJsonlAsync(string userId, string? outputDirectory = null, CancellationToken cancellationToken = default);
}
