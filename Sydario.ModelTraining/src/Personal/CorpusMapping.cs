/*
 * Converts routing feedback rows into trajectory records for a training corpus, and supplies the
 * two row filters that corpus sources apply before mapping. Map copies the row's fields, builds a
 * two-message user/assistant exchange and pulls next_action out of the routing JSON. The filters
 * read the row's Metadata dictionary and its free-text feedback reason.
 */
using System.Text.Json;
using Sydario.ModelTraining.Services;

namespace Sydario.ModelTraining.Personal;

internal static class CorpusMapping
{
    /// <summary>
    /// The assistant message prefers the routing JSON over the system response, so the exchange
    /// carries the routing output, while AssistantResponse still holds the response text. SampleKey
    /// prefixes the row Id with "rf:", so Id "42" gives "rf:42". TurnId uses the "N" format, which
    /// is 32 hex digits without hyphens, and stays null when the row has none.
    /// </summary>
    public static TrajectoryRecord Map(RoutingFeedbackData row, string sourceKind)
    {
        // Whitespace-only routing JSON counts as missing, so the response is used instead, and an
        // empty string is used when that is null too.
        string responseForRouter = string.IsNullOrWhiteSpace(row.RoutingOutputJson)
            ? row.SystemResponse ?? string.Empty
            : row.RoutingOutputJson!;

        return new TrajectoryRecord
        {
            SampleKey = "rf:" + row.Id,
            UserId = row.UserId,
            SessionId = row.SessionId,
            TurnId = row.TurnId?.ToString("N"),
            UserInput = row.UserInput ?? string.Empty,
            AssistantResponse = row.SystemResponse ?? string.Empty,
            RoutingOutputJson = row.RoutingOutputJson,
            NextAction = TryExtractNextAction(row.RoutingOutputJson),
            IsCorrect = row.IsCorrect,
            FeedbackReason = row.FeedbackReason,
            SourceKind = sourceKind,
            Timestamp = row.FeedbackTimestamp,
            Messages =
            [
                new ChatMessageRow { Role = "user", Content = row.UserInput ?? string.Empty },
                new ChatMessageRow { Role = "assistant", Content = responseForRouter }
            ]
        };
    }

    /// <summary>
    /// True when the capability_refuse flag is boolean true or any value whose text is "true" in
    /// any letter case, or when the feedback reason contains either keyword. A null reason is
    /// treated as empty and matches neither keyword.
    /// </summary>
    public static bool LooksLikeCapabilityRefuse(RoutingFeedbackData row)
    {
        if (row.Metadata.TryGetValue("capability_refuse", out object? flag) &&
            (Equals(flag, true) || string.Equals(flag?.ToString(), "true", StringComparison.OrdinalIgnoreCase)))
            return true;

        string reason = row.FeedbackReason ?? string.Empty;
        return reason.Contains("capability", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("拒答", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for blank input, malformed JSON or a missing property. TryGetProperty throws
    /// when the root is not an object, and GetString throws when next_action is not a string or
    /// JSON null; the catch turns both into null.
    /// </summary>
    private static string? TryExtractNextAction(string? routingJson)
    {
        if (string.IsNullOrWhiteSpace(routingJson))
            return null;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(routingJson);
            return doc.RootElement.TryGetProperty("next_action", out JsonElement na)
                ? na.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// metadata["source"]含"import"，或metadata含import_batch、test_data、conversation_import、debug_import之一。
    /// </summary>
    public static bool IsDebugImport(RoutingFeedbackData row)
    {
        // The value is compared through ToString, so non-string source values also match. A null
        // value skips this test and falls through to the key checks.
        if (row.Metadata.TryGetValue("source", out object? src) &&
            src?.ToString()?.Contains("import", StringComparison.OrdinalIgnoreCase) == true)
            return true;

        if (row.Metadata.ContainsKey("import_batch") || row.Metadata.ContainsKey("test_data") ||
            row.Metadata.ContainsKey("conversation_import") || row.Metadata.ContainsKey("debug_import"))
            return true;

        return false;
    }
}
