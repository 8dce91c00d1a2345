/*
 * Gives the app a stable anonymous user ID without a login. On first use it loads the ID from
 * user_identity.json in the config folder. If the file is missing, blank or unreadable, it
 * generates a new ID and tries to save it. The ID is then cached for the lifetime of the instance.
 */
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Services;

/// <summary>
/// 本地单机用户身份服务。
/// 在无登录场景下，为应用分配一个稳定的匿名用户ID并落地到本地配置目录。
/// </summary>
public class LocalUserIdentityService : ILocalUserIdentityService
{
    private readonly IWslContainerdLogger _logger;
    private readonly string _identityFilePath;
    private string? _cachedUserId;

    public LocalUserIdentityService(IWslContainerdLogger logger, string? configDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var rootDirectory = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config");
        // The folder is created here, so a failure to create it throws from the constructor.
        Directory.CreateDirectory(rootDirectory);
        _identityFilePath = Path.Combine(rootDirectory, "user_identity.json");
    }

    /// <summary>
    /// Computed on first access. Later reads return the cached value without touching the file.
    /// </summary>
    public string UserId => _cachedUserId ??= LoadOrCreateUserId();

    public Task<string> GetUserIdAsync()
    {
        return Task.FromResult(UserId);
    }

    private string LoadOrCreateUserId()
    {
        try
        {
            if (File.Exists(_identityFilePath))
            {
                var json = File.ReadAllText(_identityFilePath);
                var doc = JsonSerializer.Deserialize<UserIdentityDocument>(json);
                if (!string.IsNullOrWhiteSpace(doc?.UserId))
                    return doc.UserId!;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取本地用户ID失败，将重新生成: {Error}", ex.Message);
        }

        // Format N gives 32 hex digits without dashes, so the ID is user_ followed by 32
        // characters.
        var userId = $"user_{Guid.NewGuid():N}";
        try
        {
            var doc = new UserIdentityDocument
            {
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            };
            File.WriteAllText(_identityFilePath, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            _logger.LogInformation("已生成本地用户ID: {UserId}", userId);
        }
        catch (Exception ex)
        {
            // A failed save is only logged. The ID is still returned and cached, so this instance
            // stays consistent, but a new process will generate a different ID.
            _logger.LogWarning("保存本地用户ID失败: {Error}", ex.Message);
        }

        return userId;
    }

    private sealed class UserIdentityDocument
    {
        public string UserId { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }
}
