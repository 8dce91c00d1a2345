namespace WslContainerd.PostgreSQL;
/// <summary>
/// PostgreSQL服务选项
/// </summary>
public sealed class PostgreSQLServiceOptions
{
    /// <summary>
    /// PostgreSQL镜像名称
    /// </summary>
    public string ImageName { get; set; } = "postgres:15";

    /// <summary>
    /// PostgreSQL容器名称
    /// </summary>
    public string ContainerName { get; set; } = "postgresql";

    /// <summary>
    /// 超级用户名（容器首次初始化时的 POSTGRES_USER）
    /// </summary>
    public string DefaultUser { get; set; } = "postgres";

    /// <summary>
    /// 超级用户密码（POSTGRES_PASSWORD）
    /// </summary>
    public string DefaultPassword { get; set; } = "postgres";

    /// <summary>
    /// 默认数据库（POSTGRES_DB），就绪探测连接此库
    /// </summary>
    public string DefaultDatabase { get; set; } = "postgres";

    /// <summary>
    /// 应用数据库：服务就绪后确保存在
    /// </summary>
    public string ApplicationDatabase { get; set; } = "postgres";
}
