/*
 * Persists personal LoRA training state in PostgreSQL through IPostgreSQLService, always against
 * the database named "sydario". Datasets are upserted by name, training jobs are inserted and
 * later rewritten in place, and model artifacts are inserted, listed, looked up and toggled active
 * per user. Fields that have no column of their own go into a JSONB metadata column via
 * System.Text.Json, and MapArtifact and MapJob read them back through ParseMeta, so the serialized
 * property names double as the keys the mappers look for. Writes and GetArtifactAsync let database
 * errors propagate, while the listing, lookup and interrupted-job methods log a warning and return
 * an empty list, null or zero.
 */
using System.Data;
using System.Text.Json;
using Sydario.PostgreSQL;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 个人发布专用的 PostgreSQL 持久化（训练任务 + LoRA 产物）。
/// </summary>
public sealed class PersonalArtifactStore : IPersonalArtifactStore
{
    private readonly IPostgreSQLService _pg;
    private readonly IWslContainerdLogger _logger;

    public PersonalArtifactStore(IPostgreSQLService pg, IWslContainerdLogger logger)
    {
        _pg = pg;
        _logger = logger;
    }

    public async Task<Guid> EnsureDatasetAsync(Guid datasetId, string name, int sampleCount, CancellationToken ct = default)
    {
        // Upsert keyed on the name column: if a dataset with this name exists, its original id is
        // kept and only the sample count and timestamp change, so the stored id is read back and
        // returned.
        const string sql = @"
            INSERT INTO datasets (id, name, description, task_type, source, sample_count, created_at, updated_at)
            VALUES (@Id, @Name, @Description, 'chat', 'user_personal', @SampleCount, NOW(), NOW())
            ON CONFLICT (name) DO UPDATE SET sample_count = EXCLUDED.sample_count, updated_at = NOW();";
        await _pg.ExecuteNonQueryAsync("sydario", sql, new
        {
            Id = datasetId,
            Name = name,
            Description = "personal lora dataset",
            SampleCount = sampleCount
        });
        // Callers must use the returned id rather than the one they passed in: passing a fresh
        // Guid for a name that is already stored returns the earlier Guid, not the fresh one.
        return await _pg.ExecuteScalarAsync<Guid>("sydario", "SELECT id FROM datasets WHERE name = @Name", new { Name = name });
    }

    public async Task InsertJobAsync(PersonalTrainingJob job, Guid datasetId, CancellationToken ct = default)
    {
        // The literal job_type 'lora' is what FailInterruptedJobsAsync filters on, and the
        // metadata JSON holds the sample counts and engine mode, which MapJob reads back under the
        // same property names.
        const string sql = @"
            INSERT INTO training_jobs (
                id, dataset_id, base_model, job_type, status, created_at,
                user_id, product_name, parent_artifact_id, progress_pct, purpose, metadata)
            VALUES (
                @Id, @DatasetId, @BaseModel, 'lora', @Status, @CreatedAt,
                @UserId, @ProductName, @ParentArtifactId, @ProgressPct, @Purpose, CAST(@Metadata AS JSONB));";
        await _pg.ExecuteNonQueryAsync("sydario", sql, new
        {
            job.Id,
            DatasetId = datasetId,
            job.BaseModel,
            job.Status,
            job.CreatedAt,
            job.UserId,
            job.ProductName,
            job.ParentArtifactId,
            job.ProgressPct,
            job.Purpose,
            Metadata = JsonSerializer.Serialize(new { job.TrainSampleCount, job.ReplaySampleCount, job.EngineMode })
        });
    }

    public async Task UpdateJobAsync(PersonalTrainingJob job, CancellationToken ct = default)
    {
        // Every listed column is overwritten from the job, so a null field on the job clears the
        // stored value. The metadata object is replaced as a whole, which is why it repeats the
        // insert's counts and engine mode and adds LocalPath and OllamaModelName. dataset_id,
        // base_model, user_id and the other insert-only columns keep their values.
        const string sql = @"
            UPDATE training_jobs SET
                status = @Status,
                progress_pct = @ProgressPct,
                started_at = @StartedAt,
                completed_at = @CompletedAt,
                artifact_id = @ArtifactId,
                error_message = @ErrorMessage,
                metadata = CAST(@Metadata AS JSONB)
            WHERE id = @Id;";
        await _pg.ExecuteNonQueryAsync("sydario", sql, new
        {
            job.Id,
            job.Status,
            job.ProgressPct,
            job.StartedAt,
            job.CompletedAt,
            job.ArtifactId,
            job.ErrorMessage,
            Metadata = JsonSerializer.Serialize(new
            {
                job.TrainSampleCount,
                job.ReplaySampleCount,
                job.EngineMode,
                job.LocalPath,
                job.OllamaModelName
            })
        });
    }

