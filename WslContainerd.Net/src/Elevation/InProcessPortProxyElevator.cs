/*
 * Applies and removes IPv4-to-IPv4 port-proxy rules by running netsh directly in this process,
 * which only succeeds when the process is already an administrator. EnsureBatchAsync reads the
 * current rules once through ShowAsync. For each listen port it then deletes and re-adds only the
 * rules whose target differs, and records successes in that snapshot. Every netsh call goes
 * through RunNetshAsync, and addresses are screened by IsSafeAddress before they reach a command
 * line.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net.Elevation;

/// <summary>
/// 进程内 netsh（仅当宿主进程已是管理员时可用；普通场景请用 <see cref="ExternalProcessPortProxyElevator"/>）。
/// </summary>
internal sealed class InProcessPortProxyElevator : IPortProxyElevator
{
    private static readonly Regex RowRegex = new(
        @"^\s*(\S+)\s+(\d+)\s+(\S+)\s+(\d+)\s*$",
        RegexOptions.Compiled);

    public async Task<PortProxyElevationResult> EnsureBatchAsync(
        string listenAddress,
        string connectAddress,
        IReadOnlyList<PortProxyMap> maps,
        CancellationToken cancellationToken = default)
    {
        if (maps.Count == 0)
        {
            return PortProxyElevationResult.Ok(connectAddress, "no maps");
        }

        // A blank target is reported as WslIpUnresolved, since the netsh add needs a concrete
        // connect address.
        if (string.IsNullOrWhiteSpace(connectAddress))
        {
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.WslIpUnresolved, "connectAddress required for in-process elevator", 1);
        }

        if (!IsSafeAddress(listenAddress) || !IsSafeAddress(connectAddress))
        {
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.BadArguments, "invalid address", 2);
        }

        var current = await ShowAsync(cancellationToken);
        var allOk = true;

        // 每个监听端口只保留最后一项，确保 connectAddress 唯一
        foreach (var map in maps.GroupBy(m => m.ListenPort).Select(g => g.Last()))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var desired = $"{connectAddress}:{map.ConnectPort}";
            if (!current.TryGetValue(map.ListenPort, out var existing) ||
                !string.Equals(existing, desired, StringComparison.OrdinalIgnoreCase))
            {
                // The old rule is removed first so the add does not collide with it; the delete's
                // outcome is not checked.
                await DeleteCoreAsync(listenAddress, map.ListenPort, cancellationToken);

                var (ok, _) = await RunNetshAsync(
                    $"interface portproxy add v4tov4 listenport={map.ListenPort} listenaddress={listenAddress} connectport={map.ConnectPort} connectaddress={connectAddress}",
                    cancellationToken);

                // A failed add leaves the snapshot unchanged and the loop carries on, so one bad
                // port does not stop the rest, but the batch then reports Failed.
                if (!ok)
                {
                    allOk = false;
                    continue;
                }

                current[map.ListenPort] = desired;
            }
        }

        return allOk
            ? PortProxyElevationResult.Ok(connectAddress, null)
            : PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, "one or more maps failed", 1);
    }

    public async Task<PortProxyElevationResult> DeleteAsync(string listenAddress, int listenPort, CancellationToken cancellationToken = default)
    {
        if (!IsSafeAddress(listenAddress))
        {
            return PortProxyElevationResult.FromStatus(PortProxyElevationStatus.BadArguments, "invalid listen address", 2);
        }

        var ok = await DeleteCoreAsync(listenAddress, listenPort, cancellationToken);
        return ok
            ? PortProxyElevationResult.Ok(null, "deleted")
            : PortProxyElevationResult.FromStatus(PortProxyElevationStatus.Failed, "delete failed", 1);
    }

    internal static bool IsSafeAddress(string? address)
    {
        return !string.IsNullOrEmpty(address)
            && address.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or ':' or '-');
    }

    private static async Task<bool> DeleteCoreAsync(string listenAddress, int listenPort, CancellationToken ct)
    {
        await RunNetshAsync(
            $"interface portproxy delete v4tov4 listenport={listenPort} listenaddress={listenAddress}",
            ct);
        // True is returned once netsh has run, whatever its exit code.
        return true;
    }

    internal static async Task<Dictionary<int, string>> ShowAsync(CancellationToken ct)
    {
        var (ok, output) = await RunNetshAsync("interface portproxy show v4tov4", ct);
        var map = new Dictionary<int, string>();
        // A failed or empty show yields an empty map, which makes EnsureBatchAsync treat every
        // port as missing.
        if (!ok || string.IsNullOrWhiteSpace(output))
        {
            return map;
        }

        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var m = RowRegex.Match(line.Trim());
            if (m.Success && int.TryParse(m.Groups[2].Value, out var lp))
            {
                map[lp] = m.Groups[3].Value + ":" + m.Groups[4].Value;
            }
        }

        return map;
    }

    private static async Task<(bool Ok, string Output)> RunNetshAsync(string args, CancellationToken ct)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        process.Start();
        // Both streams are read concurrently before waiting for exit, so netsh cannot stall on a
        // full pipe; stderr is read only to drain it.
        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        var output = await outputTask;
        await errorTask;
        return (process.ExitCode == 0, output);
    }
}
