/*
 * Declares the PostgreSQL API the Sydario module uses, split into three groups. The first group
 * covers logical databases and raw SQL: connection strings, create, drop, backup and restore, and
 * scalar, query and non-query execution. The second persists conversations, messages and routing
 * feedback. The third records interaction events and insight cursors, batch summaries and reports.
 * It extends IServiceModule, so one object provides both lifecycle and data access. In the
 * implementation shown, the Sydario tables are created inside StartAsync only after the container
 * has started, so that call comes before the conversation and insight methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sydario.PostgreSQL.Models;
using Npgsql;
using WslContainerd.Services.Abstractions;

namespace Sydario.PostgreSQL
{
    /// <summary>
    /// Sydario 使用的 PostgreSQL 能力（程序模块内 API）。
    /// </summary>
    public interface IPostgreSQLService : IServiceModule
    {
        #region 连接与 SQL 执行（逻辑库）

        /// <summary>获取连接字符串。</summary>
        string GetConnectionString(string database = "postgres");

        /// <summary>在实例内创建数据库。</summary>
        Task<bool> CreateDatabaseAsync(string databaseName, Action<string>? logCallback = null);

        /// <summary>删除数据库。</summary>
        Task<bool> DropDatabaseAsync(string databaseName);

        /// <summary>备份数据库。</summary>
        Task<bool> BackupDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null);

        /// <summary>从备份恢复数据库。</summary>
        Task<bool> RestoreDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null);

        /// <summary>列出数据库名。</summary>
        Task<string[]> ListDatabasesAsync();

        /// <summary>数据库大小（字符串形式）。</summary>
        Task<string> GetDatabaseSizeAsync(string databaseName);

        /// <summary>执行非查询 SQL，返回受影响行数。</summary>
        Task<int> ExecuteNonQueryAsync(string databaseName, string sql, object? parameters = null);

        /// <summary>执行标量查询。</summary>
        Task<T> ExecuteScalarAsync<T>(string databaseName, string sql, object? parameters = null);

        /// <summary>执行查询并映射为枚举集合。</summary>
        Task<IEnumerable<T>> ExecuteQueryAsync<T>(string databaseName, string sql, object? parameters = null);

        /// <summary>创建已打开的连接（调用方负责释放）。</summary>
        Task<NpgsqlConnection> CreateConnectionAsync(string databaseName);

        /// <summary>数据库是否可用。</summary>
        Task<bool> IsDatabaseAvailableAsync(string databaseName = "postgres");

        #endregion

        #region 语义会话持久化

        /// <summary>写入或更新会话记录。</summary>
        Task UpsertConversationAsync(Guid id, string userId, string? title = null, object? metadata = null);

        /// <summary>新增一条会话消息。</summary>
        Task AddConversationMessageAsync(
            Guid id,
            Guid conversationId,
            Guid turnId,
            short role,
            string content,
            DateTime? createdAt = null,
            int? tokens = null,
            short? importance = null,
            object? metadata = null);

        /// <summary>删除 <c>messages</c> 表中指定主键的一行。</summary>
        Task<bool> DeleteConversationMessageAsync(Guid messageId, CancellationToken cancellationToken = default);

        /// <summary>
        /// 将 <paramref name="patch"/> 浅合并进消息 <c>metadata</c>（jsonb），
        /// 与 <c>||</c> 一致：补丁键覆盖先有键，不删除补丁中省略的键。
        /// </summary>
        Task<bool> MergeConversationMessageMetadataAsync(
            Guid messageId,
            IReadOnlyDictionary<string, object?> patch,
            CancellationToken cancellationToken = default);

        /// <summary>获取会话最近消息（按时间升序返回）。</summary>
        Task<IEnumerable<object>> GetRecentMessagesAsync(Guid conversationId, int limit = 50);

        /// <summary>基于 last_created_at + last_id 的消息分页。</summary>
        Task<IEnumerable<object>> GetMessagesPageAsync(Guid conversationId, DateTime lastCreatedAt, Guid lastId, int limit = 50);

        /// <summary>按 ID 获取会话。</summary>
        Task<ConversationInfo?> GetConversationByIdAsync(Guid conversationId);

        /// <summary>获取会话消息列表（升序）。</summary>
        Task<IEnumerable<MessageInfo>> GetConversationMessagesAsync(
            Guid conversationId,
            int limit = 50,
            CancellationToken cancellationToken = default);

        /// <summary>按游标分页获取会话消息（keyset）。</summary>
        Task<IEnumerable<MessageInfo>> GetConversationMessagesPageAsync(
            Guid conversationId,
            DateTime cursorCreatedAt,
            Guid cursorMessageId,
            int limit = 50,
            CancellationToken cancellationToken = default);

        /// <summary>获取用户最近会话。</summary>
        Task<IEnumerable<ConversationInfo>> GetRecentConversationsAsync(string userId, int limit = 10);

        /// <summary>
        /// 按 <c>created_at</c> 半开区间 <c>[createdAfter, createdBefore)</c> 查询，可选会话、关键字过滤。
        /// </summary>
        Task<(IReadOnlyList<MessageInfo> Messages, int TotalAvailable, bool Truncated)> QueryMessagesByUserTimeRangeAsync(
            string userId,
            DateTime createdAfter,
            DateTime createdBefore,
            int limit = 50,
            Guid? conversationId = null,
            string? keyword = null,
            CancellationToken cancellationToken = default);

        /// <summary>基于 created_at + id 的分页查询。</summary>
        Task<(IReadOnlyList<MessageInfo> Messages, bool Truncated)> QueryMessagesKeysetPageAsync(
            string userId,
            DateTime afterCreatedAt,
            Guid afterMessageId,
            DateTime createdBefore,
            int limit = 50,
            CancellationToken cancellationToken = default);

        /// <summary>清除当前单用户数据（本地会话/消息/反馈/桶等）。</summary>
        Task ClearAllUserDataAsync(CancellationToken cancellationToken = default);

        /// <summary>批量写入 turn prepare 返回的会话消息。</summary>
        Task AppendConversationMessagesAsync(
            Guid conversationId,
            string userId,
            string title,
            IReadOnlyList<ConversationMessageInsert> messages,
            CancellationToken cancellationToken = default);

        /// <summary>批量写入路由反馈表。</summary>
        Task AppendRoutingFeedbackAsync(
            IReadOnlyList<RoutingFeedbackInsert> feedbacks,
            CancellationToken cancellationToken = default);

        #endregion

        #region 交互事件与洞察

        /// <summary>写入一条交互事件。</summary>
        Task InsertInteractionEventAsync(InteractionEventInsert evt, CancellationToken cancellationToken = default);

        /// <summary>查询用户交互事件列表。</summary>
        Task<IReadOnlyList<InteractionEventQueryRow>> ListInteractionEventsAsync(
            string userId,
            string? sessionId = null,
            DateTime? sinceUtc = null,
            int limit = 200,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads the insight cursor stored for one user and one source, the value that
        /// InsightCursorRow.Source and InsightBatchSummaryRow.Source (default "messages") also
        /// carry. The result is a nullable DateTime, so callers must handle the case where nothing
        /// is stored for that pair.
        /// </summary>
        Task<DateTime?> GetInsightCursorAsync(string userId, string source, CancellationToken cancellationToken = default);
        /// <summary>
        /// Counterpart to GetInsightCursorAsync for the same userId and source pair. The cursorAt
        /// written here is the position a later GetInsightCursorAsync call for that pair is meant
        /// to read back.
        /// </summary>
        Task UpsertInsightCursorAsync(string userId, string source, DateTime cursorAt, CancellationToken cancellationToken = default);
        /// <summary>
        /// Stores one batch summary row. InsightBatchSummaryRow sets no defaults for Id, RunId,
        /// RangeStart, RangeEnd or CreatedAt, so unless the caller fills them they stay Guid.Empty
        /// and DateTime.MinValue.
        /// </summary>
        Task InsertInsightBatchSummaryAsync(InsightBatchSummaryRow row, CancellationToken cancellationToken = default);
        /// <summary>
        /// Stores one report row. As with batch summaries, Id and RunId stay Guid.Empty unless set,
        /// and ReportJson falls back to "{}". PreviousReportId is a nullable string, not a Guid.
        /// </summary>
        Task InsertInsightReportAsync(InsightReportRow row, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns at most limit report rows for the user, 20 when the argument is omitted; the
        /// result is a read-only list.
        /// </summary>
        Task<IReadOnlyList<InsightReportRow>> ListInsightReportsAsync(string userId, int limit = 20, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a nullable report row, so a user with no stored report has to be handled by the
        /// caller.
        /// </summary>
        Task<InsightReportRow?> GetLatestInsightReportAsync(string userId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns aggregate counts for the user between sinceUtc and untilUtc, both named as UTC
        /// times. The counts cover messages split by role, feedback and correct feedback,
        /// knowledge-base documents, and shell runs and successes, packed into one
        /// InsightDomainStats.
        /// </summary>
        Task<InsightDomainStats> QueryInsightDomainStatsAsync(string userId, DateTime sinceUtc, DateTime untilUtc, CancellationToken cancellationToken = default);

        #endregion
    }
}