    public async Task InsertArtifactAsync(PersonalModelArtifact artifact, Guid? datasetId, CancellationToken ct = default)
    {
        // artifact_type is fixed to 'lora', which ListArtifactsAsync, FindByOllamaModelNameAsync
        // and DeactivateOtherArtifactsAsync require in order to see the row. Inserting leaves the
        // is_active flags of the user's other artifacts as they are; that is handled by
        // SetActiveArtifactAsync.
        const string sql = @"
            INSERT INTO model_artifacts (
                id, name, version, artifact_type, base_model, task_type, dataset_id,
                created_at, is_active, metadata, user_id, ollama_model_name, parent_artifact_id, local_path)
            VALUES (
                @Id, @Name, @Version, 'lora', @BaseModel, 'chat', @DatasetId,
                @CreatedAt, @IsActive, CAST(@Metadata AS JSONB), @UserId, @OllamaModelName, @ParentArtifactId, @LocalPath);";
        await _pg.ExecuteNonQueryAsync("sydario", sql, new
        {
            artifact.Id,
            artifact.Name,
            artifact.Version,
            artifact.BaseModel,
            DatasetId = datasetId,
            artifact.CreatedAt,
            artifact.IsActive,
            Metadata = JsonSerializer.Serialize(new
            {
                artifact.SampleCount,
                artifact.EngineMode,
                artifact.Purpose
            }),
            artifact.UserId,
            artifact.OllamaModelName,
            artifact.ParentArtifactId,
            artifact.LocalPath
        });
    }

    public async Task DeactivateOtherArtifactsAsync(string userId, Guid keepId, CancellationToken ct = default)
    {
        // Clears is_active on the user's other LoRA artifacts but leaves keepId's own flag
        // untouched, so this alone does not make keepId active.
        const string sql = @"
            UPDATE model_artifacts SET is_active = false
            WHERE user_id = @UserId AND id <> @KeepId AND artifact_type = 'lora';";
        await _pg.ExecuteNonQueryAsync("sydario", sql, new { UserId = userId, KeepId = keepId });
    }

    public async Task<IReadOnlyList<PersonalModelArtifact>> ListArtifactsAsync(string userId, CancellationToken ct = default)
    {
        const string sql = @"
                SELECT id, user_id, name, version, base_model, ollama_model_name, local_path,
                       parent_artifact_id, is_active, created_at, metadata
                FROM model_artifacts
                WHERE user_id = @UserId AND artifact_type = 'lora'
                ORDER BY created_at DESC;";
        // A failing query or row mapping is logged and turned into an empty list, so a database
        // error looks the same to callers as a user with no artifacts.
        try
        {
            var rows = await _pg.ExecuteQueryAsync<dynamic>("sydario", sql, new { UserId = userId });
            return rows.Select(MapArtifact).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("列出个人模型失败: {Error}", ex.Message);
            return Array.Empty<PersonalModelArtifact>();
        }
    }

