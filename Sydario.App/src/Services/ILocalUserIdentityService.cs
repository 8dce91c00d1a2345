namespace Sydario.App.Services;

/// <summary>
/// 本机多用户身份：启动时在控制面创建并绑定规范化用户名（与数据层 <c>preset-user-*</c> 数据库名一一一致，
/// 中文无空白；连写/大小写经 PostgreSQL <c>preset-name-*</c> 映射后绑定规范键并迁移历史库与 <c>usr:</c> 身份标识），
/// 随后可通过 <see cref="UserId"/> 取得稳定规范用户名（对话记录检测、特别人格库连接）。
/// </summary>
public interface ILocalUserIdentityService
{
    /// <summary>启动挂起期间应已计算好；若仍未绑定则抛出。</summary>
    string UserId { get; }

    /// <summary>与 <see cref="UserId"/> 相同（已由启动引导完成绑定）。</summary>
    Task<string> GetUserIdAsync();
}
