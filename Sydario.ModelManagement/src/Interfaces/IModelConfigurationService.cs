using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 模型配置服务接口
/// </summary>
public interface IModelConfigurationService
{
    /// <summary>
    /// 获取所有模型配置
    /// </summary>
    Task<List<ModelConfiguration>> GetAllConfigurationsAsync();

    /// <summary>
    /// 根据名称获取模型配置
    /// </summary>
    Task<ModelConfiguration?> GetConfigurationAsync(string modelName);

    /// <summary>
    /// 保存模型配置
    /// </summary>
    Task<bool> SaveConfigurationAsync(ModelConfiguration configuration);

    /// <summary>
    /// 删除模型配置
    /// </summary>
    Task<bool> DeleteConfigurationAsync(string modelName);

    /// <summary>
    /// 根据标签筛选模型
    /// </summary>
    Task<List<ModelConfiguration>> GetModelsByTagsAsync(List<string> tags, bool matchAll = false);

    /// <summary>
    /// 获取所有可用标签
    /// </summary>
    Task<List<string>> GetAllTagsAsync();

    /// <summary>
    /// 获取推荐模型配置
    /// </summary>
    Task<List<ModelConfiguration>> GetRecommendedModelsAsync();

    /// <summary>
    /// 设置模型是否推荐
    /// </summary>
    Task<bool> SetRecommendedAsync(string modelName, bool isRecommended);

    /// <summary>
    /// 搜索模型
    /// </summary>
    Task<List<ModelConfiguration>> SearchModelsAsync(string searchTerm, List<string>? tags = null, bool onlyInstalled = false);

    /// <summary>
    /// 获取模型统计信息
    /// </summary>
    Task<ModelStatistics> GetModelStatisticsAsync();

    /// <summary>
    /// 批量更新模型配置
    /// </summary>
    Task<bool> BatchUpdateConfigurationsAsync(List<ModelConfiguration> configurations);
}

/// <summary>
/// 模型统计信息
/// </summary>
public class ModelStatistics
{
    /// <summary>
    /// 总模型数
    /// </summary>
    public int TotalModels { get; set; }

    /// <summary>
    /// 已安装模型数
    /// </summary>
    public int InstalledModels { get; set; }

    /// <summary>
    /// 推荐模型数
    /// </summary>
    public int RecommendedModels { get; set; }

    /// <summary>
    /// 总存储空间使用量（字节）
    /// </summary>
    public long TotalStorageUsed { get; set; }

    /// <summary>
    /// 按标签统计的模型数量
    /// </summary>
    public Dictionary<string, int> ModelsByTag { get; set; } = new();

    /// <summary>
    /// 按大小统计的模型数量
    /// </summary>
    public Dictionary<string, int> ModelsBySize { get; set; } = new();

    /// <summary>
    /// 获取存储空间的格式化字符串
    /// </summary>
    public string GetFormattedTotalStorage()
    {
        // Same 1024-based scaling as the other size formatters, capped at TB.
        if (TotalStorageUsed == 0) return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = TotalStorageUsed;
        int order = 0;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }
}
