/*
 * Builds a per-user insight report from chat messages newer than a stored per-user cursor.
 * RunAnalysisAsync reads those messages in keyset pages of BatchSize rows and stores a rule-based
 * summary row for each page. It then asks an Ollama model to synthesize the final report from the
 * previous report, the window's domain stats and the joined page summaries. If the model call
 * throws or returns unusable JSON, a rule-based payload takes its place. The report is stored
 * before the cursor moves to the end of the covered range, so the next run starts from there;
 * GetOverviewAsync reads the same cursor and stats without writing anything.
 */
using System.Text.Json;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;
using Sydario.PostgreSQL;
using Sydario.PostgreSQL.Models;
using Microsoft.Extensions.Logging;
using WslContainerd.Ollama;

namespace Sydario.App.Services.DataInsight;

/// <summary>
/// 用户洞察：keyset 分批聚合 + 终态综合大模型报告，
/// 覆盖对话 + 反馈 + 知识库 + 指令四域。
/// </summary>
public sealed class DataInsightService : IDataInsightService
{
    /// <summary>
    /// Key under which the message cursor is read and upserted; it is also stamped as the Source of
    /// every batch summary row.
    /// </summary>
    public const string CursorSourceMessages = "messages";

    /// <summary>洞察按消息量分批时每批的消息数。</summary>
    private const int BatchSize = 80;

    /// <summary>
    /// Start time used when the user has no stored cursor; GetOverviewAsync turns it back into a
    /// null CursorAt, and the keyset loop uses it to pick Guid.Empty as the starting id.
    /// </summary>
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Starting keyset id when resuming from a stored cursor time, in place of Guid.Empty used from
    /// Epoch.
    /// </summary>
    private static readonly Guid GuidMax = Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff");
    /// <summary>
    /// Minimum gap between "batch" progress reports for middle pages; the first and final pages are
    /// reported regardless.
    /// </summary>
    private static readonly TimeSpan ProgressMinInterval = TimeSpan.FromMilliseconds(500);

    private readonly IPostgreSQLService _pg;
    private readonly IPromptPackService _promptPack;
    private readonly global::WslContainerd.Ollama.IOllamaInferenceManager _ollama;
    private readonly IUserPreferencesService _prefs;
    private readonly IModelConfigurationService _models;
    private readonly ILogger<DataInsightService> _logger;

    public DataInsightService(
        IPostgreSQLService pg,
        IPromptPackService promptPack,
        global::WslContainerd.Ollama.IOllamaInferenceManager ollama,
        IUserPreferencesService prefs,
        IModelConfigurationService models,
        ILogger<DataInsightService> logger)
    {
        _pg = pg;
        _promptPack = promptPack;
        _ollama = ollama;
        _prefs = prefs;
        _models = models;
        _logger = logger;
    }

    /// <summary>
    /// Estimates pending work without reading messages: for example, 170 messages since the cursor
    /// gives Ceiling(170 / 80.0) = 3 batches, and 0 or fewer gives 0.
    /// </summary>
    public async Task<InsightOverview> GetOverviewAsync(string userId, CancellationToken cancellationToken = default)
    {
        var latest = await _pg.GetLatestInsightReportAsync(userId, cancellationToken).ConfigureAwait(false);
        var cursor = await _pg.GetInsightCursorAsync(userId, CursorSourceMessages, cancellationToken).ConfigureAwait(false)
                     ?? Epoch;
        var now = DateTime.UtcNow;
        var stats = await _pg.QueryInsightDomainStatsAsync(userId, cursor, now, cancellationToken).ConfigureAwait(false);
        var batches = stats.MessageCount <= 0 ? 0 : (int)Math.Ceiling(stats.MessageCount / (double)BatchSize);
        return new InsightOverview
        {
            LatestReport = latest,
            PendingMessageEstimate = stats.MessageCount,
            EstimatedBatches = batches,
            CursorAt = cursor == Epoch ? null : cursor
        };
    }

