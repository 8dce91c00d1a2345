/*
 * Reads and writes personal model artifacts in the model_artifacts table through
 * IPostgreSQLService, and stores Ollama Modelfile text in ollama_model_registrations. Single
 * lookups throw InvalidOperationException when no row is found, so callers never receive null.
 * Activation clears the active flag on all of a user's artifacts and then sets it on one. Rollback
 * finds a version among the listed personal artifacts and activates it by id.
 */
using Sydario.ModelTraining;
using Sydario.ModelTraining.Engines;
using Sydario.PostgreSQL;
using Microsoft.Extensions.Options;
using System.Text;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Personal;

public sealed class PersonalModelManager : IPersonalModelManager
{
    private readonly IPostgreSQLService _postgres;
    private readonly IWslContainerdLogger _logger;

    public PersonalModelManager(IPostgreSQLService postgres, IWslContainerdLogger logger)
    {
        _postgres = postgres;
        _logger = logger;
    }

    public async Task<PersonalModelArtifact> GetActiveArtifactAsync(string userId, CancellationToken cancellationToken = default)
    {
        // The AS aliases map snake_case columns onto PersonalModelArtifact property names. The
        // same column list is repeated in the other two queries, so a new property must be added
        // to all three.
        var rows = await _postgres.ExecuteQueryAsync<PersonalModelArtifact>(PostgreSQLNaming.Schema, """
            SELECT id AS Id, user_id AS UserId, name AS Name, version AS Version, base_model AS BaseModel,
                   ollama_model_name AS OllamaModelName, local_path AS LocalPath, parent_artifact_id AS ParentArtifactId,
                   is_active AS IsActive, created_at AS CreatedAt, engine_mode AS EngineMode,
                   sample_count AS SampleCount, purpose AS Purpose
            FROM model_artifacts
            WHERE user_id = @UserId AND is_active = TRUE
            LIMIT 1;
            """, new { UserId = userId });

        // LIMIT 1 with FirstOrDefault means that if several rows were flagged active, whichever
        // the database returns first is used. No row throws instead.
        return rows.FirstOrDefault() ?? throw new InvalidOperationException($"No active personal artifact for user {userId}.");
    }

    public async Task<PersonalModelArtifact> GetArtifactByIdAsync(Guid artifactId, CancellationToken cancellationToken = default)
    {
        var rows = await _postgres.ExecuteQueryAsync<PersonalModelArtifact>(PostgreSQLNaming.Schema, """
            SELECT id AS Id, user_id AS UserId, name AS Name, version AS Version, base_model AS BaseModel,
                   ollama_model_name AS OllamaModelName, local_path AS LocalPath, parent_artifact_id AS ParentArtifactId,
                   is_active AS IsActive, created_at AS CreatedAt, engine_mode AS EngineMode,
                   sample_count AS SampleCount, purpose AS Purpose
            FROM model_artifacts
            WHERE id = @Id
            LIMIT 1;
            """, new { Id = artifactId });

        return rows.FirstOrDefault() ?? throw new InvalidOperationException($"Artifact {artifactId} not found.");
    }

    public async Task<List<PersonalModelArtifact>> ListArtifactsAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Only artifacts whose name starts with personal- are listed, newest first. The result is
        // an empty list when none match.
        var rows = await _postgres.ExecuteQueryAsync<PersonalModelArtifact>(PostgreSQLNaming.Schema, """
            SELECT id AS Id, user_id AS UserId, name AS Name, version AS Version, base_model AS BaseModel,
                   ollama_model_name AS OllamaModelName, local_path AS LocalPath, parent_artifact_id AS ParentArtifactId,
                   is_active AS IsActive, created_at AS CreatedAt, engine_mode AS EngineMode,
                   sample_count AS SampleCount, purpose AS Purpose
            FROM model_artifacts
            WHERE user_id = @UserId AND name LIKE 'personal-%'
            ORDER BY created_at DESC;
            """, new { UserId = userId });
        return rows.ToList();
    }

    public async Task EnsureOllamaModelAsync(PersonalModelArtifact artifact, CancellationToken cancellationToken = default)
    {
        // If the artifact has no Ollama model name, the method returns at once and nothing is
        // written or logged.
        if (string.IsNullOrWhiteSpace(artifact.OllamaModelName)) return;

        var sb = new StringBuilder();
        // Builds the Modelfile text one line at a time. For example, BaseModel base-a and
        // LocalPath /m/x give FROM base-a, then ADAPTER /m/x/adapter.safetensors, then the two
        // PARAMETER lines.
        sb.Append($"FROM {artifact.BaseModel}\n");
        // When LocalPath is blank, the ADAPTER line is left out and the Modelfile refers to the
        // base model alone.
        if (!string.IsNullOrWhiteSpace(artifact.LocalPath))
            sb.Append($"ADAPTER {artifact.LocalPath}/adapter.safetensors\n");
        sb.Append("PARAMETER temperature 0.2\n");
        sb.Append("PARAMETER top_p 0.9\n");

        // This is an upsert keyed on ollama_model_name. A repeat call replaces modelfile_content
        // and refreshes last_used_at, but base_model and usage_count keep the values from the
        // first insert.
        await _postgres.ExecuteNonQueryAsync(PostgreSQLNaming.Schema, """
            INSERT INTO ollama_model_registrations (base_model, ollama_model_name, modelfile_content, last_used_at, usage_count)
            VALUES (@BaseModel, @ModelName, @Modelfile, NOW(), 0)
            ON CONFLICT (ollama_model_name)
            DO UPDATE SET modelfile_content = EXCLUDED.modelfile_content, last_used_at = NOW();
            """, new
        {
            BaseModel = artifact.BaseModel,
            ModelName = artifact.OllamaModelName,
            Modelfile = sb.ToString()
        });

        _logger.LogInformation("注册 Ollama 模型仓库: {Model} -> {Path}", artifact.OllamaModelName, artifact.LocalPath);
    }

    public async Task ActivateAsync(Guid artifactId, CancellationToken cancellationToken = default)
    {
        // The subquery finds the user of the target row, and every artifact of that user is
        // cleared before the target is set. An unknown id makes the subquery NULL, so neither
        // update matches a row and no error is raised.
        await _postgres.ExecuteNonQueryAsync(PostgreSQLNaming.Schema, """
            UPDATE model_artifacts SET is_active = FALSE
            WHERE user_id = (SELECT user_id FROM model_artifacts WHERE id = @Id);
            """, new { Id = artifactId });

        // activated_at is written only here; rows cleared by the previous statement keep their old
        // value.
        await _postgres.ExecuteNonQueryAsync(PostgreSQLNaming.Schema, """
            UPDATE model_artifacts SET is_active = TRUE, activated_at = NOW() WHERE id = @Id;
            """, new { Id = artifactId });
    }

    public async Task RollbackToVersionAsync(string userId, string version, CancellationToken cancellationToken = default)
    {
        // Only personal- artifacts are searched. If several share the version string, the first in
        // the newest-first list is activated.
        var artifacts = await ListArtifactsAsync(userId, cancellationToken);
        var target = artifacts.FirstOrDefault(a => a.Version == version)
                     ?? throw new InvalidOperationException($"Version {version} not found for user {userId}.");
        await ActivateAsync(target.Id, cancellationToken);
    }
}
