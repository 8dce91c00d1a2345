/*
 * Stores one piece of conversation content as a memory item for a user after rewriting relative
 * time expressions into absolute ones. ExecuteAsync checks for user_id and content, fills defaults
 * for the optional parameters, and runs the content through the injected temporal normalizer with
 * the local current time as reference. Any extracted times are written into the metadata, then a
 * MemoryItem carrying the normalized text goes to the memory manager. The returned id and a
 * summary of the normalization are wrapped in a success result, and any exception becomes a
 * failure result. Two private parsers map free-form type and importance strings onto enums, with
 * defaults for unknown values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.Core;
using Sydario.Memory.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Tools;

/// <summary>
/// 记忆存储工具 - 支持时间感知的记忆存储
/// </summary>
public class MemoryStorageTool : ITool
{
    #region 私有字段

    private readonly IMemoryManager _memoryManager;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Rewrites relative time phrases in the content before storage; its result supplies both the
    /// stored text and the event-date metadata.
    /// </summary>
    private readonly IntelligentRouting.Memory.ITemporalNormalizer _temporalNormalizer;

    #endregion

    #region 构造函数

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="memoryManager">记忆管理器</param>
    /// <param name="logger">日志记录器</param>
    /// <param name="temporalNormalizer">时间标准化器</param>
    public MemoryStorageTool(
        IMemoryManager memoryManager,
        IWslContainerdLogger logger,
        IntelligentRouting.Memory.ITemporalNormalizer temporalNormalizer)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _temporalNormalizer = temporalNormalizer ?? throw new ArgumentNullException(nameof(temporalNormalizer));
    }

    #endregion

    #region ITool 实现

    /// <summary>
    /// 工具名称
    /// </summary>
    public string Name => "memory_storage";

    /// <summary>
    /// 工具描述
    /// </summary>
    public string Description => "将对话内容存储到记忆系统中，支持时间感知处理（自动将相对时间转换为绝对时间）";

    /// <summary>
    /// 工具版本
    /// </summary>
    public string Version => "1.0.0";

    /// <summary>
    /// 工具类别
    /// </summary>
    public ToolCategory Category => ToolCategory.Memory;

    /// <summary>
    /// 优先级
    /// </summary>
    public int Priority => 5;

    /// <summary>
    /// 是否可用
    /// </summary>
    public bool IsAvailable => true;

    /// <summary>
    /// 支持的参数
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "user_id",
            Type = typeof(string),
            IsRequired = true,
            Description = "用户ID"
        },
        new ToolParameter
        {
            Name = "session_id",
            Type = typeof(string),
            IsRequired = false,
            Description = "会话ID"
        },
        new ToolParameter
        {
            Name = "content",
            Type = typeof(string),
            IsRequired = true,
            Description = "记忆内容"
        },
        new ToolParameter
        {
            Name = "type",
            Type = typeof(string),
            IsRequired = false,
            Description = "记忆类型"
        },
        new ToolParameter
        {
            Name = "importance",
            Type = typeof(string),
            IsRequired = false,
            Description = "重要性级别"
        },
        new ToolParameter
        {
            Name = "tags",
            Type = typeof(string[]),
            IsRequired = false,
            Description = "标签数组"
        },
        new ToolParameter
        {
            Name = "metadata",
            Type = typeof(Dictionary<string, object>),
            IsRequired = false,
            Description = "元数据"
        }
    };

    /// <summary>
    /// 支持的意图类型
    /// </summary>
    public IntentType[] SupportedIntents => new[]
    {
        IntentType.InformationRequest,
        IntentType.TaskExecution,
        IntentType.Unknown
    };

    /// <summary>
    /// 执行工具
    /// </summary>
    /// <param name="input">用户输入</param>
    /// <param name="parameters">工具参数</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>工具执行结果</returns>
    public async Task<ToolResult> ExecuteAsync(
        UserInput input,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("开始执行记忆存储工具");

            // 验证必需参数
            if (!parameters.TryGetValue("user_id", out var userIdObj) || userIdObj == null)
            {
                // Only a missing key or a null value fails here; an empty string passes and is
                // stored as is.
                return ToolResult.CreateFailure("缺少必需参数: user_id");
            }

            if (!parameters.TryGetValue("content", out var contentObj) || contentObj == null)
            {
                return ToolResult.CreateFailure("缺少必需参数: content");
            }

            // 提取参数
            var userId = userIdObj.ToString()!;
            // ToString lets non-string values such as numbers be accepted as content.
            var originalContent = contentObj.ToString()!;
            // Without a caller-supplied session id each call gets a fresh random one, so
            // separately stored items share a session only when the caller passes the same id.
            var sessionId = parameters.GetValueOrDefault("session_id")?.ToString() ?? Guid.NewGuid().ToString();
            var type = parameters.GetValueOrDefault("type")?.ToString() ?? "conversation";
            var importance = parameters.GetValueOrDefault("importance")?.ToString() ?? "medium";
            // Only a string[] is taken as tags and only a Dictionary<string, object> as metadata;
            // a value of any other type, such as a List<string>, falls back to the default shown.
            var tags = parameters.GetValueOrDefault("tags") as string[] ?? new[] { "conversation" };
            // The caller's own dictionary instance is used, so the turn_id and time keys added
            // below also appear in the caller's object.
            var metadata = parameters.GetValueOrDefault("metadata") as Dictionary<string, object> ?? new Dictionary<string, object>();

            // 为这一轮对话生成唯一ID
            if (!metadata.ContainsKey("turn_id"))
            {
                // A caller-supplied turn_id is kept unchanged; only when the key is absent is a
                // new GUID assigned, and either way it is echoed back in the result.
                metadata["turn_id"] = Guid.NewGuid().ToString();
            }
            // If the caller supplied turn_id with a null value, this ToString throws and the call
            // ends in the failure result below.
            var turnId = metadata["turn_id"].ToString()!;

            // 时间标准化处理
            var temporalResult = await _temporalNormalizer.NormalizeAsync(
                originalContent,
                DateTime.Now,
                cancellationToken);

            // The reference time passed to the normalizer is local DateTime.Now, unlike the UTC
            // timestamps set on the item; this normalized text, not the original, is what gets
            // stored.
            var normalizedContent = temporalResult.NormalizedText;

            // 如果提取到了绝对时间，将时间信息保存到元数据中
            if (temporalResult.AbsoluteTimes.Count > 0)
            {
                // 保存第一个（最早的）时间作为主要事件时间
                var primaryTime = temporalResult.AbsoluteTimes.Values.OrderBy(d => d).First();
                // The earliest extracted time becomes event_date, once in round-trip O format and
                // once as a date-only string; for example, if the text mentions both tomorrow and
                // next week, the tomorrow value wins.
                metadata["event_date"] = primaryTime.ToString("O");
                metadata["event_date_iso"] = primaryTime.ToString("yyyy-MM-dd");
                
                // 保存所有时间信息
                metadata["temporal_normalization"] = new Dictionary<string, object>
                {
                    ["original_text"] = temporalResult.OriginalText,
                    ["normalized_text"] = temporalResult.NormalizedText,
                    ["reference_time"] = temporalResult.ReferenceTime.ToString("O"),
                    ["absolute_times"] = temporalResult.AbsoluteTimes.ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value.ToString("O"))
                };

                _logger.LogInformation("时间标准化完成 - 原文: {0}, 标准化后: {1}, 提取时间: {2} 个",
                    originalContent, normalizedContent, temporalResult.AbsoluteTimes.Count);
            }
            else
            {
                _logger.LogDebug("未检测到时间表达，保持原文不变");
            }

            // 创建记忆项
            var memoryItem = new MemoryItem
            {
                UserId = userId,
                SessionId = sessionId,
                Content = normalizedContent,  // 使用标准化后的内容
                Type = ParseMemoryType(type),
                Importance = ParseMemoryImportance(importance),
                Tags = tags,
                Metadata = metadata,
                CreatedAt = DateTime.UtcNow,
                LastAccessedAt = DateTime.UtcNow,
                AccessCount = 0
            };

            // 存储记忆
            var memoryId = await _memoryManager.StoreMemoryAsync(memoryItem, cancellationToken);

            _logger.LogInformation("记忆存储成功，ID: {0}, 用户: {1}, 类型: {2}", memoryId, userId, type);

            // stored_at is a fresh UtcNow, so it can differ slightly from the item's CreatedAt;
            // the two length fields show how much normalization changed the text.
            return ToolResult.CreateSuccess(new
            {
                memory_id = memoryId,
                user_id = userId,
                session_id = sessionId,
                turn_id = turnId,
                memory_type = type,
                importance = importance,
                original_length = originalContent.Length,
                normalized_length = normalizedContent.Length,
                temporal_normalized = temporalResult.AbsoluteTimes.Count > 0,
                temporal_count = temporalResult.AbsoluteTimes.Count,
                tags = tags,
                stored_at = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "记忆存储工具执行失败");
            // The exception message is carried in the failure result instead of propagating to the
            // caller.
            return ToolResult.CreateFailure($"记忆存储失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 验证参数
    /// </summary>
    /// <param name="parameters">工具参数</param>
    /// <returns>验证结果</returns>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        // Checks only that the two required keys are present and non-null; type and emptiness are
        // not examined, and ExecuteAsync repeats the same presence checks.
        var result = new ToolValidationResult { IsValid = true };
        var errors = new List<string>();

        if (!parameters.ContainsKey("user_id") || parameters["user_id"] == null)
        {
            errors.Add("缺少必需参数: user_id");
        }

        if (!parameters.ContainsKey("content") || parameters["content"] == null)
        {
            errors.Add("缺少必需参数: content");
        }

        if (errors.Count > 0)
        {
            result.IsValid = false;
            result.ErrorMessages = errors.ToArray();
        }
        else
        {
            // On success a shallow copy is returned, so adding keys to it leaves the caller's
            // dictionary unchanged, though nested values such as the metadata dictionary are still
            // shared.
            result.ValidatedParameters = new Dictionary<string, object>(parameters);
        }

        return result;
    }

    /// <summary>
    /// 获取帮助信息
    /// </summary>
    /// <returns>帮助信息</returns>
    public ToolHelpInfo GetHelpInfo()
    {
        // The help lists the type and importance spellings recognized by ParseMemoryType and
        // ParseMemoryImportance; other spellings are still accepted but fall back to their
        // defaults.
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "存储用户对话记忆（自动处理时间表达）",
                "存储AI响应记忆（支持时间标准化）",
                "存储重要信息到记忆系统（时间感知）"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["user_id"] = "用户唯一标识符",
                ["session_id"] = "会话标识符（可选）",
                ["content"] = "要存储的记忆内容",
                ["type"] = "记忆类型：user_input, ai_response, conversation等",
                ["importance"] = "重要性级别：low, medium, high, critical",
                ["tags"] = "标签数组，用于分类和检索",
                ["metadata"] = "额外的元数据信息"
            },
            Notes = new[]
            {
                "记忆内容会自动进行向量化处理",
                "支持自动过期和清理机制",
                "记忆检索支持语义相似性匹配",
                "自动进行时间标准化处理（明天→具体日期）",
                "时间信息会保存在元数据中供检索使用"
            },
            RelatedTools = new[] { "memory_retrieval", "memory_context_builder" }
        };
    }

    /// <summary>
    /// 初始化工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>初始化结果</returns>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // There is nothing to prepare or release, so both lifecycle hooks only log and report
        // success.
        _logger.LogDebug("记忆存储工具初始化完成");
        return Task.FromResult(true);
    }

    /// <summary>
    /// 清理工具
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>清理结果</returns>
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("记忆存储工具清理完成");
        return Task.FromResult(true);
    }

    #endregion

    #region 私有方法

    /// <summary>
    /// 解析记忆类型
    /// </summary>
    /// <param name="type">类型字符串</param>
    /// <returns>记忆类型</returns>
    private static MemoryType ParseMemoryType(string type)
    {
        // Matching ignores case; the three conversation-style names and any unknown string all map
        // to Episodic, so both "User_Input" and "note" give Episodic.
        return type.ToLowerInvariant() switch
        {
            "user_input" => MemoryType.Episodic,
            "ai_response" => MemoryType.Episodic,
            "conversation" => MemoryType.Episodic,
            "semantic" => MemoryType.Semantic,
            "procedural" => MemoryType.Procedural,
            "long_term" => MemoryType.LongTerm,
            "short_term" => MemoryType.ShortTerm,
            _ => MemoryType.Episodic
        };
    }

    /// <summary>
    /// 解析重要性等级
    /// </summary>
    /// <param name="importance">重要性字符串</param>
    /// <returns>重要性等级</returns>
    private static MemoryImportance ParseMemoryImportance(string importance)
    {
        // Matching ignores case; anything outside the four listed levels, such as "urgent",
        // becomes Medium, the same as the parameter default.
        return importance.ToLowerInvariant() switch
        {
            "low" => MemoryImportance.Low,
            "medium" => MemoryImportance.Medium,
            "high" => MemoryImportance.High,
            "critical" => MemoryImportance.Critical,
            _ => MemoryImportance.Medium
        };
    }

    #endregion
}
