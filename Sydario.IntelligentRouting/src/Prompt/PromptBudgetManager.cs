/*
 * Estimates prompt token counts with a fixed four-characters-per-token rule and trims text to fit
 * a token budget. It also checks that the conversation, memory and plan shares of a budget stay
 * within set bounds.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt;

/// <summary>
/// Prompt预算管理器
/// 负责计算和管理Prompt的Token预算
/// </summary>
public class PromptBudgetManager
{
    private readonly IWslContainerdLogger _logger;

    public PromptBudgetManager(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 估算文本的Token数量
    /// 简化估算：按约4字符/token计算
    /// </summary>
    public int EstimateTokens(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var totalChars = text.Length;
        // Example: 10 characters gives ceil(2.5) = 3 tokens; text in any script is counted the
        // same way.
        return (int)Math.Ceiling(totalChars / 4.0);
    }

    /// <summary>
    /// 截断文本以适应Token预算
    /// </summary>
    /// <param name="text">原始文本</param>
    /// <param name="maxTokens">最大Token数</param>
    /// <param name="preserveEnding">是否保留结尾（用于历史对话）</param>
    public string TruncateToTokenBudget(string text, int maxTokens, bool preserveEnding = true)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var currentTokens = EstimateTokens(text);
        if (currentTokens <= maxTokens)
            return text;

        var maxChars = maxTokens * 4; // 保守估计，按英文计算
        if (maxChars >= text.Length)
            return text;

        if (preserveEnding)
        {
            // 保留结尾（历史对话优先）
            var startLength = (int)(maxChars * 0.6);
            var endLength = (int)(maxChars * 0.4);
            var start = text.Substring(0, startLength);
            var end = text.Substring(text.Length - endLength);
            return $"{start}\n[...省略...]\n{end}";
        }
        else
        {
            // 保留开头（知识检索优先）
            return text.Substring(0, maxChars) + "\n[...省略...]";
        }
    }

    /// <summary>
    /// 验证预算分配是否合理
    /// </summary>
    public bool ValidateBudgetAllocation(float convRatio, float memRatio, float planRatio, out string? error)
    {
        var total = convRatio + memRatio + planRatio;
        // The sum must be within 0.01 of 1.0: 0.4+0.4+0.2 passes, while 0.5+0.4+0.2 = 1.1 fails.
        // Checks run in order and report only the first failure.
        if (Math.Abs(total - 1.0f) > 0.01f)
        {
            error = $"预算分配总和必须为1.0，当前: {total:F2}";
            return false;
        }

        if (convRatio < 0.2f || convRatio > 0.6f)
        {
            error = $"会话区预算应在20%-60%之间，当前: {convRatio:P0}";
            return false;
        }

        if (memRatio < 0.2f || memRatio > 0.6f)
        {
            error = $"记忆区预算应在20%-60%之间，当前: {memRatio:P0}";
            return false;
        }

        if (planRatio < 0.1f)
        {
            error = $"计划+约束区预算不应低于10%，当前: {planRatio:P0}";
            return false;
        }

        error = null;
        return true;
    }
}
