/*
 * Fits a conversation history into a character budget, counting each turn as its user plus
 * assistant text length. When everything fits, all turns are kept. Otherwise the newest contiguous
 * turns fill the budget, older high-importance turns that still fit are added, and the dropped
 * turns may be condensed by the injected summarizer. A summary that fails for any reason other
 * than cancellation leaves the selected turns without one.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 上下文压缩决策：从最近一轮往前保留，直到字符预算用完；更早的高重要性轮次只要放得下也保留。
/// 被舍弃的轮次若有分量（多于 2 轮或含重要轮次）就交给总结器生成摘要（Hybrid），否则直接舍弃（SelectiveKeep）。
/// </summary>
public sealed class ContextCompressionService : IContextCompressionService
{
    /// <summary>Turns at or above this importance are kept out of order when they fit.</summary>
    private const float ImportantTurn = 0.8f;

    private readonly IConversationSummarizer _summarizer;
    private readonly IWslContainerdLogger _logger;

    public ContextCompressionService(IConversationSummarizer summarizer, IWslContainerdLogger logger)
    {
        _summarizer = summarizer ?? throw new ArgumentNullException(nameof(summarizer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ContextCompressionResult> DecideCompressionAsync(
        List<ConversationTurn> conversationHistory,
        int maxContextLength,
        CancellationToken cancellationToken = default)
    {
        // A null history counts as empty and, with a non-negative budget, returns KeepAll.
        var turns = conversationHistory ?? new List<ConversationTurn>();
        var original = turns.Sum(Length);
        var result = new ContextCompressionResult { OriginalLength = original };

        if (original <= maxContextLength)
        {
            result.Strategy = CompressionStrategy.KeepAll;
            result.SelectedTurns = new List<ConversationTurn>(turns);
            result.CompressedLength = original;
            result.Reasoning = $"全部 {turns.Count} 轮在预算 {maxContextLength} 字内";
            return result;
        }

        // Newest first; then older important turns that still fit.
        var keep = new HashSet<int>();
        var used = 0;
        // Stops at the first turn that does not fit, so the kept tail is contiguous. Example:
        // budget 100, lengths oldest-first 30 (importance 0.9), 50, 40, 30; the tail keeps the
        // last two (used 70) and stops at the 50.
        for (var i = turns.Count - 1; i >= 0; i--)
        {
            var len = Length(turns[i]);
            if (used + len > maxContextLength)
                break;
            keep.Add(i);
            used += len;
        }

        // Here a turn that does not fit is only skipped. In the example the 0.9 turn at index 0
        // adds 30 for exactly 100 and is kept, while the 50 stays dropped.
        for (var i = turns.Count - 1; i >= 0; i--)
        {
            if (keep.Contains(i) || turns[i].Importance < ImportantTurn)
                continue;
            var len = Length(turns[i]);
            if (used + len > maxContextLength)
                continue;
            keep.Add(i);
            used += len;
        }

        var selected = Enumerable.Range(0, turns.Count).Where(keep.Contains).Select(i => turns[i]).ToList();
        var dropped = Enumerable.Range(0, turns.Count).Where(i => !keep.Contains(i)).Select(i => turns[i]).ToList();
        result.SelectedTurns = selected;

        // A summary is sought when nothing fit, more than two turns were dropped, or any dropped
        // turn has importance 0.5 or more. In the example the single dropped turn, if below 0.5,
        // gives SelectiveKeep without calling the summarizer.
        var worthSummary = selected.Count == 0 || dropped.Count > 2 || dropped.Any(t => t.Importance >= 0.5f);
        if (worthSummary)
        {
            var summary = await TrySummarizeAsync(dropped, dropped.Count > 6, cancellationToken);
            if (summary != null)
            {
                result.Summary = summary;
                result.PreservedKeyInfo = summary.KeyPoints.ToList();
                // The summary text is added to the used total, so CompressedLength can exceed the
                // budget.
                used += (summary.SummaryText ?? string.Empty).Length;
            }
        }

        // Summarize is chosen whenever no turn fit, even when the summarizer returned nothing.
        result.Strategy = selected.Count == 0
            ? CompressionStrategy.Summarize
            : result.Summary != null
                ? CompressionStrategy.Hybrid
                : CompressionStrategy.SelectiveKeep;
        result.CompressedLength = used;
        result.Reasoning = $"保留 {selected.Count} 轮，舍弃 {dropped.Count} 轮" +
                           (result.Summary != null ? "（已生成摘要）" : string.Empty) +
                           $"，预算 {maxContextLength} 字";
        _logger.LogDebug("上下文压缩: {Strategy} {Reasoning}", result.Strategy, result.Reasoning);
        return result;
    }

    /// <summary>
    /// Uses the Full strategy for more than six dropped turns and KeyPoints otherwise. An empty
    /// list returns null without calling the summarizer.
    /// </summary>
    private async Task<ConversationSummary?> TrySummarizeAsync(List<ConversationTurn> turns, bool full, CancellationToken ct)
    {
        if (turns.Count == 0)
            return null;
        try
        {
            return await _summarizer.SummarizeConversationAsync(
                turns, full ? SummarizationStrategy.Full : SummarizationStrategy.KeyPoints, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("上下文压缩摘要失败，仅保留选中轮次: {Error}", ex.Message);
            return null;
        }
    }

    private static int Length(ConversationTurn turn) =>
        (turn.UserInput?.Length ?? 0) + (turn.AssistantResponse?.Length ?? 0);
}
