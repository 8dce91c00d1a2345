/*
 * Checks local port reachability and, when forwarding is missing, sets it up through one short
 * elevated batch call to the runtime. Each pass probes the catalog's ports and stops if all
 * answer. If the runtime says the mappings are already aligned, it reports a service problem
 * instead. Otherwise it checks a cancel cooldown and a per-session cap, may ask the user, runs the
 * batch, waits, then probes again. A semaphore runs passes one at a time, and the cancel time and
 * elevation count persist on the instance across passes.
 */
using Sydario.App.Services.HostConnectivity;
using WslContainerd.Net.Abstractions;

namespace Sydario.App.Services.HostConnectivity;

/// <summary>启动阶段的本机端口守卫：探测 → 必要时请求提权修复 → 结果对齐。</summary>
public sealed class HostConnectivityGuard : IHostConnectivityGuard
{
    private readonly IWslContainerdRuntime _runtime;
    private readonly HostPortCatalog _catalog;

    /// <summary>
    /// Time of the last declined or cancelled elevation. Within 12 minutes of it, passes without
    /// forceElevate return early without prompting. It is cleared only when a re-probe after
    /// forwarding finds every port reachable.
    /// </summary>
    private DateTimeOffset? _lastUacCancelUtc;
    private static readonly TimeSpan UacCancelCooldown = TimeSpan.FromMinutes(12);
    private const int MaxAutoElevationsPerSession = 3;
    /// <summary>
    /// Counts elevations started without forceElevate. Once it reaches 3, later automatic passes
    /// stop with ElevationFailed for the rest of the instance's life.
    /// </summary>
    private int _autoElevationCount;

    /// <summary>端口修复过程互斥，避免并发触发多次 UAC。</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HostConnectivityGuard(IWslContainerdRuntime runtime, HostPortCatalog catalog)
    {
        _runtime = runtime;
        _catalog = catalog;
    }

    public Task<HostConnectivityResult> EnsureHostPortsAsync(
        Action<string>? log = null,
        bool promptBeforeElevation = true,
        CancellationToken cancellationToken = default)
        => RunExclusiveAsync(() => EnsureCoreAsync(log, promptBeforeElevation, forceElevate: false, cancellationToken));

    public Task<HostConnectivityResult> RequestRepairAsync(
        string reason,
        Action<string>? log = null,
        bool promptBeforeElevation = true,
        bool forceElevate = false,
        CancellationToken cancellationToken = default)
    {
        log?.Invoke($"🔧 本机端口自愈触发: {reason}");
        return RunExclusiveAsync(() => EnsureCoreAsync(log, promptBeforeElevation, forceElevate, cancellationToken));
    }

