/*
 * Holds the user's model settings: a default model id per capability tag, image-generation
 * options, storage and download limits, and lists of preferred and excluded tags.
 * GetDefaultModelId and SetDefaultModelId route a tag string to the matching default-id property,
 * and the two membership checks test the tag lists while ignoring case.
 */
using System.Text.Json;

namespace Sydario.ModelManagement.Models;

/// <summary>
/// 用户偏好设置实体
/// </summary>
public class UserPreferences
{
    /// <summary>
    /// 默认路由模型
    /// </summary>
    public string? DefaultRouterModelId { get; set; }

    /// <summary>
    /// 默认文本模型
    /// </summary>
    public string? DefaultTextModelId { get; set; }

    /// <summary>
    /// 默认代码模型
    /// </summary>
    public string? DefaultCodeModelId { get; set; }

    /// <summary>
    /// 默认深度推理模型
    /// </summary>
    public string? DefaultDeepReasoningModelId { get; set; }

    /// <summary>
    /// 默认多模态模型
    /// </summary>
    public string? DefaultMultimodalModelId { get; set; }

    /// <summary>
    /// 默认图片生成模型 ID
    /// </summary>
    public string? DefaultImageGenerationModelId { get; set; }

    /// <summary>
    /// 默认图片编辑模型（image_edit，上传+修改）
    /// </summary>
    public string? DefaultImageEditModelId { get; set; }

    /// <summary>
    /// 是否启用生图加速
    /// </summary>
    public bool ImageGenAccelerationEnabled { get; set; }

    /// <summary>
    /// 默认图像比例（例如 "1:1"、"16:9"）
    /// </summary>
    public string DefaultImageGenAspectRatio { get; set; } = "1:1";

    /// <summary>
    /// 模型存储路径
    /// </summary>
    public string DefaultStoragePath { get; set; } = string.Empty;

    /// <summary>
    /// 是否自动下载推荐模型
    /// </summary>
    public bool AutoDownloadRecommended { get; set; }

    /// <summary>
    /// 是否自动验证模型完整性
    /// </summary>
    public bool AutoVerifyIntegrity { get; set; } = true;

    /// <summary>
    /// 最大并发下载数
    /// </summary>
    public int MaxConcurrentDownloads { get; set; } = 2;

    /// <summary>
    /// 下载超时时间（秒）
    /// </summary>
    public int DownloadTimeoutSeconds { get; set; } = 3600; // 1小时

    /// <summary>
    /// 是否启用下载进度显示
    /// </summary>
    public bool EnableDownloadProgress { get; set; } = true;

    /// <summary>
    /// 是否启用使用统计
    /// </summary>
    public bool EnableUsageStatistics { get; set; } = true;

    /// <summary>
    /// 偏好标签列表
    /// </summary>
    public List<string> PreferredTags { get; set; } = new();

    /// <summary>
    /// 排除标签列表
    /// </summary>
    public List<string> ExcludedTags { get; set; } = new();

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 更新时间
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 获取默认模型ID
    /// </summary>
    public string? GetDefaultModelId(string tag)
    {
        // Matching is exact and case-sensitive on literals equal to the ModelTags constants. Only
        // seven tags have a slot, so "embedding" or a capitalised "Router" returns null.
        return tag switch
        {
            "router" => DefaultRouterModelId,
            "text" => DefaultTextModelId,
            "code" => DefaultCodeModelId,
            "deep_reasoning" => DefaultDeepReasoningModelId,
            "multimodal" => DefaultMultimodalModelId,
            "image" => DefaultImageGenerationModelId,
            "image_edit" => DefaultImageEditModelId,
            _ => null
        };
    }

    /// <summary>
    /// 设置默认模型ID
    /// </summary>
    public void SetDefaultModelId(string tag, string? modelId)
    {
        // Uses the same seven case-sensitive keys as GetDefaultModelId, so a value set here reads
        // back there. Passing a null modelId clears that slot.
        switch (tag)
        {
            case "router":
                DefaultRouterModelId = modelId;
                break;
            case "text":
                DefaultTextModelId = modelId;
                break;
            case "code":
                DefaultCodeModelId = modelId;
                break;
            case "deep_reasoning":
                DefaultDeepReasoningModelId = modelId;
                break;
            case "multimodal":
                DefaultMultimodalModelId = modelId;
                break;
            // The plain image tag maps to the image-generation slot, while image_edit has its own
            // slot below.
            case "image":
                DefaultImageGenerationModelId = modelId;
                break;
            case "image_edit":
                DefaultImageEditModelId = modelId;
                break;
        }
        // Stamped after the switch even when no case matched, so an unknown tag still moves
        // UpdatedAt forward with no property changed.
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// 检查标签是否在偏好列表中
    /// </summary>
    public bool IsTagPreferred(string tag)
    {
        // Ignores case, so "Code" matches a stored "code"; an empty PreferredTags list always
        // gives false.
        return PreferredTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 检查标签是否在排除列表中
    /// </summary>
    public bool IsTagExcluded(string tag)
    {
        // Checked separately from PreferredTags, so a tag present in both lists is reported as
        // both preferred and excluded.
        return ExcludedTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
    }
}
