namespace Sydario.App.Services;

/// <summary>
/// 本机用户多库「操作系统级完全重置」：销毁容器后，删除「从未注明的 preset-user-*」以外全部 PostgreSQL、
/// Milvus、etcd、MinIO 数据；再重建空库与 Schema。依赖前已由 <see cref="IServiceOrchestrator"/> 将容器层关闭。
/// </summary>
public interface ILocalUserDataResetService
{
    /// <summary>
    /// The full reset. Containers must already be stopped through the orchestrator before calling.
    /// </summary>
    Task<LocalUserDataResetResult> ResetAsync(CancellationToken cancellationToken = default);

    /// <summary>清空本机已登记 AI 模型（不停容器、不删文件系统文件、不停卷卸载），与完整重置并列。</summary>
    Task<LocalUserDataResetResult> ClearAllAiModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 重置运行环境：关闭并删除发行机及名为 sydario.runtime 的数据卷，
    /// 不删用户库或 etcd/minio 持久卷（模糊清空本地运行环境但保留用户人格等全部历史数据）。
    /// </summary>
    Task<LocalUserDataResetResult> ResetRuntimeEnvironmentAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 出厂状态：模型中心配置恢复为出厂初始化状态，
    /// 而非清空 etcd/minio/数据/用户人格等全部历史数据。
    /// </summary>
    Task<LocalUserDataResetResult> RestoreFactoryStateAsync(CancellationToken cancellationToken = default);
}
