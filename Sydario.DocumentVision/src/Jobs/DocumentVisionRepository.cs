/*
 * Persists document-vision jobs, their per-page results and a per-page result cache in three
 * PostgreSQL tables, all in one fixed database. EnsureSchemaAsync creates them and has to run
 * before the other queries. A job is inserted once and then updated in place for status and
 * progress. Pages are upserted by job and page index, and cache entries are keyed by content hash,
 * page index and both engine version strings. Enums are stored as lower-case names and nested data
 * as camel-case JSON, and the Map methods reverse both, using defaults for unknown values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.PostgreSQL;

namespace Sydario.DocumentVision.Jobs;

/// <summary>
/// 引擎自建 PostgreSQL 表持久化（job + page），避免 Sydario.AILibrary 侵入。
/// </summary>
public sealed class DocumentVisionRepository
{
    /// <summary>
    /// Database name passed on every call to the PostgreSQL service; the jobs, pages and cache
    /// tables all live there.
    /// </summary>
    public const string DatabaseName = "sydario";

    private readonly IPostgreSQLService _pg;
    /// <summary>
    /// Shared by the page JSON columns and the cache payload, so writes and reads use the same
    /// camel-case property names; changing the policy would stop JSON already stored from mapping
    /// back onto the models.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public DocumentVisionRepository(IPostgreSQLService pg)
    {
        _pg = pg;
    }

    /// <summary>
    /// Can run repeatedly, since every table and index uses IF NOT EXISTS. An existing table is
    /// left exactly as it is, even if its columns differ from this definition.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        // Deleting a job cascades to its page rows. UNIQUE(job_id, page_index) is the conflict
        // target UpsertPageAsync relies on. The cache table has no link to jobs, so entries
        // outlive job deletion and are shared by any files with the same hash.
        await _pg.ExecuteNonQueryAsync(DatabaseName, @"
CREATE TABLE IF NOT EXISTS document_vision_jobs (
    id UUID PRIMARY KEY,
    status TEXT NOT NULL,
    source_kind TEXT NOT NULL,
    filename TEXT NOT NULL,
    source_path TEXT,
    content_sha256 TEXT NOT NULL,
    user_id TEXT,
    progress DOUBLE PRECISION NOT NULL DEFAULT 0,
    progress_message TEXT,
    error_message TEXT,
    page_count INT NOT NULL DEFAULT 0,
    allow_ocr BOOLEAN NOT NULL DEFAULT TRUE,
    enable_structure BOOLEAN NOT NULL DEFAULT TRUE,
    auto_vision_on_figures BOOLEAN NOT NULL DEFAULT FALSE,
    dpi INT NOT NULL DEFAULT 300,
    pages_filter_json TEXT,
    engine_ocr TEXT,
    engine_structure TEXT,
    engine_vision TEXT,
    duration_ms BIGINT,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    updated_at TIMESTAMPTZ NOT NULL DEFAULT NOW()
);
CREATE INDEX IF NOT EXISTS idx_dv_jobs_created ON document_vision_jobs(created_at DESC);
CREATE INDEX IF NOT EXISTS idx_dv_jobs_sha ON document_vision_jobs(content_sha256);

CREATE TABLE IF NOT EXISTS document_vision_pages (
    id UUID PRIMARY KEY,
    job_id UUID NOT NULL REFERENCES document_vision_jobs(id) ON DELETE CASCADE,
    page_index INT NOT NULL,
    extraction_mode TEXT NOT NULL,
    needs_ocr BOOLEAN NOT NULL DEFAULT FALSE,
    text TEXT NOT NULL DEFAULT '',
    blocks_json TEXT NOT NULL DEFAULT '[]',
    structure_json TEXT,
    needs_vision BOOLEAN NOT NULL DEFAULT FALSE,
    vision_summary TEXT,
    vision_regions_json TEXT NOT NULL DEFAULT '[]',
    mean_confidence DOUBLE PRECISION,
    duration_ms BIGINT,
    from_cache BOOLEAN NOT NULL DEFAULT FALSE,
    UNIQUE(job_id, page_index)
);
CREATE INDEX IF NOT EXISTS idx_dv_pages_job ON document_vision_pages(job_id, page_index);

CREATE TABLE IF NOT EXISTS document_vision_cache (
    content_sha256 TEXT NOT NULL,
    page_index INT NOT NULL,
    ocr_engine_version TEXT NOT NULL,
    structure_engine_version TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    created_at TIMESTAMPTZ NOT NULL DEFAULT NOW(),
    PRIMARY KEY (content_sha256, page_index, ocr_engine_version, structure_engine_version)
);
", null);
        await Task.CompletedTask;
        // The token is not handed to the database call, so cancellation is only observed after the
        // statements have finished.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Writes every column from the model. Status and SourceKind are stored as lower-case enum
    /// names, which MapJob parses back ignoring case. Both timestamps are converted to UTC DateTime
    /// before binding, and reusing an Id violates the primary key.
    /// </summary>
    public async Task InsertJobAsync(DocumentVisionJob job)
    {
        await _pg.ExecuteNonQueryAsync(DatabaseName, @"
INSERT INTO document_vision_jobs(
    id, status, source_kind, filename, source_path, content_sha256, user_id,
    progress, progress_message, error_message, page_count, allow_ocr, enable_structure,
    auto_vision_on_figures, dpi, pages_filter_json, engine_ocr, engine_structure, engine_vision,
    duration_ms, created_at, updated_at)
VALUES(
    @Id, @Status, @SourceKind, @Filename, @SourcePath, @ContentSha256, @UserId,
    @Progress, @ProgressMessage, @ErrorMessage, @PageCount, @AllowOcr, @EnableStructure,
    @AutoVisionOnFigures, @Dpi, @PagesFilterJson, @EngineOcr, @EngineStructure, @EngineVision,
    @DurationMs, @CreatedAt, @UpdatedAt)",
            new
            {
                job.Id,
                Status = job.Status.ToString().ToLowerInvariant(),
                SourceKind = job.SourceKind.ToString().ToLowerInvariant(),
                job.Filename,
                job.SourcePath,
                job.ContentSha256,
                job.UserId,
                job.Progress,
                job.ProgressMessage,
                job.ErrorMessage,
                job.PageCount,
                job.AllowOcr,
                job.EnableStructure,
                job.AutoVisionOnFigures,
                job.Dpi,
                job.PagesFilterJson,
                job.EngineOcr,
                job.EngineStructure,
                job.EngineVision,
                job.DurationMs,
                CreatedAt = job.CreatedAt.UtcDateTime,
                UpdatedAt = job.UpdatedAt.UtcDateTime
            });
    }

    /// <summary>
    /// Changes only the mutable columns; filename, source path, hash, user, options, dpi, page
    /// filter and created_at keep their inserted values. updated_at is stamped with the current UTC
    /// time, not taken from job.UpdatedAt. An Id with no row matches nothing and changes nothing.
    /// </summary>
    public async Task UpdateJobAsync(DocumentVisionJob job)
    {
        await _pg.ExecuteNonQueryAsync(DatabaseName, @"
UPDATE document_vision_jobs SET
    status=@Status, progress=@Progress, progress_message=@ProgressMessage, error_message=@ErrorMessage,
    page_count=@PageCount, engine_ocr=@EngineOcr, engine_structure=@EngineStructure, engine_vision=@EngineVision,
    duration_ms=@DurationMs, updated_at=@UpdatedAt
WHERE id=@Id",
            new
            {
                job.Id,
                Status = job.Status.ToString().ToLowerInvariant(),
                job.Progress,
                job.ProgressMessage,
                job.ErrorMessage,
                job.PageCount,
                job.EngineOcr,
                job.EngineStructure,
                job.EngineVision,
                job.DurationMs,
                UpdatedAt = DateTime.UtcNow
            });
    }

    /// <summary>
    /// Inserts the page, or overwrites the row already stored for the same job and page index, so
    /// re-running a page replaces its result instead of adding a second row.
    /// </summary>
    public async Task UpsertPageAsync(DocumentVisionPageResult page)
    {
        // A page without an Id gets a new one, written back onto the model before the statement
        // runs.
        var id = page.Id ?? Guid.NewGuid();
        page.Id = id;
        // ON CONFLICT leaves id and job_id untouched, so the stored id stays the one from the
        // first insert for that job and page, while every other column takes the new values.
        await _pg.ExecuteNonQueryAsync(DatabaseName, @"
INSERT INTO document_vision_pages(
    id, job_id, page_index, extraction_mode, needs_ocr, text, blocks_json, structure_json,
    needs_vision, vision_summary, vision_regions_json, mean_confidence, duration_ms, from_cache)
VALUES(
    @Id, @JobId, @PageIndex, @ExtractionMode, @NeedsOcr, @Text, @BlocksJson, @StructureJson,
    @NeedsVision, @VisionSummary, @VisionRegionsJson, @MeanConfidence, @DurationMs, @FromCache)
ON CONFLICT (job_id, page_index) DO UPDATE SET
    extraction_mode=EXCLUDED.extraction_mode,
    needs_ocr=EXCLUDED.needs_ocr,
    text=EXCLUDED.text,
    blocks_json=EXCLUDED.blocks_json,
    structure_json=EXCLUDED.structure_json,
    needs_vision=EXCLUDED.needs_vision,
    vision_summary=EXCLUDED.vision_summary,
    vision_regions_json=EXCLUDED.vision_regions_json,
    mean_confidence=EXCLUDED.mean_confidence,
    duration_ms=EXCLUDED.duration_ms,
    from_cache=EXCLUDED.from_cache",
            new
            {
                Id = id,
                page.JobId,
                page.PageIndex,
                ExtractionMode = page.ExtractionMode.ToString().ToLowerInvariant(),
                page.NeedsOcr,
                page.Text,
                BlocksJson = JsonSerializer.Serialize(page.Blocks, JsonOpts),
                StructureJson = page.Structure is null ? null : JsonSerializer.Serialize(page.Structure, JsonOpts),
                page.NeedsVision,
                page.VisionSummary,
                VisionRegionsJson = JsonSerializer.Serialize(page.VisionRegions, JsonOpts),
                page.MeanConfidence,
                page.DurationMs,
                page.FromCache
            });
    }

    /// <summary>
    /// Loads one job, then runs a second query for all its pages ordered by page index; returns
    /// null when no row has that id.
    /// </summary>
    public async Task<DocumentVisionJob?> GetJobAsync(Guid id)
    {
        var rows = await _pg.ExecuteQueryAsync<JobRow>(DatabaseName, @"
SELECT id AS Id, status AS Status, source_kind AS SourceKind, filename AS Filename,
       source_path AS SourcePath, content_sha256 AS ContentSha256, user_id AS UserId,
       progress AS Progress, progress_message AS ProgressMessage, error_message AS ErrorMessage,
       page_count AS PageCount, allow_ocr AS AllowOcr, enable_structure AS EnableStructure,
       auto_vision_on_figures AS AutoVisionOnFigures, dpi AS Dpi, pages_filter_json AS PagesFilterJson,
       engine_ocr AS EngineOcr, engine_structure AS EngineStructure, engine_vision AS EngineVision,
       duration_ms AS DurationMs, created_at AS CreatedAt, updated_at AS UpdatedAt
FROM document_vision_jobs WHERE id=@id",
            new { id });
        var row = rows.FirstOrDefault();
        if (row is null) return null;
        var job = MapJob(row);
        // Pages are attached only in this method; list queries return jobs without them.
        job.Pages = (await GetPagesAsync(id)).ToList();
        return job;
    }

    /// <summary>
    /// Returns jobs newest first by created_at, at most limit rows, so a limit of 0 gives an empty
    /// list. Pages are not loaded, so callers needing results use GetJobAsync per job.
    /// </summary>
    public async Task<IReadOnlyList<DocumentVisionJob>> ListRecentAsync(int limit)
    {
        var rows = await _pg.ExecuteQueryAsync<JobRow>(DatabaseName, @"
SELECT id AS Id, status AS Status, source_kind AS SourceKind, filename AS Filename,
       source_path AS SourcePath, content_sha256 AS ContentSha256, user_id AS UserId,
       progress AS Progress, progress_message AS ProgressMessage, error_message AS ErrorMessage,
       page_count AS PageCount, allow_ocr AS AllowOcr, enable_structure AS EnableStructure,
       auto_vision_on_figures AS AutoVisionOnFigures, dpi AS Dpi, pages_filter_json AS PagesFilterJson,
       engine_ocr AS EngineOcr, engine_structure AS EngineStructure, engine_vision AS EngineVision,
       duration_ms AS DurationMs, created_at AS CreatedAt, updated_at AS UpdatedAt
FROM document_vision_jobs
ORDER BY created_at DESC
LIMIT @limit",
            new { limit });
        // MapJob turns unknown status or source text into Failed or Pdf instead of throwing, so
        // one odd row does not break the listing.
        return rows.Select(MapJob).ToList();
    }

    /// <summary>
    /// Each column is aliased to the PageRow property of the same name, and rows come back in
    /// ascending page order.
    /// </summary>
    public async Task<IReadOnlyList<DocumentVisionPageResult>> GetPagesAsync(Guid jobId)
    {
        var rows = await _pg.ExecuteQueryAsync<PageRow>(DatabaseName, @"
SELECT id AS Id, job_id AS JobId, page_index AS PageIndex, extraction_mode AS ExtractionMode,
       needs_ocr AS NeedsOcr, text AS Text, blocks_json AS BlocksJson, structure_json AS StructureJson,
       needs_vision AS NeedsVision, vision_summary AS VisionSummary, vision_regions_json AS VisionRegionsJson,
       mean_confidence AS MeanConfidence, duration_ms AS DurationMs, from_cache AS FromCache
FROM document_vision_pages WHERE job_id=@jobId ORDER BY page_index",
            new { jobId });
        return rows.Select(MapPage).ToList();
    }

    /// <summary>
    /// Returns a cached page result only when hash, page index and both engine version strings all
    /// match exactly. A change in either version string is a miss, so output from an older engine
    /// is not reused.
    /// </summary>
    public async Task<DocumentVisionPageResult?> TryGetCacheAsync(string sha, int pageIndex, string ocrVer, string structureVer)
    {
        var rows = await _pg.ExecuteQueryAsync<CacheRow>(DatabaseName, @"
SELECT payload_json AS PayloadJson FROM document_vision_cache
WHERE content_sha256=@sha AND page_index=@pageIndex
  AND ocr_engine_version=@ocrVer AND structure_engine_version=@structureVer
LIMIT 1",
            new { sha, pageIndex, ocrVer, structureVer });
        var json = rows.FirstOrDefault()?.PayloadJson;
        // Covers both cases: no matching row, and a blank payload column.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Uses the same options as PutCacheAsync so property names line up; a payload holding the
        // JSON literal null also yields null.
        return JsonSerializer.Deserialize<DocumentVisionPageResult>(json, JsonOpts);
    }

    /// <summary>
    /// Stores the whole page result as JSON under the four-part key, overwriting any earlier
    /// payload for that key and resetting created_at to the time of the overwrite.
    /// </summary>
    public async Task PutCacheAsync(string sha, int pageIndex, string ocrVer, string structureVer, DocumentVisionPageResult page)
    {
        var json = JsonSerializer.Serialize(page, JsonOpts);
        await _pg.ExecuteNonQueryAsync(DatabaseName, @"
INSERT INTO document_vision_cache(content_sha256, page_index, ocr_engine_version, structure_engine_version, payload_json)
VALUES(@sha, @pageIndex, @ocrVer, @structureVer, @json)
ON CONFLICT (content_sha256, page_index, ocr_engine_version, structure_engine_version)
DO UPDATE SET payload_json=EXCLUDED.payload_json, created_at=NOW()",
            new { sha, pageIndex, ocrVer, structureVer, json });
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole; the result is the value kept
    /// in content_sha256 and used as the cache key.
    /// </summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        // Convert.ToHexString yields 64 upper-case characters for the 32-byte hash, and lowering
        // them keeps every stored hash in one case for exact text comparison in SQL.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Rebuilds a job from its row, ignoring case when parsing enums. A status that is no known
    /// name becomes Failed and an unknown source kind becomes Pdf. Null filename or hash become
    /// empty strings, and Pages is not set here.
    /// </summary>
    private static DocumentVisionJob MapJob(JobRow r) => new()
    {
        Id = r.Id,
        Status = Enum.TryParse<DocumentVisionJobStatus>(r.Status, true, out var s) ? s : DocumentVisionJobStatus.Failed,
        SourceKind = Enum.TryParse<DocumentSourceKind>(r.SourceKind, true, out var k) ? k : DocumentSourceKind.Pdf,
        Filename = r.Filename ?? "",
        SourcePath = r.SourcePath,
        ContentSha256 = r.ContentSha256 ?? "",
        UserId = r.UserId,
        Progress = r.Progress,
        ProgressMessage = r.ProgressMessage,
        ErrorMessage = r.ErrorMessage,
        PageCount = r.PageCount,
        AllowOcr = r.AllowOcr,
        EnableStructure = r.EnableStructure,
        AutoVisionOnFigures = r.AutoVisionOnFigures,
        Dpi = r.Dpi,
        PagesFilterJson = r.PagesFilterJson,
        EngineOcr = r.EngineOcr,
        EngineStructure = r.EngineStructure,
        EngineVision = r.EngineVision,
        DurationMs = r.DurationMs,
        CreatedAt = r.CreatedAt,
        UpdatedAt = r.UpdatedAt
    };

    /// <summary>
    /// Rebuilds a page from its row. An unknown extraction mode becomes NeedsOcr. Blank or
    /// JSON-null block and region columns become empty lists, and blank structure JSON becomes
    /// null. Malformed JSON throws a JsonException out of the read method.
    /// </summary>
    private static DocumentVisionPageResult MapPage(PageRow r) => new()
    {
        Id = r.Id,
        JobId = r.JobId,
        PageIndex = r.PageIndex,
        ExtractionMode = Enum.TryParse<PageExtractionMode>(r.ExtractionMode, true, out var mode) ? mode : PageExtractionMode.NeedsOcr,
        NeedsOcr = r.NeedsOcr,
        Text = r.Text ?? "",
        Blocks = string.IsNullOrWhiteSpace(r.BlocksJson)
            ? new List<OcrBlock>()
            : JsonSerializer.Deserialize<List<OcrBlock>>(r.BlocksJson, JsonOpts) ?? new List<OcrBlock>(),
        Structure = string.IsNullOrWhiteSpace(r.StructureJson)
            ? null
            : JsonSerializer.Deserialize<PageStructureResult>(r.StructureJson, JsonOpts),
        NeedsVision = r.NeedsVision,
        VisionSummary = r.VisionSummary,
        VisionRegions = string.IsNullOrWhiteSpace(r.VisionRegionsJson)
            ? new List<VisionRegionResult>()
            : JsonSerializer.Deserialize<List<VisionRegionResult>>(r.VisionRegionsJson, JsonOpts) ?? new List<VisionRegionResult>(),
        MeanConfidence = r.MeanConfidence,
        DurationMs = r.DurationMs,
        FromCache = r.FromCache
    };

    /// <summary>
    /// Flat target for the job query aliases; status and source kind stay as stored text until
    /// MapJob parses them.
    /// </summary>
    private sealed class JobRow
    {
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
        public string SourceKind { get; set; } = "";
        public string Filename { get; set; } = "";
        public string? SourcePath { get; set; }
        public string ContentSha256 { get; set; } = "";
        public string? UserId { get; set; }
        public double Progress { get; set; }
        public string? ProgressMessage { get; set; }
        public string? ErrorMessage { get; set; }
        public int PageCount { get; set; }
        public bool AllowOcr { get; set; }
        public bool EnableStructure { get; set; }
        public bool AutoVisionOnFigures { get; set; }
        public int Dpi { get; set; }
        public string? PagesFilterJson { get; set; }
        public string? EngineOcr { get; set; }
        public string? EngineStructure { get; set; }
        public string? EngineVision { get; set; }
        public long? DurationMs { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// Flat target for the page query aliases; the three JSON columns stay as raw strings until
    /// MapPage deserializes them.
    /// </summary>
    private sealed class PageRow
    {
        public Guid Id { get; set; }
        public Guid JobId { get; set; }
        public int PageIndex { get; set; }
        public string ExtractionMode { get; set; } = "";
        public bool NeedsOcr { get; set; }
        public string Text { get; set; } = "";
        /// <summary>
        /// The "[]" defaults match the column defaults in document_vision_pages.
        /// </summary>
        public string BlocksJson { get; set; } = "[]";
        public string? StructureJson { get; set; }
        public bool NeedsVision { get; set; }
        public string? VisionSummary { get; set; }
        public string VisionRegionsJson { get; set; } = "[]";
        public double? MeanConfidence { get; set; }
        public long? DurationMs { get; set; }
        public bool FromCache { get; set; }
    }

    /// <summary>
    /// Holds the single payload column that TryGetCacheAsync selects.
    /// </summary>
    private sealed class CacheRow
    {
        public string PayloadJson { get; set; } = "";
    }
}