    public Task<IReadOnlyList<InsightReportRow>> ListHistoryAsync(string userId, int limit = 20, CancellationToken cancellationToken = default)
        => _pg.ListInsightReportsAsync(userId, limit, cancellationToken);

    /// <summary>
    /// Runs the whole analysis on the thread pool so callers on a UI thread are not blocked while
    /// pages and the model call run.
    /// </summary>
    public Task<InsightReportRow> RunAnalysisAsync(string userId, IProgress<InsightProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => RunAnalysisCoreAsync(userId, progress, cancellationToken), cancellationToken);

    private async Task<InsightReportRow> RunAnalysisCoreAsync(
        string userId,
        IProgress<InsightProgress>? progress,
        CancellationToken cancellationToken)
    {
        // One id shared by every batch summary row and the final report of this run, linking them
        // together.
        var runId = Guid.NewGuid();
        var cursor = await _pg.GetInsightCursorAsync(userId, CursorSourceMessages, cancellationToken).ConfigureAwait(false)
                     ?? Epoch;
        // Fixed upper bound of this run; it bounds the stats query and, plus one second, the page
        // reads.
        var now = DateTime.UtcNow;
        var previous = await _pg.GetLatestInsightReportAsync(userId, cancellationToken).ConfigureAwait(false);

        // These window-wide counts drive the progress text, every batch summary, the synthesis
        // prompt and the fallback report.
        var stats = await _pg.QueryInsightDomainStatsAsync(userId, cursor, now, cancellationToken).ConfigureAwait(false);
        ReportProgress(progress, new InsightProgress
        {
            Phase = "prepare",
            Message = stats.MessageCount == 0
                ? "没有新的对话数据可分析（仍可基于历史 rollup 刷新总览）"
                : $"发现约 {stats.MessageCount} 条新消息，准备分批…"
        });

        var batchSummaries = new List<string>();
        // With no pages read, coverage runs from the cursor to now, so the cursor still advances
        // to now at the end.
        var coverageStart = cursor;
        var coverageEnd = now;
        var batchIdx = 0;

        if (stats.MessageCount > 0)
        {
            // 粗略预估批次数供进度展示；实际以分页结果为准
            var estimatedBatches = Math.Max(1, (int)Math.Ceiling(stats.MessageCount / (double)BatchSize));

            var watermarkAt = cursor.ToUniversalTime();
            var watermarkId = cursor == Epoch ? Guid.Empty : GuidMax;
            var readLimitAt = now.AddSeconds(1);
            var lastProgress = DateTime.UtcNow;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (batch, hasMore) = await _pg.QueryMessagesKeysetPageAsync(
                    userId, watermarkAt, watermarkId, readLimitAt, BatchSize, cancellationToken).ConfigureAwait(false);
                if (batch.Count == 0) break;

                batchIdx++;
                var first = batch[0];
                var last = batch[^1];
                var rangeStart = first.CreatedAt.ToUniversalTime();
                var rangeEnd = last.CreatedAt.ToUniversalTime();
                coverageEnd = rangeEnd;

                var now2 = DateTime.UtcNow;
                // Reports on the first page, on any page at or past the estimate, on the final
                // page, or once 500 ms have passed since the last report.
                if (batchIdx == 1 || batchIdx >= estimatedBatches || !hasMore || now2 - lastProgress >= ProgressMinInterval)
                {
                    lastProgress = now2;
                    ReportProgress(progress, new InsightProgress
                    {
                        Phase = "batch",
                        CurrentBatch = Math.Min(batchIdx, estimatedBatches),
                        TotalBatches = estimatedBatches,
                        Message = $"第 {batchIdx}/{estimatedBatches} 批：对话分节聚合中…"
                    });
                }

                // Each page summary embeds the same window-wide domain counts, not per-page
                // counts.
                var summary = BuildRuleBatchSummary(batch, stats);
                var summaryJson = JsonSerializer.Serialize(summary);
                batchSummaries.Add(summaryJson);

                // Each page summary is saved before the next page is read, so a run that fails
                // partway leaves its earlier rows under this runId.
                await _pg.InsertInsightBatchSummaryAsync(new InsightBatchSummaryRow
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    RunId = runId,
                    BatchIndex = batchIdx,
                    Source = CursorSourceMessages,
                    RangeStart = rangeStart,
                    RangeEnd = rangeEnd,
                    SummaryJson = summaryJson,
                    CreatedAt = DateTime.UtcNow
                }, cancellationToken).ConfigureAwait(false);

                // The next page starts after the last row of this one, using its time and id as
                // the keyset.
                watermarkAt = rangeEnd;
                watermarkId = last.Id;
                if (!hasMore) break;
            } // end while keyset loop
        } // end if (stats.MessageCount > 0)

        ReportProgress(progress, new InsightProgress
        {
            Phase = "synthesize",
            CurrentBatch = batchIdx,
            TotalBatches = Math.Max(batchIdx, 1),
            Message = "终态综合：正在生成洞察报告…"
        });

        // The previous report is condensed to tier, headline and coverage end, with the end
        // formatted by the "u" universal pattern.
        var previousJson = previous is null ? "（无历史报告，本次为首次洞察）" :
            $"档位={previous.FitTier}; 标题={previous.Headline}; 覆盖至={previous.CoverageEnd:u}";
        var domainJson = JsonSerializer.Serialize(stats);
        // Pages are labelled #批1, #批2, … in read order and separated by "---" lines; the joined
        // text is cut to 12,000 characters before it goes into the prompt.
        var batchesJson = batchSummaries.Count == 0
            ? "（无新批次；请结合历史 rollup 给出成长见证式更新或说明暂无增量）"
            : string.Join("\n---\n", batchSummaries.Select((b, i) => $"#批{i + 1}\n{b}"));

        string synthesisPrompt = _promptPack.FormatSideTask("data_insight_synthesis",
            new Dictionary<string, string>
            {
                ["PreviousRollup"] = previousJson,
                ["DomainStats"] = domainJson,
                ["BatchSummaries"] = Truncate(batchesJson, 12_000)
            });

        InsightReportPayload payload;
        try
        {
            // Model resolution sits inside the try, so any failure there also falls back to the
            // rule-based report.
            var synthesisModel = await ResolveDeepModelAsync().ConfigureAwait(false);

            var synthesisResponse = await _ollama.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = synthesisModel,
                Prompt = synthesisPrompt,
                Temperature = 0.3f,
                NumPredict = 2048,
                Think = false,
                Scenario = "数据分析终态综合"
            }).ConfigureAwait(false);
            // The JSON object is taken from the visible response first and from the thinking text
            // only when the response holds none.
            payload = ParseOrFallback(ExtractJsonObject(synthesisResponse.Response) ?? ExtractJsonObject(synthesisResponse.Thinking), stats, previous);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "洞察终态综合失败，使用规则回退报告");
            // Any exception from resolution, the call or parsing ends here, so the run still
            // produces and stores a report.
            payload = BuildFallbackPayload(stats, previous);
        }

        var report = new InsightReportRow
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            RunId = runId,
            CoverageStart = coverageStart,
            CoverageEnd = coverageEnd,
            FitTier = payload.FitTier,
            Headline = payload.Headline,
            ReportJson = JsonSerializer.Serialize(payload),
            PreviousReportId = previous?.Id.ToString("D"),
            BatchCount = batchIdx,
            CreatedAt = DateTime.UtcNow
        };
        // The report is stored before the cursor moves; if this insert throws, the cursor stays
        // put and the next run covers the same messages again.
        await _pg.InsertInsightReportAsync(report, cancellationToken).ConfigureAwait(false);
        await _pg.UpsertInsightCursorAsync(userId, CursorSourceMessages, coverageEnd, cancellationToken).ConfigureAwait(false);

        ReportProgress(progress, new InsightProgress
        {
            Phase = "done",
            CurrentBatch = batchIdx,
            TotalBatches = Math.Max(batchIdx, 1),
            Message = "洞察完成"
        });

        return report;
    }

    /// <summary>
    /// Lets callers pass no progress sink.
    /// </summary>
    private static void ReportProgress(IProgress<InsightProgress>? progress, InsightProgress value)
    {
        if (progress is null) return;
        progress.Report(value);
    }

    /// <summary>基于规则的批次摘要。</summary>
    private static object BuildRuleBatchSummary(
        IReadOnlyList<MessageInfo> messages,
        InsightDomainStats domain)
    {
        // Only non-empty user messages feed topic extraction; assistant and other roles are left
        // out.
        var userTexts = messages.Where(m => m.Role == MessageRole.User).Select(m => m.Content ?? "").Where(s => s.Length > 0).ToList();
        var topics = ExtractRoughTopics(userTexts);
        // Shows at most the first 12 messages of the page, tagged U for user, A for assistant and
        // T for any other role, each cut to 120 characters plus an ellipsis.
        var gists = messages.Take(12).Select(m => $"[{(m.Role == MessageRole.User ? "U" : m.Role == MessageRole.Assistant ? "A" : "T")}] {Truncate(m.Content ?? "", 120)}");
        return new
        {
            messageCount = messages.Count,
            userMessages = messages.Count(m => m.Role == MessageRole.User),
            assistantMessages = messages.Count(m => m.Role == MessageRole.Assistant),
            topics,
            gists,
            domain = new { domain.FeedbackCount, domain.KbDocumentCount, domain.ShellRunCount }
        };
    }

    /// <summary>
    /// Splits on whitespace and both ASCII and full-width punctuation, keeps tokens of 2 to 12
    /// characters that are not all digits, counts them case-insensitively, and returns up to the 8
    /// most frequent.
    /// </summary>
    private static List<string> ExtractRoughTopics(IReadOnlyList<string> texts)
    {
        var wordCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in texts)
        {
            foreach (var part in System.Text.RegularExpressions.Regex.Split(t, @"[\s，。！？、；：,.!?;:\-_/\\]+"))
            {
                // For example "a" and a 13-character token are dropped here, and "2024" is dropped
                // by the digit check below.
                if (part.Length is < 2 or > 12) continue;
                if (part.All(char.IsDigit)) continue;
                wordCounts[part] = wordCounts.GetValueOrDefault(part) + 1;
            }
        }
        return wordCounts.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// Tries the user's deep-reasoning model id, then the first installed model tagged
    /// deep_reasoning with an Ollama name. If neither applies or either step throws, it tries
    /// OllamaModelResolver, then the router model id, and returns an empty string when all of these
    /// are empty.
    /// </summary>
    private async Task<string> ResolveDeepModelAsync()
    {
        try
        {
            var prefs = await _prefs.GetUserPreferencesAsync();
            if (!string.IsNullOrWhiteSpace(prefs.DefaultDeepReasoningModelId))
                return prefs.DefaultDeepReasoningModelId;

            var ms = await _models.GetModelsByTagsAsync(["deep_reasoning"], false);
            var deep = ms.FirstOrDefault(m => m.IsInstalled);
            if (deep is not null && !string.IsNullOrWhiteSpace(deep.OllamaName))
                return deep.OllamaName!;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "解析深度模型失败，回退路由偏好");
        }

        var preferences = await _prefs.GetUserPreferencesAsync();
        var fromInst = await OllamaModelResolver.TryResolveInstalledAsync(_prefs, _models).ConfigureAwait(false);
        return fromInst ?? (string.IsNullOrWhiteSpace(preferences.DefaultRouterModelId)
            ? string.Empty
            : preferences.DefaultRouterModelId);
    }

    /// <summary>
    /// Property names match case-insensitively; a parse result is accepted only when it is non-null
    /// with a non-blank FitTier, and any deserialization exception falls back to the rule-based
    /// payload.
    /// </summary>
    private static InsightReportPayload ParseOrFallback(string? json, InsightDomainStats stats, InsightReportRow? previous)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<InsightReportPayload>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (parsed is not null && !string.IsNullOrWhiteSpace(parsed.FitTier))
                {
                    NormalizeTier(parsed);
                    return parsed;
                }
            }
            catch { /* fallback */ }
        }
        return BuildFallbackPayload(stats, previous);
    }

    private static void NormalizeTier(InsightReportPayload payload)
    {
        // Any tier outside these four labels is replaced with 工具磨合.
        var allowed = new[] { "初识探索", "工具磨合", "稳定协作", "深度依赖" };
        if (!allowed.Contains(payload.FitTier))
            payload.FitTier = "工具磨合";
    }

    private static InsightReportPayload BuildFallbackPayload(InsightDomainStats stats, InsightReportRow? previous)
    {
        // Tier rules in order: under 20 messages gives 初识探索; any shell run or imported document
        // gives 工具磨合; more than 5 feedback entries gives 稳定协作; otherwise 工具磨合. For example, 50
        // messages, no shell runs or documents and 6 feedback entries give 稳定协作.
        var tier = stats.MessageCount < 20 ? "初识探索"
            : stats.ShellRunCount + stats.KbDocumentCount > 0 ? "工具磨合"
            : stats.FeedbackCount > 5 ? "稳定协作" : "工具磨合";
        return new InsightReportPayload
        {
            Headline = stats.MessageCount == 0
                ? "本期几乎没有新的对话增量，成长档案保持上一洞察。"
                : $"本轮新增约 {stats.MessageCount} 条消息，正在形成更清晰的使用画像。",
            FitTier = tier,
            FitReason = "基于消息量、反馈与工具使用的规则估计（模型综合不可用时的回退）。",
            DeltaVsLast = previous is null ? "首次洞察" : $"相对上次：消息 +{stats.MessageCount}，反馈 +{stats.FeedbackCount}",
            Dimensions =
            [
                new() { Name = "对话粘性", Trend = stats.MessageCount > 0 ? "up" : "flat", Note = $"新增消息 {stats.MessageCount}" },
                new() { Name = "工具采纳", Trend = stats.ShellRunCount + stats.KbDocumentCount > 0 ? "up" : "flat", Note = $"指令 {stats.ShellRunCount} / 知识库导入 {stats.KbDocumentCount}" },
                new() { Name = "知识共建", Trend = stats.KbDocumentCount > 0 ? "up" : "flat", Note = $"导入 {stats.KbDocumentCount}" },
                new() { Name = "反馈参与", Trend = stats.FeedbackCount > 0 ? "up" : "flat", Note = $"反馈 {stats.FeedbackCount}（👍 {stats.FeedbackCorrectCount}）" },
                new() { Name = "系统可靠感", Trend = "flat", Note = "需更多回合才能观察空响应/刷新趋势" }
            ],
            UserSection = $"用户消息 {stats.UserMessageCount}，助手回复 {stats.AssistantMessageCount}。",
            AssistantSection = "本回合以规则回退生成；下次分析将优先使用深度模型终态综合。",
            ChatSection = $"对话增量 {stats.MessageCount} 条；反馈 {stats.FeedbackCount} 条。",
            KnowledgeSection = $"本期导入知识库文档 {stats.KbDocumentCount} 份。",
            ShellSection = $"指令执行 {stats.ShellRunCount} 次（成功 {stats.ShellSuccessCount}）。",
            Suggestions = []
        };
    }

    /// <summary>
    /// Returns the text from the first '{' through the brace that brings the nesting depth back to
    /// zero, or null when there is no '{' or the braces never balance.
    /// </summary>
    private static string? ExtractJsonObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        var start = text.IndexOf('{');
        if (start < 0) return null;
        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            // For example, in "ok {\"a\":{\"b\":1}} end" the depth goes 1, 2, 1, 0, and
            // {"a":{"b":1}} is returned.
            if (text[i] == '{') depth++;
            else if (text[i] == '}')
            {
                depth--;
                if (depth == 0)
                    return text[start..(i + 1)];
            }
        }
        return null;
    }

    /// <summary>
    /// A cut string keeps max characters and then gets "…", so the result is max + 1 characters
    /// long; null and empty inputs come back unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";
}
