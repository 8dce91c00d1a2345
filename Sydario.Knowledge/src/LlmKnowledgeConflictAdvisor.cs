/*
 * Asks a local language model what to do when an import resembles a stored document (cancel,
 * overwrite or keep both) and falls back to another advisor whenever no usable answer arrives.
 * AdviseAsync checks that the model is available, builds the prompt from a prompt-pack template or
 * built-in text, and runs the completion under a timeout. TryParse then accepts only JSON that
 * names one of the three allowed choices. Only cancellation by the caller escapes; every other
 * failure ends in the fallback.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.Knowledge;

/// <summary>
/// Conflict advice from the local LLM; falls back to the heuristic advisor when the model is
/// unavailable, times out or answers outside {cancel, overwrite, keep_both}.
/// </summary>
public sealed class LlmKnowledgeConflictAdvisor : IKnowledgeConflictAdvisor
{
    /// <summary>
    /// Template key looked up in the prompt pack; when the pack has no such template, the built-in
    /// prompt is used.
    /// </summary>
    private const string SideTaskKey = "kb_conflict_advice";
    private static readonly string[] Allowed = { "cancel", "overwrite", "keep_both" };

    private readonly IKnowledgeLocalLlm _llm;
    private readonly IKnowledgeConflictAdvisor _fallback;
    private readonly IPromptPackService? _promptPack;
    private readonly TimeSpan _timeout;

    public LlmKnowledgeConflictAdvisor(
        IKnowledgeLocalLlm llm,
        IKnowledgeConflictAdvisor? fallbackAdvisor = null,
        IPromptPackService? promptPackService = null,
        TimeSpan? timeout = null)
    {
        _llm = llm;
        _fallback = fallbackAdvisor ?? new HeuristicKnowledgeConflictAdvisor();
        _promptPack = promptPackService;
        _timeout = timeout ?? TimeSpan.FromSeconds(20);
    }

    public async Task<KnowledgeConflictAdvice> AdviseAsync(KnowledgeConflictAdviceRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (!await _llm.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
                return await _fallback.AdviseAsync(request, cancellationToken).ConfigureAwait(false);

            // The linked source ends the call on either the caller's token or the timeout, which
            // is also passed to the model.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);
            var raw = await _llm.CompleteAsync(BuildPrompt(request), maxTokens: 160, timeout: _timeout, cancellationToken: cts.Token)
                .ConfigureAwait(false);
            var advice = TryParse(raw);
            if (advice != null)
                return advice;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rethrown only when the caller cancelled. A timeout cancels just the linked token, so
            // it lands in the catch below and the fallback answers.
            throw;
        }
        catch
        {
            // Any model failure falls through to the heuristic.
        }

        return await _fallback.AdviseAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private string BuildPrompt(KnowledgeConflictAdviceRequest r)
    {
        // Similarity formats as a whole percentage in the current culture, e.g. 0.873 as about
        // 87%; both samples are cut to 400 characters.
        var vars = new Dictionary<string, string>
        {
            ["Similarity"] = r.SimilarityScore.ToString("P0"),
            ["NewFilename"] = r.NewFilename,
            ["ExistingFilename"] = r.ExistingFilename,
            ["NewSample"] = Trunc(r.NewTextSample, 400),
            ["ExistingSample"] = Trunc(r.ExistingTextSample, 400),
            ["NewTags"] = string.Join(", ", r.NewTags ?? Array.Empty<string>()),
            ["ExistingTags"] = string.Join(", ", r.ExistingTags ?? Array.Empty<string>())
        };
        if (_promptPack != null)
        {
            try
            {
                return _promptPack.FormatSideTask(SideTaskKey, vars);
            }
            catch
            {
                // No template in the pack: the built-in text below.
            }
        }

        return "知识库导入时发现新文件与已有文件相似。请在 cancel（取消导入）、overwrite（覆盖旧版）、keep_both（保留两者）中选一个。\n" +
               "只输出 JSON：{\"recommend\":\"cancel|overwrite|keep_both\",\"reason\":\"一句中文理由\"}\n" +
               $"相似度: {vars["Similarity"]}\n" +
               $"新文件: {vars["NewFilename"]}（标签: {vars["NewTags"]}）\n{vars["NewSample"]}\n" +
               $"已有文件: {vars["ExistingFilename"]}（标签: {vars["ExistingTags"]}）\n{vars["ExistingSample"]}";
    }

    private static KnowledgeConflictAdvice? TryParse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Greedy match from the first '{' to the last '}', so prose or code fences around the JSON
        // are skipped.
        var m = Regex.Match(raw, @"\{[\s\S]*\}");
        if (!m.Success) return null;
        try
        {
            using var doc = JsonDocument.Parse(m.Value);
            var root = doc.RootElement;
            // Trimmed and lower-cased, so " Overwrite " is accepted. A non-string value throws an
            // exception other than JsonException, which reaches AdviseAsync's catch and leads to
            // the fallback.
            var recommend = root.TryGetProperty("recommend", out var rec) ? rec.GetString()?.Trim().ToLowerInvariant() : null;
            if (recommend == null || !Allowed.Contains(recommend)) return null;
            var reason = root.TryGetProperty("reason", out var rea) ? rea.GetString()?.Trim() : null;
            return new KnowledgeConflictAdvice
            {
                Recommend = recommend,
                Reason = string.IsNullOrWhiteSpace(reason) ? "由本地模型给出的建议。" : reason
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A cut sample ends with an ellipsis, so it can be n + 1 characters long.
    /// </summary>
    private static string Trunc(string? s, int n) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n] + "…";
}
