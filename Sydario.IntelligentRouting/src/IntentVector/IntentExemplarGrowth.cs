/*
 * Adds a user's wording to the skill index as a new positive exemplar after a vector-routed tool
 * call succeeded, so later matches can hit similar phrasings. A request is filtered by its outcome
 * flags, source and text length, then embedded and upserted under its kind with source "growth".
 * Nothing is written when the embedding is missing or its dimension cannot be persisted.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>成功 embed 路径 append 原型（只进分类器，不进槽位求解库）。</summary>
public sealed class IntentExemplarGrowth : IIntentExemplarGrowth
{
    private readonly IIntentEmbeddingGenerator _embedding;
    private readonly IIntentSkillIndex _index;
    private readonly IWslContainerdLogger _logger;

    public IntentExemplarGrowth(
        IIntentEmbeddingGenerator embedding,
        IIntentSkillIndex index,
        IWslContainerdLogger logger)
    {
        _embedding = embedding ?? throw new ArgumentNullException(nameof(embedding));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> TryAppendPositiveExemplarAsync(IntentAppendRequest request, CancellationToken cancellationToken = default)
    {
        if (request.FeedbackDown || request.BoundGateRejected || !request.ToolSucceeded)
            return false;
        // Only the two vector-routed sources qualify; these strings equal the Understanding values
        // set by IntentVectorToolStepBuilder.
        if (request.Source != "intent_vector_clock" && request.Source != "intent_vector_relative_date")
            return false;

        var normalized = IntentVectorMath.Normalize(request.Text);
        // This is the same 120-character cap IntentVectorMatcher applies, so stored exemplars stay
        // within the lengths the matcher queries.
        if (normalized.Length == 0 || normalized.Length > 120)
            return false;

        var embedding = await _embedding.EmbedAsync(normalized, cancellationToken).ConfigureAwait(false);
        if (embedding is null || !_embedding.CanPersist(embedding.Dimension))
        {
            _logger.LogInformation("intent_growth 跳过：无可用语义向量");
            return false;
        }

        // The kind defaults from the source, but a non-blank request Kind overrides it.
        var kind = request.Source == "intent_vector_clock" ? "clock" : "relative_date";
        if (!string.IsNullOrWhiteSpace(request.Kind)) kind = request.Kind;

        return await _index.UpsertAsync(kind, normalized, embedding.Vector, source: "growth", cancellationToken)
            .ConfigureAwait(false);
    }
}
