/*
 * Builds ranked model recommendation lists from the configurations returned by the injected
 * configuration service. Each query fetches a set of ModelConfiguration objects, wraps each one in
 * a ModelRecommendation marked with a recommendation type, scores it with a private scorer,
 * attaches readable reasons, then sorts by score descending and keeps at most maxCount. Task and
 * tag scores start from the general preference score and add a bonus per matching tag, and every
 * scorer clamps its result to 0–100. The popular and latest queries use fixed scores instead, and
 * the two update and record methods do no work and return true.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelManagement.Services;

/// <summary>
/// 模型推荐服务实现
/// </summary>
public class ModelRecommendationService : IModelRecommendationService
{
    /// <summary>
    /// The only data source for every query; held for the lifetime of the service.
    /// </summary>
    private readonly IModelConfigurationService _configurationService;

    public ModelRecommendationService(IModelConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// 根据用户偏好推荐模型
    /// </summary>
    /// <param name="userPreferences">用户偏好</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetRecommendedModelsAsync(UserPreferences userPreferences, int maxCount = 10)
    {
        // Every known configuration is scored, not only officially recommended ones, so the
        // ranking alone decides what survives the cut.
        var allConfigurations = await _configurationService.GetAllConfigurationsAsync();
        var recommendations = new List<ModelRecommendation>();

        foreach (var config in allConfigurations)
        {
            // The type is Popular here even though the score depends on user preferences.
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.Popular
            };

            // 计算推荐分数
            recommendation.Score = CalculateRecommendationScore(config, userPreferences);
            
            // 添加推荐原因
            AddRecommendationReasons(recommendation, userPreferences);
            
            // Score and reasons are filled in before the item is added, so the sort below sees
            // final values.
            recommendations.Add(recommendation);
        }

        // 按分数排序并返回前N个
        return recommendations
            .OrderByDescending(r => r.Score)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// 根据任务类型推荐模型
    /// </summary>
    /// <param name="taskType">任务类型</param>
    /// <param name="userPreferences">用户偏好</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetRecommendedModelsForTaskAsync(string taskType, UserPreferences userPreferences, int maxCount = 5)
    {
        // Maps the task name to model tags, e.g. "reasoning" becomes ["deep_reasoning"]; unknown
        // or null task names fall back to ["text"].
        var taskTags = GetTaskTypeTags(taskType);
        // The candidate set comes from tag filtering in the configuration service; the same tag
        // list is rebuilt inside the scorer and the reason builder.
        var allConfigurations = await _configurationService.GetModelsByTagsAsync(taskTags);
        var recommendations = new List<ModelRecommendation>();

        foreach (var config in allConfigurations)
        {
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.TaskMatch
            };

            // 计算任务特定的推荐分数
            recommendation.Score = CalculateTaskSpecificScore(config, taskType, userPreferences);
            
            // 添加任务相关的推荐原因
            AddTaskRecommendationReasons(recommendation, taskType);
            
            recommendations.Add(recommendation);
        }

        // OrderByDescending is a stable sort, so equal scores keep the order the configuration
        // service returned; a maxCount of zero or less yields an empty list.
        return recommendations
            .OrderByDescending(r => r.Score)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// 根据标签推荐模型
    /// </summary>
    /// <param name="tags">标签列表</param>
    /// <param name="userPreferences">用户偏好</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetRecommendedModelsByTagsAsync(List<string> tags, UserPreferences userPreferences, int maxCount = 10)
    {
        // The caller's tags go straight to the configuration service and are reused for scoring
        // and reasons.
        var matchingModels = await _configurationService.GetModelsByTagsAsync(tags);
        var recommendations = new List<ModelRecommendation>();

        foreach (var config in matchingModels)
        {
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.TagMatch
            };

            // Example: a model whose base score is 40 and that carries two of the requested tags
            // scores 60.
            recommendation.Score = CalculateTagBasedScore(config, tags, userPreferences);
            AddTagRecommendationReasons(recommendation, tags);
            
            recommendations.Add(recommendation);
        }

        return recommendations
            .OrderByDescending(r => r.Score)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// 获取热门模型推荐
    /// </summary>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>热门模型推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetPopularModelsAsync(int maxCount = 10)
    {
        // Every item gets the same score of 80, so no sort is done and the configuration service's
        // order is kept.
        var recommendedModels = await _configurationService.GetRecommendedModelsAsync();
        var recommendations = new List<ModelRecommendation>();

        foreach (var config in recommendedModels)
        {
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.Popular,
                Score = 80.0 // 热门模型基础分数
            };

            recommendation.Reasons.Add("热门推荐模型");
            recommendations.Add(recommendation);
        }

        // Take truncates in source order; the first maxCount recommended models win.
        return recommendations.Take(maxCount).ToList();
    }

    /// <summary>
    /// 获取最新模型推荐
    /// </summary>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>最新模型推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetLatestModelsAsync(int maxCount = 10)
    {
        // Models are sorted by CreatedAt before Take, so only the newest maxCount are wrapped and
        // the result is already newest first.
        var allConfigurations = await _configurationService.GetAllConfigurationsAsync();
        var recommendations = new List<ModelRecommendation>();

        // 按创建时间排序
        var latestModels = allConfigurations
            .OrderByDescending(m => m.CreatedAt)
            .Take(maxCount);

        foreach (var config in latestModels)
        {
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.Latest,
                Score = 70.0 // 最新模型基础分数
            };

            // Score is fixed at 70 and this is the only reason added; user preferences play no
            // part.
            recommendation.Reasons.Add("最新发布模型");
            recommendations.Add(recommendation);
        }

        // No further sort is needed because the list was built from the ordered sequence.
        return recommendations;
    }

    /// <summary>
    /// 获取适合硬件配置的模型推荐
    /// </summary>
    /// <param name="hardwareInfo">硬件信息</param>
    /// <param name="userPreferences">用户偏好</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐列表</returns>
    public async Task<List<ModelRecommendation>> GetModelsForHardwareAsync(HardwareInfo hardwareInfo, UserPreferences userPreferences, int maxCount = 10)
    {
        // Scoring and compatibility are computed separately: a model can get a positive score yet
        // be dropped by the compatibility filter below.
        var allConfigurations = await _configurationService.GetAllConfigurationsAsync();
        var recommendations = new List<ModelRecommendation>();

        foreach (var config in allConfigurations)
        {
            var recommendation = new ModelRecommendation
            {
                Model = config,
                IsInstalled = config.IsInstalled,
                Type = RecommendationType.HardwareMatch
            };

            // 计算硬件兼容性分数
            recommendation.Score = CalculateHardwareCompatibilityScore(config, hardwareInfo);
            // The compatibility thresholds are lower than the scoring thresholds, so a compatible
            // model can still get the lower size bonus.
            recommendation.IsHardwareCompatible = IsModelCompatibleWithHardware(config, hardwareInfo);
            
            // 添加硬件相关的推荐原因
            AddHardwareRecommendationReasons(recommendation, hardwareInfo);
            
            recommendations.Add(recommendation);
        }

        // Filtering happens before Take, so the result can hold fewer than maxCount items even
        // when more models exist.
        return recommendations
            .Where(r => r.IsHardwareCompatible)
            .OrderByDescending(r => r.Score)
            .Take(maxCount)
            .ToList();
    }

    /// <summary>
    /// 更新模型推荐分数
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="score">推荐分数</param>
    /// <returns>更新结果</returns>
    public async Task<bool> UpdateModelRecommendationScoreAsync(string modelName, double score)
    {
        // Both arguments are ignored; nothing is stored and the result is always true.
        await Task.CompletedTask;
        return true;
    }

    /// <summary>
    /// 记录模型使用统计
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="usageInfo">使用信息</param>
    /// <returns>记录结果</returns>
    public async Task<bool> RecordModelUsageAsync(string modelName, ModelUsageInfo usageInfo)
    {
        // Usage data is not recorded anywhere; the call always reports success.
        await Task.CompletedTask;
        return true;
    }

    #region 私有方法

    /// <summary>
    /// Worked maximum: recommended 30 + installed 20 + preferred first tag 25 + small size 15 +
    /// created under 30 days ago 10 = 100. Only the first tag is checked; if it is both preferred
    /// and excluded the net change is -5.
    /// </summary>
    private double CalculateRecommendationScore(ModelConfiguration model, UserPreferences userPreferences)
    {
        double score = 0.0;

        // 基础分数：官方推荐模型
        if (model.IsRecommended)
            score += 30.0;

        // 已安装模型优先
        if (model.IsInstalled)
            score += 20.0;

        // 用户标签偏好
        var modelTag = model.Tags.FirstOrDefault() ?? string.Empty;
        // A model with no tags yields an empty string here and gets neither the preference bonus
        // nor the exclusion penalty.
        if (!string.IsNullOrEmpty(modelTag))
        {
            if (userPreferences.IsTagPreferred(modelTag))
                score += 25.0;

            if (userPreferences.IsTagExcluded(modelTag))
                score -= 30.0;
        }

        // 模型大小：小模型加分（适合日常使用）
        score += GetSizeCategoryScore(model.SizeCategory);

        // 最近更新加分
        var daysSinceUpdate = (DateTime.UtcNow - model.CreatedAt).Days;
        // TimeSpan.Days truncates toward zero, and a CreatedAt in the future gives a negative
        // value that also counts as under 30.
        if (daysSinceUpdate < 30)
            score += 10.0;

        // Clamp to 0–100; e.g. an excluded tag (-30) on an old xlarge model (0) gives -30,
        // returned as 0.
        return Math.Max(0, Math.Min(100, score));
    }

    /// <summary>
    /// The base score is already clamped to 100 before the task bonus is added, so a model at 100
    /// gains nothing and the second clamp trims the excess.
    /// </summary>
    private double CalculateTaskSpecificScore(ModelConfiguration model, string taskType, UserPreferences userPreferences)
    {
        double score = CalculateRecommendationScore(model, userPreferences);

        // 任务匹配度加分
        var taskTags = GetTaskTypeTags(taskType);
        // Intersect removes duplicates case-insensitively, so each task tag counts once; the
        // "text" task has two tags and can add up to 30.
        var matchingTags = model.Tags.Intersect(taskTags, StringComparer.OrdinalIgnoreCase).Count();
        score += matchingTags * 15; // 每个匹配标签加15分

        return Math.Max(0, Math.Min(100, score));
    }

    /// <summary>
    /// Same shape as the task scorer but with +10 per requested tag the model carries.
    /// </summary>
    private double CalculateTagBasedScore(ModelConfiguration model, List<string> tags, UserPreferences userPreferences)
    {
        double score = CalculateRecommendationScore(model, userPreferences);

        // 标签匹配度加分
        var matchingTags = model.Tags.Intersect(tags, StringComparer.OrdinalIgnoreCase).Count();
        // Duplicate requested tags count once because Intersect yields distinct elements.
        score += matchingTags * 10; // 每个匹配标签加10分

        return Math.Max(0, Math.Min(100, score));
    }

    /// <summary>
    /// Examples: small 80; medium 75 with 16 GB RAM, else 60; large 70 with 32 GB RAM and 8 GB GPU,
    /// else 55; xlarge 65 with 64 GB and 16 GB, else 30; unknown or null category stays 50. CUDA
    /// adds 10 only when GPU memory is above zero.
    /// </summary>
    private double CalculateHardwareCompatibilityScore(ModelConfiguration model, HardwareInfo hardwareInfo)
    {
        double score = 50.0; // 基础兼容分

        // 根据模型大小和硬件配置评估兼容性
        switch ((model.SizeCategory ?? string.Empty).ToLowerInvariant())
        {
            case "small":
                score += 30.0; // 小模型基本都兼容
                break;
            case "medium":
                score += hardwareInfo.MemoryGB >= 16 ? 25.0 : 10.0;
                break;
            case "large":
                score += (hardwareInfo.MemoryGB >= 32 && hardwareInfo.GpuMemoryGB >= 8) ? 20.0 : 5.0;
                break;
            case "xlarge":
                score += (hardwareInfo.MemoryGB >= 64 && hardwareInfo.GpuMemoryGB >= 16) ? 15.0 : -20.0;
                break;
        }

        // CUDA支持加分
        if (hardwareInfo.SupportsCuda && hardwareInfo.GpuMemoryGB > 0)
            score += 10.0;

        return Math.Max(0, Math.Min(100, score));
    }

    /// <summary>
    /// Unknown or null size categories are treated as compatible, the same as small.
    /// </summary>
    private bool IsModelCompatibleWithHardware(ModelConfiguration model, HardwareInfo hardwareInfo)
    {
        // 简单的兼容性检查
        switch ((model.SizeCategory ?? string.Empty).ToLowerInvariant())
        {
            case "small":
                return true;
            case "medium":
                // Example: 12 GB RAM passes this check but scores a medium model only 60 rather
                // than 75.
                return hardwareInfo.MemoryGB >= 8;
            case "large":
                return hardwareInfo.MemoryGB >= 16 && hardwareInfo.GpuMemoryGB >= 4;
            case "xlarge":
                return hardwareInfo.MemoryGB >= 32 && hardwareInfo.GpuMemoryGB >= 8;
            default:
                return true;
        }
    }

    /// <summary>
    /// Matching is case-insensitive and a null task name falls into the default branch; a new list
    /// is built on every call.
    /// </summary>
    private List<string> GetTaskTypeTags(string taskType)
    {
        return (taskType ?? string.Empty).ToLowerInvariant() switch
        {
            "router" => new List<string> { "router" },
            "text" => new List<string> { "text", "assistant" },
            "code" => new List<string> { "code" },
            "reasoning" => new List<string> { "deep_reasoning" },
            "translation" => new List<string> { "translation" },
            "summarization" => new List<string> { "summarization" },
            "embedding" => new List<string> { "embedding" },
            _ => new List<string> { "text" }
        };
    }

    /// <summary>
    /// Unknown or null categories get 5, the same as large.
    /// </summary>
    private double GetSizeCategoryScore(string sizeCategory)
    {
        return (sizeCategory ?? string.Empty).ToLowerInvariant() switch
        {
            "small" => 15.0,
            "medium" => 10.0,
            "large" => 5.0,
            "xlarge" => 0.0,
            _ => 5.0
        };
    }

    /// <summary>
    /// Reasons mirror the positive scoring conditions only; the exclusion penalty, size bonus and
    /// age bonus add no reason.
    /// </summary>
    private void AddRecommendationReasons(ModelRecommendation recommendation, UserPreferences userPreferences)
    {
        if (recommendation.Model.IsRecommended)
            recommendation.Reasons.Add("官方推荐");

        if (recommendation.Model.IsInstalled)
            recommendation.Reasons.Add("已安装");

        var modelTag = recommendation.Model.Tags.FirstOrDefault() ?? string.Empty;
        // Like the scorer, only the model's first tag is checked against the preferences.
        if (!string.IsNullOrEmpty(modelTag) && userPreferences.IsTagPreferred(modelTag))
            recommendation.Reasons.Add($"符合用户偏好");
    }

    private void AddTaskRecommendationReasons(ModelRecommendation recommendation, string taskType)
    {
        // The task name is shown exactly as passed, without the lower-casing used for tag lookup.
        recommendation.Reasons.Add($"适合{taskType}任务");
        
        // Intersect yields elements of the first sequence, so the display name is looked up with
        // the model's own tag spelling.
        var matchingTags = recommendation.Model.Tags.Intersect(GetTaskTypeTags(taskType), StringComparer.OrdinalIgnoreCase);
        foreach (var tag in matchingTags)
        {
            recommendation.Reasons.Add($"支持{ModelTags.GetDisplayName(tag)}");
        }
    }

    /// <summary>
    /// Only tags the model carries produce reasons; requested tags it lacks are not mentioned.
    /// </summary>
    private void AddTagRecommendationReasons(ModelRecommendation recommendation, List<string> tags)
    {
        var matchingTags = recommendation.Model.Tags.Intersect(tags, StringComparer.OrdinalIgnoreCase);
        foreach (var tag in matchingTags)
        {
            recommendation.Reasons.Add($"支持{ModelTags.GetDisplayName(tag)}");
        }
    }

    /// <summary>
    /// These reasons depend only on the hardware, so every model in a hardware query gets the same
    /// set.
    /// </summary>
    private void AddHardwareRecommendationReasons(ModelRecommendation recommendation, HardwareInfo hardwareInfo)
    {
        if (hardwareInfo.SupportsCuda)
            recommendation.Reasons.Add("支持CUDA加速");

        recommendation.Reasons.Add($"适合{hardwareInfo.MemoryGB}GB内存配置");
        
        if (hardwareInfo.GpuMemoryGB > 0)
            recommendation.Reasons.Add($"适合{hardwareInfo.GpuMemoryGB}GB显存配置");
    }

    #endregion
}
