/*
 * Exposes per-user memory counts as a routable tool named memory_stats. ExecuteAsync resolves a
 * user id, asks the injected memory manager for statistics, and returns the total, compressed and
 * expired counts both as structured Data and as a ready-made summary sentence in Metadata. The
 * user id is read from the user_id parameter first and falls back to the input's UserId, so a call
 * that omits the parameter can still succeed even though it is declared required. Exceptions,
 * including any from the manager, are caught and returned as an unsuccessful ToolResult instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.Core;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Tools;

/// <summary>
/// 记忆统计工具 - 按 user_id 返回记忆条数
/// </summary>
public sealed class MemoryStatsTool : ITool
{
    private readonly IMemoryManager _memoryManager;
    private readonly IWslContainerdLogger _logger;

    public MemoryStatsTool(IMemoryManager memoryManager, IWslContainerdLogger logger)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "memory_stats";

    public string Description =>
        "返回用户记忆系统中的条数与分类统计。询问「有多少记忆」时必须调用本工具。";

    public string Version => "1.0.0";

    public ToolCategory Category => ToolCategory.Memory;

    public int Priority => 2;

    public bool IsAvailable => true;

    /// <summary>
    /// A new array is built on every read, so a caller that changes the returned entries does not
    /// affect later reads.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "user_id",
            Type = typeof(string),
            IsRequired = true,
            Description = "用户ID"
        }
    };

    public IntentType[] SupportedIntents => new[]
    {
        IntentType.InformationRequest,
        IntentType.Unknown
    };

    public async Task<ToolResult> ExecuteAsync(
        UserInput input,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // Started before any check so every result, including the empty-id and exception paths,
        // reports its elapsed time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Non-string values are turned into text with ToString; a missing key or a null value
            // yields null and sends control to the fallback below.
            var userId = parameters.GetValueOrDefault("user_id")?.ToString();
            if (string.IsNullOrWhiteSpace(userId))
            {
                // If input is also null, the null-conditional leaves userId null and the next
                // check fails the call.
                userId = input?.UserId;
            }

            // Whitespace-only ids are rejected the same way as missing ones.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "用户ID不能为空",
                    ExecutionTime = sw.Elapsed
                };
            }

            var stats = await _memoryManager.GetMemoryStatisticsAsync(userId, cancellationToken);
            var message =
                $"当前共有 {stats.TotalMemories} 条记忆（已压缩 {stats.CompressedMemories}，过期 {stats.ExpiredMemories}）。";

            _logger.LogInformation("memory_stats 用户={User} total={Total}", userId, stats.TotalMemories);

            // The total appears twice, as total_memories in Data and as count in Metadata, next to
            // the formatted message.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = new Dictionary<string, object>
                {
                    ["total_memories"] = stats.TotalMemories,
                    ["compressed_memories"] = stats.CompressedMemories,
                    ["expired_memories"] = stats.ExpiredMemories,
                    ["user_id"] = userId
                },
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = message,
                    ["count"] = stats.TotalMemories
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "memory_stats 失败");
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    /// <summary>
    /// Accepts every input without looking at user_id, since ExecuteAsync does its own check and
    /// can fall back to the input's user; a null dictionary is replaced by an empty one.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        return new ToolValidationResult
        {
            IsValid = true,
            ValidatedParameters = parameters ?? new Dictionary<string, object>()
        };
    }

    public ToolHelpInfo GetHelpInfo()
    {
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "{\"user_id\":\"...\"}"
            },
            Notes = new[]
            {
                "Do not invent memory counts without calling this tool."
            }
        };
    }

    /// <summary>
    /// No setup or teardown is needed, so both lifecycle hooks report success at once.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);
}
