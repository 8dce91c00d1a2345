/*
 * Runs the periodic auto-training check as a hosted background loop. After a two-minute start-up
 * delay, it asks the injected delegate for the current user. It passes that user to
 * AutoTrainingTriggerService with the cooldown honoured and the source "background", records the
 * outcome in AutoTrainingRuntimeStatus, and then waits six hours before the next round. Errors in
 * one round are logged and do not stop the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 后台自动巡检服务
/// </summary>
public class AutoTrainingBackgroundService : BackgroundService
{
    /// <summary>
    /// Kept equal to AutoTrainingRuntimeStatus.BackgroundCheckInterval and to the "6h" text in its
    /// status line, which predict the next check from that interval.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly AutoTrainingTriggerService _autoTrainingTriggerService;
    private readonly AutoTrainingRuntimeStatus _runtimeStatus;
    private readonly Func<string> _getCurrentUserId;
    private readonly IWslContainerdLogger _logger;

    public AutoTrainingBackgroundService(
        AutoTrainingTriggerService autoTrainingTriggerService,
        AutoTrainingRuntimeStatus runtimeStatus,
        Func<string> getCurrentUserId,
        IWslContainerdLogger logger)
    {
        _autoTrainingTriggerService = autoTrainingTriggerService;
        _runtimeStatus = runtimeStatus;
        _getCurrentUserId = getCurrentUserId;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Matches the "about 2 minutes after start" text shown before the first check is recorded;
        // cancelling during this wait throws and ends the service before any check runs.
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var userId = _getCurrentUserId();
                // A blank user id skips the check and records nothing, so the status keeps showing
                // no recent check.
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    var triggered = await _autoTrainingTriggerService.CheckAndTriggerAutoTrainingAsync(
                        userId,
                        stoppingToken,
                        ignoreCooldown: false,
                        triggerSource: "background").ConfigureAwait(false);
                    _runtimeStatus.RecordBackgroundCheck(triggered);

                    if (triggered)
                    {
                        _logger.LogInformation("后台巡检已触发自动训练: 用户={UserId}", userId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("后台自动训练巡检失败: {Error}", ex.Message);
            }

            // This delay is outside the try block, so when the host stops, it throws on
            // cancellation and ends ExecuteAsync instead of being logged as a failed check.
            await Task.Delay(CheckInterval, stoppingToken).ConfigureAwait(false);
        }
    }
}
