/*
 * Chooses the model configuration that routing uses for a request, given a task type, a complexity
 * level and the user's preferences. The first choice is a user-trained model. The training
 * service's list is filtered to active models whose training type matches the task, then ordered
 * by accuracy, and the top model is used if the inference service reports it as available.
 * Otherwise SelectDefaultModelAsync walks a fixed chain: the user's preferred model for the task
 * tag, any installed model with that tag, a recommended model with that tag, any "text" model, and
 * finally an empty-name placeholder. Performance lookups share one per-instance dictionary that is
 * filled on first request.
 */
using WslContainerd.Logging.Abstractions;
using Sydario.ModelTraining.API;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Models;

/// <summary>
/// 模型性能信息
/// </summary>
public class ModelPerformance
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = string.Empty;
    
    /// <summary>
    /// 平均响应时间
    /// </summary>
    public TimeSpan AverageResponseTime { get; set; }
    
    /// <summary>
    /// 准确度
    /// </summary>
    public float Accuracy { get; set; }
    
    /// <summary>
    /// 总请求数
    /// </summary>
    public int TotalRequests { get; set; }
    
    /// <summary>
    /// 成功数
    /// </summary>
    public int SuccessCount { get; set; }
    
    /// <summary>
    /// 最后使用时间
    /// </summary>
    public DateTime LastUsed { get; set; }
    
    /// <summary>
    /// 性能指标
    /// </summary>
    public Dictionary<string, object> Metrics { get; set; } = new();
}

/// <summary>
/// 智能模型选择器
/// </summary>
public class IntelligentModelSelector : IModelSelector
{
    private readonly IWslContainerdLogger _logger;
    private readonly IModelInferenceService _modelInferenceService;
    private readonly IModelTrainingService _modelTrainingService;
    private readonly IOllamaService _ollamaService;
    private readonly IUserPreferencesService _userPreferencesService;
    private readonly IModelConfigurationService _modelConfigurationService;
    /// <summary>
    /// Keyed by the exact model name string. The only write is in GetModelPerformanceAsync, so an
    /// entry is created once and then returned unchanged, and its LastUsed keeps the time of the
    /// first lookup.
    /// </summary>
    private readonly Dictionary<string, ModelPerformance> _performanceCache = new();
    
    public IntelligentModelSelector(
        IWslContainerdLogger logger,
        IModelInferenceService modelInferenceService,
        IModelTrainingService modelTrainingService,
        IOllamaService ollamaService,
        IUserPreferencesService userPreferencesService,
        IModelConfigurationService modelConfigurationService)
    {
        // Only the preferences and configuration services are null-checked here; the other four
        // dependencies are stored as given.
        _logger = logger;
        _modelInferenceService = modelInferenceService;
        _modelTrainingService = modelTrainingService;
        _ollamaService = ollamaService;
        _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
        _modelConfigurationService = modelConfigurationService ?? throw new ArgumentNullException(nameof(modelConfigurationService));
    }
    
    /// <summary>
    /// 根据任务类型和复杂度选择最合适的模型
    /// </summary>
    public async Task<ModelConfiguration> SelectModelAsync(
        TaskType taskType, 
        ComplexityLevel complexity, 
        UserPreferences preferences,
        CancellationToken cancellationToken = default)
    {
        // Any exception from the user-model or default lookups is caught below and answered with
        // the placeholder configuration, so this method does not throw for lookup failures.
        try
        {
            _logger.LogInformation("开始模型选择 - 任务类型: {0}, 复杂度: {1}, 用户: {2}", 
                taskType, complexity, preferences.UserId);
            
            // 首先检查用户是否有训练过的模型
            var userModels = await _modelTrainingService.ListUserModelsAsync(preferences.UserId);
            // For example, DeepThinking keeps only ReasoningSpecialized models. The result is null
            // when nothing matches.
            var suitableUserModel = FindSuitableUserModel(userModels, taskType, complexity);
            
            // Only the top-ranked user model is checked for availability. If it is unavailable,
            // lower-ranked user models are not tried and the default chain runs instead.
            if (suitableUserModel != null && await _modelInferenceService.IsModelAvailableAsync(suitableUserModel.Id))
            {
                _logger.LogInformation("选择用户训练模型: {0}", suitableUserModel.ModelName);
                
                // Unlike ConvertToRoutingModelConfig, this sets no temperature or max_tokens. The
                // response estimate comes from the trained model itself, not from the complexity
                // table.
                return new ModelConfiguration
                {
                    Name = suitableUserModel.ModelName,
                    Type = ModelType.UserTrained,
                    ModelId = suitableUserModel.Id,
                    UserId = preferences.UserId,
                    IsReflexModel = suitableUserModel.IsReflexModel,
                    EstimatedResponseTime = suitableUserModel.EstimatedResponseTime,
                    Parameters = new Dictionary<string, object>
                    {
                        ["model_id"] = suitableUserModel.Id,
                        ["task_type"] = taskType.ToString(),
                        ["complexity"] = complexity.ToString()
                    }
                };
            }
            
            // 如果没有用户模型，使用默认模型选择逻辑
            var defaultModel = await SelectDefaultModelAsync(taskType, complexity, preferences, cancellationToken);
            
            _logger.LogInformation("选择默认模型: {0}", defaultModel.Name);
            return defaultModel;
        }
        catch (Exception ex)
        {
            // The placeholder keeps task_type and complexity in Parameters and adds fallback=true,
            // so callers can tell it apart from a real selection.
            _logger.LogError(ex, "模型选择失败，使用默认模型");
            
            // 返回一个基础的默认模型
            return GetFallbackModel(taskType, complexity);
        }
    }
    
