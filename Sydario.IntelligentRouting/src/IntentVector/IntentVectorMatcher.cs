/*
 * Classifies short user text into a template kind by embedding it and taking nearest neighbours
 * from the skill index. Each instance first seeds the index from IntentExemplarCatalog behind a
 * semaphore. A call then normalises the text, embeds it and searches the top K hits. It accepts
 * the best hit only if its score, and its lead over the best rival kind, clear the configured
 * thresholds. Embed failures, misses and hits are logged and, when an event store is supplied,
 * recorded as intent.vector_miss or intent.vector_hit routing events.
 */
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Telemetry;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.IntentVector;

/// <summary>
/// Embedding 最近邻模板识别：统一 embed → 向量索引 Search（多义 exemplar 按 kind 聚合取 max）。
/// </summary>
public sealed class IntentVectorMatcher : IIntentVectorMatcher
{
    private readonly IntentVectorOptions _options;
    private readonly IIntentEmbeddingGenerator _embedding;
    private readonly IIntentSkillIndex _index;
    private readonly IWslContainerdLogger _logger;
    private readonly IInteractionEventStore? _events;
    /// <summary>
    /// Set once seeding finishes, including when there is nothing to seed or embeddings are
    /// unusable; it is never reset, so those cases are not retried.
    /// </summary>
    private bool _seeded;
    private readonly SemaphoreSlim _seedGate = new(1, 1);

    public IntentVectorMatcher(
        IntentVectorOptions options,
        IIntentEmbeddingGenerator embedding,
        IIntentSkillIndex index,
        IWslContainerdLogger logger,
        IInteractionEventStore? events = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _embedding = embedding ?? throw new ArgumentNullException(nameof(embedding));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _events = events;
    }

    public async Task<IntentVectorMatch?> TryMatchAsync(
        string userText,
        CancellationToken cancellationToken = default,
        string? userId = null,
        string? sessionId = null)
    {
        if (!_options.Enabled) return null;

        var normalized = IntentVectorMath.Normalize(userText);
        // Empty input or input over 120 characters returns null with no embedding, log or event.
        if (normalized.Length == 0 || normalized.Length > 120)
            return null;

        await EnsureSeededAsync(cancellationToken).ConfigureAwait(false);

        var embedding = await _embedding.EmbedAsync(normalized, cancellationToken).ConfigureAwait(false);
        if (embedding is null)
        {
            _logger.LogInformation("intent_vector skipped reason=embed_unavailable");
            Record(userId, sessionId, "intent.vector_miss", null, 0, 0, null);
            return null;
        }

        var hits = await _index.SearchAsync(embedding.Vector, _options.TopK, cancellationToken).ConfigureAwait(false);
        if (hits.Count == 0)
        {
            Log("miss", "", 0f, 0f, "");
            Record(userId, sessionId, "intent.vector_miss", null, 0, 0, null);
            return null;
        }

        // hits[0] is taken as the best. Margin is its score minus that of the first hit of a
        // different kind, and stays 1 if every hit shares its kind. Example: clock 0.85, clock
        // 0.80, relative_date 0.78 gives a margin of 0.07, which passes the default 0.04.
        var best = hits[0];
        var margin = 1f;
        for (var i = 1; i < hits.Count; i++)
        {
            if (!string.Equals(hits[i].Kind, best.Kind, StringComparison.OrdinalIgnoreCase))
            {
                margin = best.Score - hits[i].Score;
                break;
            }
        }

        // Both gates must pass: with the defaults, a score of 0.75 with a margin of 0.03 is a miss
        // even though the score clears 0.72.
        if (best.Score < _options.MinScore || margin < _options.MinMargin)
        {
            Log("miss", best.Kind, best.Score, margin, best.Text);
            Record(userId, sessionId, "intent.vector_miss", best.Kind, best.Score, margin, null);
            return null;
        }

        var match = new IntentVectorMatch(best.Kind, best.Score, margin, best.Text);
        Log("hit", match.TemplateKind, match.Score, match.Margin, match.MatchedExemplar);
        Record(userId, sessionId, "intent.vector_hit", match.TemplateKind, match.Score, match.Margin, match.MatchedExemplar);
        return match;
    }

    private async Task EnsureSeededAsync(CancellationToken cancellationToken)
    {
        if (_seeded) return;

        // Double-checked: the second test inside the gate stops a waiting caller from seeding
        // again after another caller has finished.
        await _seedGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_seeded) return;

