using Sydario.ModelManagement.Models;

namespace Sydario.ModelManagement.Interfaces;

/// <summary>
/// 用户偏好服务接口
/// </summary>
public interface IUserPreferencesService
{
    /// <summary>
    /// 获取用户偏好配置
    /// </summary>
    Task<UserPreferences> GetUserPreferencesAsync();

    /// <summary>
    /// 保存用户偏好配置
    /// </summary>
    Task<bool> SaveUserPreferencesAsync(UserPreferences preferences);

    /// <summary>
    /// 重置用户偏好配置
    /// </summary>
    Task<bool> ResetToDefaultsAsync();

    /// <summary>
    /// 备份用户偏好配置
    /// </summary>
    Task<bool> BackupPreferencesAsync(string backupPath);

    /// <summary>
    /// 恢复用户偏好配置
    /// </summary>
    Task<bool> RestorePreferencesAsync(string backupPath);

    /// <summary>
    /// 获取用户偏好配置的最后修改时间
    /// </summary>
    Task<DateTime?> GetLastModifiedAsync();

    /// <summary>
    /// 检查用户偏好配置是否存在
    /// </summary>
    Task<bool> ExistsAsync();
}
