/*
 * Runs one self-improvement pass over the editable prompt assets. For each asset it either rolls
 * back a promoted version that now does worse than its baseline, or promotes or discards a waiting
 * candidate, or, when the serving text fails too often, asks a local Ollama model for a rewrite to
 * store as the next candidate. PromptPromotionGate makes each decision from PromptSlotTelemetry
 * counts, and the job keeps those counts in step: a promotion turns them into the baseline, and a
 * rollback clears them. At most one step is taken per asset per pass.
 */
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Prompt.Growth;

/// <summary>What one growth pass did.</summary>
public sealed class PromptGrowthReport
{
    /// <summary>
    /// Each branch of RunOnceAsync ends that asset's turn, so a path lands in at most one of these
    /// four lists per pass.
    /// </summary>
    public List<string> Proposed { get; } = new();
    public List<string> Promoted { get; } = new();
    public List<string> Rejected { get; } = new();
    public List<string> RolledBack { get; } = new();
}

/// <summary>
/// 提示词自增长：对每个可编辑资产 ① 晋升后变差则回滚；② 有候选则过闸（晋升/丢弃）；
/// ③ 当前版本失败偏多时请本机模型改写一份候选（保留占位符与输出格式）。
/// 无推理服务或无已安装模型时只做 ① ②。
/// </summary>
public sealed class PromptGrowthJob
{
    private const string CandidateSource = "growth_job";

    private readonly IPromptPackService _pack;
    private readonly IWslContainerdLogger _logger;
    private readonly PromptSlotTelemetry _telemetry;
    private readonly IOllamaInferenceManager? _ollama;
    private readonly IUserPreferencesService? _userPreferences;
    private readonly IModelConfigurationService? _modelConfiguration;
    /// <summary>
    /// The gate shares the job's telemetry and pack, so its decisions read the same counts and
    /// metadata the job changes.
    /// </summary>
    private readonly PromptPromotionGate _gate;

    public PromptGrowthJob(
        IPromptPackService pack,
        IWslContainerdLogger logger,
        PromptSlotTelemetry telemetry,
        IOllamaInferenceManager? ollama = null,
        IUserPreferencesService? userPreferences = null,
        IModelConfigurationService? modelConfiguration = null)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _ollama = ollama;
        _userPreferences = userPreferences;
        _modelConfiguration = modelConfiguration;
        _gate = new PromptPromotionGate(telemetry, pack);
    }

    public async Task<PromptGrowthReport> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var report = new PromptGrowthReport();
        string? model = null;
        // The model is looked up at most once per pass, and only when some asset needs growth. A
        // failed lookup (null) is remembered too, so later assets skip growth instead of retrying.
        var modelResolved = false;

        foreach (var asset in _pack.GetAssets().Where(a => a.Editable))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = asset.RelativePath;
            try
            {
                // Rollback ends the asset's turn even when RollbackActive returns false, so that
                // asset gets no candidate judging or growth in this pass.
                if (_gate.ShouldRollback(path))
                {
                    if (_pack.RollbackActive(path, _gate.Cooldown))
                    {
                        // Reset also zeroes the baseline, which makes BaselineRate null, so
                        // ShouldRollback stays false for the restored text until another promotion
                        // sets a baseline.
                        _telemetry.Reset(path);
                        report.RolledBack.Add(path);
                    }
                    continue;
                }

                switch (_gate.EvaluateCandidate(path))
                {
                    case PromptGateDecision.Promote:
                        if (_pack.PromoteCandidate(path, _gate.Cooldown))
                        {
                            // The old version's counts become the baseline that ShouldRollback
                            // later compares against. Counting restarts at zero, so the new text
                            // needs MinSamples uses before any verdict.
                            _telemetry.StartNewVersion(path);
                            report.Promoted.Add(path);
                        }
                        continue;
                    case PromptGateDecision.Reject:
                        _pack.DiscardCandidate(path);
                        report.Rejected.Add(path);
                        continue;
                }

                // A Wait decision falls through to here. NeedsGrowth is false while a candidate is
                // pending, so a waiting candidate is never overwritten.
                if (_ollama == null || !_gate.NeedsGrowth(path))
                    continue;

                if (!modelResolved)
                {
                    model = await OllamaModelResolver.TryResolveInstalledAsync(
                        _userPreferences, _modelConfiguration, _logger, cancellationToken);
                    modelResolved = true;
                }

                if (string.IsNullOrWhiteSpace(model))
                    continue;

                // The proposal must pass the same structural check the gate applies later, so a
                // rewrite that drops a placeholder is never stored.
                var proposal = await ProposeAsync(model!, path, cancellationToken);
                if (proposal != null && _gate.IsStructurallyValid(path, proposal))
                {
                    _pack.SaveCandidate(path, proposal, CandidateSource);
                    report.Proposed.Add(path);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the general catch does not swallow it; any other
                // failure only skips the current asset.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("提示词自增长处理失败 {Asset}: {Error}", path, ex.Message);
            }
        }

        // Writes any counts RecordOutcome has batched but not yet saved.
        _telemetry.Flush();
        _logger.LogInformation(
            "提示词自增长完成: proposed={Proposed} promoted={Promoted} rejected={Rejected} rolled_back={RolledBack}",
            report.Proposed.Count, report.Promoted.Count, report.Rejected.Count, report.RolledBack.Count);
        return report;
    }

    private async Task<string?> ProposeAsync(string model, string relativePath, CancellationToken ct)
    {
        var current = _pack.GetRawTemplate(relativePath).Trim();
        var stats = _telemetry.GetStats(relativePath);
        // In a $$ raw string only double braces interpolate, so the single-brace {Name} in the
        // instructions reaches the model literally.
        var prompt = $$"""
            下面是本地助手使用的一段提示词，最近 {{stats.Uses}} 次使用中只有 {{stats.Successes}} 次得到可用结果。
            请改写它，让模型更稳定地按要求输出。要求：
            1. 所有花括号写法（占位符如 {Name}、转义用的双花括号）原样保留；
            2. 保留原来规定的输出格式与字段名；
            3. 更简洁、更明确，不要加入与任务无关的内容；
            4. 只输出改写后的提示词全文，不要解释，不要代码块。

            === 原提示词 ===
            {{current}}
            === 结束 ===
            """;

        var response = await _ollama!.GenerateTextAsync(new OllamaGenerateRequest
        {
            Model = model,
            Prompt = prompt,
            Temperature = 0.3f,
            NumPredict = 1024,
            Think = false,
            Scenario = "提示词自增长"
        }, ct);

        var text = StripFence(response?.Response);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Example: "```md\nText\n```" becomes "Text". A reply with only an opening fence keeps it,
    /// because the last ``` is then the opening one at index 0.
    /// </summary>
    private static string? StripFence(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var t = text.Trim();
        if (t.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewline = t.IndexOf('\n');
            var lastFence = t.LastIndexOf("```", StringComparison.Ordinal);
            if (firstNewline > 0 && lastFence > firstNewline)
                t = t[(firstNewline + 1)..lastFence].Trim();
        }

        return t;
    }
}