            var exemplars = IntentExemplarCatalog.Load();
            if (exemplars.Count == 0)
            {
                _seeded = true;
                return;
            }

            // The first exemplar acts as a probe: if it cannot be embedded, or its dimension
            // cannot be persisted, the whole seed is skipped.
            var first = await _embedding.EmbedAsync(exemplars[0].Text, cancellationToken).ConfigureAwait(false);
            if (first is null || !_embedding.CanPersist(first.Dimension))
            {
                _logger.LogInformation("intent_seed 跳过：语义向量不可用");
                _seeded = true;
                return;
            }

            var batch = new List<(string Kind, string Text, float[] Vector, string Source)>(exemplars.Count)
            {
                (exemplars[0].Kind, exemplars[0].Text, first.Vector, "seed")
            };

            foreach (var ex in exemplars.Skip(1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var emb = await _embedding.EmbedAsync(ex.Text, cancellationToken).ConfigureAwait(false);
                // Later exemplars that fail are skipped one by one, so the batch, and written, can
                // be smaller than the exemplar count.
                if (emb is null || !_embedding.CanPersist(emb.Dimension)) continue;
                batch.Add((ex.Kind, ex.Text, emb.Vector, "seed"));
            }

            var written = await _index.UpsertManyAsync(batch, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("intent_seed 完成：exemplars={0} written={1}", exemplars.Count, written);
            // If embedding or upserting throws, cancellation included, this line is not reached
            // and the next call retries seeding; the finally block still frees the gate.
            _seeded = true;
        }
        finally
        {
            _seedGate.Release();
        }
    }

    private void Log(string result, string kind, float score, float margin, string exemplar)
    {
        _logger.LogInformation(
            "intent_vector result={0} kind={1} score={2:0.00} margin={3:0.00} exemplar={4}",
            result, kind, score, margin, exemplar);
    }

    private void Record(string? userId, string? sessionId, string action, string? kind, float score, float margin, string? exemplar)
    {
        _events?.Record(new InteractionEventRecord
        {
            UserId = userId ?? string.Empty,
            SessionId = sessionId,
            Category = "routing",
            Action = action,
            Payload = new { kind, score, margin, exemplar }
        });
    }
}

/// <summary>
/// Normalize is shared with IntentExemplarGrowth, so stored text and queried text are shaped the
/// same way.
/// </summary>
public static class IntentVectorMath
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Trims the text and collapses each whitespace run to one space, so "  what \t time "
        // becomes "what time"; null or blank input gives an empty string.
        return Whitespace.Replace(text.Trim(), " ");
    }

    public static string MemoryId(string kind, string normalizedText)
    {
        // Hashes the kind and text joined by a newline, so the same text under two kinds gets
        // different ids; the result is the kind, a colon and the first 16 hex characters of the
        // SHA-256, in lower case.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{kind}\n{normalizedText}"));
        return $"{kind}:{Convert.ToHexString(hash)[..16].ToLowerInvariant()}";
    }

    public static float[] NormalizeVector(float[] vector)
    {
        double sum = 0;
        for (var i = 0; i < vector.Length; i++)
            sum += vector[i] * vector[i];
        var norm = Math.Sqrt(sum);
        // A near-zero vector is returned as an unchanged copy rather than divided; otherwise [3,
        // 4] becomes [0.6, 0.8].
        if (norm <= 1e-8) return vector.ToArray();

        var normalized = new float[vector.Length];
        for (var i = 0; i < vector.Length; i++)
            normalized[i] = (float)(vector[i] / norm);
        return normalized;
    }

    public static float Cosine(float[] left, float[] right)
    {
        // Empty or length-mismatched vectors score 0, as do near-zero magnitudes; otherwise [1, 0]
        // and [1, 1] give about 0.707.
        if (left.Length == 0 || left.Length != right.Length) return 0f;
        double dot = 0;
        double a = 0;
        double b = 0;
        for (var i = 0; i < left.Length; i++)
        {
            dot += left[i] * right[i];
            a += left[i] * left[i];
            b += right[i] * right[i];
        }

        var denom = Math.Sqrt(a) * Math.Sqrt(b);
        return denom <= 1e-8 ? 0f : (float)(dot / denom);
    }
}
