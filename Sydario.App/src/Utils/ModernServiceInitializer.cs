using Sydario.App.Models;
using Sydario.App.Services;
using WslContainerd.Net.Abstractions;

namespace Sydario.App.Utils;

/// <summary>
/// Start-up checks of the infrastructure rows (containerd runtime, network, GPU stack). Each step
/// reports through the row-update and log callbacks of StartupViewModel and never throws: a
/// failure becomes an Error/Warning row and a false result.
/// </summary>
public sealed class ModernServiceInitializer
{
    private readonly IWslContainerdRuntime _runtime;
    private readonly INvidiaContainerService _nvidiaContainerService;
    private readonly IGpuService _gpuService;
    private readonly INetworkService _networkService;
    private readonly Action<string, ServiceState, string> _updateServiceStatus;
    private readonly Action<string> _addLog;

    public ModernServiceInitializer(
        IWslContainerdRuntime runtime,
        INvidiaContainerService nvidiaContainerService,
        IGpuService gpuService,
        INetworkService networkService,
        Action<string, ServiceState, string> updateServiceStatus,
        Action<string> addLog)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _nvidiaContainerService = nvidiaContainerService ?? throw new ArgumentNullException(nameof(nvidiaContainerService));
        _gpuService = gpuService ?? throw new ArgumentNullException(nameof(gpuService));
        _networkService = networkService ?? throw new ArgumentNullException(nameof(networkService));
        _updateServiceStatus = updateServiceStatus ?? throw new ArgumentNullException(nameof(updateServiceStatus));
        _addLog = addLog ?? throw new ArgumentNullException(nameof(addLog));
    }

    /// <summary>Prepares the WSL distribution with containerd, then checks that it answers.</summary>
    public async Task<bool> InitializeContainerdAsync(Action<string>? progress = null)
    {
        const string row = StartupServiceDisplayNames.Runtime;
        try
        {
            progress?.Invoke("正在准备容器运行时…");
            _updateServiceStatus(row, ServiceState.Starting, "正在初始化容器运行时…");
            if (!await _runtime.EnsureEnvironmentAsync(_addLog).ConfigureAwait(false))
            {
                _updateServiceStatus(row, ServiceState.Error, "容器运行时环境准备失败");
                _addLog("❌ 容器运行时环境准备失败");
                return false;
            }

            if (!await _runtime.IsAvailableAsync(_addLog).ConfigureAwait(false))
            {
                _updateServiceStatus(row, ServiceState.Error, "容器运行时不可用");
                _addLog("❌ 容器运行时不可用");
                return false;
            }

            var version = await _runtime.GetVersionAsync().ConfigureAwait(false);
            _updateServiceStatus(row, ServiceState.Running,
                string.IsNullOrWhiteSpace(version) ? "容器运行时运行正常" : $"容器运行时运行正常（{version.Trim()}）");
            _addLog("✅ 容器运行时可用");
            return true;
        }
        catch (Exception ex)
        {
            _updateServiceStatus(row, ServiceState.Error, $"初始化异常: {ex.Message}");
            _addLog($"❌ 容器运行时初始化异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>Checks the local network (an offline machine still runs: Warning, not Error).</summary>
    public async Task<bool> InitializeNetworkAsync(Action<string>? progress = null)
    {
        const string row = StartupServiceDisplayNames.Network;
        try
        {
            progress?.Invoke("正在检测网络连接…");
            _updateServiceStatus(row, ServiceState.Starting, "正在检测网络连接…");
            if (!await _networkService.IsNetworkAvailableAsync().ConfigureAwait(false))
            {
                _updateServiceStatus(row, ServiceState.Error, "网络连接异常");
                _addLog("❌ 网络连接异常");
                return false;
            }

            var internet = await _networkService.CanReachInternetAsync().ConfigureAwait(false);
            _updateServiceStatus(row,
                internet ? ServiceState.Running : ServiceState.Warning,
                internet ? "网络连接正常" : "本机网络可用，无法访问互联网（离线功能不受影响）");
            _addLog(internet ? "✅ 网络连接正常" : "⚠️ 无法访问互联网");
            return true;
        }
        catch (Exception ex)
        {
            _updateServiceStatus(row, ServiceState.Error, $"检测异常: {ex.Message}");
            _addLog($"❌ 网络连接检测异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks the GPU and the NVIDIA container toolkit. No GPU is not an error: the programs run
    /// on the CPU, so the row shows a warning.
    /// </summary>
    public async Task<bool> InitializeGpuStackAsync(Action<string>? progress = null)
    {
        const string row = StartupServiceDisplayNames.GpuStack;
        try
        {
            progress?.Invoke("正在检测显卡设备及加速组件…");
            _updateServiceStatus(row, ServiceState.Starting, "正在检测显卡设备…");
            if (!await _gpuService.IsGpuAvailableAsync().ConfigureAwait(false))
            {
                _updateServiceStatus(row, ServiceState.Warning, "未检测到 NVIDIA 显卡，将使用 CPU 运行");
                _addLog("⚠️ 未检测到 GPU 设备，使用 CPU");
                return false;
            }

            var gpuInfo = await _gpuService.GetGpuInfoAsync().ConfigureAwait(false);
            var toolkitInstalled = await _nvidiaContainerService.IsNvidiaContainerToolkitInstalledAsync().ConfigureAwait(false);
            if (!toolkitInstalled)
            {
                _updateServiceStatus(row, ServiceState.Warning, $"GPU 可用（{gpuInfo}），容器加速组件未安装");
                _addLog("⚠️ NVIDIA Container Toolkit 未安装");
                return false;
            }

            _updateServiceStatus(row, ServiceState.Running, $"GPU 可用: {gpuInfo}");
            _addLog($"✅ GPU 设备及加速组件可用: {gpuInfo}");
            return true;
        }
        catch (Exception ex)
        {
            _updateServiceStatus(row, ServiceState.Error, $"检测异常: {ex.Message}");
            _addLog($"❌ 显卡设备检测异常: {ex.Message}");
            return false;
        }
    }
}