    /// <summary>
    /// 获取模型性能信息
    /// </summary>
    public async Task<ModelPerformance> GetModelPerformanceAsync(string modelName)
    {
        // 检查缓存
        if (_performanceCache.TryGetValue(modelName, out var cachedPerformance))
        {
            // The cached object is returned by reference, so any change a caller makes to it is
            // seen by later callers asking for the same name.
            return cachedPerformance;
        }
        
        // Every model name gets the same constant figures (0.85 accuracy, 95 successes out of 100
        // requests, 2s average), and only the name and LastUsed differ.
        try
        {
            // 模拟获取模型性能数据
            var performance = new ModelPerformance
            {
                ModelName = modelName,
                AverageResponseTime = TimeSpan.FromSeconds(2),
                Accuracy = 0.85f,
                TotalRequests = 100,
                SuccessCount = 95,
                LastUsed = DateTime.UtcNow,
                Metrics = new Dictionary<string, object>
                {
                    ["cpu_usage"] = 0.3,
                    ["memory_usage"] = 0.5,
                    ["gpu_usage"] = 0.2
                }
            };
            
            // 缓存结果
            _performanceCache[modelName] = performance;
            
            // Task.FromResult is already complete, so the method finishes synchronously after the
            // first await-free pass.
            return await Task.FromResult(performance);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取模型性能信息失败: " + modelName);
            
            // 返回默认性能信息
            return await Task.FromResult(new ModelPerformance
            {
                ModelName = modelName
            });
        }
    }
    
