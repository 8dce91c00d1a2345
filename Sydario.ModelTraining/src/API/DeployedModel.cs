namespace Sydario.ModelTraining.API;

/// <summary>
/// 部署模型信息
/// </summary>
public class DeployedModel
{
    /// <summary>
    /// 部署ID
    /// </summary>
    public string DeploymentId { get; set; } = string.Empty;
    
    /// <summary>
    /// 模型ID
    /// </summary>
    public string ModelId { get; set; } = string.Empty;
    
    /// <summary>
    /// 部署名称
    /// </summary>
    public string DeploymentName { get; set; } = string.Empty;
    
    /// <summary>
    /// 部署状态
    /// </summary>
    public DeploymentStatus Status { get; set; }
    
    /// <summary>
    /// 部署时间
    /// </summary>
    public DateTime DeployedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// 访问端点URL
    /// </summary>
    public string EndpointUrl { get; set; } = string.Empty;
    
    /// <summary>
    /// 部署配置
    /// </summary>
    public DeploymentConfiguration Configuration { get; set; } = new();
    
    /// <summary>
    /// 健康状态
    /// </summary>
    public HealthStatus HealthStatus { get; set; }
    
    /// <summary>
    /// 最后健康检查时间
    /// </summary>
    public DateTime LastHealthCheck { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 部署配置
/// </summary>
public class DeploymentConfiguration
{
    /// <summary>
    /// 副本数量
    /// </summary>
    public int InstanceCount { get; set; } = 1;
    
    /// <summary>
    /// CPU限制
    /// </summary>
    public string CpuLimit { get; set; } = "1";
    
    /// <summary>
    /// 内存限制
    /// </summary>
    public string MemoryLimit { get; set; } = "1Gi";
    
    /// <summary>
    /// GPU限制
    /// </summary>
    public string? GpuLimit { get; set; }
    
    /// <summary>
    /// 健康检查配置
    /// </summary>
    public HealthCheckConfiguration HealthCheck { get; set; } = new();
    
    /// <summary>
    /// 自动扩缩容配置
    /// </summary>
    public bool AutoScaling { get; set; } = false;
    
    /// <summary>
    /// 最小副本数
    /// </summary>
    public int MinInstances { get; set; } = 1;
    
    /// <summary>
    /// 最大副本数
    /// </summary>
    public int MaxInstances { get; set; } = 10;
}

/// <summary>
/// 部署状态枚举
/// </summary>
public enum DeploymentStatus
{
    /// <summary>
    /// 部署中
    /// </summary>
    Deploying,
    
    /// <summary>
    /// 已部署
    /// </summary>
    Deployed,
    
    /// <summary>
    /// 部署失败
    /// </summary>
    Failed,
    
    /// <summary>
    /// 已停止
    /// </summary>
    Stopped,
    
    /// <summary>
    /// 更新中
    /// </summary>
    Updating
}

/// <summary>
/// 健康状态枚举
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// 未知
    /// </summary>
    Unknown,
    
    /// <summary>
    /// 健康
    /// </summary>
    Healthy,
    
    /// <summary>
    /// 不健康
    /// </summary>
    Unhealthy,
    
    /// <summary>
    /// 检查中
    /// </summary>
    Checking
}
