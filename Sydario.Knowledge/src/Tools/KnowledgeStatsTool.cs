/*
 * Answers how many ready documents a user's knowledge base holds by reading DocumentCount from the
 * injected catalog's snapshot. ExecuteAsync resolves the user the same way as the retrieval tool,
 * builds a message for an empty or non-empty store, and returns the count in both Data and
 * Metadata. Any exception is logged and returned as a failed result.
 */
using System.Diagnostics;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Knowledge.Tools;

/// <summary>统计用户知识库中已就绪文档数量（供「有多少知识库」类问题）</summary>
public sealed class KnowledgeStatsTool : ITool
{
    private readonly IKnowledgeRoutingCatalog _catalog;
    private readonly IWslContainerdLogger _logger;

    public KnowledgeStatsTool(IKnowledgeRoutingCatalog catalog, IWslContainerdLogger logger)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "knowledge_stats";
    public string Description => "返回用户知识库中已就绪文档数量。询问「有多少知识库/文档」时必须调用本工具，禁止臆造数量。";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.DataSearch;
    public int Priority => 2;
    public bool IsAvailable => true;

    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "user_id", Type = typeof(string), Description = "用户ID", IsRequired = true }
    };

    public IntentType[] SupportedIntents => new[]
    {
        IntentType.DataAnalysis,
        IntentType.CapabilityQuery
    };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The input's user wins, and the "user_id" parameter is only the fallback. If both are
            // blank, the catalog is not queried.
            var userId = input?.UserId;
            if (string.IsNullOrWhiteSpace(userId))
                userId = parameters.GetValueOrDefault("user_id")?.ToString();
            if (string.IsNullOrWhiteSpace(userId))
                return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "用户ID不能为空", ExecutionTime = sw.Elapsed };

            // The count is read once from the snapshot. The message and the Data and Metadata
            // values all use this same number.
            var snap = await _catalog.GetSnapshotAsync(userId, cancellationToken).ConfigureAwait(false);
            var n = snap.DocumentCount;
            // A count of zero or below gets the import hint. Any positive count is stated as is.
            var message = n <= 0
                ? "当前知识库还没有已就绪的文档（可在「知识库文档管理」中导入）。"
                : $"当前知识库共有 {n} 份已就绪文档。";

            _logger.LogInformation("knowledge_stats 用户={User} docs={Count}", userId, n);
            // Data repeats the user id next to the count, so a consumer can tell which user the
            // number belongs to.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = new Dictionary<string, object> { ["document_count"] = n, ["user_id"] = userId },
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object> { ["message"] = message, ["count"] = n }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "knowledge_stats 失败");
            // Every exception, including cancellation, becomes Success = false with the exception
            // message.
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = ex.Message, ExecutionTime = sw.Elapsed };
        }
    }

    /// <summary>
    /// Always reports valid. A null dictionary is replaced by an empty one.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        => new() { IsValid = true, ValidatedParameters = parameters ?? new Dictionary<string, object>() };

    public ToolHelpInfo GetHelpInfo() => new()
    {
        Name = Name,
        Description = Description,
        Examples = new[] { "{\"user_id\":\"...\"}" },
        Notes = new[] { "Do not invent knowledge-base document counts without calling this tool." }
    };

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
