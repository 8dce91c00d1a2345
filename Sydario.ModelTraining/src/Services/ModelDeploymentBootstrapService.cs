/*
 * Reads a user's trained models from persistence and deploys each active one whose file exists
 * through ModelInferenceService.DeployModelAsync. A retry loop wraps the whole restore, while a
 * failure on a single model is only logged and does not trigger a retry.
 */
using Sydario.ModelTraining.API;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 应用启动时从持久化存储恢复已激活模型到推理引擎（内存注册状态不随进程重启保留）。
/// </summary>
public class ModelDeploymentBootstrapService
{
    private readonly ModelInferenceService _inferenceService;
    private readonly IWslContainerdLogger _logger;
    private readonly TrainingPersistenceService? _persistenceService;

    public ModelDeploymentBootstrapService(
        ModelInferenceService inferenceService,
        IWslContainerdLogger logger,
        TrainingPersistenceService? persistenceService = null)
    {
        _inferenceService = inferenceService ?? throw new ArgumentNullException(nameof(inferenceService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // This dependency is optional; without it, restore deploys nothing and returns 0.
        _persistenceService = persistenceService;
    }

    public async Task<int> RestoreActiveModelsForUserAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        const int maxAttempts = 5;
        // Makes up to 5 attempts, waiting 3, 6, 9 and 12 seconds in between. The exception filter
        // lets the fifth failure propagate to the caller, and cancellation during a wait throws
        // out of the loop.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                return await RestoreActiveModelsCoreAsync(userId, cancellationToken);
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                _logger.LogWarning("启动模型恢复重试 {Attempt}/{Max}: {Error}", attempt, maxAttempts, ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(3 * attempt), cancellationToken);
            }
        }

        return 0;
    }

    private async Task<int> RestoreActiveModelsCoreAsync(string userId, CancellationToken cancellationToken)
    {
        if (_persistenceService == null)
        {
            return 0;
        }

        var models = await _persistenceService.GetUserTrainedModelsAsync(userId, cancellationToken);
        // Inactive models are skipped but still counted in the Total logged below; for example,
        // deploying 2 active models out of 5 stored logs 2/5.
        var activeModels = models.Where(m => m.IsActive);
        var deployedCount = 0;

        foreach (var model in activeModels)
        {
            // Checking here turns a missing file into a logged skip instead of the exception
            // DeployModelAsync would throw.
            if (string.IsNullOrEmpty(model.ModelFilePath) || !File.Exists(model.ModelFilePath))
            {
                _logger.LogWarning(
                    "跳过部署，模型文件缺失: 模型ID={ModelId}, 路径={Path}",
                    model.Id,
                    model.ModelFilePath);
                continue;
            }

            try
            {
                await _inferenceService.DeployModelAsync(model, cancellationToken);
                deployedCount++;
            }
            catch (Exception ex)
            {
                // Failures are caught per model, so one bad file neither stops the remaining
                // models nor restarts the whole restore.
                _logger.LogWarning(
                    "启动时部署失败: 模型ID={ModelId}, 错误={Error}",
                    model.Id,
                    ex.Message);
            }
        }

        _logger.LogInformation(
            "启动模型恢复完成: 用户={UserId}, 已部署={Count}/{Total}",
            userId,
            deployedCount,
            models.Length);

        return deployedCount;
    }
}
