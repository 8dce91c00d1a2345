using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 模型完整性服务接口
/// </summary>
public interface IModelIntegrityService
{
    /// <summary>
    /// 验证模型文件完整性
    /// </summary>
    Task<IntegrityVerificationResult> VerifyModelIntegrityAsync(string modelName);

    /// <summary>
    /// 批量验证模型完整性
    /// </summary>
    Task<List<IntegrityVerificationResult>> VerifyModelsIntegrityAsync(List<string> modelNames, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 计算模型文件的摘要值（MD5/SHA1/SHA256）
    /// </summary>
    Task<string> CalculateModelDigestAsync(string modelPath, DigestAlgorithm algorithm = DigestAlgorithm.SHA256);

    /// <summary>
    /// 检查模型文件是否存在
    /// </summary>
    Task<bool> CheckModelFileExistsAsync(string modelName);

    /// <summary>
    /// 获取模型文件信息
    /// </summary>
    Task<ModelFileInfo?> GetModelFileInfoAsync(string modelName);

    /// <summary>
    /// 修复损坏的模型文件
    /// </summary>
    Task<IntegrityRepairResult> RepairModelAsync(string modelName, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// 完整性验证结果
/// </summary>
public class IntegrityVerificationResult
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 验证是否通过
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// 验证状态
    /// </summary>
    public ModelIntegrityStatus Status { get; set; }

    /// <summary>
    /// 预期的摘要值
    /// </summary>
    public string? ExpectedDigest { get; set; }

    /// <summary>
    /// 实际计算的摘要值
    /// </summary>
    public string? ActualDigest { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 文件大小（字节）
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// 验证时间
    /// </summary>
    public DateTime VerifiedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// 验证耗时（毫秒）
    /// </summary>
    public long VerificationTimeMs { get; set; }
}

/// <summary>
/// 完整性修复结果
/// </summary>
public class IntegrityRepairResult
{
    /// <summary>
    /// 模型名称
    /// </summary>
    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// 修复是否成功
    /// </summary>
    public bool IsSuccessful { get; set; }

    /// <summary>
    /// 修复操作类型
    /// </summary>
    public RepairOperationType OperationType { get; set; }

    /// <summary>
    /// 修复耗时（毫秒）
    /// </summary>
    public long RepairTimeMs { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 修复时间
    /// </summary>
    public DateTime RepairedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// 模型文件信息
/// </summary>
public class ModelFileInfo
{
    /// <summary>
    /// 文件路径
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// 文件大小
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// 文件创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 文件修改时间
    /// </summary>
    public DateTime LastModified { get; set; }

    /// <summary>
    /// 文件属性
    /// </summary>
    public FileAttributes Attributes { get; set; }

    /// <summary>
    /// 是否为只读
    /// </summary>
    public bool IsReadOnly => (Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

    /// <summary>
    /// 是否为隐藏文件
    /// </summary>
    public bool IsHidden => (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
}

/// <summary>
/// 摘要算法类型
/// </summary>
public enum DigestAlgorithm
{
    /// <summary>
    /// MD5算法
    /// </summary>
    MD5,

    /// <summary>
    /// SHA1算法
    /// </summary>
    SHA1,

    /// <summary>
    /// SHA256算法
    /// </summary>
    SHA256,

    /// <summary>
    /// SHA512算法
    /// </summary>
    SHA512
}

/// <summary>
/// 修复操作类型
/// </summary>
public enum RepairOperationType
{
    /// <summary>
    /// 重新下载模型
    /// </summary>
    Redownload,

    /// <summary>
    /// 修复文件
    /// </summary>
    FileRepair,

    /// <summary>
    /// 修复配置
    /// </summary>
    ConfigurationRepair
}
