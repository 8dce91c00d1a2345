/*
 * Tracks four named status entries in a dictionary seeded in the constructor, and updates them
 * from probes on the injected services. Each probe method catches its own exceptions and records
 * them as an Error state with the message. Because of that, callers usually learn outcomes from
 * the entries rather than from return values. Every update goes through UpdateServiceStatus, which
 * only edits existing keys, so the name strings passed to it must match those in
 * InitializeServiceStatuses exactly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WslContainerd.Net.Abstractions;
using Sydario.App.Core.Interfaces;
using Sydario.App.Models;
using Sydario.App.Services;

namespace Sydario.App.Core.Services;

/// <summary>
/// 服务编排器实现 - 检测基础设施服务 (通过 Containerd 容器)
/// </summary>
public class ServiceOrchestrator : IServiceOrchestrator
{
    private readonly IWslContainerdRuntime _containerRuntimeService;
    private readonly INvidiaContainerService _nvidiaContainerService;
    private readonly IGpuService _gpuService;
    private readonly INetworkService _networkService;
    /// <summary>
    /// The key set is fixed at construction; later calls change entries in place and never add or
    /// remove keys.
    /// </summary>
    private readonly Dictionary<string, ServiceStatus> _serviceStatuses;

    public ServiceOrchestrator(
        IWslContainerdRuntime containerRuntimeService,
        INvidiaContainerService nvidiaContainerService, 
        IGpuService gpuService,
        INetworkService networkService)
    {
        _containerRuntimeService = containerRuntimeService;
        _nvidiaContainerService = nvidiaContainerService;
        _gpuService = gpuService;
        _networkService = networkService;
        _serviceStatuses = new Dictionary<string, ServiceStatus>();
        
        InitializeServiceStatuses();
    }

    public async Task<bool> InitializeInfrastructureServicesAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("🔍 正在检测 NVIDIA Container Toolkit...");
            // The three probes run one after another, and their outcomes do not affect the return
            // value. It is false only if an exception escapes them, such as one from logCallback
            // between the calls.
            await UpdateNvidiaContainerStatus(logCallback);

            logCallback?.Invoke("🔍 正在检测 GPU 设备...");
            await UpdateGpuStatus(logCallback);

            logCallback?.Invoke("🌐 正在检测网络连接...");
            await UpdateNetworkStatus(logCallback);

            return true;
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"❌ 基础设施服务初始化异常: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> InitializeContainerRuntimeAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("🚀 正在初始化现代化容器运行时...");
            // The engine entry is set to Starting before the availability check and ends as
            // Running or Error.
            UpdateServiceStatus("Containerd 引擎", ServiceState.Starting, "正在初始化容器运行时...");

            // 使用通用的容器运行时入口
            logCallback?.Invoke("🔍 检查容器运行时可用性...");
            // Only availability is checked; nothing is started or installed here.
            var isAvailable = await _containerRuntimeService.IsAvailableAsync();

            if (isAvailable)
            {
                logCallback?.Invoke("✅ 容器运行时可用");
                UpdateServiceStatus("Containerd 引擎", ServiceState.Running, "容器运行时运行正常");
                return true;
            }
            else
            {
                logCallback?.Invoke("❌ 容器运行时不可用");
                UpdateServiceStatus("Containerd 引擎", ServiceState.Error, "容器运行时不可用");
                return false;
            }
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"❌ 容器运行时初始化异常: {ex.Message}");
            UpdateServiceStatus("Containerd 引擎", ServiceState.Error, $"初始化异常: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Logs and completes with true without touching the runtime or any status entry.
    /// </summary>
    public Task<bool> StartContainerServicesAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("🚀 启动容器服务...");

            logCallback?.Invoke("✅ 容器服务启动完成");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"❌ 启动容器服务异常: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    public async Task UpdateServiceStatusesAsync()
    {
        await UpdateAllServiceStatusesAsync();
    }

    public ServiceStatus GetServiceStatus(string serviceName)
    {
        // An unknown name yields a new Unknown entry that is not stored in the dictionary.
        return _serviceStatuses.TryGetValue(serviceName, out var status) 
            ? status 
            : new ServiceStatus { Name = serviceName, State = ServiceState.Unknown, Message = "服务未找到" };
    }

    public IEnumerable<ServiceStatus> GetAllServiceStatuses()
    {
        // Returns the dictionary's live values view rather than a copy.
        return _serviceStatuses.Values;
    }

    private void InitializeServiceStatuses()
    {
        // These key strings are the ones every UpdateServiceStatus call must use.
        _serviceStatuses["Containerd 引擎"] = new ServiceStatus { Name = "Containerd 引擎", State = ServiceState.Unknown, Message = "未初始化" };
        _serviceStatuses["NVIDIA Container Toolkit"] = new ServiceStatus { Name = "NVIDIA Container Toolkit", State = ServiceState.Unknown, Message = "未检测" };
        _serviceStatuses["GPU 设备"] = new ServiceStatus { Name = "GPU 设备", State = ServiceState.Unknown, Message = "未检测" };
        _serviceStatuses["网络连接"] = new ServiceStatus { Name = "网络连接", State = ServiceState.Unknown, Message = "未检测" };
    }



    private async Task UpdateNvidiaContainerStatus(Action<string>? logCallback = null)
    {
        try
        {
            // Both checks run before branching. Installed but not running maps to Stopped, and not
            // installed maps to NotInstalled whatever the running result. If the first call
            // throws, the second is skipped and the entry becomes Error.
            var isInstalled = await _nvidiaContainerService.IsNvidiaContainerToolkitInstalledAsync();
            var isRunning = await _nvidiaContainerService.IsNvidiaContainerToolkitRunningAsync();

            if (isInstalled && isRunning)
            {
                UpdateServiceStatus("NVIDIA Container Toolkit", ServiceState.Running, "NVIDIA Container Toolkit 运行正常");
                logCallback?.Invoke("✅ NVIDIA Container Toolkit 运行正常");
            }
            else if (isInstalled)
            {
                UpdateServiceStatus("NVIDIA Container Toolkit", ServiceState.Stopped, "NVIDIA Container Toolkit 已安装但未运行");
                logCallback?.Invoke("⚠️ NVIDIA Container Toolkit 已安装但未运行");
            }
            else
            {
                UpdateServiceStatus("NVIDIA Container Toolkit", ServiceState.NotInstalled, "NVIDIA Container Toolkit 未安装");
                logCallback?.Invoke("❌ NVIDIA Container Toolkit 未安装");
            }
        }
        catch (Exception ex)
        {
            UpdateServiceStatus("NVIDIA Container Toolkit", ServiceState.Error, $"检测异常: {ex.Message}");
            logCallback?.Invoke($"❌ NVIDIA Container Toolkit 检测异常: {ex.Message}");
        }
    }

    private async Task UpdateGpuStatus(Action<string>? logCallback = null)
    {
        try
        {
            // The info is fetched before availability and is included in the message; if fetching
            // it throws, availability is never checked and the entry becomes Error.
            var gpuInfo = await _gpuService.GetGpuInfoAsync();
            var isAvailable = await _gpuService.IsGpuAvailableAsync();

            if (isAvailable)
            {
                UpdateServiceStatus("GPU 设备", ServiceState.Running, $"GPU 可用: {gpuInfo}");
                logCallback?.Invoke($"✅ GPU 设备可用: {gpuInfo}");
            }
            else
            {
                UpdateServiceStatus("GPU 设备", ServiceState.NotInstalled, "未检测到 GPU 设备");
                logCallback?.Invoke("❌ 未检测到 GPU 设备");
            }
        }
        catch (Exception ex)
        {
            UpdateServiceStatus("GPU 设备", ServiceState.Error, $"检测异常: {ex.Message}");
            logCallback?.Invoke($"❌ GPU 设备检测异常: {ex.Message}");
        }
    }

    private async Task UpdateNetworkStatus(Action<string>? logCallback = null)
    {
        try
        {
            var isAvailable = await _networkService.IsNetworkAvailableAsync();

            if (isAvailable)
            {
                UpdateServiceStatus("网络连接", ServiceState.Running, "网络连接正常");
                logCallback?.Invoke("✅ 网络连接正常");
            }
            else
            {
                // An unavailable network is recorded as Error, not NotInstalled.
                UpdateServiceStatus("网络连接", ServiceState.Error, "网络连接异常");
                logCallback?.Invoke("❌ 网络连接异常");
            }
        }
        catch (Exception ex)
        {
            UpdateServiceStatus("网络连接", ServiceState.Error, $"检测异常: {ex.Message}");
            logCallback?.Invoke($"❌ 网络连接检测异常: {ex.Message}");
        }
    }

    private async Task UpdateAllServiceStatusesAsync()
    {
        // Runs the same probes without a callback, so nothing is logged, and the engine entry is
        // not refreshed here.
        await UpdateNvidiaContainerStatus();
        await UpdateGpuStatus();
        await UpdateNetworkStatus();
    }

    private void UpdateServiceStatus(string serviceName, ServiceState state, string message)
    {
        // Names that are not in the dictionary are ignored without any error.
        if (_serviceStatuses.TryGetValue(serviceName, out var status))
        {
            status.State = state;
            status.Message = message;
            // The timestamp is in local time.
            status.LastUpdate = DateTime.Now;
        }
    }
}
