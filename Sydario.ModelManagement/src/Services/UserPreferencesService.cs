/*
 * Stores one UserPreferences object as an indented camelCase JSON file, user_preferences.json, in
 * a config directory created when the service is constructed. Reading creates and writes default
 * preferences when the file is absent and falls back to defaults on any read or parse error, so
 * callers get an object rather than an exception. Save, reset, backup and restore log failures and
 * return false. Reads match property names case-insensitively so the camelCase files written by
 * save load back into the object.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelManagement.Services;

/// <summary>
/// 用户偏好配置服务实现 - 纯用户配置
/// </summary>
public class UserPreferencesService : IUserPreferencesService
{
    /// <summary>
    /// Fixed at construction; every method reads or writes this one file.
    /// </summary>
    private readonly string _preferencesFilePath;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Only the UpdatedAt stamp in SaveUserPreferencesAsync is taken under this lock; the file
    /// reads and writes happen outside it.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// A null logger throws ArgumentNullException; without a directory argument the file lives
    /// under the application base directory, and Directory.CreateDirectory does nothing if the
    /// folder already exists.
    /// </summary>
    public UserPreferencesService(IWslContainerdLogger logger, string? configDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var configDir = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config", "model-management");
        
        Directory.CreateDirectory(configDir);
        _preferencesFilePath = Path.Combine(configDir, "user_preferences.json");
    }

    /// <summary>
    /// 获取用户偏好配置
    /// </summary>
    /// <returns>用户偏好配置</returns>
    public async Task<UserPreferences> GetUserPreferencesAsync()
    {
        try
        {
            // On first use the defaults are written to disk; the save result is ignored, so
            // defaults are returned even if the write fails.
            if (!File.Exists(_preferencesFilePath))
            {
                var defaultPreferences = CreateDefaultPreferences();
                await SaveUserPreferencesAsync(defaultPreferences);
                return defaultPreferences;
            }

            var jsonContent = await File.ReadAllTextAsync(_preferencesFilePath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A file holding the JSON literal null deserializes to null and yields defaults
            // without any log entry.
            return JsonSerializer.Deserialize<UserPreferences>(jsonContent, options) ?? CreateDefaultPreferences();
        }
        catch (Exception ex)
        {
            // Covers malformed JSON as well as IO errors; the broken file stays on disk and is not
            // replaced.
            _logger.LogError(ex, "读取用户偏好配置失败");
            return CreateDefaultPreferences();
        }
    }

    /// <summary>
    /// 保存用户偏好配置
    /// </summary>
    /// <param name="preferences">用户偏好配置</param>
    /// <returns>保存结果</returns>
    public async Task<bool> SaveUserPreferencesAsync(UserPreferences preferences)
    {
        try
        {
            lock (_lockObject)
            {
                // This changes the caller's object, so the timestamp is visible to them after the
                // call.
                preferences.UpdatedAt = DateTime.UtcNow;
            }

            var jsonContent = JsonSerializer.Serialize(preferences, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // The whole file is overwritten with the new content.
            await File.WriteAllTextAsync(_preferencesFilePath, jsonContent);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存用户偏好配置失败");
            return false;
        }
    }

    /// <summary>
    /// 重置为默认配置
    /// </summary>
    /// <returns>重置结果</returns>
    public async Task<bool> ResetToDefaultsAsync()
    {
        try
        {
            var defaultPreferences = CreateDefaultPreferences();
            // Reset is simply a save of fresh defaults, so it returns whatever the save reports.
            return await SaveUserPreferencesAsync(defaultPreferences);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重置用户偏好配置失败");
            return false;
        }
    }

    /// <summary>
    /// 备份偏好配置
    /// </summary>
    /// <param name="backupPath">备份路径</param>
    /// <returns>备份结果</returns>
    public async Task<bool> BackupPreferencesAsync(string backupPath)
    {
        try
        {
            // Returns false when there is nothing to back up yet.
            if (!File.Exists(_preferencesFilePath))
                return false;

            // A bare file name has no directory part, so no folder is created and the path is
            // resolved against the current working directory.
            var directory = Path.GetDirectoryName(backupPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // An existing backup at the same path is overwritten.
            File.Copy(_preferencesFilePath, backupPath, true);
            await Task.CompletedTask;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "备份用户偏好配置失败");
            return false;
        }
    }

    /// <summary>
    /// 恢复偏好配置
    /// </summary>
    /// <param name="backupPath">备份路径</param>
    /// <returns>恢复结果</returns>
    public async Task<bool> RestorePreferencesAsync(string backupPath)
    {
        try
        {
            if (!File.Exists(backupPath))
                return false;

            var jsonContent = await File.ReadAllTextAsync(backupPath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Deserializing only checks that the backup is readable; the object itself is not used
            // further.
            var preferences = JsonSerializer.Deserialize<UserPreferences>(jsonContent, options);

            if (preferences is null)
                return false;

            // The raw backup text is written as is, not re-serialized, so UpdatedAt is not
            // restamped and the backup's formatting is kept.
            await File.WriteAllTextAsync(_preferencesFilePath, jsonContent);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "恢复用户偏好配置失败");
            return false;
        }
    }

    /// <summary>
    /// 获取配置最后修改时间
    /// </summary>
    /// <returns>最后修改时间</returns>
    public async Task<DateTime?> GetLastModifiedAsync()
    {
        await Task.CompletedTask;

        try
        {
            if (File.Exists(_preferencesFilePath))
                return File.GetLastWriteTime(_preferencesFilePath);

            return null;
        }
        catch
        {
            // Any file-system error is reported as an unknown time rather than thrown.
            return null;
        }
    }

    /// <summary>
    /// 检查配置是否存在
    /// </summary>
    /// <returns>配置是否存在</returns>
    public async Task<bool> ExistsAsync()
    {
        await Task.CompletedTask;
        return File.Exists(_preferencesFilePath);
    }

    #region 私有方法

    /// <summary>
    /// 创建默认偏好配置
    /// </summary>
    /// <returns>默认偏好配置</returns>
    private UserPreferences CreateDefaultPreferences()
    {
        // Model ids start empty; DefaultStoragePath sits under the application base directory, and
        // a timeout of 3600 seconds is one hour.
        return new UserPreferences
        {
            DefaultRouterModelId = string.Empty,
            DefaultTextModelId = string.Empty,
            DefaultCodeModelId = string.Empty,
            DefaultDeepReasoningModelId = string.Empty,
            DefaultMultimodalModelId = string.Empty,
            DefaultImageGenerationModelId = string.Empty,
            DefaultImageEditModelId = string.Empty,
            ImageGenAccelerationEnabled = false,
            DefaultImageGenAspectRatio = "1:1",
            DefaultStoragePath = Path.Combine(AppContext.BaseDirectory, "data", "models"),
            AutoVerifyIntegrity = true,
            AutoDownloadRecommended = false,
            MaxConcurrentDownloads = 2,
            DownloadTimeoutSeconds = 3600,
            EnableDownloadProgress = true,
            EnableUsageStatistics = true,
            PreferredTags = new List<string> { "text", "router", "code" },
            ExcludedTags = new List<string> { "image", "image_edit", "audio_video" },
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    #endregion
}
