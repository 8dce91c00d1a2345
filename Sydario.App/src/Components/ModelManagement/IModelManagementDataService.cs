using WslContainerd.Ollama;


namespace Sydario.App.Components.ModelManagement
{
    /// <summary>
    /// 模型管理数据服务接口
    /// 负责从Infrastructure层获取真实的模型数据
    /// </summary>
    public interface IModelManagementDataService
    {
        /// <summary>
        /// 获取所有模型（路由+功能）
        /// </summary>
        /// <returns>所有模型信息列表</returns>
        Task<List<ModelInfo>> GetAllModelsAsync();
        
        /// <summary>
        /// 获取已下载的模型
        /// </summary>
        /// <returns>已下载的模型列表</returns>
        Task<List<ModelInfo>> GetDownloadedModelsAsync();
        
        /// <summary>
        /// 搜索模型
        /// </summary>
        /// <param name="searchTerm">搜索词</param>
        /// <param name="tags">标签过滤</param>
        /// <param name="onlyInstalled">是否只显示已安装模型</param>
        /// <returns>搜索结果</returns>
        Task<List<ModelInfo>> SearchModelsAsync(string searchTerm, List<string>? tags = null, bool onlyInstalled = false);
        
        /// <summary>
        /// 获取推荐模型
        /// </summary>
        /// <returns>推荐的模型列表</returns>
        Task<List<ModelInfo>> GetRecommendedModelsAsync();
        
        /// <summary>
        /// 获取模型描述
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>模型描述</returns>
        Task<string?> GetModelDescriptionAsync(string modelName);
        
        /// <summary>
        /// 验证模型完整性
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>验证结果</returns>
        Task<ValidationResult> VerifyModelIntegrityAsync(string modelName);
        
        /// <summary>
        /// 批量验证模型完整性
        /// </summary>
        /// <param name="modelNames">模型名称列表</param>
        /// <param name="progress">进度报告</param>
        /// <returns>验证结果列表</returns>
        Task<List<ValidationResult>> VerifyModelsIntegrityAsync(List<string> modelNames, IProgress<int>? progress = null);
        
        /// <summary>
        /// 下载模型
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="progress">进度报告</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>下载成功与否</returns>
        Task<bool> DownloadModelAsync(string modelName, IProgress<DownloadProgressInfo>? progress = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// 删除模型
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>删除成功与否</returns>
        Task<bool> DeleteModelAsync(string modelName);
        
        /// <summary>
        /// 清理不完整的下载
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <returns>清理成功与否</returns>
        Task<bool> CleanupIncompleteDownloadAsync(string modelName);

        /// <summary>
        /// 修复或重新下载模型（清理并重新下载）
        /// </summary>
        /// <param name="modelName">模型名称</param>
        /// <param name="progress">进度报告</param>
        /// <returns>修复成功与否</returns>
        Task<bool> RepairModelAsync(string modelName, IProgress<DownloadProgressInfo>? progress = null);
        
        /// <summary>
        /// 获取默认存储路径
        /// </summary>
        /// <returns>存储路径</returns>
        Task<string> GetDefaultStoragePathAsync();
        
        /// <summary>
        /// 设置默认存储路径
        /// </summary>
        /// <param name="path">存储路径</param>
        /// <param name="migrateExistingFiles">是否迁移现有文件</param>
        /// <returns>设置成功与否</returns>
        Task<bool> SetDefaultStoragePathAsync(string path, bool migrateExistingFiles = true);
        
        /// <summary>
        /// 获取用户偏好设置
        /// </summary>
        /// <returns>用户偏好</returns>
        Task<Sydario.ModelManagement.Models.UserPreferences> GetUserPreferencesAsync();
        
        /// <summary>
        /// 保存用户偏好设置
        /// </summary>
        /// <param name="preferences">用户偏好</param>
        /// <returns>保存成功与否</returns>
        Task<bool> SaveUserPreferencesAsync(Sydario.ModelManagement.Models.UserPreferences preferences);

        /// <summary>将 Ollama 下载目录配置到用户选择的模型中心。</summary>
        Task<bool> ConfigureOllamaStoragePathAsync();
    }
    
    /// <summary>
    /// 模型类别枚举
    /// </summary>
    public enum ModelCategory
    {
        /// <summary>
        /// The explicit values keep the numeric mapping fixed if members are reordered.
        /// </summary>
        Routing = 0,
        Functional = 1
    }
}
