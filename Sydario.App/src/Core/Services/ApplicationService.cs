/*
 * Drives the start-up sequence by calling the orchestrator's infrastructure check, runtime check
 * and container start in that order, and records progress in a single ApplicationStatus instance.
 * GetApplicationStatus hands out that same instance, and RefreshServiceStatusesAsync refills its
 * per-service list, so callers see later changes to it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Sydario.App.Core.Interfaces;
using Sydario.App.Core.Models;
using Sydario.Logging;

namespace Sydario.App.Core.Services;

/// <summary>
/// 应用程序服务实现
/// </summary>
public class ApplicationService : IApplicationService
{
    private readonly IServiceOrchestrator _serviceOrchestrator;
    /// <summary>
    /// Edited in place by the methods below and assigned only in the constructor.
    /// </summary>
    private ApplicationStatus _applicationStatus;

    public ApplicationService(IServiceOrchestrator serviceOrchestrator)
    {
        _serviceOrchestrator = serviceOrchestrator;
        _applicationStatus = new ApplicationStatus();
    }

    public async Task<bool> InitializeAsync(Action<string>? logCallback = null)
    {
        try
        {
            logCallback?.Invoke("🚀 开始初始化 Sydario-Windows 服务 (现代化容器管理器)...");
            
            _applicationStatus.ShowProgress = true;
            _applicationStatus.ProgressValue = 0;
            _applicationStatus.ProgressText = "正在初始化...";

            // 执行完整的服务初始化流程
            logCallback?.Invoke("🚀 正在初始化现代化容器运行时...");
            // Progress goes 0, 10, 30, 60, 100 around the three orchestrator calls. A step
            // returning false ends the sequence there, leaving IsInitialized and CanLaunchSydario
            // unchanged and the progress fields at that step's values, for example 30 after a
            // runtime failure.
            _applicationStatus.ProgressValue = 10;
            _applicationStatus.ProgressText = "初始化基础设施服务...";

            // 1. 初始化基础设施检查
            if (!await _serviceOrchestrator.InitializeInfrastructureServicesAsync(logCallback))
            {
                logCallback?.Invoke("❌ 基础设施服务初始化失败");
                return false;
            }

            _applicationStatus.ProgressValue = 30;
            _applicationStatus.ProgressText = "初始化容器运行时...";

            // 2. 初始化现代化容器运行时 (Containerd + WSL2)
            if (!await _serviceOrchestrator.InitializeContainerRuntimeAsync(logCallback))
            {
                logCallback?.Invoke("❌ 容器运行时初始化失败");
                return false;
            }

            _applicationStatus.ProgressValue = 60;
            _applicationStatus.ProgressText = "启动容器服务...";

            // 3. 拉起基础容器服务
            if (!await _serviceOrchestrator.StartContainerServicesAsync(logCallback))
            {
                logCallback?.Invoke("❌ 容器服务启动失败");
                return false;
            }

            _applicationStatus.ProgressValue = 100;
            _applicationStatus.ProgressText = "初始化完成";
            // IsInitialized and CanLaunchSydario are set only here, after all three steps succeed;
            // CanLaunchSydario requires both.
            _applicationStatus.IsInitialized = true;
            _applicationStatus.CanLaunchSydario = true;
            _applicationStatus.OverallStatus = "Sydario-Windows 初始化完成 (现代化架构)！";
            _applicationStatus.ShowProgress = false;

            logCallback?.Invoke("🎉 Sydario-Windows 初始化完成 (现代化架构)！");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends up here, including one thrown by logCallback. ShowProgress is
            // cleared, but the other progress fields keep their last values.
            logCallback?.Invoke($"❌ 应用程序初始化异常: {ex.Message}");
            _applicationStatus.ShowProgress = false;
            return false;
        }
    }

    public async Task<bool> StartAllServicesAsync(Action<string>? logCallback = null)
    {
        try
        {
            // Only calls the orchestrator's start step; no status fields are updated, and
            // InitializeAsync is not required first.
            logCallback?.Invoke("🚀 正在启动容器服务...");

            // 调用拉起容器服务的逻辑
            return await _serviceOrchestrator.StartContainerServicesAsync(logCallback);
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"❌ 启动服务异常: {ex.Message}");
            return false;
        }
    }

    public Task<bool> StopAllServicesAsync(Action<string>? logCallback = null)
    {
        try
        {
            // Only logs and completes with true; nothing is stopped through the orchestrator.
            logCallback?.Invoke("⏹️ 正在停止所有服务...");

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            logCallback?.Invoke($"❌ 停止服务异常: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    public async Task RefreshServiceStatusesAsync()
    {
        try
        {
            // The orchestrator's statuses are refreshed first; if that throws, the list keeps its
            // previous entries because Clear has not run yet.
            await _serviceOrchestrator.UpdateServiceStatusesAsync();
            _applicationStatus.ServiceStatuses.Clear();
            _applicationStatus.ServiceStatuses.AddRange(_serviceOrchestrator.GetAllServiceStatuses());
        }
        catch
        {
            // 静默处理刷新错误
        }
    }

    public ApplicationStatus GetApplicationStatus()
    {
        // Returns the live instance, not a copy, so callers can both read and change it.
        return _applicationStatus;
    }

    public bool CanLaunchSydario()
    {
        return _applicationStatus.CanLaunchSydario && _applicationStatus.IsInitialized;
    }
}
