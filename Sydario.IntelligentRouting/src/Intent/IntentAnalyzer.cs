using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Intent;

/// <summary>
/// Keyword-based intent analyzer: each intent has cue words (Chinese and English); the intent
/// with the most cues found is primary, the other matched ones are secondary.
/// </summary>
public sealed class IntentAnalyzer : IIntentAnalyzer
{
    /// <summary>Cue words per intent, tried in this order (ties keep the earlier intent).</summary>
    private static readonly (IntentType Intent, string[] Cues)[] Rules =
    {
        (IntentType.CapabilityQuery, new[] { "你能做什么", "你会什么", "你可以做什么", "有哪些功能", "what can you do", "your capabilities" }),
        (IntentType.ImageManipulation, new[] { "图片", "图像", "照片", "画一", "画个", "截图", "image", "picture", "photo", "draw" }),
        (IntentType.Generation, new[] { "写一", "写个", "生成", "创作", "起草", "翻译", "write", "generate", "compose", "translate", "draft" }),
        (IntentType.DataAnalysis, new[] { "分析", "统计", "对比", "趋势", "报表", "analyze", "analyse", "statistics", "compare", "trend" }),
        (IntentType.Command, new[] { "打开", "关闭", "运行", "执行", "启动", "删除", "设置", "提醒我", "open ", "close ", "run ", "execute", "start ", "delete ", "set ", "remind me" }),
        (IntentType.Question, new[] { "?", "？", "吗", "什么", "怎么", "为什么", "如何", "哪", "几", "多少", "what", "how", "why", "when", "where", "which", "who" }),
        (IntentType.Conversation, new[] { "你好", "您好", "谢谢", "早上好", "晚安", "哈哈", "hello", "hi ", "thanks", "thank you", "good morning", "good night" }),
    };

    private readonly IWslContainerdLogger _logger;

    public IntentAnalyzer(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<IntentAnalysisResult> AnalyzeIntentAsync(string input, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A trailing space lets cues like "hi " and "run " match at the end of the input too.
        var text = (input ?? string.Empty).Trim().ToLowerInvariant() + " ";
        if (text.Trim().Length == 0)
        {
            return Task.FromResult(new IntentAnalysisResult
            {
                PrimaryIntent = IntentType.Unknown,
                Confidence = 0f,
                RequiresFurtherAnalysis = true,
                Reasoning = "empty input"
            });
        }

        var scored = new List<(IntentType Intent, List<string> Hits)>();
        foreach (var (intent, cues) in Rules)
        {
            var hits = cues.Where(c => text.Contains(c, StringComparison.Ordinal)).ToList();
            if (hits.Count > 0)
                scored.Add((intent, hits));
        }

        IntentAnalysisResult result;
        if (scored.Count == 0)
        {
            // Nothing matched: plain statements are treated as conversation, with low confidence.
            result = new IntentAnalysisResult
            {
                PrimaryIntent = IntentType.Conversation,
                Confidence = 0.3f,
                RequiresFurtherAnalysis = true,
                Reasoning = "no cue words matched"
            };
        }
        else
        {
            // OrderByDescending is stable, so equal scores keep the rule order.
            var ordered = scored.OrderByDescending(s => s.Hits.Count).ToList();
            var primary = ordered[0];
            var runnerUp = ordered.Count > 1 ? ordered[1].Hits.Count : 0;
            // More cues and a clearer lead over the next intent raise the confidence.
            var confidence = Math.Min(0.95f, 0.5f + 0.1f * primary.Hits.Count + 0.1f * (primary.Hits.Count - runnerUp));
            result = new IntentAnalysisResult
            {
                PrimaryIntent = primary.Intent,
                SecondaryIntents = ordered.Skip(1).Select(s => s.Intent).ToArray(),
                Confidence = confidence,
                RequiresFurtherAnalysis = confidence < 0.6f,
                Reasoning = string.Join("; ", ordered.Select(s => $"{s.Intent}: {string.Join(", ", s.Hits.Select(h => h.Trim()))}"))
            };
        }

        _logger.LogDebug("意图分析: {0} (置信度 {1:F2})", result.PrimaryIntent, result.Confidence);
        return Task.FromResult(result);
    }
}
