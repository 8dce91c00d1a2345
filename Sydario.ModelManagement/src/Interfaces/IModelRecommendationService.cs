using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 模型推荐服务接口
/// </summary>
public interface IModelRecommendationService
{
    /// <summary>
    /// 根据用户偏好推荐模型
    /// </summary>
    /// <param name="userPreferences">用户偏好配置</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐模型列表</returns>
    Task<List<ModelRecommendation>> GetRecommendedModelsAsync(UserPreferences userPreferences, int maxCount = 10);

    /// <summary>
    /// 根据任务类型推荐模型
    /// </summary>
    /// <param name="taskType">任务类型</param>
    /// <param name="userPreferences">用户偏好配置</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐模型列表</returns>
    Task<List<ModelRecommendation>> GetRecommendedModelsForTaskAsync(string taskType, UserPreferences userPreferences, int maxCount = 5);

    /// <summary>
    /// 根据标签推荐模型
    /// </summary>
    /// <param name="tags">目标标签</param>
    /// <param name="userPreferences">用户偏好配置</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐模型列表</returns>
    Task<List<ModelRecommendation>> GetRecommendedModelsByTagsAsync(List<string> tags, UserPreferences userPreferences, int maxCount = 10);

    /// <summary>
    /// 获取热门模型推荐
    /// </summary>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>热门模型列表</returns>
    Task<List<ModelRecommendation>> GetPopularModelsAsync(int maxCount = 10);

    /// <summary>
    /// 获取最新模型推荐
    /// </summary>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>最新模型列表</returns>
    Task<List<ModelRecommendation>> GetLatestModelsAsync(int maxCount = 10);

    /// <summary>
    /// 根据硬件配置推荐模型
    /// </summary>
    /// <param name="hardwareInfo">硬件配置信息</param>
    /// <param name="userPreferences">用户偏好配置</param>
    /// <param name="maxCount">最大推荐数量</param>
    /// <returns>推荐模型列表</returns>
    Task<List<ModelRecommendation>> GetModelsForHardwareAsync(HardwareInfo hardwareInfo, UserPreferences userPreferences, int maxCount = 10);

    /// <summary>
    /// 更新模型推荐度分数
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="score">推荐度分数</param>
    /// <returns>是否更新成功</returns>
    Task<bool> UpdateModelRecommendationScoreAsync(string modelName, double score);

    /// <summary>
    /// 记录模型使用情况
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="usageInfo">使用信息</param>
    /// <returns>是否记录成功</returns>
    Task<bool> RecordModelUsageAsync(string modelName, ModelUsageInfo usageInfo);
}

/// <summary>
/// 推荐类型
/// </summary>
public enum RecommendationType
{
    /// <summary>
    /// 热门推荐
    /// </summary>
    Popular,

    /// <summary>
    /// 最新推荐
    /// </summary>
    Latest,

    /// <summary>
    /// 标签匹配推荐
    /// </summary>
    TagMatch,

    /// <summary>
    /// 任务匹配推荐
    /// </summary>
    TaskMatch,

    /// <summary>
    /// 硬件匹配推荐
    /// </summary>
    HardwareMatch,

    /// <summary>
    /// 用户偏好推荐
    /// </summary>
    UserPreference
}

/// <summary>
/// 模型推荐结果
/// </summary>
public class ModelRecommendation
{
    /// <summary>
    /// 推荐的模型配置
    /// </summary>
    public ModelConfiguration Model { get; set; } = new();

    /// <summary>
    /// 推荐分数（0-100）
    /// </summary>
    public double Score { get; set; }

    /// <summary>
    /// 推荐原因
    /// </summary>
    public List<string> Reasons { get; set; } = new();

    /// <summary>
    /// 推荐类型
    /// </summary>
    public RecommendationType Type { get; set; }

    /// <summary>
    /// 硬件兼容性
    /// </summary>
    public bool IsHardwareCompatible { get; set; }

    /// <summary>
    /// 是否已安装
    /// </summary>
    public bool IsInstalled { get; set; }

    /// <summary>
    /// 获取推荐原因的格式化字符串
    /// </summary>
    public string GetReasonsDescription()
    {
        // A fixed label is used when no reasons are given, so the UI never shows an empty
        // description.
        if (Reasons.Count == 0)
            return "推荐模型";

        // Reasons are joined with the Chinese enumeration comma "、" in their list order.
        return string.Join("、", Reasons);
    }
}

/// <summary>
/// 硬件信息
/// </summary>
public class HardwareInfo
{
    /// <summary>
    /// CPU核心数
    /// </summary>
    public int CpuCores { get; set; }

    /// <summary>
    /// 内存大小(GB)
    /// </summary>
    public int MemoryGB { get; set; }

    /// <summary>
    /// GPU显存大小(GB)
    /// </summary>
    public int GpuMemoryGB { get; set; }

    /// <summary>
    /// 可用磁盘空间(GB)
    /// </summary>
    public long AvailableDiskSpaceGB { get; set; }

    /// <summary>
    /// 是否支持CUDA
    /// </summary>
    public bool SupportsCuda { get; set; }

    /// <summary>
    /// GPU型号
    /// </summary>
    public string GpuModel { get; set; } = string.Empty;

    /// <summary>
    /// CUDA版本
    /// </summary>
    public string? CudaVersion { get; set; }
}

/// <summary>
/// 模型使用信息
/// </summary>
public class ModelUsageInfo
{
    /// <summary>
    /// 使用时间
    /// </summary>
    public DateTime UsedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 使用时长（秒）
    /// </summary>
    public int DurationSeconds { get; set; }

    /// <summary>
    /// 输入token数
    /// </summary>
    public int InputTokens { get; set; }

    /// <summary>
    /// 输出token数
    /// </summary>
    public int OutputTokens { get; set; }

    /// <summary>
    /// 任务类型
    /// </summary>
    public string TaskType { get; set; } = string.Empty;

    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccessful { get; set; } = true;

    /// <summary>
    /// 用户评分(1-5)
    /// </summary>
    public int? UserRating { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }
}
