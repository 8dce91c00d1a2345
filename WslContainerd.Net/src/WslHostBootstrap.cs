/*
 * Decides whether the Windows host can run WSL2 and, when it can't, tries to fix it through an
 * elevated installer. ProbeAsync only reads state: the vmcompute and LxssManager service keys, the
 * reboot-pending registry keys, a "pending" marker file, the CBS servicing log and the exit codes
 * of wsl.exe. It turns these into one result: Ready, NeedsReboot or Failed. EnsureAsync runs
 * ProbeAsync first and treats most Failed results as a cue to elevate. It asks for consent once,
 * runs the helper or a PowerShell fallback up to two times, and probes again before giving its
 * answer. The marker file carries state across reboots and is deleted only when a probe ends
 * Ready.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using WslContainerd.Net.Abstractions;

namespace WslContainerd.Net;

/// <summary>
/// 宿主机 WSL2 运行时预检与自动启用（面向非技术用户）。
/// </summary>
internal static class WslHostBootstrap
{
        /// <summary>
        /// Upper bound for each wsl.exe probe (8 s); a probe that takes longer is killed and counts
        /// as a failure.
        /// </summary>
        private const int ProbeTimeoutMs = 8000;
        /// <summary>
        /// Upper bound for the elevated installer (600000 ms = 10 minutes), since feature enabling
        /// and package downloads can be slow.
        /// </summary>
        private const int InstallTimeoutMs = 600000;

        /// <summary>
        /// Checks run in a fixed order, and the first match decides the result: CBS rollback,
        /// reboot pending without vmcompute, then wsl --status, wsl --list, the LxssManager key,
        /// and last the reboot/marker fallback. Nothing here changes the system, except that the
        /// marker is deleted on the Ready paths.
        /// </summary>
        public static async Task<WslHostEnsureResult> ProbeAsync(Action<string>? log = null)
        {
                // These three readings are taken once and reused by every branch below, so the
                // whole decision rests on one snapshot of host state.
                bool rebootPending = IsRebootPending();
                bool hostComputeOk = IsHostComputeLikelyAvailable(log);
                // The marker exists only after an earlier elevation attempt. If it is still
                // present and vmcompute is still missing, that attempt did not survive a reboot.
                bool pendingMarker = HasVmpPendingMarker();

                // Windows 启动时回滚「虚拟机平台」：NetSetupAI.dll 残缺，重启组件无法生效
                if (!hostComputeOk
                        && !rebootPending
                        && LooksLikeCbsNetSetupRollback(log))
                {
                        log?.Invoke("❌ Windows 组件服务回滚了「虚拟机平台」（CBS: NetSetupAI.dll / 0x800f0922）");
                        // EnsureAsync checks the same three conditions again and returns this
                        // result as it is, so a rollback host is never sent back into elevation.
                        return WslHostEnsureResult.Failed(
                                "本机 Windows 无法完成「虚拟机平台」启用：开机时会撤销更改（CBS NetSetupAI.dll 失败）。"
                                + Environment.NewLine
                                + "这不属于 Sydario 配置问题。请使用「设置 → 系统 → 恢复 → 使用 Windows Update 解决问题 / 重新安装」做原地修复，或换干净 Hyper-V 访客做验收。"
                                + "请勿再反复重启尝试启用。");
                }

                // Tested before wsl.exe is launched. When servicing is mid-install, wsl.exe
                // results are not meaningful, and elevating again would not help before a restart.
                if (rebootPending && !hostComputeOk)
                {
                        log?.Invoke("⚠️ 系统待重启，且虚拟机计算服务尚未出现（Windows 可能还需自动再重启一次）");
                        return WslHostEnsureResult.NeedsReboot(
                                BuildRebootRequiredMessage("系统正在完成「虚拟机平台」等组件安装。"));
                }

                // Only exit code 0 counts. The helper returns -1 on timeout and -2 when wsl.exe
                // can't be started, and both fall through to the --list check.
                if (await RunWslHostCommandAsync("--status", ProbeTimeoutMs).ConfigureAwait(false) == 0)
                {
                        if (!hostComputeOk)
                        {
                                // wsl.exe works but vmcompute is missing. A pending reboot or a
                                // leftover marker means an earlier enable is in flight or was
                                // lost, and that changes the message and the status.
                                if (rebootPending || pendingMarker)
                                {
                                        // The first text is chosen only when the marker is present
                                        // and no reboot is pending, meaning the previous enable +
                                        // reboot cycle did not keep the platform.
                                        log?.Invoke(pendingMarker && !rebootPending
                                                ? "⚠️ 上次启用后重启仍无 vmcompute — 将自动再次提权加固启用（不再重复询问）"
                                                : "⚠️ WSL 命令可用但 vmcompute 未就绪，且系统仍在待重启状态");
                                        if (rebootPending)
                                        {
                                                return WslHostEnsureResult.NeedsReboot(
                                                        BuildRebootRequiredMessage("系统正在完成「虚拟机平台」安装。"));
                                        }

                                        // 标记仍在但重启后仍无服务 → 返回失败，让 EnsureAsync 自动提权
                                        return WslHostEnsureResult.Failed(
                                                "「虚拟机平台」上次启用后未保持。将自动再次提权启用并重启。");
                                }

                                log?.Invoke("⚠️ WSL 命令可用，但缺少虚拟机计算服务 — 将尝试自动启用「虚拟机平台」");
                                // Failed here is deliberate: EnsureAsync reacts to a non-Ready,
                                // non-reboot result by elevating to enable the platform.
                                return WslHostEnsureResult.Failed(
                                        "缺少虚拟机计算服务（vmcompute）。通常是 Windows「虚拟机平台」未启用。将通过提权助手自动启用该功能，请在 UAC 提示时点击「是」。启用后需要重启。");
                        }

                        if (rebootPending)
                        {
                                log?.Invoke("⚠️ 系统已标记待重启（可选功能可能尚未完全生效）");
                                return WslHostEnsureResult.NeedsReboot(
                                        BuildRebootRequiredMessage("系统正在完成 WSL / 虚拟机平台相关组件安装。"));
                        }

                        // The host is fully usable, so any marker left by an earlier attempt is
                        // removed. Later runs then stop skipping the consent prompt.
                        ClearVmpPendingMarkerQuiet();
                        return WslHostEnsureResult.Ready();
                }

                // 部分环境 wsl --status 失败但已装 WSL；再试 --list
                if (await RunWslHostCommandAsync("--list --quiet", ProbeTimeoutMs).ConfigureAwait(false) == 0)
                {
                        // Same decision as the --status branch, except that a pending reboot is
                        // checked before the marker. With both present, the result is NeedsReboot
                        // rather than another elevation.
                        if (!hostComputeOk)
                        {
                                if (rebootPending)
                                {
                                        return WslHostEnsureResult.NeedsReboot(
                                                BuildRebootRequiredMessage("系统正在完成 WSL / 虚拟机平台相关组件安装。"));
                                }

                                if (pendingMarker)
                                {
                                        log?.Invoke("⚠️ 重启后仍无 vmcompute — 将自动再次提权加固启用");
                                        return WslHostEnsureResult.Failed(
                                                "「虚拟机平台」上次启用后未保持。将自动再次提权启用并重启。");
                                }

                                log?.Invoke("⚠️ WSL 已检测到，但缺少虚拟机计算服务 — 将尝试自动启用「虚拟机平台」");
                                return WslHostEnsureResult.Failed(
                                        "缺少虚拟机计算服务（vmcompute）。将通过提权助手自动启用「虚拟机平台」，请在 UAC 时点「是」。启用后需要重启。");
                        }

                        if (rebootPending)
                        {
                                return WslHostEnsureResult.NeedsReboot(
                                        BuildRebootRequiredMessage("系统正在完成 WSL / 虚拟机平台相关组件安装。"));
                        }

                        ClearVmpPendingMarkerQuiet();
                        // Ready with its own message, so logs show the host passed through --list
                        // and not --status.
                        return WslHostEnsureResult.Ready("WSL 功能可用（--list）");
                }

                // LxssManager 已注册但 wsl.exe 无响应 → 通常是重启未生效
                if (AreWslFeaturesLikelyEnabled())
                {
                        // LxssManager is registered but neither wsl.exe command succeeded. This is
                        // treated as an install waiting for a restart, and no elevation follows.
                        log?.Invoke("⚠️ 已检测到 LxssManager，但 wsl.exe 尚未响应——请重启后再试");
                        return WslHostEnsureResult.NeedsReboot(
                                BuildRebootRequiredMessage("WSL2 运行时已安装，但尚未完全生效。"));
                }

                // Last fallback: wsl.exe does not respond and LxssManager is absent. The result
                // depends on whether a reboot is pending or only the marker remains.
                if (rebootPending || pendingMarker)
                {
                        log?.Invoke(rebootPending
                                ? "⚠️ 系统已标记待重启"
                                : "⚠️ 检测到上次启用尚未完成（重启后组件可能被回滚）— 将自动继续修复");
                        if (rebootPending)
                        {
                                return WslHostEnsureResult.NeedsReboot(
                                        BuildRebootRequiredMessage("系统正在完成「虚拟机平台」/ WSL 组件安装。"));
                        }

                        return WslHostEnsureResult.Failed(
                                "「虚拟机平台」/ WSL 上次启用后未保持。将自动再次提权修复。");
                }
                else
                {
                        // No reboot pending, no marker and no LxssManager: the runtime is treated
                        // as incomplete, and Failed leads EnsureAsync to run the full install.
                        log?.Invoke("⚠️ WSL 运行时不完整（缺少 LxssManager）。将通过提权助手下载并安装官方 WSL 包进行修复");
                        return WslHostEnsureResult.Failed(
                                "WSL2 运行时未就绪（常见于重装系统后：可选功能已开但运行时包残缺）。将通过提权助手自动下载安装官方 WSL，请在 UAC 提示时点击「是」。");
                }
        }

        /// <summary>
        /// 探测并在必要时通过提权助手自动启用 WSL2（弹出 UAC，不要求用户手动安装）。
        /// </summary>
        public static async Task<WslHostEnsureResult> EnsureAsync(
                Action<string>? log = null,
                Func<string, bool>? confirmInstall = null,
                string? elevationHelperPath = null)
        {
                // A Ready probe returns at once, with no prompt and no elevation.
                WslHostEnsureResult probe = await ProbeAsync(log).ConfigureAwait(false);
                if (probe.IsReady)
                {
                        return probe;
                }

                // Reads the registry and the CBS log again, with fresh values rather than the
                // probe's. A rollback host returns the probe result here, so elevation is never
                // tried on it.
                if (!IsHostComputeLikelyAvailable()
                        && !IsRebootPending()
                        && LooksLikeCbsNetSetupRollback(log))
                {
                        return probe;
                }

                // A reboot is pending but vmcompute already exists, so only the restart can help,
                // and elevating would change nothing.
                if (probe.Status == WslHostEnsureStatus.NeedsReboot && IsHostComputeLikelyAvailable())
                {
                        return probe;
                }

                // NeedsReboot while vmcompute is still absent falls through to elevation, which
                // also turns off fast startup.
                if (probe.Status == WslHostEnsureStatus.NeedsReboot)
                {
                        log?.Invoke("⚠️ 已多次提示重启但仍无虚拟机计算服务 — 将再次提权：关闭「快速启动」并确认「虚拟机平台」");
                }

                string prompt =
                        "Sydario 需要启用 Windows 的 WSL2 与「虚拟机平台」才能运行本地 AI / 数据库。" + Environment.NewLine
                        + Environment.NewLine
                        + "点击「是」后，程序将自动：" + Environment.NewLine
                        + "• 弹出 UAC 时请再点「是」（仅此一次管理员授权）" + Environment.NewLine
                        + "• 启用所需系统组件，并关闭可能阻碍生效的「快速启动」" + Environment.NewLine
                        + "• 如有需要，下载安装官方 WSL 运行时" + Environment.NewLine
                        + "• 完成后提示一键重启；重启后再次打开 Sydario 即可继续" + Environment.NewLine
                        + Environment.NewLine
                        + "无需手动修改 Windows 功能或运行任何命令。是否继续？";

                // An existing marker counts as earlier consent and skips the prompt. A null
                // confirmInstall also proceeds without asking; only an explicit false cancels.
                bool alreadyConsented = HasVmpPendingMarker();
                if (!alreadyConsented && confirmInstall != null && !confirmInstall(prompt))
                {
                        return WslHostEnsureResult.Cancelled();
                }

                if (alreadyConsented)
                {
                        log?.Invoke("ℹ️ 检测到上次启用标记 — 跳过确认弹窗，直接提权加固修复");
                }

                WslHostEnsureResult? last = null;
                // At most two elevation attempts. The loop goes on only when an attempt ends as
                // Failed, either returned that way or downgraded from NeedsReboot below. Every
                // other outcome returns.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                log?.Invoke(attempt == 1
                        ? (alreadyConsented ? "📦 正在提权加固启用 WSL2 / 虚拟机平台（可能弹出 UAC）…" : "📦 正在通过提权助手启用 WSL2（可能弹出 UAC，请点「是」）…")
                        : "🔁 首次启用未完成，正在重试提权安装…");
                        // Each attempt may show a new UAC prompt. Cancelled ends the whole
                        // operation at once and is not retried.
                        last = await InstallElevatedAsync(elevationHelperPath, log).ConfigureAwait(false);

                        if (last.Status == WslHostEnsureStatus.Cancelled)
                        {
                                return last;
                        }

                        if (last.Status == WslHostEnsureStatus.NeedsReboot)
                        {
                                // The installer said a reboot is needed, but none of the four
                                // signals shows any change (LxssManager, vmcompute, marker, reboot
                                // flag). The claim is not trusted, and the result becomes Failed
                                // so the loop retries.
                                if (!AreWslFeaturesLikelyEnabled()
                                        && !IsHostComputeLikelyAvailable()
                                        && !IsVirtualMachinePlatformPendingOrEnabled()
                                        && !IsRebootPending())
                                {
                                        log?.Invoke("❌ 提权助手返回需重启，但运行时仍不完整——将重试");
                                        last = WslHostEnsureResult.Failed(
                                                "WSL / 虚拟机平台仍未就绪。将重试自动启用。",
                                                last.ExitCode);
                                }
                                else
                                {
                                        log?.Invoke("⚠️ WSL / 虚拟机平台已配置，请重启后再打开 Sydario");
                                        return WslHostEnsureResult.NeedsReboot(
                                                BuildRebootRequiredMessage("已启用 WSL / 虚拟机平台相关组件。"));
                                }
                        }
                        else
                        {
                                // The installer reports success, but vmcompute does not exist yet.
                                // The platform needs a restart, so the result is NeedsReboot
                                // instead of a fresh probe.
                                if (last.IsReady && !IsHostComputeLikelyAvailable(log))
                                {
                                        log?.Invoke("⚠️ 提权后仍无 vmcompute — 通常需要重启使「虚拟机平台」生效");
                                        return WslHostEnsureResult.NeedsReboot(
                                                BuildRebootRequiredMessage("已尝试启用「虚拟机平台」。"));
                                }

                                // The installer succeeded, or the system shows some sign of the
                                // change. Probe again to learn the real state instead of trusting
                                // the installer's exit code.
                                if (last.IsReady || AreWslFeaturesLikelyEnabled()
                                        || IsVirtualMachinePlatformPendingOrEnabled())
                                {
                                        // This calls ProbeAsync and not EnsureAsync, so the
                                        // re-check cannot start another elevation.
                                        WslHostEnsureResult recheck = await ProbeAsync(log).ConfigureAwait(false);
                                        if (recheck.IsReady)
                                        {
                                                log?.Invoke("✅ WSL 功能可用");
                                                return recheck;
                                        }

                                        if (recheck.Status == WslHostEnsureStatus.NeedsReboot)
                                        {
                                                return recheck;
                                        }

                                        // The re-probe still fails, but the features were written.
                                        // Before a restart wsl.exe often does not respond, so the
                                        // answer is a reboot request and not Failed.
                                        log?.Invoke("⚠️ WSL 功能已写入系统，请重启后再打开 Sydario");
                                        return WslHostEnsureResult.NeedsReboot(
                                                BuildRebootRequiredMessage("WSL2 已启用。重启前 wsl.exe 可能仍无响应。"));
                                }

                                // Only a Failed attempt with no sign of change reaches here. The
                                // loop then retries once, or falls out to the summary below.
                                log?.Invoke($"❌ 提权启用未成功（{last.Message}）");
                        }
                }

                // After both attempts fail, the last 400 characters of the helper's log are added,
                // so the user sees why.
                string? tail = TryReadEnsureWslLogTail();
                string message = last?.Message ?? "启用 WSL 失败";
                if (!string.IsNullOrWhiteSpace(tail))
                {
                        message += Environment.NewLine + "详情: " + tail;
                }

                // The last attempt's exit code is carried through; 1 is used only when no attempt
                // result exists.
                return WslHostEnsureResult.Failed(
                        message + Environment.NewLine + "可再次启动 Sydario 重试自动启用。",
                        last?.ExitCode ?? 1);
        }

        /// <summary>
        /// 注册表中是否已注册 WSL 的 LxssManager（服务存在不等于 CreateVm 就绪）。
        /// </summary>
        public static bool AreWslFeaturesLikelyEnabled()
        {
                // On non-Windows hosts there is no registry, so WSL is reported as not enabled.
                if (!OperatingSystem.IsWindows())
                {
                        return false;
                }

                try
                {
                        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                                @"SYSTEM\CurrentControlSet\Services\LxssManager");
                        // Only the key's presence is tested; the service's start type and running
                        // state are not read.
                        return key is not null;
                }
                catch
                {
                        return false;
                }
        }

        /// <summary>
        /// 标记「虚拟机平台 / WSL 已请求启用」，用于区分「系统待重启」与「提权成功但需本次重启」。
        /// </summary>
        private static string GetVmpPendingMarkerPath()
        {
                // 固定 ProgramData，与 SYDARIO_TEMP/提权进程路径无关，可跨开机判断「是否仍在等重启」
                return Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Sydario", "host-state", "vmp-enable-pending.marker");
        }

        /// <summary>
        /// The marker location used before ProgramData. The temp-root environment variable wins;
        /// when it is unset or blank, a folder under the user's temp path is used. It is still read
        /// and cleared so that older markers are honoured.
        /// </summary>
        private static string GetVmpPendingMarkerPathLegacyTemp()
        {
                string? tempRoot = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
                if (string.IsNullOrWhiteSpace(tempRoot))
                {
                        tempRoot = Path.Combine(Path.GetTempPath(), "Sydario");
                }

                return Path.Combine(tempRoot, "vmp-enable-pending.marker");
        }

        /// <summary>
        /// A marker in either location counts. Any I/O exception reads as "no marker", which makes
        /// EnsureAsync prompt again rather than skip consent.
        /// </summary>
        public static bool HasVmpPendingMarker()
        {
                try
                {
                        return File.Exists(GetVmpPendingMarkerPath())
                                || File.Exists(GetVmpPendingMarkerPathLegacyTemp());
                }
                catch
                {
                        return false;
                }
        }

        /// <summary>
        /// 是否已请求启用「虚拟机平台」（含重启前已写入注册表的情况）。
        /// </summary>
        public static bool IsVirtualMachinePlatformPendingOrEnabled()
        {
                // True when the marker exists, or when a reboot is pending and vmcompute has not
                // appeared yet. Either way an enable has been requested but is not in effect.
                return HasVmpPendingMarker()
                        || (IsRebootPending() && !IsHostComputeLikelyAvailable());
        }

        /// <summary>
        /// Windows 组件存储无法修复 NetSetupAI.dll 时，启用「虚拟机平台」会在启动时被自动撤销。
        /// </summary>
        public static bool LooksLikeCbsNetSetupRollback(Action<string>? log = null)
        {
                // Scans the end of the Windows CBS servicing log for the signature of a feature
                // enable that is undone at boot.
                if (!OperatingSystem.IsWindows())
                {
                        return false;
                }

                try
                {
                        string cbsLog = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                "Logs", "CBS", "CBS.log");
                        if (!File.Exists(cbsLog))
                        {
                                return false;
                        }

                        string tail;
                        // FileShare.ReadWrite lets the log be opened while the servicing stack
                        // keeps it open for writing.
                        using (FileStream fs = new FileStream(cbsLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                                long len = fs.Length;
                                // Only the last 512 KiB is read. For example, a 2 MiB log seeks to
                                // 1.5 MiB and reads 512 KiB, while a 300 KiB log is read from
                                // offset 0.
                                long read = len > 512 * 1024 ? len - (512 * 1024) : 0;
                                fs.Seek(read, SeekOrigin.Begin);
                                using StreamReader reader = new StreamReader(fs);
                                tail = reader.ReadToEnd();
                        }

                        // The DLL name must appear, plus either error code, anywhere in that tail.
                        // They don't have to be on the same line or in the same servicing session.
                        bool hit = tail.Contains("NetSetupAI.dll", StringComparison.OrdinalIgnoreCase)
                                && (tail.Contains("8007007e", StringComparison.OrdinalIgnoreCase)
                                        || tail.Contains("0x800f0922", StringComparison.OrdinalIgnoreCase));
                        if (hit && log != null)
                        {
                                log("⚠️ CBS.log 含 NetSetupAI.dll / 0x800f0922（功能启用会被启动回滚）");
                        }

                        return hit;
                }
                catch (Exception ex)
                {
                        // A read failure is logged and treated as "no rollback", so the caller
                        // goes on to the usual enable path.
                        if (log != null)
                        {
                                log("⚠️ 无法读取 CBS.log：" + ex.Message);
                        }

                        return false;
                }
        }

        /// <summary>
        /// Deletes the marker in both locations. Errors are swallowed, so a marker that can't be
        /// deleted stays and keeps skipping the consent prompt.
        /// </summary>
        private static void ClearVmpPendingMarkerQuiet()
        {
                try
                {
                        foreach (string path in new[] { GetVmpPendingMarkerPath(), GetVmpPendingMarkerPathLegacyTemp() })
                        {
                                if (File.Exists(path))
                                {
                                        File.Delete(path);
                                }
                        }
                }
                catch
                {
                        // 下次 Probe 仍会依赖 vmcompute + LxssManager
                }
        }

        /// <summary>
        /// Every reboot message starts with the caller's lead line, then a blank line, then the
        /// same fixed text on automatic restart.
        /// </summary>
        private static string BuildRebootRequiredMessage(string lead)
        {
                return lead.TrimEnd() + Environment.NewLine
                        + Environment.NewLine
                        + "点击「是」后，Sydario 将自动重启计算机。Windows 有时会在组件安装过程中再自动重启一次，请全部完成后再打开 Sydario；程序会自动继续。";
        }

        /// <summary>
        /// True if either the servicing key or the Windows Update key exists. Only their existence
        /// is checked, not any values.
        /// </summary>
        public static bool IsRebootPending()
        {
                if (!OperatingSystem.IsWindows())
                {
                        return false;
                }

                try
                {
                        using RegistryKey? cbs = Registry.LocalMachine.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
                        if (cbs is not null)
                        {
                                return true;
                        }

                        using RegistryKey? au = Registry.LocalMachine.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
                        return au is not null;
                }
                catch
                {
                        return false;
                }
        }

        /// <summary>
        /// WSL2/VM 依赖 vmcompute（Host Compute Service）；缺失时 wsl --list 会报 0x80070032。
        /// </summary>
        public static bool IsHostComputeLikelyAvailable(Action<string>? log = null)
        {
                // On non-Windows hosts this returns true, so no Windows-only repair path is
                // triggered.
                if (!OperatingSystem.IsWindows())
                {
                        return true;
                }

                try
                {
                        using RegistryKey? svc = Registry.LocalMachine.OpenSubKey(
                                @"SYSTEM\CurrentControlSet\Services\vmcompute");
                        if (svc is null)
                        {
                                log?.Invoke("⚠️ 未找到虚拟机计算服务 vmcompute（请启用「虚拟机平台」并重启）");
                                return false;
                        }

                        object? startValue = svc.GetValue("Start");
                        // Start value 4 is the disabled service start type. Any other value, a
                        // missing value or a non-int value counts as available.
                        if (startValue is int start && start == 4)
                        {
                                log?.Invoke("⚠️ 虚拟机计算服务 vmcompute 已禁用");
                                return false;
                        }

                        return true;
                }
                catch (Exception ex)
                {
                        log?.Invoke("⚠️ 无法检测 vmcompute：" + ex.Message);
                        // A registry read error counts as available, so an unreadable key alone
                        // never triggers elevation.
                        return true;
                }
        }

        /// <summary>
        /// Matches known host-compute failure phrases in wsl.exe output; null or whitespace input
        /// gives false.
        /// </summary>
        public static bool LooksLikeHostComputeUnavailable(string? text)
        {
                if (string.IsNullOrWhiteSpace(text))
                {
                        return false;
                }

                return text.Contains("HCS_E_SERVICE_NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("未安装所需的特性", StringComparison.Ordinal)
                        || text.Contains("CreateVm/HCS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the helper's log from the same temp root as the legacy marker. A missing file or
        /// any exception gives null, and the failure message then just has no detail.
        /// </summary>
        private static string? TryReadEnsureWslLogTail()
        {
                try
                {
                        string? tempRoot = Environment.GetEnvironmentVariable("SYDARIO_TEMP");
                        if (string.IsNullOrWhiteSpace(tempRoot))
                        {
                                tempRoot = Path.Combine(Path.GetTempPath(), "Sydario");
                        }

                        string logPath = Path.Combine(tempRoot, "ensure-wsl.log");
                        if (!File.Exists(logPath))
                        {
                                return null;
                        }

                        string text = File.ReadAllText(logPath);
                        if (text.Length <= 400)
                        {
                                return text.Trim();
                        }

                        // Longer logs keep only the last 400 characters. For example, a
                        // 1000-character log gives characters 600–999, trimmed.
                        return text[^400..].Trim();
                }
                catch
                {
                        return null;
                }
        }

        private static async Task<WslHostEnsureResult> InstallElevatedAsync(
                string? elevationHelperPath,
                Action<string>? log)
        {
                try
                {
                        // The helper runs only when a path is given and the file exists. Otherwise
                        // the embedded PowerShell script does the same work.
                        if (!string.IsNullOrWhiteSpace(elevationHelperPath)
                                && File.Exists(elevationHelperPath))
                        {
                                log?.Invoke($"🔧 提权助手: {Path.GetFileName(elevationHelperPath)} ensure-wsl");
                                return await RunElevatedProcessAsync(
                                        elevationHelperPath,
                                        "ensure-wsl",
                                        InstallTimeoutMs).ConfigureAwait(false);
                        }

                        string script = BuildInstallPowerShell();
                        // PowerShell's -EncodedCommand expects base64 of UTF-16LE text, so
                        // Encoding.Unicode is used here. This also avoids quoting problems with
                        // the multi-line script.
                        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
                        log?.Invoke("🔧 提权助手未找到，回退到提升权限的 PowerShell…");
                        return await RunElevatedProcessAsync(
                                "powershell.exe",
                                $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                                InstallTimeoutMs).ConfigureAwait(false);
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                        // Error 1223 is the cancelled operation that Process.Start raises when UAC
                        // is refused. It is mapped to Cancelled, so EnsureAsync stops without
                        // retrying.
                        log?.Invoke("⚠️ 用户取消了管理员授权（UAC）");
                        return WslHostEnsureResult.Cancelled("已取消 UAC，未能启用 WSL");
                }
                catch (Exception ex)
                {
                        // Any other launch failure becomes Failed and is eligible for the second
                        // attempt.
                        log?.Invoke($"❌ 启用 WSL 失败: {ex.Message}");
                        return WslHostEnsureResult.Failed(ex.Message);
                }
        }

        /// <summary>
        /// 提权 PowerShell 回退路径（无助手）：必须同样使用 DISM 安装并校验，避免「静默失败」却 exit 0。
        /// </summary>
        private static string BuildInstallPowerShell()
        {
                // The script turns off fast startup, enables both features, and retries through
                // dism.exe if they are not in an enabled state. Exit 1 means they still are not
                // enabled. Exit 0 means both service keys exist, no reboot is pending and wsl
                // --status succeeds within 8 s. Every other path exits 3010, which
                // MapInstallExitCode turns into NeedsReboot.
                return @"$ErrorActionPreference = 'Continue'
function Get-Feat([string]$n) {
  $f = Get-WindowsOptionalFeature -Online -FeatureName $n -ErrorAction SilentlyContinue
  if ($null -eq $f) { 'Unknown' } else { [string]$f.State }
}
try { Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' -Name HiberbootEnabled -Value 0 -Type DWord -Force } catch {}
Enable-WindowsOptionalFeature -Online -FeatureName Microsoft-Windows-Subsystem-Linux -All -NoRestart -ErrorAction SilentlyContinue | Out-Null
Enable-WindowsOptionalFeature -Online -FeatureName VirtualMachinePlatform -All -NoRestart -ErrorAction SilentlyContinue | Out-Null
$wsl = Get-Feat 'Microsoft-Windows-Subsystem-Linux'
$vmp = Get-Feat 'VirtualMachinePlatform'
if ($wsl -notmatch 'Enable' -or $vmp -notmatch 'Enable') {
  dism.exe /online /enable-feature /featurename:Microsoft-Windows-Subsystem-Linux /all /norestart | Out-Null
  dism.exe /online /enable-feature /featurename:VirtualMachinePlatform /all /norestart | Out-Null
  $wsl = Get-Feat 'Microsoft-Windows-Subsystem-Linux'
  $vmp = Get-Feat 'VirtualMachinePlatform'
}
if ($wsl -notmatch 'Enable' -or $vmp -notmatch 'Enable') { exit 1 }
$vmOk = Test-Path 'HKLM:\SYSTEM\CurrentControlSet\Services\vmcompute'
$lxOk = Test-Path 'HKLM:\SYSTEM\CurrentControlSet\Services\LxssManager'
$reboot = ($wsl -match 'Pending') -or ($vmp -match 'Pending') -or (-not $vmOk) -or (-not $lxOk)
if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') { $reboot = $true }
if ($vmOk -and $lxOk -and -not $reboot) {
  $p = Start-Process -FilePath 'wsl.exe' -ArgumentList '--status' -PassThru -WindowStyle Hidden
  if ($p -and $p.WaitForExit(8000) -and $p.ExitCode -eq 0) { exit 0 }
  elseif ($p -and -not $p.HasExited) { try { $p.Kill() } catch {} }
}
exit 3010";
        }

        private static async Task<WslHostEnsureResult> RunElevatedProcessAsync(
                string fileName,
                string arguments,
                int timeoutMs)
        {
                // ShellExecute with the runas verb shows the UAC prompt. In this mode output can't
                // be redirected, so only the exit code tells the result.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Normal,
                        ErrorDialog = false
                };

                using Process? process = Process.Start(startInfo);
                if (process is null)
                {
                        return WslHostEnsureResult.Failed("无法启动提权安装进程");
                }

                // The blocking WaitForExit runs on the thread pool so the caller's await does not
                // block a thread for up to ten minutes.
                bool exited = await Task.Run(() => process.WaitForExit(timeoutMs))
                        .ConfigureAwait(false);
                if (!exited)
                {
                        try
                        {
                                // After a timeout the whole process tree is killed, and kill
                                // errors are ignored, so the timeout message is still returned.
                                process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                                // ignore
                        }

                        return WslHostEnsureResult.Failed("启用 WSL 超时，请稍后重试（提权助手会再次自动处理）");
                }

                // Reaching this line means the process exited within the timeout, so ExitCode can
                // be read.
                return MapInstallExitCode(process.ExitCode);
        }

        private static WslHostEnsureResult MapInstallExitCode(int exitCode)
        {
                // 0 means Ready, 3010 means NeedsReboot, and 1223 means the elevated child reports
                // cancellation. Any other code becomes Failed and keeps that code.
                return exitCode switch
                {
                        0 => WslHostEnsureResult.Ready("WSL 安装/启用完成"),
                        3010 => WslHostEnsureResult.NeedsReboot(exitCode: 3010),
                        1223 => WslHostEnsureResult.Cancelled(),
                        _ => WslHostEnsureResult.Failed($"启用 WSL 失败（退出码 {exitCode}）", exitCode)
                };
        }

        /// <summary>
        /// Returns wsl.exe's exit code. It returns -1 when the process outlives timeoutMs and -2 on
        /// any exception, launch failure included; callers only compare the result to 0.
        /// </summary>
        private static async Task<int> RunWslHostCommandAsync(string arguments, int timeoutMs)
        {
                try
                {
                        // The output is decoded as UTF-16 LE like other wsl.exe host messages, but
                        // here it is read only so it can be thrown away.
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                                FileName = "wsl.exe",
                                Arguments = arguments,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                CreateNoWindow = true,
                                StandardOutputEncoding = WslProcessOutput.HostMessageEncoding,
                                StandardErrorEncoding = WslProcessOutput.HostMessageEncoding
                        };

                        using Process process = Process.Start(startInfo)
                                ?? throw new InvalidOperationException("不能启动 wsl.exe");

                        Task exitTask = process.WaitForExitAsync();
                        // The process exit races a delay. Whichever finishes first decides whether
                        // the result is the real exit code or a timeout.
                        Task winner = await Task.WhenAny(exitTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
                        if (winner != exitTask)
                        {
                                try
                                {
                                        if (!process.HasExited)
                                        {
                                                // HasExited is checked first because the process may
                                                // end between the race and the kill. Errors from
                                                // either call are ignored.
                                                process.Kill(entireProcessTree: true);
                                        }
                                }
                                catch
                                {
                                        // ignore
                                }

                                return -1;
                        }

                        await exitTask.ConfigureAwait(false);
                        try
                        {
                                // The output text is read and thrown away; only the exit code
                                // matters to the probe.
                                _ = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                                // ignore
                        }

                        try
                        {
                                _ = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                                // ignore
                        }

                        // The process exited earlier, so ExitCode is available; any error reading
                        // it is caught and gives -2.
                        return process.ExitCode;
                }
                catch
                {
                        return -2;
                }
        }
}
