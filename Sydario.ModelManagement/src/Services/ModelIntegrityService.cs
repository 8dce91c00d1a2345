/*
 * Checks model files against a stored digest and reports each outcome as a result object rather
 * than by throwing. A model name is resolved through the configuration service to a storage path.
 * That path is either a single file or, when empty or a directory, the largest large blob under
 * the models directory. The file is hashed with SHA-256 and compared with the configured digest.
 * Batch verification and repair are built on single-model verification, and repair only diagnoses
 * and reports whether a redownload is needed.
 */
using System.Security.Cryptography;
using WslContainerd.Services.Abstractions;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Services;

/// <summary>
/// 模型完整性验证服务实现
/// </summary>
public class ModelIntegrityService : IModelIntegrityService
{
    /// <summary>
    /// Every lookup fetches the configuration again through this service, and the class keeps no
    /// other state.
    /// </summary>
    private readonly IModelConfigurationService _configurationService;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="configurationService">模型配置服务</param>
    public ModelIntegrityService(IModelConfigurationService configurationService)
    {
        _configurationService = configurationService;
    }

    /// <summary>
    /// 验证模型文件完整性
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>验证结果</returns>
    public async Task<IntegrityVerificationResult> VerifyModelIntegrityAsync(string modelName)
    {
        // VerifiedAt is stamped before any work, so it marks when verification started.
        var result = new IntegrityVerificationResult
        {
            ModelName = modelName,
            VerifiedAt = DateTime.UtcNow
        };

        try
        {
            var startTime = DateTime.UtcNow;

            // 获取模型配置
            var config = await _configurationService.GetConfigurationAsync(modelName);
            if (config == null)
            {
                result.Status = ModelIntegrityStatus.NotFound;
                result.ErrorMessage = "模型配置不存在";
                return result;
            }

            // 检查模型文件是否存在
            if (!string.IsNullOrEmpty(config.StoragePath) && !Directory.Exists(config.StoragePath)
                && !await CheckModelFileExistsAsync(modelName))
            {
                // Reached only when StoragePath is a non-empty path that is not a directory and
                // the file check also fails, which fetches the configuration a second time. An
                // empty path skips this check and goes on to the blob search.
                result.Status = ModelIntegrityStatus.NotFound;
                result.ErrorMessage = "模型文件不存在";
                return result;
            }

            // 获取模型文件信息
            var fileInfo = await GetModelFileInfoAsync(modelName);
            // A null here also covers an empty blob directory and any exception swallowed while
            // locating the file.
            if (fileInfo == null)
            {
                result.Status = ModelIntegrityStatus.NotFound;
                result.ErrorMessage = "无法获取模型文件信息";
                return result;
            }

            result.FileSize = fileInfo.FileSize;
            // The digest is always computed with SHA-256, so the configured digest must be a
            // SHA-256 value to ever match.
            result.ExpectedDigest = config.IntegrityDigest;

            // 计算实际摘要
            result.ActualDigest = await CalculateModelDigestAsync(fileInfo.FilePath, DigestAlgorithm.SHA256);

            // 若无法读取模型文件或计算摘要，视为校验失败
            if (string.IsNullOrEmpty(result.ActualDigest))
            {
                // Unreadable files report NotFound, not Mismatch, so callers cannot tell a missing
                // file from a locked one by status alone.
                result.Status = ModelIntegrityStatus.NotFound;
                result.IsValid = false;
                result.ErrorMessage = "无法计算模型文件摘要（文件不可读）";
                return result;
            }

            // 首次验证（无期望摘要）
            if (string.IsNullOrEmpty(config.IntegrityDigest))
            {
                // With no stored digest, any readable file passes; the freshly computed value is
                // returned only in ActualDigest.
                result.Status = ModelIntegrityStatus.Verified;
                result.IsValid = true;
                result.ErrorMessage = "首次验证，已计算完整性摘要";
            }
            else if (string.Equals(result.ExpectedDigest, result.ActualDigest, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case because computed digests are lowercase hex, so a
                // stored uppercase digest still matches.
                result.Status = ModelIntegrityStatus.Verified;
                result.IsValid = true;
            }
            else
            {
                result.Status = ModelIntegrityStatus.Mismatch;
                result.IsValid = false;
                result.ErrorMessage = "模型文件完整性校验失败";
            }

            // Early returns skip this line, so VerificationTimeMs stays at its default on the
            // NotFound paths.
            result.VerificationTimeMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
        }
        catch (Exception ex)
        {
            // A configuration lookup that throws lands here as Unknown rather than NotFound.
            result.Status = ModelIntegrityStatus.Unknown;
            result.IsValid = false;
            result.ErrorMessage = $"验证过程中发生错误: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// 批量验证模型文件完整性
    /// </summary>
    /// <param name="modelNames">模型名称列表</param>
    /// <param name="progress">验证进度报告</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>验证结果列表</returns>
    public async Task<List<IntegrityVerificationResult>> VerifyModelsIntegrityAsync(
        List<string> modelNames,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Models are verified one at a time in list order, and the results keep that order.
        var results = new List<IntegrityVerificationResult>();
        var totalCount = modelNames.Count;
        var completedCount = 0;

        foreach (var modelName in modelNames)
        {
            // Cancellation is checked only between models, so a running hash finishes and the
            // partial list is returned.
            if (cancellationToken.IsCancellationRequested)
                break;

            var result = await VerifyModelIntegrityAsync(modelName);
            results.Add(result);

            completedCount++;
            // The percentage is truncated. For three models the reports are 33, 66 and 100. An
            // empty list never enters the loop, so there is no division by zero.
            progress?.Report((int)((double)completedCount / totalCount * 100));
        }

        return results;
    }

    /// <summary>
    /// 计算模型文件摘要
    /// </summary>
    /// <param name="modelPath">模型文件路径</param>
    /// <param name="algorithm">摘要算法</param>
    /// <returns>模型文件摘要</returns>
    public async Task<string?> CalculateModelDigestAsync(string modelPath, DigestAlgorithm algorithm = DigestAlgorithm.SHA256)
    {
        // Hashing runs on a thread-pool thread so reading a multi-gigabyte file does not block the
        // caller.
        return await Task.Run(() =>
        {
            try
            {
                // A null result covers blank paths, missing files and any read or hash error, and
                // callers treat every one as unreadable.
                if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
                    return null; // 摘要不可计算，调用方按校验失败处理

                using HashAlgorithm hashAlgorithm = algorithm switch
                {
                    DigestAlgorithm.MD5 => MD5.Create(),
                    DigestAlgorithm.SHA1 => SHA1.Create(),
                    DigestAlgorithm.SHA256 => SHA256.Create(),
                    DigestAlgorithm.SHA512 => SHA512.Create(),
                    _ => SHA256.Create()
                };

                using var stream = File.OpenRead(modelPath);
                var hashBytes = hashAlgorithm.ComputeHash(stream);

                // Produces lowercase hex, two characters per byte, so a SHA-256 digest is 64
                // characters.
                return Convert.ToHexString(hashBytes).ToLowerInvariant();
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// 检查模型文件是否存在
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>文件是否存在</returns>
    public async Task<bool> CheckModelFileExistsAsync(string modelName)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Blocks on the configuration task inside Task.Run; any fault, wrapped or not, is
                // swallowed and reported as false.
                var config = _configurationService.GetConfigurationAsync(modelName).Result;
                if (config == null || string.IsNullOrEmpty(config.StoragePath))
                    return false;

                // File.Exists is false for a directory, so directory storage paths always report
                // false here.
                return File.Exists(config.StoragePath);
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// 获取模型文件信息
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>文件信息</returns>
    public async Task<ModelFileInfo?> GetModelFileInfoAsync(string modelName)
    {
        return await Task.Run(() =>
        {
            try
            {
                var config = _configurationService.GetConfigurationAsync(modelName).Result;
                if (config == null)
                {
                    return null;
                }

                string filePath;
                FileInfo fileInfo;
                var configPath = config.StoragePath;
                // An empty or directory StoragePath switches to the shared blob store instead of
                // reading the configured directory.
                if (string.IsNullOrEmpty(configPath) || Directory.Exists(configPath))
                {
                    // StoragePath 为空或为目录：从 blobs 目录找文件（取最大的 blob = 模型权重）
                    var modelsDir = Environment.GetEnvironmentVariable("SYDARIO_MODELS_DIR");
                    // An unset or whitespace SYDARIO_MODELS_DIR falls back to data/models under
                    // the application base directory.
                    if (string.IsNullOrWhiteSpace(modelsDir))
                        modelsDir = Path.Combine(AppContext.BaseDirectory, "data", "models");
                    // Blobs are expected under blobs/sha256 beneath the models directory, and
                    // subfolders are searched too.
                    var blobsDir = Path.Combine(modelsDir, "blobs", "sha256");
                    if (!Directory.Exists(blobsDir))
                    {
                        return null;
                    }
                    // 找大文件（>100MB）作为模型文件
                    var blobFiles = Directory.GetFiles(blobsDir, "*", SearchOption.AllDirectories)
                        .Where(f => new FileInfo(f).Length > 100 * 1024 * 1024)
                        .OrderByDescending(f => new FileInfo(f).Length)
                        .ToArray();
                    // Only files larger than 100 MiB (104,857,600 bytes) count, so a store holding
                    // only small blobs yields null.
                    if (blobFiles.Length == 0)
                    {
                        return null;
                    }
                    // The pick depends on size alone, so equally sized blobs keep the order in
                    // which the directory listing returned them.
                    filePath = blobFiles[0]; // 最大的 blob 是模型权重
                }
                else
                {
                    // StoragePath 指向特定文件
                    filePath = configPath;
                }

                fileInfo = new FileInfo(filePath);
                // Covers a StoragePath that names a file which does not exist, or one deleted
                // since the search.
                if (!fileInfo.Exists)
                    return null;

                // FullName makes the path absolute even if the configured path was relative.
                return new ModelFileInfo
                {
                    FilePath = fileInfo.FullName,
                    FileSize = fileInfo.Length,
                    CreatedAt = fileInfo.CreationTimeUtc,
                    LastModified = fileInfo.LastWriteTimeUtc,
                    Attributes = fileInfo.Attributes
                };
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// 修复损坏的模型文件
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="progress">修复进度报告</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>修复结果</returns>
    public async Task<IntegrityRepairResult> RepairModelAsync(
        string modelName,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // OperationType is left at its default when configuration is missing or an exception
        // occurs.
        var result = new IntegrityRepairResult
        {
            ModelName = modelName,
            RepairedAt = DateTime.UtcNow
        };

        try
        {
            var startTime = DateTime.UtcNow;

            // 获取模型配置
            var config = await _configurationService.GetConfigurationAsync(modelName);
            if (config == null)
            {
                result.IsSuccessful = false;
                result.ErrorMessage = "模型配置不存在";
                return result;
            }

            // 验证修复前的完整性
            var verificationResult = await VerifyModelIntegrityAsync(modelName);

            // 检查是否可以修复
            if (verificationResult.IsValid)
            {
                // A model that verifies, including on a first run with no stored digest, is
                // reported as successful without touching any file.
                result.IsSuccessful = true;
                result.OperationType = RepairOperationType.ConfigurationRepair;
                result.ErrorMessage = "模型文件完整性正常，无需修复";
            }
            else
            {
                // 返回需要重新下载的标识
                result.OperationType = RepairOperationType.Redownload;
                // No download is started here; the caller must act on the Redownload type, which
                // is also chosen when the configuration lookup inside verification threw.
                result.ErrorMessage = "需要重新下载模型文件";
                result.IsSuccessful = false;
            }

            // Timing includes the full hash done by the verification step.
            result.RepairTimeMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
        }
        catch (Exception ex)
        {
            // Exceptions from the configuration lookup before verification end up here; those
            // raised during verification are already absorbed into its result.
            result.IsSuccessful = false;
            result.ErrorMessage = $"修复过程中发生错误: {ex.Message}";
        }

        return result;
    }
}