    public async Task<PersonalModelArtifact?> GetArtifactAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = @"
            SELECT id, user_id, name, version, base_model, ollama_model_name, local_path,
                   parent_artifact_id, is_active, created_at, metadata
            FROM model_artifacts WHERE id = @Id LIMIT 1;";
        // Unlike the listing methods, this has no try/catch and no user or artifact_type filter:
        // any row with this id is mapped, errors reach the caller, and no match gives null.
        var rows = await _pg.ExecuteQueryAsync<dynamic>("sydario", sql, new { Id = id });
        return rows.Select(MapArtifact).FirstOrDefault();
    }

    public async Task<PersonalModelArtifact?> FindByOllamaModelNameAsync(string ollamaModelName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ollamaModelName))
        {
            return null;
        }

        // Builds three candidates so a name matches with or without the ":latest" tag. For "
        // demo-lora:LATEST " the trimmed value is "demo-lora:LATEST" and stripLatest is
        // "demo-lora", so the query compares against those two and "demo-lora:latest". For
        // "demo-lora" the candidates are "demo-lora", "demo-lora:latest" and "demo-lora".
        var trimmed = ollamaModelName.Trim();
        var stripLatest = trimmed.EndsWith(":latest", StringComparison.OrdinalIgnoreCase)
            ? trimmed[..^":latest".Length]
            : trimmed;

        // Matching lowercases both sides and is not limited to one user, so if several artifacts
        // share a name, the newest by created_at wins.
        const string sql = @"
                SELECT id, user_id, name, version, base_model, ollama_model_name, local_path,
                       parent_artifact_id, is_active, created_at, metadata
                FROM model_artifacts
                WHERE artifact_type = 'lora'
                  AND ollama_model_name IS NOT NULL
                  AND (
                    lower(ollama_model_name) = lower(@Name)
                    OR lower(ollama_model_name) = lower(@NameLatest)
                    OR lower(ollama_model_name) = lower(@Base)
                  )
                ORDER BY created_at DESC
                LIMIT 1;";

        try
        {
            var rows = await _pg.ExecuteQueryAsync<dynamic>("sydario", sql, new
            {
                Name = trimmed,
                NameLatest = stripLatest + ":latest",
                Base = stripLatest
            });
            return rows.Select(MapArtifact).FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("按 Ollama 名查找个人产物失败: {Error}", ex.Message);
            return null;
        }
    }

    public async Task<IReadOnlyList<PersonalTrainingJob>> ListJobsAsync(string userId, int limit = 50, CancellationToken ct = default)
    {
        // Unlike FailInterruptedJobsAsync, this does not filter on job_type, so any job row for
        // the user can appear, newest first, with at most limit rows.
        const string sql = @"
                SELECT id, user_id, product_name, base_model, parent_artifact_id, artifact_id,
                       status, progress_pct, purpose, error_message, created_at, started_at, completed_at, metadata
                FROM training_jobs
                WHERE user_id = @UserId
                ORDER BY created_at DESC
                LIMIT @Limit;";
        try
        {
            var rows = await _pg.ExecuteQueryAsync<dynamic>("sydario", sql, new { UserId = userId, Limit = limit });
            return rows.Select(MapJob).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("列出个人训练任务失败: {Error}", ex.Message);
            return Array.Empty<PersonalTrainingJob>();
        }
    }

    public async Task SetActiveArtifactAsync(Guid artifactId, string userId, bool active, CancellationToken ct = default)
    {
        // When activating, the user's other LoRA artifacts are cleared first, so at most one stays
        // active once both statements have run; deactivating touches only this row. Because of the
        // user_id condition, an artifactId that userId does not own is left unchanged, though the
        // deactivation step still runs for userId.
        if (active)
        {
            await DeactivateOtherArtifactsAsync(userId, artifactId, ct);
        }
        await _pg.ExecuteNonQueryAsync("sydario",
            "UPDATE model_artifacts SET is_active = @Active WHERE id = @Id AND user_id = @UserId;",
            new { Id = artifactId, UserId = userId, Active = active });
    }

    public async Task<int> FailInterruptedJobsAsync(string reason, CancellationToken ct = default)
    {
        // Fails every pending or running LoRA job for all users at once, stamping the reason and
        // the current time. The result is the count ExecuteNonQueryAsync reports, or 0 when the
        // update throws.
        const string sql = @"
                UPDATE training_jobs
                SET status = 'failed',
                    error_message = @Reason,
                    completed_at = NOW()
                WHERE job_type = 'lora'
                  AND status IN ('pending', 'running');";
        try
        {
            var rows = await _pg.ExecuteNonQueryAsync("sydario", sql, new { Reason = reason });
            return rows;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("标记中断的个人训练任务失败: {Error}", ex.Message);
            return 0;
        }
    }

    private static PersonalModelArtifact MapArtifact(dynamic r)
    {
        // Metadata keys must match the names InsertArtifactAsync serializes. A missing key falls
        // back to 0, an empty string or null, but a present value of the wrong JSON kind makes
        // GetInt32 or GetString throw.
        var meta = ParseMeta(r.metadata)!;
        // Null text columns become empty strings, except OllamaModelName and LocalPath, which stay
        // null. The as Guid? cast yields null for a missing parent id, and comparing is_active to
        // true turns a null flag into false.
        return new PersonalModelArtifact
        {
            Id = (Guid)r.id,
            UserId = (string?)r.user_id ?? string.Empty,
            Name = (string?)r.name ?? string.Empty,
            Version = (string?)r.version ?? string.Empty,
            BaseModel = (string?)r.base_model ?? string.Empty,
            OllamaModelName = (string?)r.ollama_model_name,
            LocalPath = (string?)r.local_path,
            ParentArtifactId = r.parent_artifact_id as Guid?,
            IsActive = r.is_active == true,
            CreatedAt = r.created_at,
            SampleCount = meta.TryGetProperty("SampleCount", out JsonElement sc) ? sc.GetInt32() : 0,
            EngineMode = meta.TryGetProperty("EngineMode", out JsonElement em) ? em.GetString() ?? string.Empty : string.Empty,
            Purpose = meta.TryGetProperty("Purpose", out JsonElement pu) ? pu.GetString() : null
        };
    }

    private static PersonalTrainingJob MapJob(dynamic r)
    {
        // MapJob reads every key written by InsertJobAsync and UpdateJobAsync combined, so a job
        // that has only been inserted yields null LocalPath and OllamaModelName.
        var meta = ParseMeta(r.metadata)!;
        // A null status reads as "pending". progress_pct goes through Convert.ToSingle so that any
        // numeric column type becomes a float, and a null value gives 0.
        return new PersonalTrainingJob
        {
            Id = (Guid)r.id,
            UserId = (string?)r.user_id ?? string.Empty,
            ProductName = (string?)r.product_name ?? string.Empty,
            BaseModel = (string?)r.base_model ?? string.Empty,
            ParentArtifactId = r.parent_artifact_id as Guid?,
            ArtifactId = r.artifact_id as Guid?,
            Status = (string?)r.status ?? "pending",
            ProgressPct = r.progress_pct != null ? (float)Convert.ToSingle(r.progress_pct) : 0f,
            Purpose = (string?)r.purpose,
            ErrorMessage = (string?)r.error_message,
            CreatedAt = r.created_at,
            StartedAt = r.started_at as DateTime?,
            CompletedAt = r.completed_at as DateTime?,
            TrainSampleCount = meta.TryGetProperty("TrainSampleCount", out JsonElement th) ? th.GetInt32() : 0,
            ReplaySampleCount = meta.TryGetProperty("ReplaySampleCount", out JsonElement rp) ? rp.GetInt32() : 0,
            EngineMode = meta.TryGetProperty("EngineMode", out JsonElement em) ? em.GetString() : null,
            LocalPath = meta.TryGetProperty("LocalPath", out JsonElement lp) ? lp.GetString() : null,
            OllamaModelName = meta.TryGetProperty("OllamaModelName", out JsonElement om) ? om.GetString() : null
        };
    }

    private static JsonElement ParseMeta(object? metadata)
    {
        try
        {
            // The JSONB value may arrive as a string or as another object, so non-strings fall
            // back to ToString and null becomes an empty object.
            var json = metadata as string ?? metadata?.ToString() ?? "{}";
            if (string.IsNullOrWhiteSpace(json) || json == "{}")
            {
                json = "{}";
            }
            using var doc = JsonDocument.Parse(json);
            // Clone is required because the document is disposed when this scope ends, and an
            // element taken from a disposed JsonDocument can no longer be read.
            return doc.RootElement.Clone();
        }
        catch
        {
            // Unparseable text yields an empty object, so the mappers use their defaults instead
            // of failing. Only parse errors are caught here: JSON that parses but is not an object
            // is returned as it is.
            using var doc = JsonDocument.Parse("{}");
            return doc.RootElement.Clone();
        }
    }
}
