using System.Text.Json.Serialization;
using Sydario.ModelTraining.Engines;

namespace Sydario.ModelTraining.Personal;

/// <summary>
/// Defaults used when no options are given: at most 200,000 records, wrong-feedback samples kept,
/// capability refusals left out.
/// </summary>
public sealed class CorpusLoadOptions
{
    public int MaxRecords { get; set; } = 200_000;
    public bool IncludeIncorrectFeedback { get; set; } = true;
    public bool ExcludeCapabilityRefuse { get; set; } = true;
}

/// <summary>
/// One conversation turn as exported to JSON lines; the property names fix the field names in the
/// file.
/// </summary>
public sealed class TrajectoryRecord
{
    [JsonPropertyName("sample_key")]
    public string SampleKey { get; set; } = string.Empty;

    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Reference properties without a default can be null; the exporter leaves out null fields, so
    /// these may be absent from a line.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; }

    [JsonPropertyName("turn_id")]
    public string TurnId { get; set; }

    [JsonPropertyName("user_input")]
    public string UserInput { get; set; } = string.Empty;

    [JsonPropertyName("assistant_response")]
    public string AssistantResponse { get; set; } = string.Empty;

    /// <summary>原始 Ollama hits/request 的 messages；若存在优先用于构造训练对。</summary>
    [JsonPropertyName("messages")]
    public List<ChatMessageRow> Messages { get; set; } = new();

    /// <summary>路由阶段产出的结构化 JSON（序列化为 string 存储）。</summary>
    [JsonPropertyName("routing_output")]
    public string RoutingOutputJson { get; set; }

    [JsonPropertyName("next_action")]
    public string NextAction { get; set; }

    /// <summary>
    /// Null means no feedback; only true and false are counted in export totals.
    /// </summary>
    [JsonPropertyName("is_correct")]
    public bool? IsCorrect { get; set; }

    [JsonPropertyName("feedback_reason")]
    public string FeedbackReason { get; set; }

    /// <summary>
    /// Defaults to "live" when the source does not set it.
    /// </summary>
    [JsonPropertyName("source_kind")]
    public string SourceKind { get; set; } = "live";

    [JsonPropertyName("inference_source")]
    public string InferenceSource { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }
}

public sealed class ChatMessageRow
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Training parameters with defaults of 3 epochs, learning rate 0.0002, batch size 4 and a replay
/// share of 0.15.
/// </summary>
public sealed class PersonalTrainingJobRequest
{
    public string UserId { get; set; } = string.Empty;
    public string BaseModelTag { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public Guid? ParentArtifactId { get; set; }
    public bool ContinueFromParent { get; set; }
    public string Purpose { get; set; }
    public int MaxEpochs { get; set; } = 3;
    public float LearningRate { get; set; } = 0.0002f;
    public int BatchSize { get; set; } = 4;
    public float ReplayRatio { get; set; } = 0.15f;
}

/// <summary>
/// Status starts as "pending"; CreatedAt is set in UTC when the object is built.
/// </summary>
public sealed class PersonalTrainingJob
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string BaseModel { get; set; } = string.Empty;
    public Guid? ParentArtifactId { get; set; }
    public Guid? ArtifactId { get; set; }
    public string Status { get; set; } = "pending";
    public float ProgressPct { get; set; }
    public string Purpose { get; set; }
    public string ErrorMessage { get; set; }
    public string LocalPath { get; set; }
    public string OllamaModelName { get; set; }
    public int TrainSampleCount { get; set; }
    public int ReplaySampleCount { get; set; }
    public string EngineMode { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public sealed class PersonalModelArtifact
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string BaseModel { get; set; } = string.Empty;
    public string OllamaModelName { get; set; }
    public string LocalPath { get; set; }
    public Guid? ParentArtifactId { get; set; }
    /// <summary>
    /// The manager keeps at most one active artifact per user by clearing the others before setting
    /// this.
    /// </summary>
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public string EngineMode { get; set; } = string.Empty;
    public int SampleCount { get; set; }
    public string Purpose { get; set; }
}

public interface IPersonalModelManager
{
    Task<PersonalModelArtifact> GetActiveArtifactAsync(string userId, CancellationToken cancellationToken = default);
    Task<PersonalModelArtifact> GetArtifactByIdAsync(Guid artifactId, CancellationToken cancellationToken = default);
    Task<List<PersonalModelArtifact>> ListArtifactsAsync(string userId, CancellationToken cancellationToken = default);
    Task EnsureOllamaModelAsync(PersonalModelArtifact artifact, CancellationToken cancellationToken = default);
    Task ActivateAsync(Guid artifactId, CancellationToken cancellationToken = default);
    Task RollbackToVersionAsync(string userId, string version, CancellationToken cancellationToken = default);
}

/// <summary>
/// TotalVramGb stays null when no GPU memory figure was found.
/// </summary>
public sealed class VramGateResult
{
    public bool Allowed { get; set; }
    public double? TotalVramGb { get; set; }
    public string Message { get; set; } = string.Empty;
}

public interface IVramGate
{
    Task<VramGateResult> CheckForPersonalTrainingAsync(CancellationToken cancellationToken = default);
}

public sealed class TrajectoryExportResult
{
    public string FilePath { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public int CorrectCount { get; set; }
    public int IncorrectCount { get; set; }
}

#if false // duplicate of ITrainingTrajectoryExporter.cs, the documented copy, which builds
public interface ITrainingTrajectoryExporter
{
    Task<TrajectoryExportResult> ExportJsonlAsync(string userId, string outputDirectory = null, CancellationToken cancellationToken = default);
}
#endif
