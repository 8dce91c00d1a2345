namespace Sydario.ModelTraining.API;

/// <summary>
/// 部署的健康检查配置（进程内部署不做检查，暂无字段）
/// </summary>
public class HealthCheckConfiguration
{
}
