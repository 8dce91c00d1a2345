/*
 * Creates the application database's tables and runs the reads and writes for conversations,
 * messages, routing feedback, interaction events and insight data through one shared
 * PostgreSQLService. InitializeSydarioSchemaAsync is meant to run first, since most other methods
 * assume the tables they touch already exist. Single-row methods send one parameterised statement.
 * The two bulk append methods open their own connection and transaction and let Dapper run one
 * insert per item. Message reads share constant SQL fragments, and every DateTime parameter passes
 * through ToUtc before it is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Sydario.PostgreSQL.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.PostgreSQL;

namespace Sydario.PostgreSQL
{
    /// <summary>
    /// Sydario 表结构与数据访问：会话、消息、路由反馈、交互事件、洞察，以及其他模块经
    /// IPostgreSQLService 读写而无处建表的表。所有 SQL 都在应用数据库中执行。
    /// </summary>
    internal sealed class SydarioPostgreSQLData
    {
        /// <summary>
        /// Executes every statement; each call names its target database, which is _database except
        /// in ClearAllUserDataAsync, which also reaches a database named "memory".
        /// </summary>
        private readonly PostgreSQLService _container;
        /// <summary>
        /// Receives the completion messages for schema setup and for clearing user data.
        /// </summary>
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Application database name, read once from the options in the constructor and passed with
        /// every query, so all tables handled here live in that database.
        /// </summary>
        private readonly string _database;

        /// <summary>
        /// Shared column list for message reads. metadata is cast to text and aliased metadata_json
        /// so the JSONB value arrives as a string. Any query that uses this list must alias
        /// conversation_messages as m.
        /// </summary>
        private const string MessageColumns =
            "m.id, m.conversation_id, m.turn_id, m.role, m.content, m.created_at, m.tokens, m.importance, m.metadata::text AS metadata_json";

        /// <summary>会话最近 @Limit 条，按时间升序。</summary>
        private const string RecentMessagesSql = $@"
                SELECT * FROM (
                    SELECT {MessageColumns}
                    FROM conversation_messages m
                    WHERE m.conversation_id = @ConversationId
                    ORDER BY m.created_at DESC, m.id DESC
                    LIMIT @Limit
                ) recent
                ORDER BY created_at, id";

        /// <summary>早于游标 (@CursorCreatedAt, @CursorMessageId) 的最近 @Limit 条，按时间升序。</summary>
        private const string MessagesPageSql = $@"
                SELECT * FROM (
                    SELECT {MessageColumns}
                    FROM conversation_messages m
                    WHERE m.conversation_id = @ConversationId AND (m.created_at, m.id) < (@CursorCreatedAt, @CursorMessageId)
                    ORDER BY m.created_at DESC, m.id DESC
                    LIMIT @Limit
                ) page
                ORDER BY created_at, id";

        /// <summary>
        /// A correlated subquery counts each conversation's messages and casts the bigint COUNT to
        /// int. Callers append their own WHERE, ORDER BY and LIMIT after the c alias.
        /// </summary>
        private const string ConversationSelect = @"
                SELECT c.id, c.user_id, c.title, c.created_at, c.updated_at,
                       (SELECT COUNT(*) FROM conversation_messages m WHERE m.conversation_id = c.id)::int AS message_count
                FROM conversations c";

        /// <summary>
        /// 每次启动执行；全部 CREATE TABLE/INDEX IF NOT EXISTS，可重复运行。
        /// 在一个事务内持有咨询锁，多个进程同时启动时不会并发建同一张表。
        /// </summary>
        private const string SchemaSql = @"
BEGIN;
SELECT pg_advisory_xact_lock(hashtext('sydario_schema'));

CREATE TABLE IF NOT EXISTS conversations (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    title TEXT,
    metadata JSONB,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);
CREATE INDEX IF NOT EXISTS idx_conversations_user_updated ON conversations(user_id, updated_at DESC);

CREATE TABLE IF NOT EXISTS conversation_messages (
    id UUID PRIMARY KEY,
    conversation_id UUID NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
    turn_id UUID NOT NULL,
    role SMALLINT NOT NULL,
    content TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    tokens INT,
    importance SMALLINT,
    metadata JSONB
);
CREATE INDEX IF NOT EXISTS idx_conversation_messages_conv_time ON conversation_messages(conversation_id, created_at, id);
CREATE INDEX IF NOT EXISTS idx_conversation_messages_time ON conversation_messages(created_at, id);

CREATE TABLE IF NOT EXISTS routing_feedback (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    user_input TEXT NOT NULL,
    system_response TEXT NOT NULL,
    routing_output JSONB,
    is_correct BOOLEAN NOT NULL,
    feedback_timestamp TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    feedback_reason TEXT,
    session_id TEXT,
    turn_id UUID,
    metadata JSONB
);
CREATE INDEX IF NOT EXISTS idx_routing_feedback_user_time ON routing_feedback(user_id, feedback_timestamp DESC);
CREATE INDEX IF NOT EXISTS idx_routing_feedback_user_turn ON routing_feedback(user_id, turn_id) WHERE turn_id IS NOT NULL;

CREATE TABLE IF NOT EXISTS interaction_events (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    session_id TEXT,
    conversation_id TEXT,
    category TEXT NOT NULL,
    action TEXT NOT NULL,
    privacy_level TEXT NOT NULL DEFAULT 'normal',
    timestamp_utc TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    payload JSONB
);
CREATE INDEX IF NOT EXISTS idx_interaction_events_user_time ON interaction_events(user_id, timestamp_utc);

CREATE TABLE IF NOT EXISTS insight_cursors (
    user_id TEXT NOT NULL,
    source TEXT NOT NULL,
    cursor_at TIMESTAMPTZ NOT NULL,
    updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    PRIMARY KEY (user_id, source)
);

CREATE TABLE IF NOT EXISTS insight_batch_summaries (
    id UUID PRIMARY KEY,
    run_id UUID NOT NULL,
    user_id TEXT NOT NULL,
    source TEXT NOT NULL,
    batch_index INT NOT NULL,
    range_start TIMESTAMPTZ NOT NULL,
    range_end TIMESTAMPTZ NOT NULL,
    summary_json JSONB NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS insight_reports (
    id UUID PRIMARY KEY,
    run_id UUID NOT NULL,
    user_id TEXT NOT NULL,
    fit_tier TEXT NOT NULL,
    headline TEXT NOT NULL,
    report_json JSONB NOT NULL,
    coverage_start TIMESTAMPTZ NOT NULL,
    coverage_end TIMESTAMPTZ NOT NULL,
    previous_report_id TEXT,
    batch_count INT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);
CREATE INDEX IF NOT EXISTS idx_insight_reports_user_created ON insight_reports(user_id, created_at DESC);

CREATE TABLE IF NOT EXISTS shell_command_runs (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    command TEXT NOT NULL,
    args TEXT,
    cwd TEXT,
    exit_code INT,
    status TEXT NOT NULL,
    risk_level TEXT,
    trigger_source TEXT,
    stdout TEXT,
    stderr TEXT,
    stdout_truncated BOOLEAN NOT NULL DEFAULT FALSE,
    stderr_truncated BOOLEAN NOT NULL DEFAULT FALSE,
    full_log_path TEXT,
    duration_ms INT,
    confirmed_by_user BOOLEAN NOT NULL DEFAULT FALSE,
    error_message TEXT,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    started_at TIMESTAMPTZ,
    completed_at TIMESTAMPTZ,
    metadata JSONB
);
CREATE INDEX IF NOT EXISTS idx_shell_command_runs_user_created ON shell_command_runs(user_id, created_at DESC);

CREATE TABLE IF NOT EXISTS ab_experiments (
    id UUID PRIMARY KEY,
    name TEXT NOT NULL,
    model_a TEXT NOT NULL,
    model_b TEXT NOT NULL,
    traffic_split_a REAL NOT NULL DEFAULT 0.5,
    status TEXT NOT NULL,
    started_at TIMESTAMPTZ,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS ab_samples (
    id UUID PRIMARY KEY,
    experiment_id UUID NOT NULL,
    user_id TEXT NOT NULL,
    variant TEXT NOT NULL,
    input_text TEXT,
    output_text TEXT,
    latency_ms INT,
    user_feedback INT,
    metadata JSONB,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS routing_strategy_packs (
    id UUID PRIMARY KEY,
    pack_key TEXT NOT NULL,
    version INT NOT NULL,
    content JSONB NOT NULL,
    is_factory BOOLEAN NOT NULL DEFAULT FALSE,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS user_routing_strategy (
    id BIGSERIAL PRIMARY KEY,
    user_id TEXT NOT NULL,
    pack_version_id UUID NOT NULL,
    status TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS routing_evolution_signals (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    signal_type TEXT NOT NULL,
    payload JSONB,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS routing_evolution_proposals (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    status TEXT NOT NULL,
    diff_json JSONB,
    sandbox_report JSONB,
    published_version_id UUID,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);


CREATE TABLE IF NOT EXISTS training_tasks (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    model_name TEXT NOT NULL,
    model_type TEXT NOT NULL,
    purpose TEXT,
    status TEXT NOT NULL,
    configuration JSONB,
    training_data_path TEXT,
    validation_data_path TEXT,
    enable_reflex BOOLEAN,
    priority TEXT,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    started_at TIMESTAMPTZ,
    completed_at TIMESTAMPTZ,
    progress JSONB,
    result JSONB,
    error_message TEXT,
    resource_usage JSONB
);
CREATE INDEX IF NOT EXISTS idx_training_tasks_user_time ON training_tasks(user_id, created_at DESC);

CREATE TABLE IF NOT EXISTS user_trained_models (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    model_name TEXT NOT NULL,
    model_type TEXT NOT NULL,
    version TEXT,
    training_task_id UUID,
    model_file_path TEXT,
    model_size BIGINT,
    accuracy REAL,
    is_active BOOLEAN,
    is_reflex_model BOOLEAN,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    last_used_at TIMESTAMPTZ,
    usage_count INTEGER,
    description TEXT,
    estimated_response_time INTERVAL,
    tags TEXT[],
    performance_metrics JSONB
);
CREATE INDEX IF NOT EXISTS idx_user_trained_models_user_type ON user_trained_models(user_id, model_type);

CREATE TABLE IF NOT EXISTS datasets (
    id UUID PRIMARY KEY,
    name TEXT NOT NULL UNIQUE,
    description TEXT,
    task_type TEXT,
    source TEXT,
    sample_count INTEGER,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);

CREATE TABLE IF NOT EXISTS training_jobs (
    id UUID PRIMARY KEY,
    dataset_id UUID,
    base_model TEXT,
    job_type TEXT NOT NULL,
    status TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    started_at TIMESTAMPTZ,
    completed_at TIMESTAMPTZ,
    user_id TEXT,
    product_name TEXT,
    parent_artifact_id UUID,
    artifact_id UUID,
    progress_pct REAL,
    purpose TEXT,
    error_message TEXT,
    metadata JSONB
);
CREATE INDEX IF NOT EXISTS idx_training_jobs_user_time ON training_jobs(user_id, created_at DESC);

CREATE TABLE IF NOT EXISTS model_artifacts (
    id UUID PRIMARY KEY,
    name TEXT NOT NULL,
    version TEXT,
    artifact_type TEXT NOT NULL,
    base_model TEXT,
    task_type TEXT,
    dataset_id UUID,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    is_active BOOLEAN NOT NULL DEFAULT FALSE,
    activated_at TIMESTAMPTZ,
    metadata JSONB,
    user_id TEXT,
    ollama_model_name TEXT,
    parent_artifact_id UUID,
    local_path TEXT,
    engine_mode TEXT,
    sample_count INTEGER,
    purpose TEXT
);
CREATE INDEX IF NOT EXISTS idx_model_artifacts_user_time ON model_artifacts(user_id, created_at DESC);

CREATE TABLE IF NOT EXISTS training_sample_consumption (
    id UUID PRIMARY KEY,
    user_id TEXT NOT NULL,
    sample_key TEXT NOT NULL,
    artifact_id UUID NOT NULL,
    job_id UUID,
    product_name TEXT,
    consumed_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    UNIQUE (user_id, sample_key, artifact_id)
);

CREATE TABLE IF NOT EXISTS ollama_model_registrations (
    ollama_model_name TEXT PRIMARY KEY,
    base_model TEXT,
    modelfile_content TEXT,
    last_used_at TIMESTAMPTZ,
    usage_count INTEGER NOT NULL DEFAULT 0
);
COMMIT;
";

        /// <summary>
        /// 清除本机用户数据时清空的表（存在才清空）；A/B 实验与出厂策略包等配置表保留。
        /// </summary>
        private static readonly string[] UserDataTables =
        {
            "conversations", "conversation_messages", "routing_feedback", "interaction_events",
            "insight_cursors", "insight_batch_summaries", "insight_reports", "shell_command_runs",
            "ab_samples", "user_routing_strategy", "routing_evolution_signals", "routing_evolution_proposals",
            "training_tasks", "user_trained_models", "training_jobs", "model_artifacts", "datasets",
            "ollama_model_registrations", "training_sample_consumption", "routing_inference_logs",
            "kb_documents", "kb_chunks", "document_vision_jobs", "document_vision_pages", "document_vision_cache"
        };

        /// <summary>
        /// Keeps the shared service and logger, and fixes the database name for the lifetime of the
        /// instance.
        /// </summary>
        public SydarioPostgreSQLData(PostgreSQLService container, IWslContainerdLogger logger, PostgreSQLServiceOptions options)
        {
            _container = container;
            _logger = logger;
            _database = options.ApplicationDatabase;
        }

        /// <summary>
        /// 在应用数据库中建表（IF NOT EXISTS）。
        /// </summary>
        public async Task InitializeSydarioSchemaAsync(Action<string>? logCallback)
        {
            // logCallback may be null; the progress messages are then skipped, but the schema
            // still runs.
            logCallback?.Invoke("📋 初始化 Sydario 数据表...");
            // Sends the whole SchemaSql script in one call. Its own BEGIN, advisory lock and
            // COMMIT make the run atomic and make concurrent starters wait. IF NOT EXISTS leaves
            // existing tables and their data untouched, so running it on every start changes
            // nothing after the first run. It also means that editing a column in SchemaSql does
            // not alter a table that already exists.
            await _container.ExecuteNonQueryAsync(_database, SchemaSql);
            _logger.LogInformation("Sydario 数据表已就绪: {0}", _database);
            logCallback?.Invoke("✅ Sydario 数据表已就绪");
        }

        #region 会话与消息

        /// <summary>
        /// Insert-or-update keyed by id. On conflict, a null title or metadata keeps the stored
        /// value through COALESCE, user_id and created_at are never changed, and updated_at is
        /// always refreshed. Example: with a stored title "A", a call with a null title keeps "A",
        /// and a call with "B" stores "B".
        /// </summary>
        public Task UpsertConversationAsync(Guid id, string userId, string? title, object? metadata)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO conversations (id, user_id, title, metadata, created_at, updated_at)
                VALUES (@Id, @UserId, @Title, CAST(@Metadata AS JSONB), NOW(), NOW())
                ON CONFLICT (id) DO UPDATE SET
                    title = COALESCE(EXCLUDED.title, conversations.title),
                    metadata = COALESCE(EXCLUDED.metadata, conversations.metadata),
                    updated_at = NOW();",
                new { Id = id, UserId = userId, Title = title, Metadata = ToJson(metadata) });

        /// <summary>
        /// Two statements in one command. The first inserts the message, and the second bumps the
        /// parent conversation's updated_at, so GetRecentConversationsAsync ordering reflects the
        /// new message. The conversation must already exist because of the foreign key. A null
        /// createdAt falls back to the server's NOW(), and a duplicate id violates the primary key.
        /// </summary>
        public Task AddConversationMessageAsync(
            Guid id, Guid conversationId, Guid turnId, short role, string content,
            DateTime? createdAt, int? tokens, short? importance, object? metadata)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO conversation_messages (id, conversation_id, turn_id, role, content, created_at, tokens, importance, metadata)
                VALUES (@Id, @ConversationId, @TurnId, @Role, @Content, COALESCE(@CreatedAt, NOW()), @Tokens, @Importance, CAST(@Metadata AS JSONB));
                UPDATE conversations SET updated_at = NOW() WHERE id = @ConversationId;",
                new
                {
                    Id = id,
                    ConversationId = conversationId,
                    TurnId = turnId,
                    Role = role,
                    Content = content,
                    CreatedAt = ToUtc(createdAt),
                    Tokens = tokens,
                    Importance = importance,
                    Metadata = ToJson(metadata)
                });

        /// <summary>
        /// True when the DELETE reports at least one row; an unknown id gives false rather than an
        /// error.
        /// </summary>
        public async Task<bool> DeleteConversationMessageAsync(Guid messageId, CancellationToken cancellationToken)
            => await _container.ExecuteNonQueryAsync(_database,
                "DELETE FROM conversation_messages WHERE id = @Id", new { Id = messageId }) > 0;

        /// <summary>
        /// Shallow JSONB merge with ||: top-level patch keys overwrite stored ones, other keys
        /// stay, and a NULL column is treated as an empty object. Example: stored {"a":1,"b":2}
        /// with patch {"b":3,"c":null} becomes {"a":1,"b":3,"c":null}. A null value stores JSON
        /// null rather than removing the key. Returns false when no message has the id.
        /// </summary>
        public async Task<bool> MergeConversationMessageMetadataAsync(
            Guid messageId, IReadOnlyDictionary<string, object?> patch, CancellationToken cancellationToken)
            => await _container.ExecuteNonQueryAsync(_database, @"
                UPDATE conversation_messages
                SET metadata = COALESCE(metadata, '{}'::jsonb) || CAST(@Patch AS JSONB)
                WHERE id = @Id",
                new { Id = messageId, Patch = JsonSerializer.Serialize(patch) }) > 0;

        /// <summary>dynamic 行：id, turn_id, role, content, created_at …</summary>
        public async Task<IEnumerable<object>> GetRecentMessagesAsync(Guid conversationId, int limit)
            => await _container.ExecuteQueryAsync<dynamic>(_database, RecentMessagesSql,
                new { ConversationId = conversationId, Limit = limit });

        /// <summary>
        /// Backward paging. The cursor is the created_at and id of the oldest message already
        /// shown. The row comparison (created_at, id) &lt; cursor excludes that message and
        /// anything newer, with id breaking ties between equal timestamps. The inner query takes
        /// the newest limit rows older than the cursor, and the outer query returns them oldest
        /// first as dynamic rows.
        /// </summary>
        public async Task<IEnumerable<object>> GetMessagesPageAsync(Guid conversationId, DateTime lastCreatedAt, Guid lastId, int limit)
            => await _container.ExecuteQueryAsync<dynamic>(_database, MessagesPageSql,
                new { ConversationId = conversationId, CursorCreatedAt = ToUtc(lastCreatedAt), CursorMessageId = lastId, Limit = limit });

        /// <summary>
        /// Returns null when no conversation has the id; message_count comes from the correlated
        /// subquery in ConversationSelect.
        /// </summary>
        public async Task<ConversationInfo?> GetConversationByIdAsync(Guid conversationId)
            => (await _container.ExecuteQueryAsync<ConversationInfo>(_database, ConversationSelect + " WHERE c.id = @Id",
                new { Id = conversationId })).FirstOrDefault();

        /// <summary>
        /// Same RecentMessagesSql as GetRecentMessagesAsync, mapped to MessageInfo. The inner query
        /// keeps the newest limit rows and the outer query re-sorts them oldest first. Example:
        /// with messages at t1..t5 and limit 3, the result is t3, t4, t5.
        /// </summary>
        public Task<IEnumerable<MessageInfo>> GetConversationMessagesAsync(Guid conversationId, int limit, CancellationToken cancellationToken)
            => _container.ExecuteQueryAsync<MessageInfo>(_database, RecentMessagesSql,
                new { ConversationId = conversationId, Limit = limit });

        /// <summary>
        /// Typed counterpart of GetMessagesPageAsync. Feed the first returned message's created_at
        /// and id back in as the next cursor to keep stepping toward older messages; an empty
        /// result means nothing older remains.
        /// </summary>
        public Task<IEnumerable<MessageInfo>> GetConversationMessagesPageAsync(
            Guid conversationId, DateTime cursorCreatedAt, Guid cursorMessageId, int limit, CancellationToken cancellationToken)
            => _container.ExecuteQueryAsync<MessageInfo>(_database, MessagesPageSql,
                new { ConversationId = conversationId, CursorCreatedAt = ToUtc(cursorCreatedAt), CursorMessageId = cursorMessageId, Limit = limit });

        /// <summary>
        /// Most recently active conversations first, since message inserts and upserts refresh
        /// updated_at. The ordering matches the (user_id, updated_at DESC) index.
        /// </summary>
        public Task<IEnumerable<ConversationInfo>> GetRecentConversationsAsync(string userId, int limit)
            => _container.ExecuteQueryAsync<ConversationInfo>(_database,
                ConversationSelect + " WHERE c.user_id = @UserId ORDER BY c.updated_at DESC LIMIT @Limit",
                new { UserId = userId, Limit = limit });

        /// <summary>
        /// 用户在 [createdAfter, createdBefore) 内的消息：总数为全部匹配条数，返回其中最近 limit 条（升序）。
        /// </summary>
        public async Task<(IReadOnlyList<MessageInfo> Messages, int TotalAvailable, bool Truncated)> QueryMessagesByUserTimeRangeAsync(
            string userId, DateTime createdAfter, DateTime createdBefore, int limit,
            Guid? conversationId, string? keyword, CancellationToken cancellationToken)
        {
            // One filter fragment is shared by the count and the page query so both see the same
            // rows. The range is half-open, [createdAfter, createdBefore). The ::uuid and ::text
            // casts give a type to parameters that are sent as null, and a null value switches
            // that condition off. ILIKE makes the keyword a case-insensitive substring match.
            const string filter = @"
                FROM conversation_messages m
                JOIN conversations c ON c.id = m.conversation_id
                WHERE c.user_id = @UserId
                  AND m.created_at >= @CreatedAfter AND m.created_at < @CreatedBefore
                  AND (@ConversationId::uuid IS NULL OR m.conversation_id = @ConversationId)
                  AND (@Keyword::text IS NULL OR m.content ILIKE '%' || @Keyword || '%')";
            // Blank or whitespace-only keywords become null, so they disable the content filter
            // instead of searching message text for whitespace. Both time bounds go through ToUtc.
            var parameters = new
            {
                UserId = userId,
                CreatedAfter = ToUtc(createdAfter),
                CreatedBefore = ToUtc(createdBefore),
                ConversationId = conversationId,
                Keyword = string.IsNullOrWhiteSpace(keyword) ? null : keyword,
                Limit = limit
            };

            // Counts every match, ignoring the limit; this number becomes TotalAvailable.
            var total = await _container.ExecuteScalarAsync<int>(_database, "SELECT COUNT(*)::int " + filter, parameters);
            // Takes the newest limit matches and re-sorts them oldest first, the same pattern as
            // RecentMessagesSql.
            var rows = await _container.ExecuteQueryAsync<MessageInfo>(_database, $@"
                SELECT * FROM (
                    SELECT {MessageColumns} {filter}
                    ORDER BY m.created_at DESC, m.id DESC
                    LIMIT @Limit
                ) recent
                ORDER BY created_at, id", parameters);
            // Materialised once, so the count compared below and the returned list are the same
            // rows.
            var messages = rows.ToList();
            // Truncated means some matches were left out. Example: 250 matches with limit 100
            // return the newest 100 in ascending order, with total 250 and truncated true. With 80
            // matches, all 80 come back and truncated is false.
            return (messages, total, total > messages.Count);
        }

        /// <summary>
        /// (created_at, id) 严格大于游标、早于 createdBefore 的消息，升序取 limit 条；Truncated 表示还有更多。
        /// </summary>
        public async Task<(IReadOnlyList<MessageInfo> Messages, bool Truncated)> QueryMessagesKeysetPageAsync(
            string userId, DateTime afterCreatedAt, Guid afterMessageId, DateTime createdBefore, int limit, CancellationToken cancellationToken)
        {
            // Forward keyset scan across all of the user's conversations, ascending by
            // (created_at, id). The scan starts strictly after the cursor, so the cursor row is
            // not repeated. It asks for one row more than limit to learn whether another page
            // exists without a separate COUNT.
            var rows = (await _container.ExecuteQueryAsync<MessageInfo>(_database, $@"
                SELECT {MessageColumns}
                FROM conversation_messages m
                JOIN conversations c ON c.id = m.conversation_id
                WHERE c.user_id = @UserId
                  AND (m.created_at, m.id) > (@AfterCreatedAt, @AfterMessageId)
                  AND m.created_at < @CreatedBefore
                ORDER BY m.created_at, m.id
                LIMIT @Probe",
                new
                {
                    UserId = userId,
                    AfterCreatedAt = ToUtc(afterCreatedAt),
                    AfterMessageId = afterMessageId,
                    CreatedBefore = ToUtc(createdBefore),
                    Probe = limit + 1
                })).ToList();
            // Example: limit 50 fetches up to 51 rows. If 51 come back, more remain, so the extra
            // row is dropped and truncated is true. The caller then passes the last returned
            // message's created_at and id as the next cursor. limit is expected to stay below
            // int.MaxValue, since limit + 1 would otherwise wrap to a negative number.
            var truncated = rows.Count > limit;
            return (truncated ? rows.Take(limit).ToList() : rows, truncated);
        }

        /// <summary>
        /// 清空应用库中的用户数据表，以及 memory 库中的 memories 表（存在才清空）。
        /// </summary>
        public async Task ClearAllUserDataAsync(CancellationToken cancellationToken)
        {
            // Asks the server which listed names exist. unnest expands the string array into rows,
            // and to_regclass yields NULL for a missing relation, so tables that other modules
            // never created are skipped.
            var existing = (await _container.ExecuteQueryAsync<string>(_database,
                "SELECT t FROM unnest(@Tables) AS t WHERE to_regclass(t) IS NOT NULL",
                new { Tables = UserDataTables })).ToList();
            // When none of the listed tables exist, no TRUNCATE is sent.
            if (existing.Count > 0)
            {
                // One TRUNCATE covers all existing tables. conversation_messages references
                // conversations, and PostgreSQL truncates a referenced table without CASCADE only
                // when the referencing table is in the same command, so per-table statements would
                // be rejected. The table names come only from UserDataTables.
                await _container.ExecuteNonQueryAsync(_database, $"TRUNCATE TABLE {string.Join(", ", existing)}");
            }

            // The memory database is optional. It is touched only when the service reports it
            // available and a memories table exists there.
            if (await _container.IsDatabaseAvailableAsync("memory") &&
                await _container.ExecuteScalarAsync<bool>("memory", "SELECT to_regclass('memories') IS NOT NULL"))
            {
                // memories is cleared by a separate call on another database, so this step is not
                // atomic with the TRUNCATE above.
                await _container.ExecuteNonQueryAsync("memory", "TRUNCATE TABLE memories");
            }
            // The logged count covers application tables only, not memories.
            _logger.LogInformation("已清除本地用户数据（{0} 张表）", existing.Count);
        }

        /// <summary>写入/更新会话后，在一个事务内插入全部消息。</summary>
        public async Task AppendConversationMessagesAsync(
            Guid conversationId, string userId, string title, IReadOnlyList<ConversationMessageInsert> messages, CancellationToken cancellationToken)
        {
            // The conversation row is written first, outside the transaction, so the foreign key
            // holds for the inserts. This happens even for an empty batch, which still creates the
            // conversation or refreshes its updated_at.
            await UpsertConversationAsync(conversationId, userId, title, null);
            // An empty batch stops here, before any connection is opened.
            if (messages.Count == 0)
            {
                return;
            }

            // A dedicated connection lets all inserts share one transaction; the connection and
            // transaction are disposed when the method ends.
            await using var connection = await _container.CreateConnectionAsync(_database);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            // Dapper runs the INSERT once per element of the sequence inside the transaction. Each
            // row's conversation comes from m.ConversationId. There is no COALESCE with NOW()
            // here, so each CreatedAt is stored as given after ToUtc.
            await connection.ExecuteAsync(@"
                INSERT INTO conversation_messages (id, conversation_id, turn_id, role, content, created_at, tokens, importance, metadata)
                VALUES (@Id, @ConversationId, @TurnId, @Role, @Content, @CreatedAt, @Tokens, @Importance, CAST(@MetadataJson AS JSONB))",
                messages.Select(m => new
                {
                    m.Id,
                    m.ConversationId,
                    m.TurnId,
                    m.Role,
                    m.Content,
                    CreatedAt = ToUtc(m.CreatedAt),
                    m.Tokens,
                    m.Importance,
                    m.MetadataJson
                }),
                transaction);
            // Committing makes the batch all-or-nothing. If any insert throws, for example on a
            // duplicate id, the commit is never reached, and disposing the uncommitted transaction
            // rolls it back.
            await transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Same batch pattern as AppendConversationMessagesAsync, but with no parent row to write
        /// first. The JSON fields arrive as strings and are cast to JSONB in SQL, where a null
        /// string becomes SQL NULL.
        /// </summary>
        public async Task AppendRoutingFeedbackAsync(IReadOnlyList<RoutingFeedbackInsert> feedbacks, CancellationToken cancellationToken)
        {
            // An empty list returns before any connection is opened.
            if (feedbacks.Count == 0)
            {
                return;
            }

            await using var connection = await _container.CreateConnectionAsync(_database);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            // feedback_timestamp is listed explicitly, so its NOW() default does not apply and the
            // caller's UTC-normalised time is stored.
            await connection.ExecuteAsync(@"
                INSERT INTO routing_feedback (
                    id, user_id, user_input, system_response, routing_output,
                    is_correct, feedback_timestamp, feedback_reason, session_id, turn_id, metadata)
                VALUES (
                    @Id, @UserId, @UserInput, @SystemResponse, CAST(@RoutingOutputJson AS JSONB),
                    @IsCorrect, @FeedbackTimestamp, @FeedbackReason, @SessionId, @TurnId, CAST(@MetadataJson AS JSONB))",
                feedbacks.Select(f => new
                {
                    f.Id,
                    f.UserId,
                    f.UserInput,
                    f.SystemResponse,
                    f.RoutingOutputJson,
                    f.IsCorrect,
                    FeedbackTimestamp = ToUtc(f.FeedbackTimestamp),
                    f.FeedbackReason,
                    f.SessionId,
                    f.TurnId,
                    f.MetadataJson
                }),
                transaction);
            // Commits the whole batch; an exception before this point leaves nothing inserted.
            await transaction.CommitAsync(cancellationToken);
        }

        #endregion

        #region 交互事件与洞察

        /// <summary>
        /// Single-row insert. timestamp_utc and privacy_level are listed explicitly, so their
        /// column defaults do not apply and the caller's values are stored.
        /// </summary>
        public Task InsertInteractionEventAsync(InteractionEventInsert evt, CancellationToken cancellationToken)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO interaction_events (id, user_id, session_id, conversation_id, category, action, privacy_level, timestamp_utc, payload)
                VALUES (@Id, @UserId, @SessionId, @ConversationId, @Category, @Action, @PrivacyLevel, @TimestampUtc, CAST(@PayloadJson AS JSONB))",
                new
                {
                    evt.Id,
                    evt.UserId,
                    evt.SessionId,
                    evt.ConversationId,
                    evt.Category,
                    evt.Action,
                    evt.PrivacyLevel,
                    TimestampUtc = ToUtc(evt.TimestampUtc),
                    evt.PayloadJson
                });

        /// <summary>按时间升序，可按会话与起始时间过滤，最多 limit 条。</summary>
        public async Task<IReadOnlyList<InteractionEventQueryRow>> ListInteractionEventsAsync(
            string userId, string? sessionId, DateTime? sinceUtc, int limit, CancellationToken cancellationToken)
            => (await _container.ExecuteQueryAsync<InteractionEventQueryRow>(_database, @"
                SELECT category, action, payload::text AS payload_json, timestamp_utc, session_id
                FROM interaction_events
                WHERE user_id = @UserId
                  AND (@SessionId::text IS NULL OR session_id = @SessionId)
                  AND (@SinceUtc::timestamptz IS NULL OR timestamp_utc >= @SinceUtc)
                ORDER BY timestamp_utc
                LIMIT @Limit",
                new { UserId = userId, SessionId = sessionId, SinceUtc = ToUtc(sinceUtc), Limit = limit })).ToList();

        /// <summary>
        /// Reads the stored cursor for one user and source. The (user_id, source) primary key
        /// allows at most one such row.
        /// </summary>
        public Task<DateTime?> GetInsightCursorAsync(string userId, string source, CancellationToken cancellationToken)
            => _container.ExecuteScalarAsync<DateTime?>(_database,
                "SELECT cursor_at FROM insight_cursors WHERE user_id = @UserId AND source = @Source",
                new { UserId = userId, Source = source });

        /// <summary>
        /// Replaces the cursor unconditionally, so a value earlier than the stored one moves the
        /// cursor back.
        /// </summary>
        public Task UpsertInsightCursorAsync(string userId, string source, DateTime cursorAt, CancellationToken cancellationToken)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO insight_cursors (user_id, source, cursor_at, updated_at)
                VALUES (@UserId, @Source, @CursorAt, NOW())
                ON CONFLICT (user_id, source) DO UPDATE SET cursor_at = EXCLUDED.cursor_at, updated_at = NOW()",
                new { UserId = userId, Source = source, CursorAt = ToUtc(cursorAt) });

        /// <summary>
        /// Stores the caller's CreatedAt rather than the column default; all three times are
        /// normalised by ToUtc.
        /// </summary>
        public Task InsertInsightBatchSummaryAsync(InsightBatchSummaryRow row, CancellationToken cancellationToken)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO insight_batch_summaries (id, run_id, user_id, source, batch_index, range_start, range_end, summary_json, created_at)
                VALUES (@Id, @RunId, @UserId, @Source, @BatchIndex, @RangeStart, @RangeEnd, CAST(@SummaryJson AS JSONB), @CreatedAt)",
                new
                {
                    row.Id,
                    row.RunId,
                    row.UserId,
                    row.Source,
                    row.BatchIndex,
                    RangeStart = ToUtc(row.RangeStart),
                    RangeEnd = ToUtc(row.RangeEnd),
                    row.SummaryJson,
                    CreatedAt = ToUtc(row.CreatedAt)
                });

        /// <summary>
        /// Same pattern as the batch summary insert. previous_report_id is a TEXT column, so it is
        /// not type-checked against insight_reports.id.
        /// </summary>
        public Task InsertInsightReportAsync(InsightReportRow row, CancellationToken cancellationToken)
            => _container.ExecuteNonQueryAsync(_database, @"
                INSERT INTO insight_reports (id, run_id, user_id, fit_tier, headline, report_json, coverage_start, coverage_end, previous_report_id, batch_count, created_at)
                VALUES (@Id, @RunId, @UserId, @FitTier, @Headline, CAST(@ReportJson AS JSONB), @CoverageStart, @CoverageEnd, @PreviousReportId, @BatchCount, @CreatedAt)",
                new
                {
                    row.Id,
                    row.RunId,
                    row.UserId,
                    row.FitTier,
                    row.Headline,
                    row.ReportJson,
                    CoverageStart = ToUtc(row.CoverageStart),
                    CoverageEnd = ToUtc(row.CoverageEnd),
                    row.PreviousReportId,
                    row.BatchCount,
                    CreatedAt = ToUtc(row.CreatedAt)
                });

        /// <summary>
        /// report_json is cast to text so the JSON is read back as a string, in the same form in
        /// which InsertInsightReportAsync writes it.
        /// </summary>
        private const string ReportColumns =
            "id, run_id, user_id, fit_tier, headline, report_json::text AS report_json, coverage_start, coverage_end, previous_report_id, batch_count, created_at";

        /// <summary>最新在前。</summary>
        public async Task<IReadOnlyList<InsightReportRow>> ListInsightReportsAsync(string userId, int limit, CancellationToken cancellationToken)
            => (await _container.ExecuteQueryAsync<InsightReportRow>(_database,
                $"SELECT {ReportColumns} FROM insight_reports WHERE user_id = @UserId ORDER BY created_at DESC LIMIT @Limit",
                new { UserId = userId, Limit = limit })).ToList();

        /// <summary>
        /// Reuses the newest-first list with limit 1; returns null when the user has no report.
        /// </summary>
        public async Task<InsightReportRow?> GetLatestInsightReportAsync(string userId, CancellationToken cancellationToken)
            => (await ListInsightReportsAsync(userId, 1, cancellationToken)).FirstOrDefault();

        /// <summary>
        /// 区间 (sinceUtc, untilUtc] 内的计数；kb_documents 由知识库模块建表，未建时计 0。
        /// </summary>
        public async Task<InsightDomainStats> QueryInsightDomainStatsAsync(string userId, DateTime sinceUtc, DateTime untilUtc, CancellationToken cancellationToken)
        {
            // One parameter object is reused by the main query and by the kb_documents count.
            var parameters = new { UserId = userId, Since = ToUtc(sinceUtc), Until = ToUtc(untilUtc) };
            // Uses the half-open window (since, until], the reverse of the [after, before) in
            // QueryMessagesByUserTimeRangeAsync. A row exactly at sinceUtc is excluded and one at
            // untilUtc is included, so windows (a, b] and (b, c] count each row once. Roles 0 and
            // 1 are MessageRole.User and Assistant. As an aggregate without GROUP BY, the query
            // returns one row even with no messages, so First() always finds one.
            var stats = (await _container.ExecuteQueryAsync<InsightDomainStats>(_database, @"
                SELECT
                    COUNT(*)::int AS message_count,
                    COUNT(*) FILTER (WHERE m.role = 0)::int AS user_message_count,
                    COUNT(*) FILTER (WHERE m.role = 1)::int AS assistant_message_count,
                    (SELECT COUNT(*) FROM routing_feedback f
                     WHERE f.user_id = @UserId AND f.feedback_timestamp > @Since AND f.feedback_timestamp <= @Until)::int AS feedback_count,
                    (SELECT COUNT(*) FROM routing_feedback f
                     WHERE f.user_id = @UserId AND f.feedback_timestamp > @Since AND f.feedback_timestamp <= @Until AND f.is_correct)::int AS feedback_correct_count,
                    (SELECT COUNT(*) FROM shell_command_runs s
                     WHERE s.user_id = @UserId AND s.created_at > @Since AND s.created_at <= @Until)::int AS shell_run_count,
                    (SELECT COUNT(*) FROM shell_command_runs s
                     WHERE s.user_id = @UserId AND s.created_at > @Since AND s.created_at <= @Until AND s.status = 'completed')::int AS shell_success_count
                FROM conversation_messages m
                JOIN conversations c ON c.id = m.conversation_id
                WHERE c.user_id = @UserId AND m.created_at > @Since AND m.created_at <= @Until",
                parameters)).First();

            // kb_documents is optional; when it is missing, KbDocumentCount keeps whatever value
            // the mapping gave it.
            if (await _container.ExecuteScalarAsync<bool>(_database, "SELECT to_regclass('kb_documents') IS NOT NULL"))
            {
                stats.KbDocumentCount = await _container.ExecuteScalarAsync<int>(_database, @"
                    SELECT COUNT(*)::int FROM kb_documents
                    WHERE user_id = @UserId AND created_at > @Since AND created_at <= @Until",
                    parameters);
            }
            return stats;
        }

        #endregion

        /// <summary>
        /// null stays null, so CAST(@... AS JSONB) yields SQL NULL and the COALESCE in
        /// UpsertConversationAsync keeps the stored metadata.
        /// </summary>
        private static string? ToJson(object? value) => value == null ? null : JsonSerializer.Serialize(value);

        // DateTime 参数按无时区时间发送、在 UTC 会话中存为 timestamptz：Local 先换算为 UTC，Unspecified 视为 UTC
        private static DateTime ToUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        private static DateTime? ToUtc(DateTime? value) => value.HasValue ? ToUtc(value.Value) : null;
    }
}