    /// <summary>
    /// Serialises passes so concurrent callers, such as startup and the runtime monitor, cannot
    /// raise several elevation prompts at once. The wait takes no token, so a queued caller waits
    /// for the running pass to finish.
    /// </summary>
    private async Task<HostConnectivityResult> RunExclusiveAsync(Func<Task<HostConnectivityResult>> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HostConnectivityResult> EnsureCoreAsync(
        Action<string>? log,
        bool promptBeforeElevation,
        bool forceElevate,
        CancellationToken cancellationToken)
    {
        // Maps and probe ports are rebuilt on every pass, so a changed database port in
        // configuration is picked up.
        var maps = _catalog.BuildMaps();
        var probePorts = _catalog.ProbePorts();
        var ports = probePorts.ToList();

        log?.Invoke($"🔍 检查本机服务连通性（关键端口: {string.Join(", ", ports)}）…");
        var failed = await ConnectivityProbe.ProbeFailedPortsAsync(ports).ConfigureAwait(false);
        if (failed.Count == 0)
        {
            log?.Invoke("✅ 本机端口连通性正常，无需管理员授权");
            return HostConnectivityResult.Of(HostConnectivityOutcome.Healthy, "本机端口连通性正常");
        }

        log?.Invoke($"⚠️ 以下端口暂不可达: {string.Join(", ", failed)}");

        // If forwarding already matches the maps, elevating would change nothing, so the failure
        // is blamed on the service and no prompt is shown.
        var aligned = await _runtime.ArePortMappingsAlignedAsync(maps, cancellationToken).ConfigureAwait(false);
        if (aligned)
        {
            var msg = $"端口转发已正确，但服务仍无响应: {string.Join(", ", failed)}（容器/进程问题，无需管理员授权）";
            log?.Invoke($"⚠️ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ServiceUnhealthy, msg, failed);
        }

        // forceElevate skips both the cooldown and the cap, and forced elevations are not counted
        // toward the cap.
        if (!forceElevate && _lastUacCancelUtc is { } cancelled
            && DateTimeOffset.UtcNow - cancelled < UacCancelCooldown)
        {
            var msg = "此前已取消管理员授权，请稍后在设置中手动「修复本机端口」";
            log?.Invoke($"⏸️ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ElevationCancelled, msg, failed);
        }

        if (!forceElevate && _autoElevationCount >= MaxAutoElevationsPerSession)
        {
            var msg = "本会话自动授权次数已达上限，请使用设置中的「修复本机端口」";
            log?.Invoke($"⏸️ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ElevationFailed, msg, failed);
        }

        // Declining the dialog starts the cooldown just as a cancelled system prompt does. When
        // promptBeforeElevation is false, the dialog is skipped entirely.
        if (promptBeforeElevation && !await PromptElevationAsync(failed).ConfigureAwait(false))
        {
            _lastUacCancelUtc = DateTimeOffset.UtcNow;
            var msg = "未授权配置本机端口转发，本地数据库/AI 服务可能不可用";
            log?.Invoke($"❌ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ElevationCancelled, msg, failed);
        }

        log?.Invoke("🔐 正在请求管理员权限以批量配置端口转发（主程序不会保持管理员运行）…");
        // The count rises before the batch runs, so a cancelled or failed elevation still uses up
        // one of the three automatic attempts.
        if (!forceElevate)
            _autoElevationCount++;
        var result = await _runtime.EnsurePortMappingsBatchAsync(maps, "127.0.0.1", null, cancellationToken).ConfigureAwait(false);

        if (result.Status == PortProxyElevationStatus.Cancelled)
        {
            _lastUacCancelUtc = DateTimeOffset.UtcNow;
            var msg = "已取消管理员授权，无法配置本机端口转发";
            log?.Invoke($"❌ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ElevationCancelled, msg, failed);
        }

        if (result.Status == PortProxyElevationStatus.HelperMissing)
        {
            var msg = "未找到提权助手 Sydario.ElevationHelper.exe，请重新构建/安装应用";
            log?.Invoke($"❌ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.HelperMissing, msg, failed);
        }

        if (!result.IsSuccess)
        {
            var msg = $"端口转发配置失败: {result.Message ?? result.Status.ToString()}";
            log?.Invoke($"❌ {msg}");
            return HostConnectivityResult.Of(HostConnectivityOutcome.ElevationFailed, msg, failed);
        }

        // Gives the new forwarding a moment before re-probing. Cancellation here throws out to the
        // caller instead of producing a result.
        await Task.Delay(800, cancellationToken).ConfigureAwait(false);
        var afterFailed = await ConnectivityProbe.ProbeFailedPortsAsync(ports).ConfigureAwait(false);
        if (afterFailed.Count == 0)
        {
            // Clearing the cancel time lets later automatic passes prompt again immediately.
            _lastUacCancelUtc = null;
            log?.Invoke("✅ 端口转发已配置，本机连通性恢复");
            return HostConnectivityResult.Of(HostConnectivityOutcome.Repaired, "端口转发已配置，本机连通性恢复");
        }

        var svcMsg = $"端口已配置但服务仍无响应: {string.Join(", ", afterFailed)}（可能是容器未就绪）";
        log?.Invoke($"⚠️ {svcMsg}");
        return HostConnectivityResult.Of(HostConnectivityOutcome.ServiceUnhealthy, svcMsg, afterFailed);
    }

    /// <summary>
    /// Shows a Yes/No box on the WPF dispatcher thread without blocking the caller, and completes
    /// the task with the answer. With no running Application, it answers true, so elevation goes
    /// ahead unasked.
    /// </summary>
    private static Task<bool> PromptElevationAsync(IReadOnlyList<int> failedPorts)
    {
        var tcs = new TaskCompletionSource<bool>();
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            tcs.SetResult(true);
            return tcs.Task;
        }

        app.Dispatcher.BeginInvoke(() =>
        {
            var answer = System.Windows.MessageBox.Show(
                "需要短暂的管理员授权，以配置本机端口转发，使 Sydario 能连接本地数据库与 AI 服务。\n\n" +
                $"当前不可达端口: {string.Join(", ", failedPorts)}\n\n" +
                "授权后主程序仍以标准权限运行，不会保持管理员身份。\n\n" +
                "是否继续并显示系统授权提示？",
                "Sydario — 本机端口配置",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);
            tcs.SetResult(answer == System.Windows.MessageBoxResult.Yes);
        });

        return tcs.Task;
    }
}

/// <summary>
/// Outcome of one guard pass, along with the ports that were still unreachable at that point.
/// </summary>
public sealed class HostConnectivityResult
{
    public HostConnectivityOutcome Outcome { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<int> FailedPorts { get; init; } = Array.Empty<int>();

    /// <summary>应用应能继续启动业务（数据库/AI 内嵌）。</summary>
    public bool CanLaunch => Outcome is
        HostConnectivityOutcome.Healthy
        or HostConnectivityOutcome.Repaired
        or HostConnectivityOutcome.ServiceUnhealthy;

    /// <summary>
    /// A null port list becomes an empty array, so results built here never carry a null
    /// FailedPorts.
    /// </summary>
    public static HostConnectivityResult Of(
        HostConnectivityOutcome outcome,
        string message,
        IReadOnlyList<int>? failedPorts = null)
        => new()
        {
            Outcome = outcome,
            Message = message,
            FailedPorts = failedPorts ?? Array.Empty<int>(),
        };
}
