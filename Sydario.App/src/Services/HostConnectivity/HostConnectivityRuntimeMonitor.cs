/*
 * Runs a background loop that waits 90 seconds, then probes the catalog's ports every 90 seconds.
 * Whenever any port is unreachable, it asks the guard for a repair pass and routes the guard's
 * messages into the logger. Start launches the loop once, and Dispose cancels the shared token
 * source, ending the loop at its next cancellable await.
 */
using Sydario.App.Services.HostConnectivity;
using Microsoft.Extensions.Logging;

namespace Sydario.App.Services.HostConnectivity;

/// <summary>运行期定期探测本机关键端口，必要时静默触发端口自愈（保证本机通连）。</summary>
public sealed class HostConnectivityRuntimeMonitor : IDisposable
{
    private readonly IHostConnectivityGuard _guard;
    private readonly HostPortCatalog _catalog;
    private readonly ILogger? _logger;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public HostConnectivityRuntimeMonitor(
        IHostConnectivityGuard guard,
        HostPortCatalog catalog,
        ILogger? logger = null)
    {
        _guard = guard;
        _catalog = catalog;
        _logger = logger;
    }

    public void Start()
    {
        // A second Start is ignored. _loop is never reset, so the monitor cannot be restarted
        // after Dispose.
        if (_loop is not null)
            return;

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    public void Dispose()
    {
        try
        {
            _cts?.Cancel();
        }
        catch { /* ignore */ }

        _cts?.Dispose();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // 首探延后启动，避免与启动页定点探测竞争
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(90), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The probe does not take the token, so a cancel that arrives mid-probe is only
                // seen at the following await.
                var failed = await ConnectivityProbe.ProbeFailedPortsAsync(_catalog.ProbePorts());
                if (failed.Count > 0)
                {
                    _logger?.LogWarning("Runtime host ports unreachable: {Ports}", string.Join(",", failed));
                    // Prompting stays on here, while the guard's cooldown and three-elevation cap
                    // limit how often a periodic tick can actually show a dialog.
                    await _guard.RequestRepairAsync(
                        "runtime probe",
                        log: msg => _logger?.LogInformation("{Msg}", msg),
                        promptBeforeElevation: true,
                        cancellationToken: ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged at debug level and the loop moves on to its next
                // delay.
                _logger?.LogDebug(ex, "Host connectivity runtime monitor tick failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(90), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
