/*
 * Records and contracts shared by the embedding, index, matcher and growth code.
 */
namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>统一 embedding 契约（语义分类器底座）。</summary>
public sealed record IntentEmbedding(
    float[] Vector,
    int Dimension,
    string ModelId);

/// <summary>种子 / 成长原型。</summary>
public sealed record IntentExemplar(
    string Kind,
    string Text,
    string Role);

/// <summary>
/// A single index result; IntentVectorMatcher compares its Score against MinScore and uses it to
/// compute the margin.
/// </summary>
public sealed record IntentSearchHit(
    string Kind,
    string Text,
    float Score);

public interface IIntentSkillIndex
{
    int Count { get; }

    Task<bool> UpsertAsync(string kind, string text, float[] vector, string source, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<IntentSearchHit>> SearchAsync(float[] vector, int topK, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default batch upsert writes items one at a time in order and checks for cancellation
    /// before each. It counts only the upserts that return true, and null or empty input returns 0.
    /// </summary>
    async Task<int> UpsertManyAsync(IReadOnlyList<(string Kind, string Text, float[] Vector, string Source)> items,
        CancellationToken cancellationToken = default)
    {
        if (items is null || items.Count == 0) return 0;
        var written = 0;
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await UpsertAsync(item.Kind, item.Text, item.Vector, item.Source, cancellationToken).ConfigureAwait(false))
                written++;
        }

        return written;
    }
}

public sealed record IntentVectorMatch(
    string TemplateKind,
    float Score,
    float Margin,
    string MatchedExemplar);

/// <summary>
/// A request is rejected by IntentExemplarGrowth if FeedbackDown or BoundGateRejected is set, or if
/// ToolSucceeded is false.
/// </summary>
public sealed class IntentAppendRequest
{
    public string Source { get; init; } = "";
    public string Text { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool ToolSucceeded { get; init; }
    public bool FeedbackDown { get; init; }
    public bool BoundGateRejected { get; init; }
}
