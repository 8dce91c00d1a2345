/*
 * Serves as the app-facing facade over the model configuration, management, integrity, preferences
 * and mapping services. Each public async method delegates to one or more of those services,
 * converts results to ModelInfo or ValidationResult, and on failure logs the error and returns a
 * fallback value instead of throwing; only a cancelled download propagates. Most listing methods
 * run the management service's heal step before reading configurations. The recommended list can
 * also refresh package sizes from the optional asset service within an 8-second budget and persist
 * them. Single-model verification writes its status back to the stored configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.App.Services;
using Sydario.AssetDistribution;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.App.Components.ModelManagement;

public class ModelManagementDataService : IModelManagementDataService
{
    private readonly IModelConfigurationService _configurationService;
    private readonly IModelManagementService _managementService;
    private readonly IModelIntegrityService _integrityService;
    private readonly IUserPreferencesService _preferencesService;
    private readonly IModelDataMappingService _mappingService;
    /// <summary>
    /// Optional dependency; when it is null, ApplyCdnPackageSizesAsync returns at once and the
    /// recommended list keeps the stored FileSize values.
    /// </summary>
    private readonly IAssetAcquireService? _assetAcquire;
    private readonly IWslContainerdLogger _logger;

    public ModelManagementDataService(
        IModelConfigurationService configurationService,
        IModelManagementService managementService,
        IModelIntegrityService integrityService,
        IUserPreferencesService preferencesService,
        IModelDataMappingService mappingService,
        IWslContainerdLogger logger,
        IAssetAcquireService? assetAcquire = null)
    {
        _configurationService = configurationService;
        _managementService = managementService;
        _integrityService = integrityService;
        _preferencesService = preferencesService;
        _mappingService = mappingService;
        // Only the logger is checked for null here; the other services are stored as passed.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _assetAcquire = assetAcquire;
    }

    /// <summary>
    /// 获取所有模型信息
    /// </summary>
    public async Task<List<ModelInfo>> GetAllModelsAsync()
    {
        try
        {
            // The heal step runs before the configuration read, so the listing reflects whatever
            // it changed; if it throws, the catch below returns an empty list.
            await _managementService.HealIncompleteInstallRecordsAsync().ConfigureAwait(false);
            var configs = await _configurationService.GetAllConfigurationsAsync();
            return _mappingService.ConvertToModelInfoList(configs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取所有模型失败");
            // An empty list is returned for any failure, so callers see the same result for an
            // error as for having no models.
            return new List<ModelInfo>();
        }
    }

    /// <summary>
    /// 获取已下载的模型
    /// </summary>
    public async Task<List<ModelInfo>> GetDownloadedModelsAsync()
    {
        try
        {
            await _managementService.HealIncompleteInstallRecordsAsync().ConfigureAwait(false);
            var allConfigs = await _configurationService.GetAllConfigurationsAsync();
            var downloadedModels = new List<ModelInfo>();

            // Configurations are checked one at a time with sequential awaits. Only those the
            // management service reports as downloaded are mapped, and IsDownloaded is forced to
            // true on each.
            foreach (var config in allConfigs)
            {
                if (await _managementService.IsModelDownloadedAsync(config.Name))
                {
                    var modelInfo = _mappingService.ConvertToModelInfo(config);
                    modelInfo.IsDownloaded = true;
                    downloadedModels.Add(modelInfo);
                }
            }

            return downloadedModels;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取已下载模型失败");
            return new List<ModelInfo>();
        }
    }

    /// <summary>
    /// 搜索模型
    /// </summary>
    public async Task<List<ModelInfo>> SearchModelsAsync(string searchTerm, List<string>? tags = null, bool onlyInstalled = false)
    {
        try
        {
            // Unlike the other listings, search skips the heal step and passes the filters
            // straight to the configuration service.
            var configs = await _configurationService.SearchModelsAsync(searchTerm, tags, onlyInstalled);
            return _mappingService.ConvertToModelInfoList(configs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "搜索模型失败");
            return new List<ModelInfo>();
        }
    }

    /// <summary>
    /// 获取推荐模型
    /// </summary>
    public async Task<List<ModelInfo>> GetRecommendedModelsAsync()
    {
        try
        {
            await _managementService.HealIncompleteInstallRecordsAsync().ConfigureAwait(false);
            var configs = await _configurationService.GetRecommendedModelsAsync();
            // 尽力用 CDN 实体体积替换出厂粗值
            await ApplyCdnPackageSizesAsync(configs).ConfigureAwait(false);
            var modelInfos = _mappingService.ConvertToModelInfoList(configs);

            // The download flag is looked up separately for each mapped model by its Name,
            // overriding whatever the mapping produced.
            foreach (var modelInfo in modelInfos)
            {
                var isDownloaded = await _managementService.IsModelDownloadedAsync(modelInfo.Name);
                modelInfo.IsDownloaded = isDownloaded;
            }

            return modelInfos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取推荐模型失败");
            return new List<ModelInfo>();
        }
    }

    /// <summary>用 CDN 上的模型包体积替换未安装或体积未知模型的出厂已知大小。</summary>
    private async Task ApplyCdnPackageSizesAsync(List<ModelConfiguration> configs)
    {
        // Returns quietly when no asset service is available or the list is empty.
        if (_assetAcquire == null || configs.Count == 0)
            return;
        try
        {
            // One 8-second token covers the whole loop, not each lookup. On timeout, sizes already
            // changed stay on the in-memory configs the caller maps, but they are not persisted
            // because the batch update is never reached.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var persist = false;
            foreach (var config in configs)
            {
                // Skips installed models whose size is already known. An uninstalled model, or an
                // installed one with FileSize 0, is looked up.
                if (config.IsInstalled && config.FileSize > 0)
                    continue;
                var artifact = await _assetAcquire.TryFindModelArtifactAsync(config.OllamaName, cts.Token).ConfigureAwait(false);
                // A size is replaced only by a positive, different value. For example, a stored
                // 4000000000 with an artifact of 4100000000 becomes 4100000000; a null artifact or
                // a size of 0 leaves it unchanged.
                if (artifact != null && artifact.SizeBytes > 0 && config.FileSize != artifact.SizeBytes)
                {
                    config.FileSize = artifact.SizeBytes;
                    persist = true;
                }
            }
            // The whole list is saved in one batch, and only when at least one size changed.
            if (persist)
                await _configurationService.BatchUpdateConfigurationsAsync(configs).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("读取 CDN 模型体积超时，使用出厂已知大小");
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, as a warning. The failure is non-fatal and the
            // caller continues with the current sizes.
            _logger.LogWarning("读取 CDN 模型体积失败，使用出厂已知大小: " + ex.Message);
        }
    }

    /// <summary>
    /// 获取模型描述
    /// </summary>
    public async Task<string> GetModelDescriptionAsync(string modelName)
    {
        try
        {
            var config = await _configurationService.GetConfigurationAsync(modelName);
            // The two fallback strings tell a missing configuration apart from a failed read.
            return config?.Description ?? "模型描述不可用";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取模型描述失败");
            return "模型描述获取失败";
        }
    }

    /// <summary>
    /// 验证模型完整性
    /// </summary>
    public async Task<ValidationResult> VerifyModelIntegrityAsync(string modelName)
    {
        try
        {
            // Verification runs first, then the configuration is loaded. If no configuration
            // exists, the result is still mapped and returned, but nothing is saved.
            var result = await _integrityService.VerifyModelIntegrityAsync(modelName);
            var model = await _configurationService.GetConfigurationAsync(modelName);

            if (model != null)
            {
                // The service's status is copied first and is overridden with Verified below when
                // the result is valid.
                model.IntegrityStatus = result.Status;
                model.LastVerifiedAt = result.VerifiedAt;

                // 如果验证成功但摘要为空，更新摘要
                if (result.IsValid && string.IsNullOrEmpty(model.IntegrityDigest) && !string.IsNullOrEmpty(result.ActualDigest))
                {
                    model.IntegrityDigest = result.ActualDigest;
                    _logger.LogInformation("更新模型 " + modelName + " 的完整性摘要: " + result.ActualDigest);
                }

                // 完整性验证成功时，确保状态为已验证
                if (result.IsValid)
                {
                    model.IntegrityStatus = ModelIntegrityStatus.Verified;
                }

                // Saved whether or not verification passed, so a failed status and the
                // verification time are persisted too.
                await _configurationService.SaveConfigurationAsync(model);
            }

            return _mappingService.ConvertToValidationResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "验证模型完整性失败");
            // A synthetic failure result stamped with local time and a zero duration, so the
            // caller always receives one entry for the model.
            return new ValidationResult
            {
                ModelName = modelName,
                IsValid = false,
                ErrorMessage = "验证过程发生异常",
                ValidatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ValidationTime = "0.0s"
            };
        }
    }

    /// <summary>
    /// 批量验证模型完整性
    /// </summary>
    public async Task<List<ValidationResult>> VerifyModelsIntegrityAsync(List<string> modelNames, IProgress<int>? progress = null)
    {
        try
        {
            // Unlike the single-model path, batch verification does not write statuses or digests
            // back to the configurations.
            var serviceResults = await _integrityService.VerifyModelsIntegrityAsync(modelNames, progress);
            return _mappingService.ConvertToValidationResultList(serviceResults);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量验证模型完整性失败");
            // On failure, one error entry is built per requested name in input order, so duplicate
            // names yield duplicate entries.
            return modelNames.Select(name => new ValidationResult
            {
                ModelName = name,
                IsValid = false,
                ErrorMessage = "批量验证过程发生异常",
                ValidatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ValidationTime = "0.0s"
            }).ToList();
        }
    }

    /// <summary>
    /// 下载模型
    /// </summary>
    public async Task<bool> DownloadModelAsync(string modelName, IProgress<WslContainerd.Ollama.DownloadProgressInfo>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _managementService.DownloadModelAsync(modelName, progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // 取消必须向上传播，不能吞掉返回 false
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes false, and the caller cannot tell it from an
            // unsuccessful download.
            _logger.LogError(ex, "下载模型失败");
            return false;
        }
    }

    /// <summary>
    /// 删除模型
    /// </summary>
    public async Task<bool> DeleteModelAsync(string modelName)
    {
        try
        {
            return await _managementService.DeleteModelAsync(modelName);
        }
        catch (Exception ex)
        {
            // Uses a message template with named placeholders for the model name and exception
            // message.
            _logger.LogError(ex, "删除模型失败: {ModelName} — {Message}", modelName, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 清理单个模型未完成的下载
    /// </summary>
    public async Task<bool> CleanupIncompleteDownloadAsync(string modelName)
    {
        try
        {
            return await _managementService.CleanupIncompleteDownloadAsync(modelName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清理未完成下载失败: {ModelName} — {Message}", modelName, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 修复模型
    /// </summary>
    public async Task<bool> RepairModelAsync(string modelName, IProgress<WslContainerd.Ollama.DownloadProgressInfo>? progress = null)
    {
        try
        {
            // CancellationToken.None is passed, so a repair cannot be cancelled from here. Any
            // cancellation exception from below is caught by the general handler and returns
            // false.
            var result = await _managementService.RepairModelAsync(modelName, progress, CancellationToken.None);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "修复模型失败");
            return false;
        }
    }

    /// <summary>
    /// 获取默认存储路径
    /// </summary>
    public async Task<string> GetDefaultStoragePathAsync()
    {
        try
        {
            return await _managementService.GetDefaultStoragePathAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取默认存储路径失败");
            // The fallback path is built under the application base directory as data/models,
            // whether or not that directory exists.
            return Path.Combine(AppContext.BaseDirectory, "data", "models");
        }
    }

    /// <summary>
    /// 设置默认存储路径
    /// </summary>
    public async Task<bool> SetDefaultStoragePathAsync(string path, bool migrateExistingFiles = true)
    {
        try
        {
            // migrateExistingFiles defaults to true, so existing files are moved unless the caller
            // opts out.
            var result = await _managementService.SetDefaultStoragePathAsync(path, migrateExistingFiles);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "设置默认存储路径失败");
            return false;
        }
    }

    /// <summary>
    /// 获取用户偏好配置
    /// </summary>
    public async Task<UserPreferences> GetUserPreferencesAsync()
    {
        try
        {
            return await _preferencesService.GetUserPreferencesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取用户偏好配置失败");
            // A freshly constructed UserPreferences with default values stands in when loading
            // fails.
            return new UserPreferences();
        }
    }

    /// <summary>
    /// 保存用户偏好配置
    /// </summary>
    public async Task<bool> SaveUserPreferencesAsync(UserPreferences preferences)
    {
        try
        {
            return await _preferencesService.SaveUserPreferencesAsync(preferences);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存用户偏好配置失败");
            // False covers both a reported save failure and a thrown exception.
            return false;
        }
    }

    /// <summary>
    /// 配置Ollama存储路径
    /// </summary>
    public async Task<bool> ConfigureOllamaStoragePathAsync()
    {
        try
        {
            // Delegates entirely to the management service; exceptions are reduced to false.
            return await _managementService.ConfigureOllamaStoragePathAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "配置Ollama存储路径失败");
            return false;
        }
    }
}
