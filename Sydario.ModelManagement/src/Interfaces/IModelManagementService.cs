using Sydario.ModelManagement.Models;
using WslContainerd.Ollama;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 模型管理服务接口
/// </summary>
public interface IModelManagementService
{
    /// <summary>
    /// 下载模型
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否下载成功</returns>
    Task<bool> DownloadModelAsync(string modelName, IProgress<DownloadProgressInfo>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 删除模型
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>是否删除成功</returns>
    Task<bool> DeleteModelAsync(string modelName);

    /// <summary>
    /// 清理未完成的下载文件
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>是否清理成功</returns>
    Task<bool> CleanupIncompleteDownloadAsync(string modelName);

    /// <summary>
    /// 获取已安装的模型列表
    /// </summary>
    /// <returns>已安装模型列表</returns>
    Task<List<ModelConfiguration>> GetInstalledModelsAsync();

    /// <summary>
    /// 获取模型信息
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>模型信息</returns>
    Task<ModelConfiguration?> GetModelAsync(string modelName);

    /// <summary>
    /// 验证模型完整性
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>是否验证通过</returns>
    Task<bool> VerifyModelIntegrityAsync(string modelName);

    /// <summary>
    /// 修复模型
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="progress">进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否修复成功</returns>
    Task<bool> RepairModelAsync(string modelName, IProgress<DownloadProgressInfo>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取存储路径
    /// </summary>
    /// <returns>默认存储路径</returns>
    Task<string> GetDefaultStoragePathAsync();

    /// <summary>
    /// 本地导入（如 GGUF 文件或本机 Ollama 模型）完成后，登记对应的模型条目。
    /// </summary>
    Task<bool> FinalizeLocalModelRegistrationAsync(string? ollamaName, string? displayName = null, long fileSizeHint = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// 修复未完成安装的记录，使记录与磁盘状态一致。
    /// </summary>
    /// <returns>处理的记录数</returns>
    Task<int> HealIncompleteInstallRecordsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 设置默认存储路径
    /// </summary>
    /// <param name="path">存储路径</param>
    /// <param name="migrateExistingFiles">是否迁移现有文件</param>
    /// <returns>是否设置成功</returns>
    Task<bool> SetDefaultStoragePathAsync(string path, bool migrateExistingFiles = true);

    /// <summary>
    /// 移动模型到新路径
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <param name="newPath">新路径</param>
    /// <returns>是否移动成功</returns>
    Task<bool> MoveModelAsync(string modelName, string newPath);

    /// <summary>
    /// 获取模型下载状态
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>下载状态</returns>
    Task<ModelDownloadStatus> GetDownloadStatusAsync(string modelName);

    /// <summary>
    /// 取消下载
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>是否取消成功</returns>
    Task<bool> CancelDownloadAsync(string modelName);

    /// <summary>
    /// 配置Ollama storage路径
    /// 将应用配置的storage路径同步到Ollama服务
    /// </summary>
    /// <returns>是否配置成功</returns>
    Task<bool> ConfigureOllamaStoragePathAsync();

    /// <summary>
    /// 检查模型是否已下载
    /// </summary>
    /// <param name="modelName">模型名称</param>
    /// <returns>是否已下载</returns>
    Task<bool> IsModelDownloadedAsync(string modelName);
}
