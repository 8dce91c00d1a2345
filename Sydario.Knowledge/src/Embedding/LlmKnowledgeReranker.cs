/*
 * Reorders search hits by asking a local language model to score the first eight snippets against
 * the query and blending those scores into the hits' existing scores. When the model is
 * unavailable, its reply cannot be parsed, or any step throws, the full list goes to the fallback
 * reranker, which is the lexical one unless another is supplied. The prompt comes from the prompt
 * pack's kb_rerank side task when a pack is given and formats without error, otherwise from a
 * built-in template.
 */
using System.Text;
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.Knowledge.Embedding;

/// <summary>
/// Optional LLM reranker; falls back to <see cref="LexicalKnowledgeReranker"/>.
/// </summary>
public sealed class LlmKnowledgeReranker : IKnowledgeReranker
{
    private readonly IKnowledgeLocalLlm _llm;
    private readonly IKnowledgeReranker _fallback;
    private readonly TimeSpan _timeout;
    private readonly IPromptPackService? _promptPack;

    public string Mode => "llm";

    public LlmKnowledgeReranker(
        IKnowledgeLocalLlm llm,
        IKnowledgeReranker? fallback = null,
        TimeSpan? timeout = null,
        IPromptPackService? promptPack = null)
    {
        _llm = llm;
        _fallback = fallback ?? new LexicalKnowledgeReranker();
        _timeout = timeout ?? TimeSpan.FromSeconds(15);
        _promptPack = promptPack;
    }

    public async Task<IReadOnlyList<Models.KnowledgeSearchHit>> RerankAsync(
        string query,
        IReadOnlyList<Models.KnowledgeSearchHit> hits,
        CancellationToken cancellationToken = default)
    {
        // With zero or one hit there is no order to change, so the list is returned as given.
        if (hits.Count <= 1)
            return hits;

        query ??= string.Empty;

        try
        {
            if (!await _llm.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
                return await _fallback.RerankAsync(query, hits, cancellationToken).ConfigureAwait(false);

            // Only the first eight hits are sent to the model; the rest keep their order and
            // follow the rescored ones.
            var take = Math.Min(hits.Count, 8);
            var slice = hits.Take(take).ToList();
            var sb = new StringBuilder();
            for (var i = 0; i < slice.Count; i++)
            {
                var text = slice[i].Content ?? "";
                // Snippets longer than 280 characters are cut with an ellipsis; the [i] prefix
                // lets array positions in the reply line up with the slice.
                if (text.Length > 280) text = text[..280] + "…";
                sb.AppendLine($"[{i}] {text}");
            }

            string prompt;
            if (_promptPack != null)
            {
                try
                {
                    prompt = _promptPack.FormatSideTask("kb_rerank", new Dictionary<string, string>
                    {
                        ["Query"] = query,
                        ["Snippets"] = sb.ToString()
                    });
                }
                catch
                {
                    prompt = BuildFallbackPrompt(query, sb.ToString());
                }
            }
            else
            {
                prompt = BuildFallbackPrompt(query, sb.ToString());
            }

            // The linked source ends the call on either caller cancellation or the timeout, which
            // is also passed to CompleteAsync.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);

            var raw = await _llm.CompleteAsync(prompt, maxTokens: 80, timeout: _timeout, cancellationToken: cts.Token)
                .ConfigureAwait(false);
            var scores = TryParseScores(raw, slice.Count);
            if (scores == null)
                return await _fallback.RerankAsync(query, hits, cancellationToken).ConfigureAwait(false);

            for (var i = 0; i < slice.Count; i++)
                slice[i].Score = Math.Min(2.0, slice[i].Score * 0.4 + scores[i] * 0.6);

            var tail = hits.Skip(take).ToList();
            return slice
                .OrderByDescending(h => h.Score)
                .Concat(tail)
                .ToList();
        }
        catch
        {
            return await _fallback.RerankAsync(query, hits, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks for a JSON array of 0–1 relevance scores with one value per snippet, matching what
    /// TryParseScores accepts.
    /// </summary>
    private static string BuildFallbackPrompt(string query, string snippets)
        =>
            "对下列片段按与查询的相关性打 0-1 分。只输出 JSON 数组，如 [0.9,0.2,...]，长度必须等于片段数。\n" +
            $"查询: {query}\n{snippets}";

    private static double[]? TryParseScores(string raw, int expected)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Takes the first bracketed span, from the first '[' to the next ']', e.g. "scores:
        // [0.9,0.2]" yields "[0.9,0.2]"; "[]" does not match.
        var m = Regex.Match(raw, @"\[[^\]]+\]");
        if (!m.Success) return null;
        try
        {
            var arr = System.Text.Json.JsonSerializer.Deserialize<double[]>(m.Value);
            // A count that differs from the snippet count rejects the whole reply; values outside
            // 0..1 are clamped, e.g. 1.3 becomes 1.
            if (arr == null || arr.Length != expected) return null;
            return arr.Select(x => Math.Clamp(x, 0, 1)).ToArray();
        }
        catch
        {
            return null;
        }
    }
}
