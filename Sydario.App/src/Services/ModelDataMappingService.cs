/*
 * Translates stored model configurations and integrity results into the UI types ModelInfo and
 * ValidationResult, and maps ModelInfo back to a configuration. The list methods just apply the
 * single-item converters in order. Display strings such as status text, formatted size and timing
 * are produced here. The reverse mapping keeps only a few fields.
 */
using Sydario.App.Components.ModelManagement;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Interfaces;

namespace Sydario.App.Services;

/// <summary>
/// 数据映射服务实现
/// </summary>
public class ModelDataMappingService : IModelDataMappingService
{
    /// <summary>
    /// 将ModelConfiguration转换为ModelInfo
    /// </summary>
    public ModelInfo ConvertToModelInfo(ModelConfiguration config)
    {
        // Tags are copied into a new list so later edits on one object don't change the other. A
        // blank Source becomes "recommended" or "unknown" depending on IsRecommended, and a null
        // StoragePath becomes empty.
        return new ModelInfo
        {
            Name = config.Name,
            OllamaName = config.OllamaName,
            Description = config.Description,
            Size = config.GetFormattedFileSize(),
            IsDownloaded = config.IsInstalled,
            Tags = new List<string>(config.Tags),
            // 完整性状态
            Status = GetStatusDisplayText(config.IntegrityStatus),
            IntegrityStatus = config.IntegrityStatus,
            LastVerifiedAt = config.LastVerifiedAt,
            Source = string.IsNullOrWhiteSpace(config.Source)
                ? (config.IsRecommended ? "recommended" : "unknown")
                : config.Source,
            ImportKind = config.ImportKind,
            PreferCdnOnly = config.PreferCdnOnly,
            StoragePath = config.StoragePath ?? string.Empty
        };
    }

    /// <summary>
    /// 将ModelInfo转换为ModelConfiguration
    /// </summary>
    public ModelConfiguration ConvertToModelConfiguration(ModelInfo modelInfo)
    {
        // Only Name, Description and Tags are carried back. Other fields, such as OllamaName,
        // Source or install state, keep ModelConfiguration's initial values.
        return new ModelConfiguration
        {
            Name = modelInfo.Name,
            Description = modelInfo.Description,
            Tags = new List<string>(modelInfo.Tags)
        };
    }

    /// <summary>
    /// 批量转换ModelConfiguration列表为ModelInfo列表
    /// </summary>
    public List<ModelInfo> ConvertToModelInfoList(IEnumerable<ModelConfiguration> configs)
    {
        return configs.Select(ConvertToModelInfo).ToList();
    }

    /// <summary>
    /// 将检查结果转换为ValidationResult
    /// </summary>
    public ValidationResult ConvertToValidationResult(IntegrityVerificationResult verificationResult)
    {
        // Time is shown in seconds with one decimal: 2340 ms gives 2.34, printed as "2.3s".
        // VerifiedAt is shown without seconds, and a null error becomes an empty string.
        return new ValidationResult
        {
            ModelName = verificationResult.ModelName,
            IsValid = verificationResult.IsValid,
            ErrorMessage = verificationResult.ErrorMessage ?? "",
            ValidatedAt = verificationResult.VerifiedAt.ToString("yyyy-MM-dd HH:mm"),
            ValidationTime = $"{(verificationResult.VerificationTimeMs / 1000.0):F1}s"
        };
    }

    /// <summary>
    /// 批量转换检查结果列表为ValidationResult列表
    /// </summary>
    public List<ValidationResult> ConvertToValidationResultList(IEnumerable<IntegrityVerificationResult> verificationResults)
    {
        return verificationResults.Select(ConvertToValidationResult).ToList();
    }

    /// <summary>
    /// 获取完整性状态的显示文本
    /// </summary>
    private static string GetStatusDisplayText(ModelIntegrityStatus status)
    {
        // Any status value not listed falls to the last, generic text instead of throwing.
        return status switch
        {
            ModelIntegrityStatus.Unknown => "未验证",
            ModelIntegrityStatus.Verified => "已验证",
            ModelIntegrityStatus.CheckFailed => "验证失败",
            ModelIntegrityStatus.FileCorrupted => "文件缺失",
            ModelIntegrityStatus.Checking => "验证中",
            _ => "未知状态"
        };
    }
}
