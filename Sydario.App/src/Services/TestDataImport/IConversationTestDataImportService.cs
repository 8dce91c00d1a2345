using System.Threading;
using System.Threading.Tasks;

namespace Sydario.App.Services.TestDataImport
{
    /// <summary>
    /// 从导出缓存 .md 批量灌入当前会话的测试用对话（覆盖同 originId）。
    /// UI 常传入 <see cref="CancellationToken.None"/>，总耗时上限仍由实现内 <see cref="ConversationTestDataImportRuntime.TotalDeadline"/> 兜底。
    /// </summary>
    public interface IConversationTestDataImportService
    {
        /// <param name="sessionId">须为主界面的 CurrentSessionId，以便刷新可见</param>
        /// <param name="userId">本机用户标识，写入 conversations.user_id（测试数据库连接须用 <c>preset-user-{userId}</c>）</param>
        Task<ConversationTestDataImportResult> ImportToCurrentSessionAsync(
            string filePath,
            string sessionId,
            string userId,
            CancellationToken cancellationToken = default);
    }
}
