namespace Sydario.App.Services.HostConnectivity;

/// <summary>
/// 「WSL2 发行机」与 Windows 宿主之间通过 <c>localhost</c> 端口转发的连通性守护：
/// 自动检测发行机→宿主转发，恢复被 Windows 防火墙拦掉的入站规则，并在必要时请求一次提权。
/// </summary>
public interface IHostConnectivityGuard
{
    /// <summary>
    /// 启动期探测 + 修复入口：在队列锁内判空状态并错峰，然后快速探测；通过即直接放行，
    /// 失败仅在防火墙确实工作时才补规则 / 请求一次提权并重探测。可取消。
    /// </summary>
    Task<HostConnectivityResult> EnsureHostPortsAsync(
        Action<string>? log = null,
        bool promptBeforeElevation = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 运行期「按需即得」入口：任何由 <c>localhost</c> 跨宿主端口进行的操作（如 Ollama/Milvus 调用）
    /// 在因转发故障而失败时调用。已通过的端口无副作用；必要时补写/请求提权一次，并结果摘要反馈用户。
    /// </summary>
    Task<HostConnectivityResult> RequestRepairAsync(
        string reason,
        Action<string>? log = null,
        bool promptBeforeElevation = true,
        bool forceElevate = false,
        CancellationToken cancellationToken = default);
}
