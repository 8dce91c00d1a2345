/*
 * Keeps a short rolling summary of each user's session up to date by asking a locally installed
 * Ollama model to rewrite it after a turn. EnqueueAfterTurn filters the recent lines and reads the
 * current summary from the store on the caller's thread. It then hands the rest to a thread-pool
 * task so the caller does not wait. That task resolves a model, builds a prompt from the old
 * summary plus the latest lines, trims the reply to 400 characters and writes it back to the
 * store. Any exception in the background work is logged as a warning and does not reach the
 * caller.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.IntelligentRouting.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 会话滚动摘要：异步调用本地 Ollama 更新 <see cref="ISessionRollingDigestStore"/>，供影子 LLM 与注入使用。
/// </summary>
public sealed class SessionRollingDigestService
{
    private readonly IOllamaInferenceManager _ollamaManager;
    private readonly IWslContainerdLogger _logger;
    private readonly ISessionRollingDigestStore _store;
    private readonly IUserPreferencesService? _userPreferences;
    private readonly IModelConfigurationService? _modelConfiguration;

    public SessionRollingDigestService(
        IOllamaInferenceManager ollamaManager,
        IWslContainerdLogger logger,
        ISessionRollingDigestStore store,
        IUserPreferencesService? userPreferences = null,
        IModelConfigurationService? modelConfiguration = null)
    {
        _ollamaManager = ollamaManager ?? throw new ArgumentNullException(nameof(ollamaManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _userPreferences = userPreferences;
        _modelConfiguration = modelConfiguration;
    }

    /// <summary>
    /// 在本轮对话结束后调度更新（不阻塞主路径）。
    /// </summary>
    public void EnqueueAfterTurn(
        string? userId,
        string? sessionId,
        IReadOnlyList<string>? recentUserLines,
        IReadOnlyList<string>? recentAssistantLines)
    {
        // Without a user id nothing is stored. A null session id is allowed and is passed through
        // to the store.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        // ToList copies the filtered lines, so later changes to the caller's lists do not reach
        // the background task.
        var userLines = recentUserLines?.Where(l => !string.IsNullOrWhiteSpace(l)).ToList() ?? new List<string>();
        var assistantLines = recentAssistantLines?.Where(l => !string.IsNullOrWhiteSpace(l)).ToList() ?? new List<string>();
        if (userLines.Count == 0 && assistantLines.Count == 0)
        {
            return;
        }

        // The prior digest is read now, before the background task runs. Two updates enqueued
        // close together therefore start from the same digest, and the later Set wins.
        var priorDigest = _store.TryGet(userId, sessionId);

        // The task is not awaited, so the catch below is the only handler for its failures.
        _ = Task.Run(async () =>
        {
            try
            {
                await UpdateDigestAsync(userId, sessionId, userLines, assistantLines, priorDigest).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("SessionRollingDigest 异步更新失败: {Error}", ex.Message);
            }
        });
    }

    private async Task UpdateDigestAsync(
        string userId,
        string? sessionId,
        IReadOnlyList<string> userLines,
        IReadOnlyList<string> assistantLines,
        string? priorDigest)
    {
        var model = await OllamaModelResolver.TryResolveInstalledAsync(
            _userPreferences,
            _modelConfiguration,
            _logger).ConfigureAwait(false);
        // If no model is installed there is no update, and the stored digest stays as it was.
        if (string.IsNullOrWhiteSpace(model))
        {
            _logger.LogDebug("SessionRollingDigest: 无已安装模型，跳过");
            return;
        }

        var prompt = BuildPrompt(userLines, assistantLines, priorDigest);
        // The low temperature makes the output less varied, and NumPredict caps the reply length
        // in tokens.
        var request = new OllamaGenerateRequest
        {
            Model = model,
            Prompt = prompt,
            Temperature = 0.2f,
            NumPredict = 256,
            Think = false,
            Scenario = "会话滚动摘要",
        };

        var response = await _ollamaManager.GenerateTextAsync(request).ConfigureAwait(false);
        // A null response or null text becomes an empty string and leaves the store unchanged.
        var text = response?.Response?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            _logger.LogDebug("SessionRollingDigest: 模型返回空摘要，跳过写入");
            return;
        }

        const int maxLen = 400;
        // The prompt asks for 200 to 400 characters, but the model may return more. A
        // 450-character reply keeps only its first 400.
        if (text.Length > maxLen)
        {
            text = text[..maxLen];
        }

        _store.Set(userId, sessionId, text);
        _logger.LogInformation(
            "SessionRollingDigest 已更新 user={UserId} session={SessionId} chars={Chars}",
            userId,
            sessionId ?? "(null)",
            text.Length);
    }

    private static string BuildPrompt(
        IReadOnlyList<string> userLines,
        IReadOnlyList<string> assistantLines,
        string? priorDigest)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("请将下列会话片段压缩为一段中文滚动摘要，说明「本会话目前在聊什么」。");
        sb.AppendLine("要求：200～400 字；只输出摘要正文，不要标题、列表或 JSON。");
        // With no prior digest this section is omitted, and the model writes a fresh summary.
        if (!string.IsNullOrWhiteSpace(priorDigest))
        {
            sb.AppendLine();
            sb.AppendLine("已有摘要（可在其基础上增量更新）：");
            sb.AppendLine(priorDigest.Trim());
        }

        sb.AppendLine();
        sb.AppendLine("最近用户发言：");
        // Only the last six lines of each list are sent; with nine user lines, lines four to nine
        // go in. Blank lines were filtered out earlier, so no entry is empty after Trim.
        foreach (var line in userLines.TakeLast(6))
        {
            sb.AppendLine("- " + line.Trim());
        }

        sb.AppendLine();
        // Both headings are written even when their list is empty.
        sb.AppendLine("最近助手回复：");
        foreach (var line in assistantLines.TakeLast(6))
        {
            sb.AppendLine("- " + line.Trim());
        }

        return sb.ToString();
    }
}
