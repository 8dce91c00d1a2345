/*
 * Stores and reads knowledge-base documents and their text chunks in PostgreSQL through the
 * injected service, using Dapper parameters and mapping result columns onto model classes by
 * alias. The other methods assume the kb_documents and kb_chunks tables and indexes that
 * EnsureSchemaAsync creates. A document row is inserted first, then its chunks, which reference it
 * by foreign key. Soft delete, replacement and hiding from search each update the row and then
 * remove its chunks. Listing, similarity, training and routing queries read document rows only.
 * SearchAsync joins chunks to documents, matches extracted keywords with ILIKE, and falls back to
 * the newest filtered chunks when no keyword matches.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Sydario.Knowledge.Models;
using Sydario.PostgreSQL;

namespace Sydario.Knowledge.Storage;

/// <summary>
/// Each method awaits one service call per SQL statement. Multi-step methods such as
/// MarkReplacedAsync run the document update and the chunk delete as two separate calls, in that
/// order.
/// </summary>
public sealed class KnowledgeRepository
{
    /// <summary>
    /// Passed as the first argument to every service call, so all tables below live in this one
    /// database.
    /// </summary>
    public const string DatabaseName = "sydario";

    /// <summary>
    /// Each column is aliased to the KnowledgeDocument property of the same name so Dapper can map
    /// it. metadata is cast to text so it lands in a string property, and COALESCE turns a NULL
    /// superseded into false. The document SELECTs below spell out this same list.
    /// </summary>
    private const string DocSelect = """

        id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
        stored_filename AS StoredFilename, stored_path AS StoredPath,
        content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
        content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
        replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
        conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
        error_message AS ErrorMessage, metadata::text AS MetadataJson,
        created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
        version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
        """;

    /// <summary>
    /// The only state the repository holds; every query and command goes through it.
    /// </summary>
    private readonly IPostgreSQLService _pg;

    public KnowledgeRepository(IPostgreSQLService pg)
    {
        _pg = pg;
    }

    /// <summary>
    /// Safe to call repeatedly, because tables, columns and most indexes use IF NOT EXISTS. The
    /// user/hash unique index is dropped and recreated on each call, so its partial WHERE list
    /// always matches the status list written here. At most one row per user and content hash may
    /// have a status outside deleted, replaced, failed and tampered. Rows in those four statuses
    /// may repeat a hash. Chunks cascade only when a document row is physically deleted.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            CREATE TABLE IF NOT EXISTS kb_documents (
                id UUID PRIMARY KEY,
                user_id TEXT NOT NULL,
                original_filename TEXT NOT NULL,
                stored_filename TEXT NOT NULL,
                stored_path TEXT NOT NULL,
                content_sha256 TEXT NOT NULL,
                byte_size BIGINT NOT NULL DEFAULT 0,
                extension TEXT NOT NULL DEFAULT '',
                content_type TEXT NOT NULL DEFAULT '',
                status TEXT NOT NULL,
                training_eligible BOOLEAN NOT NULL DEFAULT TRUE,
                replaces_document_id UUID,
                similarity_score DOUBLE PRECISION,
                conflict_peer_document_id UUID,
                chunk_count INT NOT NULL DEFAULT 0,
                error_message TEXT,
                metadata JSONB DEFAULT '{}'::jsonb,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                last_indexed_at TIMESTAMPTZ,
                version_group_id UUID,
                superseded BOOLEAN NOT NULL DEFAULT FALSE
            );
            ALTER TABLE kb_documents ADD COLUMN IF NOT EXISTS version_group_id UUID;
            ALTER TABLE kb_documents ADD COLUMN IF NOT EXISTS superseded BOOLEAN NOT NULL DEFAULT FALSE;
            DROP INDEX IF EXISTS idx_kb_documents_user_sha;
            CREATE UNIQUE INDEX idx_kb_documents_user_sha
                ON kb_documents(user_id, content_sha256)
                WHERE status NOT IN ('deleted', 'replaced', 'failed', 'tampered');
            CREATE INDEX IF NOT EXISTS idx_kb_documents_user_created
                ON kb_documents(user_id, created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_kb_documents_user_status
                ON kb_documents(user_id, status);
            CREATE INDEX IF NOT EXISTS idx_kb_documents_version_group
                ON kb_documents(version_group_id);

            CREATE TABLE IF NOT EXISTS kb_chunks (
                id UUID PRIMARY KEY,
                document_id UUID NOT NULL REFERENCES kb_documents(id) ON DELETE CASCADE,
                user_id TEXT NOT NULL,
                chunk_index INT NOT NULL,
                locator JSONB,
                content TEXT NOT NULL,
                content_hash TEXT NOT NULL,
                token_estimate INT NOT NULL DEFAULT 0,
                embedding_model TEXT,
                created_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
            );
            CREATE INDEX IF NOT EXISTS idx_kb_chunks_document
                ON kb_chunks(document_id, chunk_index);
            CREATE INDEX IF NOT EXISTS idx_kb_chunks_user
                ON kb_chunks(user_id);
            """);
    }

    /// <summary>
    /// The status list here matches the unique index, so a tampered row with the same hash is not
    /// returned as an active match.
    /// </summary>
    public async Task<KnowledgeDocument?> FindActiveByShaDocumentAsync(string userId, string sha256)
    {
        // Uses the same excluded-status list as the partial unique index, so at most one row can
        // match. LIMIT 1 only stops the scan early.
        var rows = await _pg.ExecuteQueryAsync<KnowledgeDocument>(DatabaseName, """
            SELECT 
            id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
            stored_filename AS StoredFilename, stored_path AS StoredPath,
            content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
            content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
            replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
            conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
            error_message AS ErrorMessage, metadata::text AS MetadataJson,
            created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
            version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
            FROM kb_documents
            WHERE user_id = @userId AND content_sha256 = @sha256
              AND status NOT IN ('deleted', 'replaced', 'failed', 'tampered')
            LIMIT 1
            """, new { userId, sha256 });
        // Returns null when the user has no active row with this hash.
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Returns only ready rows that are not superseded, newest first, up to limit rows (100 by
    /// default).
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeDocument>> ListReadyForSimilarityAsync(string userId, int limit = 100)
    {
        var rows = await _pg.ExecuteQueryAsync<KnowledgeDocument>(DatabaseName, """
            SELECT 
            id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
            stored_filename AS StoredFilename, stored_path AS StoredPath,
            content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
            content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
            replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
            conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
            error_message AS ErrorMessage, metadata::text AS MetadataJson,
            created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
            version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
            FROM kb_documents
            WHERE user_id = @userId AND status = 'ready' AND COALESCE(superseded, FALSE) = FALSE
            ORDER BY created_at DESC
            LIMIT @limit
            """, new { userId, limit });
        return rows.ToList();
    }

    /// <summary>
    /// Same filter as ListReadyForSimilarityAsync, plus training_eligible = TRUE.
    /// SoftDeleteDocumentAsync, MarkReplacedAsync and MarkNotSearchableAsync all clear that flag,
    /// so their documents drop out here.
    /// </summary>
    public async Task<IReadOnlyList<KnowledgeDocument>> ListReadyForTrainingAsync(string userId, int limit = 500)
    {
        var rows = await _pg.ExecuteQueryAsync<KnowledgeDocument>(DatabaseName, """
            SELECT 
            id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
            stored_filename AS StoredFilename, stored_path AS StoredPath,
            content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
            content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
            replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
            conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
            error_message AS ErrorMessage, metadata::text AS MetadataJson,
            created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
            version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
            FROM kb_documents
            WHERE user_id = @userId
              AND status = 'ready'
              AND training_eligible = TRUE
              AND COALESCE(superseded, FALSE) = FALSE
            ORDER BY created_at DESC
            LIMIT @limit
            """, new { userId, limit });
        return rows.ToList();
    }

    /// <summary>
    /// Builds a plain-text sample by joining chunk contents in chunk_index order, one line per
    /// chunk. The result is cut to maxChars.
    /// </summary>
    public async Task<string> GetDocumentTextSampleAsync(Guid documentId, int maxChars = 100_000)
    {
        // Reads at most the first 80 chunks, whatever maxChars is, so a long document's sample can
        // end before maxChars.
        var chunks = await _pg.ExecuteQueryAsync<string>(DatabaseName, """
            SELECT content FROM kb_chunks
            WHERE document_id = @documentId
            ORDER BY chunk_index
            LIMIT 80
            """, new { documentId });
        var sb = new StringBuilder();
        foreach (var c in chunks)
        {
            // Empty or null chunk contents are skipped, so they add no blank lines.
            if (string.IsNullOrEmpty(c)) continue;
            sb.AppendLine(c);
            // Stops once the limit is reached. The last chunk may overshoot the limit, which the
            // return below trims off.
            if (sb.Length >= maxChars) break;
        }
        // Example with maxChars 100 and two 60-character chunks on a platform where the newline is
        // "\n": the length goes 61, then 122. The loop breaks and the first 100 characters are
        // returned. With maxChars 0, the first chunk is appended and an empty string is returned.
        return sb.Length > maxChars ? sb.ToString(0, maxChars) : sb.ToString();
    }

    /// <summary>
    /// Columns are filled from doc's properties by name. MetadataJson is cast to JSONB, so it must
    /// be valid JSON text. A row with a status outside the excluded list is rejected by the unique
    /// index if the same user already has such a row with this hash.
    /// </summary>
    public async Task InsertDocumentAsync(KnowledgeDocument doc)
    {
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            INSERT INTO kb_documents (
                id, user_id, original_filename, stored_filename, stored_path, content_sha256,
                byte_size, extension, content_type, status, training_eligible,
                replaces_document_id, similarity_score, conflict_peer_document_id,
                chunk_count, error_message, metadata, created_at, updated_at, last_indexed_at,
                version_group_id, superseded
            ) VALUES (
                @Id, @UserId, @OriginalFilename, @StoredFilename, @StoredPath, @ContentSha256,
                @ByteSize, @Extension, @ContentType, @Status, @TrainingEligible,
                @ReplacesDocumentId, @SimilarityScore, @ConflictPeerDocumentId,
                @ChunkCount, @ErrorMessage, CAST(@MetadataJson AS JSONB), @CreatedAt, @UpdatedAt, @LastIndexedAt,
                @VersionGroupId, @Superseded
            )
            """, doc);
    }

    /// <summary>
    /// Sets UpdatedAt on the passed object before writing, so the caller's instance reflects the
    /// stored value. Every column except id, user_id and created_at is overwritten. Metadata is
    /// replaced wholesale with doc's copy, so keys merged into the row after doc was loaded are
    /// lost.
    /// </summary>
    public async Task UpdateDocumentAsync(KnowledgeDocument doc)
    {
        doc.UpdatedAt = DateTime.UtcNow;
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_documents SET
                original_filename = @OriginalFilename,
                stored_filename = @StoredFilename,
                stored_path = @StoredPath,
                content_sha256 = @ContentSha256,
                byte_size = @ByteSize,
                extension = @Extension,
                content_type = @ContentType,
                status = @Status,
                training_eligible = @TrainingEligible,
                replaces_document_id = @ReplacesDocumentId,
                similarity_score = @SimilarityScore,
                conflict_peer_document_id = @ConflictPeerDocumentId,
                chunk_count = @ChunkCount,
                error_message = @ErrorMessage,
                metadata = CAST(@MetadataJson AS JSONB),
                updated_at = @UpdatedAt,
                last_indexed_at = @LastIndexedAt,
                version_group_id = @VersionGroupId,
                superseded = @Superseded
            WHERE id = @Id
            """, doc);
    }

    /// <summary>
    /// Merges the top-level keys of a JSON object into the stored metadata, so the background
    /// queues write only their own keys and keep what other writers stored meanwhile.
    /// </summary>
    public async Task MergeMetadataAsync(Guid documentId, string metadataJson)
    {
        // The jsonb || operator replaces only the top-level keys present in the argument. Nested
        // values are replaced, not merged: {"tags":["a"],"x":1} merged with {"x":2} becomes
        // {"tags":["a"],"x":2}. COALESCE lets the merge work when metadata is NULL. The timestamp
        // comes from the client clock in UTC, unlike the NOW() used by the status methods.
        await _pg.ExecuteNonQueryAsync(DatabaseName,
            "UPDATE kb_documents SET metadata = COALESCE(metadata, '{}'::jsonb) || CAST(@metadataJson AS JSONB), updated_at = @updatedAt WHERE id = @documentId",
            new { documentId, metadataJson, updatedAt = DateTime.UtcNow });
    }

    /// <summary>
    /// Inserts one row per chunk in list order, with no batching. An empty list issues no
    /// statements. If one insert fails, the rows already inserted stay. The parent document row
    /// must already exist because of the foreign key.
    /// </summary>
    public async Task InsertChunksAsync(IReadOnlyList<KnowledgeChunk> chunks)
    {
        foreach (var c in chunks)
        {
            await _pg.ExecuteNonQueryAsync(DatabaseName, """
                INSERT INTO kb_chunks (id, document_id, user_id, chunk_index, locator, content, content_hash, token_estimate, embedding_model, created_at)
                VALUES (@Id, @DocumentId, @UserId, @ChunkIndex, CAST(@LocatorJson AS JSONB), @Content, @ContentHash, @TokenEstimate, @EmbeddingModel, @CreatedAt)
                """, c);
        }
    }

    public async Task DeleteChunksForDocumentAsync(Guid documentId)
    {
        // Removes chunks only. The document row and its chunk_count are left unchanged.
        await _pg.ExecuteNonQueryAsync(DatabaseName, "DELETE FROM kb_chunks WHERE document_id = @documentId", new { documentId });
    }

    public async Task SoftDeleteDocumentAsync(Guid documentId)
    {
        // Keeps the row but moves it into an excluded status. This frees the user/hash slot in the
        // unique index and hides the row from QueryAsync and the ready-only queries.
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_documents SET status = 'deleted', training_eligible = FALSE, updated_at = NOW()
            WHERE id = @documentId
            """, new { documentId });
        // Chunks are removed explicitly because the cascade fires only when the row is physically
        // deleted.
        await DeleteChunksForDocumentAsync(documentId);
    }

    public async Task MarkReplacedAsync(Guid documentId)
    {
        // Also sets superseded so queries that filter on it drop the row. The replaced status also
        // frees the user/hash slot and hides the row from QueryAsync.
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_documents SET status = 'replaced', training_eligible = FALSE, superseded = TRUE, updated_at = NOW()
            WHERE id = @documentId
            """, new { documentId });
        await DeleteChunksForDocumentAsync(documentId);
    }

    public async Task MarkNotSearchableAsync(Guid documentId)
    {
        // Status is left unchanged, so the document still appears in QueryAsync listings. The
        // searchable:false key is what SearchAsync filters on. Because the chunks are also deleted
        // below, the document can no longer produce search hits in any case.
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_documents SET training_eligible = FALSE, updated_at = NOW(),
                metadata = COALESCE(metadata, '{}'::jsonb) || '{"searchable":false}'::jsonb
            WHERE id = @documentId
            """, new { documentId });
        await DeleteChunksForDocumentAsync(documentId);
    }

    public async Task<KnowledgeDocument?> GetByIdAsync(Guid id)
    {
        // Returns the row in any status, including deleted and replaced, or null when the id is
        // unknown.
        var rows = await _pg.ExecuteQueryAsync<KnowledgeDocument>(DatabaseName, """
            SELECT 
            id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
            stored_filename AS StoredFilename, stored_path AS StoredPath,
            content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
            content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
            replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
            conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
            error_message AS ErrorMessage, metadata::text AS MetadataJson,
            created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
            version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
            FROM kb_documents WHERE id = @id
            """, new { id });
        return rows.FirstOrDefault();
    }

    public async Task<IReadOnlyList<KnowledgeChunk>> GetChunksForDocumentAsync(Guid documentId)
    {
        // Returns chunks in document order. An unknown document id yields an empty list.
        var rows = await _pg.ExecuteQueryAsync<KnowledgeChunk>(DatabaseName, """
            SELECT id AS Id, document_id AS DocumentId, user_id AS UserId, chunk_index AS ChunkIndex,
                   locator::text AS LocatorJson, content AS Content, content_hash AS ContentHash,
                   token_estimate AS TokenEstimate, embedding_model AS EmbeddingModel, created_at AS CreatedAt
            FROM kb_chunks
            WHERE document_id = @documentId
            ORDER BY chunk_index
            """, new { documentId });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<KnowledgeChunk>> GetChunksByIdsAsync(IEnumerable<Guid> ids)
    {
        // Duplicate ids are removed first. With no ids the method returns before querying, since
        // an empty IN () list is not valid SQL.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return Array.Empty<KnowledgeChunk>();
        var p = new DynamicParameters();
        var sb = new StringBuilder();
        // Builds one named parameter per id. Three ids with one duplicate give the list
        // "@Id0,@Id1" and two parameters. Only the generated names enter the SQL text; the values
        // travel as parameters.
        for (var i = 0; i < list.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var name = $"Id{i}";
            sb.Append('@').Append(name);
            p.Add(name, list[i]);
        }

        var rows = await _pg.ExecuteQueryAsync<KnowledgeChunk>(DatabaseName, $"""
            SELECT id AS Id, document_id AS DocumentId, user_id AS UserId, chunk_index AS ChunkIndex,
                   locator::text AS LocatorJson, content AS Content, content_hash AS ContentHash,
                   token_estimate AS TokenEstimate, embedding_model AS EmbeddingModel, created_at AS CreatedAt
            FROM kb_chunks
            WHERE id IN ({sb})
            """, p);
        // Ids with no chunk are simply absent. The SQL sets no ORDER BY, so the result order does
        // not follow the input order.
        return rows.ToList();
    }

    public async Task UpdateChunkEmbeddingModelAsync(Guid chunkId, string modelId)
    {
        // Affects at most one row. An unknown chunk id updates nothing and raises no error.
        await _pg.ExecuteNonQueryAsync(DatabaseName,
            "UPDATE kb_chunks SET embedding_model = @modelId WHERE id = @chunkId",
            new { chunkId, modelId });
    }

    public async Task<IReadOnlyList<Guid>> ListReadyDocumentIdsAsync(string userId)
    {
        // Unlike the other ready-only queries, this one does not exclude superseded rows.
        var rows = await _pg.ExecuteQueryAsync<Guid>(DatabaseName, """
            SELECT id FROM kb_documents
            WHERE user_id = @userId AND status = 'ready'
            ORDER BY created_at DESC
            """, new { userId });
        return rows.ToList();
    }

    public async Task<KnowledgePagedResult> QueryAsync(KnowledgeListQuery query)
    {
        // Page numbers below 1 become 1. Page sizes other than 10, 20 or 50 fall back to 10.
        // Example: page 3 with size 20 gives offset 40; page 0 with size 30 gives page 1, size 10,
        // offset 0.
        var page = Math.Max(1, query.Page);
        var pageSize = query.PageSize is 10 or 20 or 50 ? query.PageSize : 10;
        var offset = (page - 1) * pageSize;

        // Only deleted and replaced rows are hidden, so failed and tampered documents still appear
        // in the list.
        var where = new StringBuilder("WHERE user_id = @UserId AND status NOT IN ('deleted', 'replaced')");
        var dp = new DynamicParameters();
        dp.Add("UserId", query.UserId);
        dp.Add("Limit", pageSize);
        dp.Add("Offset", offset);

        if (!string.IsNullOrWhiteSpace(query.FilenameKeyword))
        {
            where.Append(" AND original_filename ILIKE @Keyword");
            // The keyword is wrapped in % so it matches anywhere in the filename,
            // case-insensitively.
            dp.Add("Keyword", $"%{query.FilenameKeyword.Trim()}%");
        }

        if (query.Extensions is { Count: > 0 })
        {
            // Extensions are lowercased and given a leading dot, then deduplicated: "PDF" and
            // ".pdf" both become ".pdf". The filter therefore only matches stored extensions kept
            // in that form.
            var exts = query.Extensions
                .Select(e => e.StartsWith('.') ? e.ToLowerInvariant() : "." + e.ToLowerInvariant())
                .Distinct()
                .ToList();
            where.Append(" AND (");
            for (var i = 0; i < exts.Count; i++)
            {
                if (i > 0) where.Append(" OR ");
                var name = $"Ext{i}";
                where.Append($"extension = @{name}");
                // One parameter per extension, joined with OR inside one parenthesised group, so
                // the group still combines with the other filters by AND.
                dp.Add(name, exts[i]);
            }
            where.Append(')');
        }

        // 标签筛选：metadata->'tags' 是 JSON 数组，用 jsonb_array_elements_text 展开做 ILIKE 匹配。
        if (!string.IsNullOrWhiteSpace(query.Tag))
        {
            where.Append(" AND EXISTS (SELECT 1 FROM jsonb_array_elements_text(COALESCE(metadata->'tags','[]'::jsonb)) t WHERE t ILIKE @Tag)");
            // No % is added, so a tag must equal a stored tag apart from letter case.
            dp.Add("Tag", query.Tag.Trim());
        }

        // The count uses the same filter and parameter set as the page query. It ignores Limit and
        // Offset, so TotalCount covers all pages.
        var countSql = $"SELECT COUNT(1) FROM kb_documents {where}";
        var total = await _pg.ExecuteScalarAsync<int>(DatabaseName, countSql, dp);

        var listSql = $"""
            SELECT id AS Id, original_filename AS OriginalFilename, extension AS Extension,
                   content_type AS ContentType, status AS Status, byte_size AS ByteSize,
                   created_at AS CreatedAt, chunk_count AS ChunkCount,
                   error_message AS ErrorMessage, metadata::text AS MetadataJson
            FROM kb_documents
            {where}
            ORDER BY created_at DESC
            LIMIT @Limit OFFSET @Offset
            """;
        // Only list-level columns are selected; storage paths and hashes are not loaded for list
        // items.
        var items = (await _pg.ExecuteQueryAsync<KnowledgeDocumentListItem>(DatabaseName, listSql, dp)).ToList();
        foreach (var item in items)
        {
            // Tags are parsed from each item's metadata text and formatted here rather than in
            // SQL.
            var tags = KnowledgeTags.ReadTags(item.MetadataJson);
            item.TagsDisplay = KnowledgeTags.FormatDisplay(tags);
        }

        return new KnowledgePagedResult
        {
            Items = items,
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>将历史 <c>local</c> 用户数据迁移到真实 app_users.id（旧版本固定 user_id 会看不到曾上传的文档）。</summary>
    public async Task MigrateLegacyLocalUserAsync(string realUserId)
    {
        // Returns without writing when the target is blank or is "local" itself. The comparison is
        // ordinal, so a differently cased "Local" still runs the updates.
        if (string.IsNullOrWhiteSpace(realUserId) || string.Equals(realUserId, "local", StringComparison.Ordinal))
            return;

        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_documents SET user_id = @realUserId, updated_at = NOW()
            WHERE user_id = 'local'
            """, new { realUserId });
        // Chunk rows carry their own user_id, so they are moved as well. This keeps user filters
        // on kb_chunks consistent with the documents.
        await _pg.ExecuteNonQueryAsync(DatabaseName, """
            UPDATE kb_chunks SET user_id = @realUserId
            WHERE user_id = 'local'
            """, new { realUserId });
    }

    /// <summary>拉取该用户所有 ready 文档（不算内容检索）——给前置知识库判定喂候选池用，让判定看到文件名而非只看切片命中。</summary>
    public async Task<IReadOnlyList<KnowledgeDocument>> ListReadyForRoutingAsync(string userId, int maxCount = 40)
    {
        // A non-positive maxCount falls back to 40, and the result is clamped to 1..80. For
        // example, 0 gives 40, 100 gives 80, and 5 gives 5.
        var limit = Math.Clamp(maxCount <= 0 ? 40 : maxCount, 1, 80);
        var rows = await _pg.ExecuteQueryAsync<KnowledgeDocument>(DatabaseName, """
            SELECT 
            id AS Id, user_id AS UserId, original_filename AS OriginalFilename,
            stored_filename AS StoredFilename, stored_path AS StoredPath,
            content_sha256 AS ContentSha256, byte_size AS ByteSize, extension AS Extension,
            content_type AS ContentType, status AS Status, training_eligible AS TrainingEligible,
            replaces_document_id AS ReplacesDocumentId, similarity_score AS SimilarityScore,
            conflict_peer_document_id AS ConflictPeerDocumentId, chunk_count AS ChunkCount,
            error_message AS ErrorMessage, metadata::text AS MetadataJson,
            created_at AS CreatedAt, updated_at AS UpdatedAt, last_indexed_at AS LastIndexedAt,
            version_group_id AS VersionGroupId, COALESCE(superseded, FALSE) AS Superseded
            FROM kb_documents
            WHERE user_id = @userId AND status = 'ready' AND COALESCE(superseded, FALSE) = FALSE
            ORDER BY created_at DESC
            LIMIT @limit
            """, new { userId, limit });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<KnowledgeSearchHit>> SearchAsync(KnowledgeSearchQuery query)
    {
        // The hit limit defaults to 8 when MaxCount is zero or negative, and is clamped to 1..20.
        var max = Math.Clamp(query.MaxCount <= 0 ? 8 : query.MaxCount, 1, 20);
        var rawQ = (query.Query ?? "").Trim();
        var kw = (query.FilenameKeyword ?? "").Trim();

        var terms = ExtractSearchTerms(rawQ);
        // The filename keyword is appended as an extra term. Like the other terms, it is matched
        // against filename, content and metadata, not against the filename alone.
        if (!string.IsNullOrEmpty(kw)) terms.Add(kw);

        var p = new DynamicParameters();
        p.Add("UserId", query.UserId);
        p.Add("Limit", max);

        // These filters always apply, whether or not any term matches.
        var where = new StringBuilder("WHERE d.user_id = @UserId AND d.status = 'ready' AND COALESCE(d.superseded, FALSE) = FALSE");
        if (query.DocumentIds is { Count: > 0 })
        {
            where.Append(" AND d.id = ANY(@DocumentIds)");
            // A non-empty DocumentIds list takes precedence, and DocumentId is then ignored. The
            // array is passed as one parameter for ANY.
            p.Add("DocumentIds", query.DocumentIds.ToArray());
        }
        else if (query.DocumentId is { } did)
        {
            where.Append(" AND d.id = @DocumentId");
            p.Add("DocumentId", did);
        }

        if (query.ImportedAfter is { } importedAfter)
        {
            where.Append(" AND d.created_at >= @ImportedAfter");
            // A date of unspecified kind is taken as already UTC. A local or UTC date is converted
            // to UTC before comparing with created_at.
            p.Add("ImportedAfter", importedAfter.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(importedAfter, DateTimeKind.Utc) : importedAfter.ToUniversalTime());
        }

        // OR 逻辑：任意一个标签命中即返回（每个标签之间用 OR 连接）
        if (query.Tags is { Count: > 0 })
        {
            where.Append(" AND (");
            for (var i = 0; i < query.Tags.Count; i++)
            {
                if (i > 0) where.Append(" OR ");
                var pname = $"Tag{i}";
                where.Append($"EXISTS (SELECT 1 FROM jsonb_array_elements_text(COALESCE(d.metadata->'tags','[]'::jsonb)) t WHERE t ILIKE @{pname})");
                // Each tag gets its own parameter, Tag0, Tag1 and so on, matched
                // case-insensitively without wildcards.
                p.Add(pname, query.Tags[i].Trim());
            }
            where.Append(')');
        }

        // 软删除过滤：用户可选择性地从检索中移除（searchable=false 表示不参与检索/推理）
        where.Append(" AND COALESCE((d.metadata->>'searchable')::boolean, TRUE) = TRUE");
        // Snapshot of the filters before term matching is added. The fallback query below reuses
        // it unchanged.
        var filters = where.ToString();

        if (terms.Count > 0)
        {
            where.Append(" AND (");
            // Terms are joined with OR, so one term matching the filename, a chunk's content or
            // the document's metadata text selects that chunk. With a filename match, every chunk
            // of that document qualifies.
            for (var i = 0; i < terms.Count; i++)
            {
                if (i > 0) where.Append(" OR ");
                var pname = $"T{i}";
                where.Append($"(d.original_filename ILIKE @{pname} OR c.content ILIKE @{pname} OR d.metadata::text ILIKE @{pname})");
                p.Add(pname, $"%{terms[i]}%");
            }
            where.Append(')');
        }
        else
        {
            where.Append(" AND TRUE");
        }

        // Every hit gets the constant score 1.0; no relevance ranking is computed. Order is newest
        // document first, then chunk index, so the limit can be used up by chunks of a single
        // document.
        var sql = $"""
            SELECT d.id AS DocumentId,
                   c.id AS ChunkId,
                   d.original_filename AS OriginalFilename,
                   d.extension AS Extension,
                   c.chunk_index AS ChunkIndex,
                   c.content AS Content,
                   1.0 AS Score,
                   c.locator::text AS LocatorJson,
                   d.metadata::text AS MetadataJson
            FROM kb_chunks c
            JOIN kb_documents d ON d.id = c.document_id
            {where}
            ORDER BY d.created_at DESC, c.chunk_index ASC
            LIMIT @Limit
            """;

        var rows = await _pg.ExecuteQueryAsync<SearchHitRow>(DatabaseName, sql, p);
        // The rows are mapped into hits, with tags and page number derived from the JSON columns.
        var list = rows.ToList().Select(MapHit).ToList();

        // When terms match nothing, this falls back to the newest chunks that pass the same user,
        // status, document, date, tag and searchable filters, with score 0.5; with no terms the
        // main query has already returned those chunks with score 1.0.
        if (list.Count == 0 && terms.Count > 0)
        {
            // The parameter set still holds the T parameters, which this SQL does not reference.
            // Only the filters snapshot is used.
            rows = await _pg.ExecuteQueryAsync<SearchHitRow>(DatabaseName, $"""
                SELECT d.id AS DocumentId,
                       c.id AS ChunkId,
                       d.original_filename AS OriginalFilename,
                       d.extension AS Extension,
                       c.chunk_index AS ChunkIndex,
                       c.content AS Content,
                       0.5 AS Score,
                       c.locator::text AS LocatorJson,
                       d.metadata::text AS MetadataJson
                FROM kb_chunks c
                JOIN kb_documents d ON d.id = c.document_id
                {filters}
                ORDER BY d.created_at DESC, c.chunk_index ASC
                LIMIT @Limit
                """, p);
            list = rows.ToList().Select(MapHit).ToList();
        }

        return list;
    }

    /// <summary>
    /// Converts a raw row into a hit, adding tags parsed from the document metadata and a page
    /// number read from the chunk locator.
    /// </summary>
    private static KnowledgeSearchHit MapHit(SearchHitRow r) => new()
    {
        DocumentId = r.DocumentId,
        ChunkId = r.ChunkId,
        OriginalFilename = r.OriginalFilename,
        Extension = r.Extension,
        ChunkIndex = r.ChunkIndex,
        Content = r.Content,
        Score = r.Score,
        LocatorJson = r.LocatorJson,
        Tags = KnowledgeTags.ReadTags(r.MetadataJson),
        Page = TryReadPage(r.LocatorJson)
    };

    /// <summary>从切片定位信息（如 {"page":4}）读出页码；读不到时返回 null。</summary>
    public static int? TryReadPage(string? locatorJson)
    {
        // Returns null for blank input, invalid JSON, a missing "page" key, or a value that is not
        // a 32-bit integer, such as "4" as a string or 4.5.
        if (string.IsNullOrWhiteSpace(locatorJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(locatorJson);
            // A root that is not a JSON object makes TryGetProperty throw. The catch below turns
            // that into null as well.
            if (doc.RootElement.TryGetProperty("page", out var p) && p.TryGetInt32(out var n))
                return n;
        }
        catch { /* 忽略坏 JSON */ }
        return null;
    }

    /// <summary>从自然语言问句提取检索关键词（中文回退 LIKE 依赖精确子串）。</summary>
    private static List<string> ExtractSearchTerms(string query)
    {
        // Builds up to 8 search terms. The trimmed question comes first when it is 2 to 24
        // characters long, then listed keywords found in it, then word-like tokens. Example:
        // "project 2024 resume?" becomes the core "project 2024 resume". This yields "resume" from
        // the keyword list, then "project" and "2024" from the token pattern ("resume" is skipped
        // as a duplicate). The core is then inserted in front: ["project 2024 resume", "resume",
        // "project", "2024"].
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(query))
            return terms;

        // Removes one trailing run of the listed suffixes, including full-width and ASCII question
        // marks. Letter case is ignored.
        var core = Regex.Replace(
            query.Trim(),
            "(是什么|是谁|怎么样|如何|吗|呢|？|\\?)+$",
            "",
            RegexOptions.IgnoreCase).Trim();
        // If the query consisted only of suffixes, the trimmed original query is used instead of
        // an empty core.
        if (string.IsNullOrWhiteSpace(core))
            core = query.Trim();

        foreach (var kw in new[] { "简历", "resume", "cv", "文档", "资料", "知识库", "合同", "方案", "报告" })
        {
            // This is a substring test, so a short keyword such as "cv" is added whenever those
            // letters occur anywhere in the core.
            if (core.Contains(kw, StringComparison.OrdinalIgnoreCase) && !terms.Contains(kw))
                terms.Add(kw);
        }

        // Matches runs of 3 or more Latin letters, runs of 4 or more digits, and runs of 2 to 12
        // characters from the CJK Unified Ideographs block.
        foreach (Match m in Regex.Matches(core, @"[A-Za-z]{3,}|\d{4,}|[\u4e00-\u9fff]{2,12}"))
        {
            var t = m.Value.Trim();
            // Tokens already present are skipped, ignoring case, and so are exact stop words.
            if (t.Length < 2 || IsStopTerm(t) || terms.Contains(t, StringComparer.OrdinalIgnoreCase))
                continue;
            terms.Add(t);
        }

        if (!string.IsNullOrWhiteSpace(core) && !terms.Contains(core, StringComparer.OrdinalIgnoreCase))
        {
            var cn = core.Length;
            // The whole core is added only when it is 2 to 24 characters long. It goes to the
            // front so it appears as T0 in the SQL.
            if (cn >= 2 && cn <= 24)
                terms.Insert(0, core);
        }

        // Last resort: the first 32 characters of the original query, not the stripped core, are
        // used when nothing else was extracted.
        if (terms.Count == 0 && query.Length >= 2)
            terms.Add(query.Length > 32 ? query[..32] : query);

        return terms.Take(8).ToList();
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so only tokens spelled exactly like an entry are
    /// dropped.
    /// </summary>
    private static bool IsStopTerm(string t) => t is
        "帮我" or "分析" or "一下" or "下我" or "我的" or "看看" or "请你" or "是谁" or "什么" or "如何" or "是什么" or "怎么样" or
        "the" or "and" or "what" or "help" or "please" or "analyze";

    /// <summary>
    /// Dapper fills this class by matching the column aliases in the search SQL. Score comes from
    /// the constant in each query: 1.0 for matched hits and 0.5 for fallback hits.
    /// </summary>
    private sealed class SearchHitRow
    {
        public Guid DocumentId { get; set; }
        public Guid ChunkId { get; set; }
        public string OriginalFilename { get; set; } = "";
        public string Extension { get; set; } = "";
        public int ChunkIndex { get; set; }
        public string Content { get; set; } = "";
        public double Score { get; set; }
        public string? LocatorJson { get; set; }
        /// <summary>
        /// Read only to extract tags when the row is mapped to a hit.
        /// </summary>
        public string? MetadataJson { get; set; }
    }
}
