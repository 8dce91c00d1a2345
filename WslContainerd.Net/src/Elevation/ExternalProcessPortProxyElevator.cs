/*
 * Applies or removes Windows port-proxy rules by launching a separate helper executable through
 * the shell's runas verb, which raises the UAC prompt so that only the helper runs with
 * administrator rights. A batch is written as a JSON file to a temp folder and passed to the
 * helper by path. A delete passes its address and port on the command line. Both share
 * RunHelperAsync, which waits for the helper to exit and turns its exit code, a UAC refusal or a
 * launch error into a PortProxyElevationResult.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Linq;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Elevation;

/// <summary>
/// 通过外部 elevation helper（UAC runas）写入 portproxy。普通 worker 不申请管理员。
/// </summary>
internal sealed class ExternalProcessPortProxyElevator : IPortProxyElevator
{
    private readonly string _helperPath;
    private readonly string _wslDistributionName;
    private readonly IWslContainerdLogger _logger;

    public ExternalProcessPortProxyElevator(string helperPath, string wslDistributionName, IWslContainerdLogger logger)
    {
        _helperPath = helperPath;
        _wslDistributionName = wslDistributionName;
        _logger = logger;
    }

    public async Task<PortProxyElevationResult> EnsureBatchAsync(
        string listenAddress,
        string connectAddress,
        IReadOnlyList<PortProxyMap> maps,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_helperPath))
        {
            // A missing helper is reported before any other check, with exit code 1.
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.HelperMissing, "Helper not found: " + _helperPath, 1);
        }

        if (maps.Count == 0)
        {
            // An empty batch succeeds without launching the helper, so no UAC prompt appears.
            return PortProxyElevationResult.Ok(connectAddress, "no maps");
        }

        var payload = new
        {
            listen = listenAddress,
            connect = connectAddress,
            wslDistribution = _wslDistributionName,
            maps = maps.Select(m => new { listenPort = m.ListenPort, connectPort = m.ConnectPort }).ToArray()
        };

        // SYDARIO_TEMP overrides the directory, which must be one the elevated helper can read.
        var tempRoot = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
        if (string.IsNullOrWhiteSpace(tempRoot))
        {
            tempRoot = Path.Combine(AppContext.BaseDirectory, "data", "temp");
        }

        Directory.CreateDirectory(tempRoot);
        // A fresh GUID per call keeps concurrent batches from sharing one file.
        var tempFile = Path.Combine(tempRoot, $"sydario-portproxy-{Guid.NewGuid():N}.json");

        try
        {
            var json = JsonSerializer.Serialize(payload);
            await File.WriteAllTextAsync(tempFile, json, cancellationToken);

            var args = $"sync-json --file \"{tempFile}\"";
            return await RunHelperAsync(args, cancellationToken);
        }
        finally
        {
            try
            {
                // Runs only after the helper has exited, because RunHelperAsync awaits it; a
                // failed delete is swallowed so it cannot replace the helper's result.
                File.Delete(tempFile);
            }
            catch
            {
                // ignore
            }
        }
    }

    public async Task<PortProxyElevationResult> DeleteAsync(string listenAddress, int listenPort, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_helperPath))
        {
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.HelperMissing, "Helper not found: " + _helperPath, 1);
        }

        // The address goes unquoted into the helper's command line, so it is limited to the
        // characters IsSafeAddress allows.
        if (!InProcessPortProxyElevator.IsSafeAddress(listenAddress))
        {
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.BadArguments, "invalid listen address", 2);
        }

        var args = $"delete --listen {listenAddress} --port {listenPort}";
        return await RunHelperAsync(args, cancellationToken);
    }

    private async Task<PortProxyElevationResult> RunHelperAsync(string arguments, CancellationToken cancellationToken)
    {
        try
        {
            // UseShellExecute is required for the runas verb, and it also means output cannot be
            // redirected; the helper's exit code is the only result read back.
            var startInfo = new ProcessStartInfo
            {
                FileName = _helperPath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false
            };

            _logger.LogInformation("Launching elevation helper: {Helper} {Args}", _helperPath, arguments);
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, "Failed to start elevation helper", 1);
            }

            // Cancellation ends the wait with an exception that the general catch below reports as
            // Failed with the exception message.
            await process.WaitForExitAsync(cancellationToken);
            return MapExitCode(process.ExitCode);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            _logger.LogWarning("User cancelled UAC for elevation helper");
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Cancelled, "UAC cancelled", 1223);
        }
        catch (Exception ex)
        {
            _logger.LogError("Elevation helper failed: {Error}", ex.Message);
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, ex.Message, 1);
        }
    }

    /// <summary>
    /// Exit codes 0, 2 and 3 map to Ok, BadArguments and WslIpUnresolved; any other value, e.g. 5,
    /// becomes Failed carrying that code.
    /// </summary>
    private static PortProxyElevationResult MapExitCode(int exitCode)
    {
        return exitCode switch
        {
            0 => PortProxyElevationResult.Ok(null, "helper ok"),
            2 => PortProxyElevationResult.FromStatus(PortProxyElevationStatus.BadArguments, "helper bad arguments", 2),
            3 => PortProxyElevationResult.FromStatus(PortProxyElevationStatus.WslIpUnresolved, "helper could not resolve WSL IP", 3),
            _ => PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, $"helper exit {exitCode}", exitCode)
        };
    }
}