    /// <summary>
    /// 检查用户是否有合适的训练模型
    /// </summary>
    public async Task<bool> HasUserTrainedModelAsync(string userId, TaskType taskType)
    {
        try
        {
            var userModels = await _modelTrainingService.ListUserModelsAsync(userId);
            // This uses the same task-to-training-type mapping as FindSuitableUserModel, but it
            // does not ask the inference service about availability. A true result therefore does
            // not guarantee that SelectModelAsync will pick a user model.
            return userModels.Any(m => m.ModelType == GetModelTypeFromTaskType(taskType) && m.IsActive);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "检查用户模型失败: " + userId);
            // A failure to list models reports false, the same answer as having no matching model.
            return false;
        }
    }
    
    #region 私有方法
    
    /// <summary>
    /// 查找合适的用户模型
    /// </summary>
    private UserTrainedModel? FindSuitableUserModel(
        UserTrainedModel[] userModels, 
        TaskType taskType, 
        ComplexityLevel complexity)
    {
        // 按任务类型匹配
        var matchingModels = userModels
            .Where(m => m.ModelType == GetModelTypeFromTaskType(taskType))
            .Where(m => m.IsActive)
            .Where(m => IsModelSuitableForComplexity(m, complexity))
            .OrderByDescending(m => m.Accuracy)
            .ToArray();
        
        // OrderByDescending is stable, so models with equal Accuracy keep the order the training
        // service returned.
        return matchingModels.FirstOrDefault();
    }
    
    /// <summary>
    /// 选择默认模型（使用功能模型系统）
    /// </summary>
    private async Task<ModelConfiguration> SelectDefaultModelAsync(
        TaskType taskType, 
        ComplexityLevel complexity,
        UserPreferences preferences,
        CancellationToken cancellationToken)
    {
        // 根据任务类型确定需要的模型类型
        var modelTag = GetModelTagForTask(taskType);
        
        // 优先使用用户偏好的默认模型
        var userPreferences = await _userPreferencesService.GetUserPreferencesAsync();
        // The preferred id is looked up by the task's tag; for example, CodeGeneration looks up
        // the default for "code".
        var preferredModelId = userPreferences.GetDefaultModelId(modelTag);
        
        if (!string.IsNullOrEmpty(preferredModelId))
        {
            var preferredModel = await _modelConfigurationService.GetConfigurationAsync(preferredModelId);
            // A preferred model that is not installed is skipped here, even though a recommended
            // uninstalled model may still be returned further down.
            if (preferredModel != null && preferredModel.IsInstalled)
            {
                _logger.LogInformation("使用用户偏好的默认模型: {0}", preferredModel.OllamaName);
                return ConvertToRoutingModelConfig(preferredModel, taskType, complexity);
            }
        }
        
        // 获取适合该任务类型的已安装模型
        var suitableModels = await _modelConfigurationService.GetModelsByTagsAsync(
            new List<string> { modelTag });
        
        // 优先选择已安装的模型
        var anyInstalled = suitableModels.FirstOrDefault(m => m.IsInstalled);
        // There is no ranking among installed models; the first one in the order the configuration
        // service returns wins.
        if (anyInstalled != null)
        {
            _logger.LogInformation("使用已安装的 {0} 模型: {1}", modelTag, anyInstalled.OllamaName);
            return ConvertToRoutingModelConfig(anyInstalled, taskType, complexity);
        }
        
        // 如果没有已安装的模型，选择推荐但未安装的模型（需要用户先安装）
        var recommendedUninstalled = suitableModels.FirstOrDefault(m => m.IsRecommended);
        if (recommendedUninstalled != null)
        {
            _logger.LogWarning("推荐的 {0} 模型未安装: {1}，建议用户安装", 
                modelTag, recommendedUninstalled.OllamaName);
            // The returned model may not be installed yet. Callers receive its Ollama name and
            // have to deal with it being absent locally.
            return ConvertToRoutingModelConfig(recommendedUninstalled, taskType, complexity);
        }
        
        // 最后回退到通用模型
        var allModels = await _modelConfigurationService.GetModelsByTagsAsync(
            new List<string> { "text" });
        // This step ignores the recommendation flag. It takes an installed "text" model first,
        // otherwise any "text" model even if it is not installed.
        var fallbackModel = allModels.FirstOrDefault(m => m.IsInstalled) ?? allModels.FirstOrDefault();
        
        if (fallbackModel != null)
        {
            _logger.LogWarning("未找到合适的 {0} 模型，使用通用文本模型: {1}", 
                modelTag, fallbackModel.OllamaName);
            return ConvertToRoutingModelConfig(fallbackModel, taskType, complexity);
        }
        
        // 紧急回退（占位符配置）
        _logger.LogError("未找到任何可用模型，返回占位符配置");
        // This is reached only when the configuration service has no "text"-tagged entry at all.
        // The result has an empty Name.
        return GetFallbackModel(taskType, complexity);
    }
    
    /// <summary>
    /// 根据任务类型获取功能模型标签
    /// </summary>
    private string GetModelTagForTask(TaskType taskType)
    {
        // Analysis shares "deep_reasoning" with DeepThinking. Creative and any unlisted value
        // share "text" with QuickResponse.
        return taskType switch
        {
            TaskType.QuickResponse => "text",
            TaskType.DeepThinking => "deep_reasoning",
            TaskType.CodeGeneration => "code",
            TaskType.Analysis => "deep_reasoning",
            TaskType.Creative => "text",
            TaskType.Translation => "translation",
            TaskType.Summarization => "summarization",
            _ => "text"
        };
    }
    
    /// <summary>
    /// 将 ModelManagement.ModelConfiguration 转换为 Routing.ModelConfiguration
    /// </summary>
    private ModelConfiguration ConvertToRoutingModelConfig(
        Sydario.ModelManagement.Models.ModelConfiguration managementConfig,
        TaskType taskType,
        ComplexityLevel complexity)
    {
        // Type is set to Ollama whatever the source configuration was. Example: CodeGeneration at
        // High gives temperature 0.1, max_tokens 2048 and an 8s estimate.
        return new ModelConfiguration
        {
            Name = managementConfig.OllamaName,
            Type = ModelType.Ollama,
            EstimatedResponseTime = EstimateResponseTime(complexity),
            Parameters = new Dictionary<string, object>
            {
                ["temperature"] = GetTemperatureForTask(taskType),
                ["max_tokens"] = GetMaxTokensForComplexity(complexity),
                ["task_type"] = taskType.ToString(),
                ["complexity"] = complexity.ToString(),
                ["model_id"] = managementConfig.Id
            }
        };
    }
    
    /// <summary>
    /// 估算响应时间
    /// </summary>
    private TimeSpan EstimateResponseTime(ComplexityLevel complexity)
    {
        // An unlisted complexity gets 5s, which sits between Medium (3s) and High (8s) and matches
        // the placeholder's estimate.
        return complexity switch
        {
            ComplexityLevel.Low => TimeSpan.FromSeconds(1),
            ComplexityLevel.Medium => TimeSpan.FromSeconds(3),
            ComplexityLevel.High => TimeSpan.FromSeconds(8),
            ComplexityLevel.VeryHigh => TimeSpan.FromSeconds(15),
            _ => TimeSpan.FromSeconds(5)
        };
    }
    
    /// <summary>
    /// 获取任务对应的温度参数
    /// </summary>
    private float GetTemperatureForTask(TaskType taskType)
    {
        // Code and analysis get the lowest values and creative the highest. An unlisted task gets
        // 0.5, the same as the placeholder.
        return taskType switch
        {
            TaskType.QuickResponse => 0.3f,
            TaskType.DeepThinking => 0.7f,
            TaskType.CodeGeneration => 0.1f,
            TaskType.Analysis => 0.2f,
            TaskType.Creative => 0.9f,
            TaskType.Translation => 0.3f,
            TaskType.Summarization => 0.4f,
            _ => 0.5f
        };
    }
    
    /// <summary>
    /// 根据复杂度获取最大令牌数
    /// </summary>
    private int GetMaxTokensForComplexity(ComplexityLevel complexity)
    {
        // Each level doubles the previous one, from 512 at Low to 4096 at VeryHigh. An unlisted
        // level gets 1024, the same as Medium.
        return complexity switch
        {
            ComplexityLevel.Low => 512,
            ComplexityLevel.Medium => 1024,
            ComplexityLevel.High => 2048,
            ComplexityLevel.VeryHigh => 4096,
            _ => 1024
        };
    }
    
    /// <summary>
    /// 根据任务类型获取模型类型
    /// </summary>
    private ModelTraining.API.ModelType GetModelTypeFromTaskType(TaskType taskType)
    {
        // CodeGeneration, Creative, Translation, Summarization and unlisted values all map to
        // Custom, so one active Custom user model can be picked for any of them, ranked only by
        // accuracy.
        return taskType switch
        {
            TaskType.QuickResponse => ModelTraining.API.ModelType.Lightweight,
            TaskType.DeepThinking => ModelTraining.API.ModelType.ReasoningSpecialized,
            TaskType.CodeGeneration => ModelTraining.API.ModelType.Custom,
            TaskType.Analysis => ModelTraining.API.ModelType.General,
            TaskType.Creative => ModelTraining.API.ModelType.Custom,
            TaskType.Translation => ModelTraining.API.ModelType.Custom,
            TaskType.Summarization => ModelTraining.API.ModelType.Custom,
            _ => ModelTraining.API.ModelType.Custom
        };
    }
    
    /// <summary>
    /// 检查模型是否适合复杂度
    /// </summary>
    private bool IsModelSuitableForComplexity(UserTrainedModel model, ComplexityLevel complexity)
    {
        // 简单的匹配逻辑
        return true;
    }
    
    /// <summary>
    /// 获取回退模型
    /// </summary>
    private ModelConfiguration GetFallbackModel(TaskType taskType, ComplexityLevel complexity)
    {
        // 紧急回退占位符
        return new ModelConfiguration
        {
            Name = string.Empty,
            Type = ModelType.Ollama,
            EstimatedResponseTime = TimeSpan.FromSeconds(5),
            Parameters = new Dictionary<string, object>
            {
                ["temperature"] = 0.5f,
                ["max_tokens"] = 1024,
                ["task_type"] = taskType.ToString(),
                ["complexity"] = complexity.ToString(),
                ["fallback"] = true
            }
        };
    }
    
    #endregion
}
