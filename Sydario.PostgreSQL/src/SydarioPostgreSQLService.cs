/*
 * Implements IPostgreSQLService by composing two objects built in the constructor. A
 * container-level PostgreSQLService handles lifecycle, status, connection strings, database
 * management and raw SQL. A SydarioPostgreSQLData handles the conversation, feedback,
 * interaction-event and insight tables. Every member forwards to one of the two, except
 * StartAsync, which starts the container and then runs schema initialization. The data object is
 * given the container and the same options instance, so both work against one configuration.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Sydario.PostgreSQL.Models;
using Npgsql;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Net.Abstractions;
using WslContainerd.PostgreSQL;
using WslContainerd.Services.Abstractions;

namespace Sydario.PostgreSQL
{
    /// <summary>
    /// Sydario Core 适配层：包装底层容器 PostgreSQLService，并附加表/索引等数据库初始化逻辑。
    /// 依赖 PostgreSQLService 暴露出的逻辑服务名、Npgsql 连接字符串等，不与容器「表结构」绑定。
    /// </summary>
    public sealed class SydarioPostgreSQLService : IPostgreSQLService
    {
        /// <summary>
        /// Owns the underlying container service. All lifecycle, database-level and raw SQL members
        /// forward here, and the same instance is passed into _data when it is constructed.
        /// </summary>
        private readonly PostgreSQLService _container;
        /// <summary>
        /// Receives the conversation, feedback, event and insight calls. It is constructed with
        /// _container, the logger and the same effective options, so it always pairs with this
        /// wrapper's container.
        /// </summary>
        private readonly SydarioPostgreSQLData _data;

        /// <summary>
        /// A null options argument is allowed; the constructor substitutes a default instance. The
        /// logger and runtime are passed through unchanged.
        /// </summary>
        public SydarioPostgreSQLService(
            IWslContainerdLogger logger,
            IWslContainerdRuntime containerRuntime,
            PostgreSQLServiceOptions? options = null)
        {
            // Resolves the options once, so that when options is null a single default instance is
            // shared by both objects instead of each getting its own.
            var effective = options ?? new PostgreSQLServiceOptions();
            // Built before _data because the data layer takes the container as a constructor
            // argument.
            _container = new PostgreSQLService(logger, containerRuntime, effective);
            // Uses the same effective options object as the container, so both read one
            // configuration.
            _data = new SydarioPostgreSQLData(_container, logger, effective);
        }

        /// <inheritdoc />
        public string ServiceName => _container.ServiceName;

        /// <inheritdoc />
        public string DisplayName => _container.DisplayName;

        /// <inheritdoc />
        public Task<bool> IsRunningAsync() => _container.IsRunningAsync();

        /// <summary>
        /// 启动容器并在逻辑库中创建 Sydario 所需表。
        /// </summary>
        public async Task<bool> StartAsync(Action<string>? logCallback = null)
        {
            // The container must start first, because the Sydario tables are created inside the
            // running instance. logCallback goes to both steps, so the caller sees one continuous
            // progress stream.
            var ok = await _container.StartAsync(logCallback);
            // On a failed container start, schema initialization is skipped and false is returned.
            if (!ok)
                return false;

            // Awaited without a try/catch or a result check. Any exception from schema
            // initialization therefore propagates out of StartAsync instead of being turned into
            // false.
            await _data.InitializeSydarioSchemaAsync(logCallback);
            // Reached only when the container started and schema initialization finished without
            // throwing.
            return true;
        }

        /// <inheritdoc />
        public Task<bool> StopAsync() => _container.StopAsync();

        /// <inheritdoc />
        public Task<ServiceStatus> GetStatusAsync() => _container.GetStatusAsync();

        /// <inheritdoc />
        public Task<bool> TestConnectionAsync() => _container.TestConnectionAsync();

        /// <inheritdoc />
        public Task<string> GetVersionAsync() => _container.GetVersionAsync();

        /// <inheritdoc />
        public Task<string> GetServiceInfoAsync() => _container.GetServiceInfoAsync();

        /// <inheritdoc />
        public string GetConnectionString(string database = "postgres")
            => _container.GetConnectionString(database);

        /// <inheritdoc />
        public Task<bool> CreateDatabaseAsync(string databaseName, Action<string>? logCallback = null)
            => _container.CreateDatabaseAsync(databaseName, logCallback);

        /// <inheritdoc />
        public Task<bool> DropDatabaseAsync(string databaseName) => _container.DropDatabaseAsync(databaseName);

        /// <inheritdoc />
        public Task<bool> BackupDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null)
            => _container.BackupDatabaseAsync(databaseName, backupPath, logCallback);

        /// <inheritdoc />
        public Task<bool> RestoreDatabaseAsync(string databaseName, string backupPath, Action<string>? logCallback = null)
            => _container.RestoreDatabaseAsync(databaseName, backupPath, logCallback);

        /// <inheritdoc />
        public Task<string[]> ListDatabasesAsync() => _container.ListDatabasesAsync();

        /// <inheritdoc />
        public Task<string> GetDatabaseSizeAsync(string databaseName) => _container.GetDatabaseSizeAsync(databaseName);

        /// <inheritdoc />
        public Task<int> ExecuteNonQueryAsync(string databaseName, string sql, object? parameters = null)
            => _container.ExecuteNonQueryAsync(databaseName, sql, parameters);

        /// <inheritdoc />
        public Task<T> ExecuteScalarAsync<T>(string databaseName, string sql, object? parameters = null)
            => _container.ExecuteScalarAsync<T>(databaseName, sql, parameters);

        /// <inheritdoc />
        public Task<IEnumerable<T>> ExecuteQueryAsync<T>(string databaseName, string sql, object? parameters = null)
            => _container.ExecuteQueryAsync<T>(databaseName, sql, parameters);

        /// <inheritdoc />
        public Task<NpgsqlConnection> CreateConnectionAsync(string databaseName)
            => _container.CreateConnectionAsync(databaseName);

        /// <inheritdoc />
        public Task<bool> IsDatabaseAvailableAsync(string databaseName = "postgres")
            => _container.IsDatabaseAvailableAsync(databaseName);

        /// <inheritdoc />
        public Task UpsertConversationAsync(Guid id, string userId, string? title = null, object? metadata = null)
            => _data.UpsertConversationAsync(id, userId, title, metadata);

        /// <inheritdoc />
        public Task AddConversationMessageAsync(
            Guid id,
            Guid conversationId,
            Guid turnId,
            short role,
            string content,
            DateTime? createdAt = null,
            int? tokens = null,
            short? importance = null,
            object? metadata = null)
            => _data.AddConversationMessageAsync(
                id,
                conversationId,
                turnId,
                role,
                content,
                createdAt,
                tokens,
                importance,
                metadata);

        /// <inheritdoc />
        public Task<bool> DeleteConversationMessageAsync(Guid messageId, CancellationToken cancellationToken = default)
            => _data.DeleteConversationMessageAsync(messageId, cancellationToken);

        /// <inheritdoc />
        public Task<bool> MergeConversationMessageMetadataAsync(
            Guid messageId,
            IReadOnlyDictionary<string, object?> patch,
            CancellationToken cancellationToken = default)
            => _data.MergeConversationMessageMetadataAsync(messageId, patch, cancellationToken);

        /// <inheritdoc />
        public Task<IEnumerable<object>> GetRecentMessagesAsync(Guid conversationId, int limit = 50)
            => _data.GetRecentMessagesAsync(conversationId, limit);

        /// <inheritdoc />
        public Task<IEnumerable<object>> GetMessagesPageAsync(Guid conversationId, DateTime lastCreatedAt, Guid lastId, int limit = 50)
            => _data.GetMessagesPageAsync(conversationId, lastCreatedAt, lastId, limit);

        /// <inheritdoc />
        public Task<ConversationInfo?> GetConversationByIdAsync(Guid conversationId)
            => _data.GetConversationByIdAsync(conversationId);

        /// <inheritdoc />
        public Task<IEnumerable<MessageInfo>> GetConversationMessagesAsync(
            Guid conversationId,
            int limit = 50,
            CancellationToken cancellationToken = default)
            => _data.GetConversationMessagesAsync(conversationId, limit, cancellationToken);

        /// <inheritdoc />
        public Task<IEnumerable<MessageInfo>> GetConversationMessagesPageAsync(
            Guid conversationId,
            DateTime cursorCreatedAt,
            Guid cursorMessageId,
            int limit = 50,
            CancellationToken cancellationToken = default)
            => _data.GetConversationMessagesPageAsync(conversationId, cursorCreatedAt, cursorMessageId, limit, cancellationToken);

        /// <inheritdoc />
        public Task<IEnumerable<ConversationInfo>> GetRecentConversationsAsync(string userId, int limit = 10)
            => _data.GetRecentConversationsAsync(userId, limit);

        /// <inheritdoc />
        public Task<(IReadOnlyList<MessageInfo> Messages, int TotalAvailable, bool Truncated)> QueryMessagesByUserTimeRangeAsync(
            string userId,
            DateTime createdAfter,
            DateTime createdBefore,
            int limit = 50,
            Guid? conversationId = null,
            string? keyword = null,
            CancellationToken cancellationToken = default)
            => _data.QueryMessagesByUserTimeRangeAsync(
                userId,
                createdAfter,
                createdBefore,
                limit,
                conversationId,
                keyword,
                cancellationToken);

        /// <inheritdoc />
        public Task<(IReadOnlyList<MessageInfo> Messages, bool Truncated)> QueryMessagesKeysetPageAsync(
            string userId,
            DateTime afterCreatedAt,
            Guid afterMessageId,
            DateTime createdBefore,
            int limit = 50,
            CancellationToken cancellationToken = default)
            => _data.QueryMessagesKeysetPageAsync(
                userId,
                afterCreatedAt,
                afterMessageId,
                createdBefore,
                limit,
                cancellationToken);

        /// <inheritdoc />
        public Task ClearAllUserDataAsync(CancellationToken cancellationToken = default)
            => _data.ClearAllUserDataAsync(cancellationToken);

        /// <inheritdoc />
        public Task AppendConversationMessagesAsync(
            Guid conversationId,
            string userId,
            string title,
            IReadOnlyList<ConversationMessageInsert> messages,
            CancellationToken cancellationToken = default)
            => _data.AppendConversationMessagesAsync(conversationId, userId, title, messages, cancellationToken);

        /// <inheritdoc />
        public Task AppendRoutingFeedbackAsync(
            IReadOnlyList<RoutingFeedbackInsert> feedbacks,
            CancellationToken cancellationToken = default)
            => _data.AppendRoutingFeedbackAsync(feedbacks, cancellationToken);

        /// <inheritdoc />
        public Task InsertInteractionEventAsync(InteractionEventInsert evt, CancellationToken cancellationToken = default)
            => _data.InsertInteractionEventAsync(evt, cancellationToken);

        /// <inheritdoc />
        public Task<IReadOnlyList<InteractionEventQueryRow>> ListInteractionEventsAsync(
            string userId,
            string? sessionId = null,
            DateTime? sinceUtc = null,
            int limit = 200,
            CancellationToken cancellationToken = default)
            => _data.ListInteractionEventsAsync(userId, sessionId, sinceUtc, limit, cancellationToken);

        /// <summary>
        /// From here to the end of the class, the insight members forward to _data with their
        /// arguments unchanged.
        /// </summary>
        public Task<DateTime?> GetInsightCursorAsync(string userId, string source, CancellationToken cancellationToken = default)
            => _data.GetInsightCursorAsync(userId, source, cancellationToken);

        /// <summary>
        /// Writes the cursor for the same userId and source pair that GetInsightCursorAsync reads.
        /// </summary>
        public Task UpsertInsightCursorAsync(string userId, string source, DateTime cursorAt, CancellationToken cancellationToken = default)
            => _data.UpsertInsightCursorAsync(userId, source, cursorAt, cancellationToken);

        /// <summary>
        /// Passes the row object through as given, so any defaults on it (empty Guids, "{}" JSON)
        /// reach the data layer as they are.
        /// </summary>
        public Task InsertInsightBatchSummaryAsync(InsightBatchSummaryRow row, CancellationToken cancellationToken = default)
            => _data.InsertInsightBatchSummaryAsync(row, cancellationToken);

        /// <summary>
        /// Same pass-through for report rows; Id, RunId and timestamps must be filled by the
        /// caller.
        /// </summary>
        public Task InsertInsightReportAsync(InsightReportRow row, CancellationToken cancellationToken = default)
            => _data.InsertInsightReportAsync(row, cancellationToken);

        /// <summary>
        /// C# takes an optional argument's default from the type the call is made through. A call
        /// made via IPostgreSQLService uses the interface's default and a call made via this class
        /// uses this one, so both must stay at 20.
        /// </summary>
        public Task<IReadOnlyList<InsightReportRow>> ListInsightReportsAsync(string userId, int limit = 20, CancellationToken cancellationToken = default)
            => _data.ListInsightReportsAsync(userId, limit, cancellationToken);

        /// <summary>
        /// Returns the data layer's nullable result unchanged, so the absent case reaches the
        /// caller.
        /// </summary>
        public Task<InsightReportRow?> GetLatestInsightReportAsync(string userId, CancellationToken cancellationToken = default)
            => _data.GetLatestInsightReportAsync(userId, cancellationToken);

        /// <summary>
        /// The time window is forwarded without validation here, so any check on the order of
        /// sinceUtc and untilUtc is left to the data layer.
        /// </summary>
        public Task<InsightDomainStats> QueryInsightDomainStatsAsync(string userId, DateTime sinceUtc, DateTime untilUtc, CancellationToken cancellationToken = default)
            => _data.QueryInsightDomainStatsAsync(userId, sinceUtc, untilUtc, cancellationToken);
    }
}
