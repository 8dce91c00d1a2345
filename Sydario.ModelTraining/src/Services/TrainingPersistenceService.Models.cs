/*
 * Data shapes for routing feedback. RoutingFeedbackData is one feedback row, which CorpusMapping
 * turns into a training record. RoutingFeedbackStats holds aggregate correct and incorrect counts
 * with an optional last feedback time.
 */
namespace Sydario.ModelTraining.Services;

public partial class TrainingPersistenceService
{
}

public class RoutingFeedbackData
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserInput { get; set; } = string.Empty;
    public string SystemResponse { get; set; } = string.Empty;
    /// <summary>
    /// CorpusMapping reads the keys source, capability_refuse and the import markers here. The
    /// empty default means lookups on a new instance do not meet a null dictionary.
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
    public bool IsCorrect { get; set; }
    public DateTime FeedbackTimestamp { get; set; }
    public string? FeedbackReason { get; set; }
    /// <summary>RoutingOutput JSON</summary>
    public string? RoutingOutputJson { get; set; }
    /// <summary>Conversation session id.</summary>
    public string? SessionId { get; set; }
    /// <summary>Turn id when present.</summary>
    public Guid? TurnId { get; set; }
}

public class RoutingFeedbackStats
{
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int IncorrectCount { get; set; }
    public DateTime? LastFeedbackAt { get; set; }
}
