/*
 * Polls a caller-supplied async health check until it returns true, bounded either by a wall-clock
 * timeout with growing delays or by a fixed number of tries. The batch method runs the timed wait
 * for several ServiceReadyConfig entries concurrently and succeeds only if all of them do.
 * Exceptions from the check count as a failed try and are reported to the optional callback and to
 * the injected logger.
 */
using System;
using System.Linq;
using WslContainerd.Logging.Abstractions;
using System.Threading.Tasks;

namespace Sydario.App.Utils;

/// <summary>
/// 智能服务就绪检查器
/// 通过实际功能验证来判断服务是否就绪
/// </summary>
public class IntelligentServiceReadyChecker(IWslContainerdLogger logger)
{
    /// <summary>
    /// 等待服务就绪（使用智能退避策略）
    /// </summary>
    public async Task<bool> WaitForServiceReadyAsync(
        string serviceName,
        Func<Task<bool>> healthCheck,
        Action<string>? logCallback = null,
        int maxTimeoutSeconds = 120,
        int baseIntervalMs = 2000)
    {
        // The deadline is checked only at the top of each loop; with maxTimeoutSeconds of zero or
        // less, healthCheck is never called and the result is false.
        var startTime = DateTime.Now;
        var attempt = 0;

        logCallback?.Invoke($"🔍 等待 {serviceName} 服务就绪...");

        while ((DateTime.Now - startTime).TotalSeconds < maxTimeoutSeconds)
        {
            attempt++;

            try
            {
                // 执行功能性健康检查
                var isHealthy = await healthCheck();

                if (isHealthy)
                {
                    var elapsed = DateTime.Now - startTime;
                    logCallback?.Invoke($"✅ {serviceName} 服务就绪 (耗时: {elapsed.TotalSeconds:F1}秒, 尝试: {attempt}次)");
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // 某些错误可能是服务尚未启动，记录但继续
                logCallback?.Invoke($"⚠️ 检查 {serviceName} 状态异常: {ex.Message}");
                logger.LogWarning("检查 {ServiceName} 状态时发生异常: {Exception}", serviceName, ex.Message);
            }

            // 智能退避：初期频繁检查，后期放缓
            var waitTime = Math.Min(baseIntervalMs * Math.Pow(1.2, attempt - 1), 10000);
            var remainingSeconds = maxTimeoutSeconds - (DateTime.Now - startTime).TotalSeconds;

            // Progress is shown for attempts 1 to 3, then only for every fifth attempt (5, 10,
            // 15).
            if (attempt <= 3)
            {
                logCallback?.Invoke($"⏳ 等待 {serviceName} 启动... ({attempt}, 剩余: {remainingSeconds:F0}秒)");
            }
            else if (attempt % 5 == 0)
            {
                logCallback?.Invoke($"⏳ 等待 {serviceName} 启动... ({attempt}, 剩余: {remainingSeconds:F0}秒)");
            }

            // The wait is not cut to the remaining time, so the total can pass the timeout by up
            // to one interval.
            await Task.Delay((int)waitTime);
        }

        logCallback?.Invoke($"❌ {serviceName} 服务启动超时 ({maxTimeoutSeconds}秒)");
        return false;
    }

    /// <summary>
    /// 等待服务就绪（带重试）
    /// </summary>
    public async Task<bool> WaitForServiceReadyWithRetryAsync(
        string serviceName,
        Func<Task<bool>> healthCheck,
        Action<string>? logCallback = null,
        int maxRetries = 3,
        int retryIntervalMs = 5000)
    {
        // maxRetries counts total tries, not extra ones: the default 3 gives one immediate check
        // and two more, each after retryIntervalMs; zero or less returns false without checking.
        for (var retry = 0; retry < maxRetries; retry++)
        {
            if (retry > 0)
            {
                logCallback?.Invoke($"🔄 重试 {serviceName} 服务就绪检测 (第 {retry + 1} 次)");
                await Task.Delay(retryIntervalMs);
            }

            try
            {
                var isHealthy = await healthCheck();
                if (isHealthy)
                {
                    // Here retry is the number of retries before success, while the retry message
                    // above shows the 1-based attempt number.
                    logCallback?.Invoke($"✅ {serviceName} 服务就绪 (重试: {retry} 次)");
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                logCallback?.Invoke($"⚠️ {serviceName} 健康检查异常: {ex.Message}");
                logger.LogWarning("{ServiceName} 健康检查异常 (重试: {Retry}): {Exception}",
                    serviceName, retry, ex.Message);
            }
        }

        logCallback?.Invoke($"❌ {serviceName} 服务就绪检测失败 (重试: {maxRetries} 次)");
        return false;
    }

    /// <summary>
    /// 批量检查多个服务是否就绪
    /// </summary>
    public async Task<bool> WaitForMultipleServicesReadyAsync(
        ServiceReadyConfig[] services,
        Action<string>? logCallback = null)
    {
        // Select is lazy; the waits start when Task.WhenAll enumerates them, all run concurrently
        // and share logCallback, so their messages interleave.
        var tasks = services.Select(async service =>
        {
            var isReady = await WaitForServiceReadyAsync(
                service.ServiceName,
                service.HealthCheck,
                logCallback,
                service.MaxTimeoutSeconds,
                service.BaseIntervalMs);

            return (service.ServiceName, IsReady: isReady);
        });

        var results = await Task.WhenAll(tasks);
        var failedServices = results.Where(r => !r.IsReady).Select(r => r.ServiceName).ToArray();

        // Each wait runs to its own end before this check, so one failure does not cut the others
        // short; an empty array counts as success.
        if (failedServices.Any())
        {
            logCallback?.Invoke($"❌ 以下服务启动失败: {string.Join(", ", failedServices)}");
            return false;
        }

        logCallback?.Invoke("✅ 所有服务启动成功");
        return true;
    }
}

/// <summary>
/// 服务就绪配置
/// </summary>
public class ServiceReadyConfig
{
    public string ServiceName { get; set; } = string.Empty;
    /// <summary>
    /// The default check always returns false, so a config without one times out after
    /// MaxTimeoutSeconds.
    /// </summary>
    public Func<Task<bool>> HealthCheck { get; set; } = () => Task.FromResult(false);
    public int MaxTimeoutSeconds { get; set; } = 120;
    public int BaseIntervalMs { get; set; } = 2000;
}
