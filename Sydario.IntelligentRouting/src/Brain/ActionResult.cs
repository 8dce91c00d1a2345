/*
 * Turns the result of one thinking round into an AgentResponse. ToAgentResponse picks the reply
 * text from a chain of sources: FinalAnswer, then ModelOutput, then text built from tool results,
 * then a fixed apology. It then strips leaked style markers from that text and merges its own tool
 * results with those gathered on the ThinkingContext. It also collects image paths, copies routing
 * diagnostics from the context and attaches a behavior trajectory built from the final text. The
 * two private helpers are called only from ToAgentResponse, and they read only what they are
 * passed.
 */
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 行动结果
/// </summary>
public class ActionResult
{
    /// <summary>
    /// 是否为最终回复
    /// </summary>
    public bool IsFinal { get; set; }

    /// <summary>
    /// 最终回复内容
    /// </summary>
    public string? FinalAnswer { get; set; }

    /// <summary>
    /// 响应来源（用于诊断）
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// 是否需要主动反问用户
    /// </summary>
    public bool RequiresUserInput { get; set; }

    /// <summary>
    /// 反问内容（当RequiresUserInput为true时使用）
    /// </summary>
    public string? AskUserContent { get; set; }

    /// <summary>
    /// 工具执行结果列表
    /// </summary>
    public List<ToolExecutionResult>? ToolResults { get; set; }

    /// <summary>
    /// 模型原始输出（用于诊断：模型自身的 content + 推理过程未经过滤的原文）
    /// </summary>
    public string? ModelOutput { get; set; }

    /// <summary>
    /// 本轮写入记忆的关键信息（用于诊断）
    /// </summary>
    public List<MemoryFragment>? MemoryFragments { get; set; }

    /// <summary>
    /// L2 识别出的身份重命名申请（如“以后叫我小张”）；由入口层消费后调用人物画像 RequestRename。
    /// </summary>
    public Profile.IdentityRenameProposal? IdentityRenameProposal { get; set; }

    /// <summary>
    /// 转换为Agent响应
    /// 当FinalAnswer为空时，尝试从多个来源获取回复内容
    /// </summary>
    public AgentResponse ToAgentResponse(ThinkingContext context, IWslContainerdLogger? logger = null)
    {
        // 获取最终回复内容，优先级：FinalAnswer > ModelOutput > 工具结果
        var content = FinalAnswer ?? string.Empty;
        // contentSource only records which branch supplied the text for the final log line; it is
        // never copied into the response.
        var contentSource = "FinalAnswer";

        // 如果FinalAnswer为空，尝试从ModelOutput获取
        if (string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(ModelOutput))
        {
            // IsNullOrEmpty treats an empty FinalAnswer like null, so "" falls through, but a
            // whitespace-only FinalAnswer is kept as the reply.
            content = ModelOutput;
            contentSource = "ModelOutput";
            logger?.LogInformation("使用 ModelOutput 作为最终回复，长度: {0}", ModelOutput.Length);
        }

        // 如果FinalAnswer和ModelOutput都为空，尝试从工具结果中获取
        if (string.IsNullOrEmpty(content) && ToolResults != null && ToolResults.Count > 0)
        {
            // The helper always returns non-empty text, even when every tool failed, so the
            // default fallback below is reached only when ToolResults is null or empty.
            content = GenerateResponseFromToolResults(ToolResults, logger);
            contentSource = "GenerateResponseFromToolResults";
            logger?.LogInformation("从工具执行结果生成回复，工具数量: {0}", ToolResults.Count);
        }

        // 如果仍然为空，使用默认回复
        if (string.IsNullOrEmpty(content))
        {
            content = "抱歉，我遇到了一些问题，请稍后再试。";
            contentSource = "DefaultFallback";
            logger?.LogWarning("⚠️ 所有回复来源都为空，使用默认回复");
        }

        // 助手构建产物的最后清理，在计算 BehaviorTrajectory 之前执行。
        // 仅剥离残留 Style/TimeBinding 结构性包裹；不按字数/截断/裁句改写正文。
        content = Prompt.AssistantTextSanitizer.StripLeakedStyleMarkers(content);

        // 合并传入的工具结果和穿行器内部积累的工具结果
        var finalToolResults = new List<ToolExecutionResult>();

        // 1. 优先使用传入的工具结果
        if (ToolResults != null && ToolResults.Count > 0)
        {
            // Own results go first so their order is kept ahead of anything added from the
            // context.
            finalToolResults.AddRange(ToolResults);
        }

        // 2. 补充穿行器内部积累的工具结果（图片生成、记忆检索等）
        if (context.ToolResults != null && context.ToolResults.Count > 0)
        {
            foreach (var tr in context.ToolResults)
            {
                // Contains uses ToolExecutionResult's equality, so a result held by both lists is
                // added only once and the first occurrence keeps its position.
                if (!finalToolResults.Contains(tr))
                    finalToolResults.Add(tr);
            }
        }

        // 从工具结果中抽取可用图片路径（仅汇总生图/改图产物）
        var generatedImagePaths = CollectGeneratedImagePaths(finalToolResults);

        // With no previous decision, Confidence falls back to 0.5 and RoutingDecisionJson stays
        // null rather than the JSON text "null".
        var response = new AgentResponse
        {
            Content = content,
            Source = Source,
            ThinkingRounds = context.Round,
            Confidence = context.PreviousDecision?.Confidence ?? 0.5,
            ThinkingTrace = context.ThinkingHistory,
            RoutingDecisionJson = context.PreviousDecision is null ? null : JsonSerializer.Serialize(context.PreviousDecision),
            DecisionTier = context.DecisionTier?.ToString(),
            StrategyVersion = context.StrategyVersion,
            TimeSource = context.TimeSource,
            CapabilityClass = context.CapabilityClass,
            BoundAction = context.BoundAction,
            CapabilityRefuse = context.CapabilityRefuse,
            TemporalPhase = context.TemporalPhase,
            TemporalRangeStart = context.TemporalRangeStart,
            TemporalRangeEnd = context.TemporalRangeEnd,
            RecallSource = context.RecallSource,
            RecallTruncated = context.RecallTruncated,
            DigestHit = context.DigestHit,
            IdentityRenameProposal = IdentityRenameProposal,
            RequiresUserInput = RequiresUserInput,
            GeneratedImagePaths = generatedImagePaths
        };

        // ===== 组装行为轨迹（仅观测，不反哺路由） =====
        var answeredOutcome = RequiresUserInput
            ? "ask_user"
            : (context.CapabilityRefuse ? "refused" : "answered");
        // The outcome gives RequiresUserInput priority over CapabilityRefuse, so a round that asks
        // the user and also refuses is recorded as ask_user. Latency is passed as 0, ids are
        // formatted with "N" (32 hex digits, no hyphens), and finalText is the sanitized content.
        response.BehaviorTrajectory = Sydario.IntelligentRouting.Behavior.BehaviorTrajectoryBuilder.FromThinkingContext(
            context: context,
            source: Source,
            latencyMs: 0,
            outcome: answeredOutcome,
            referencedMessageIds: context.ReferencedMessageIds?.Select(id => id.ToString("N")).ToList(),
            intentId: context.IntentId?.ToString("N"),
            trigger: "chat",
            finalText: content);

        // ModelSource/FactLock 不在此处设置

        var preview = content.Length <= 200 ? content : content[..200] + "...";
        // The preview keeps the first 200 characters; a 250-character reply logs 200 characters
        // followed by "...".
        logger?.LogInformation(
            "📤 最终响应构建完成 - 内容来源: {0}, 长度: {1}, Source: {2}, 轮次: {3}, 置信度: {4:F2}, 预览: {5}",
            contentSource,
            content.Length,
            Source,
            context.Round,
            response.Confidence,
            preview);

        // ModelSource and FactLock are left at their defaults (null and false) on this path.
        return response;
    }

    /// <summary>
    /// 从工具执行结果生成回复内容
    /// </summary>
    private string GenerateResponseFromToolResults(List<ToolExecutionResult> toolResults, IWslContainerdLogger? logger = null)
    {
        // Each successful tool adds at most one non-empty fragment, and the fragments are joined
        // with single spaces in tool order.
        var responseParts = new List<string>();

        logger?.LogInformation("开始从工具执行结果生成回复，工具数量: {0}", toolResults.Count);

        foreach (var tr in toolResults)
        {
            // A failed tool adds no text to the reply; only a warning is logged for it.
            if (!tr.Success)
            {
                logger?.LogWarning("跳过失败的工具: {0}, 错误: {1}", tr.ToolName, tr.Content);
                continue;
            }

            logger?.LogDebug("处理工具结果: {0}, Summary长度: {1}, Data类型: {2}",
                tr.ToolName, (tr.Summary?.Length ?? 0), (tr.Data?.GetType().Name ?? "null"));

            // Tool names are matched exactly here; any other name goes to the default branch.
            switch (tr.ToolName)
            {
                case "memory_retrieval":
                    // 检查是否有实际的记忆内容
                    var hasMemories = false;
                    var memoryCount = 0;
                    // Only Data that is an Array is inspected, so a memory collection of any other
                    // type leaves hasMemories false.
                    if (tr.Data is Array memoryArray && memoryArray.Length > 0)
                    {
                        // memoryCount is the total array length, including null or malformed
                        // entries, not the number of valid memories.
                        memoryCount = memoryArray.Length;
                        // 检查是否有任何有效记忆
                        foreach (var mem in memoryArray)
                        {
                            if (mem == null) continue;
                            try
                            {
                                // Each entry is probed dynamically for Memory.Content. An entry
                                // without that shape throws a binder exception, which the empty
                                // catch swallows, and the loop stops at the first entry with
                                // non-empty content.
                                dynamic dynamicMemory = mem;
                                if (dynamicMemory.Memory != null && !string.IsNullOrEmpty(dynamicMemory.Memory.Content?.ToString()))
                                {
                                    hasMemories = true;
                                    break;
                                }
                            }
                            catch
                            {
                                // 结构不符合预期的条目忽略
                            }
                        }
                    }

                    // memory_retrieval 不应单独使用，需要继续到 ollama_inference 生成回答
                    if (hasMemories)
                    {
                        logger?.LogWarning("⚠️ memory_retrieval 检索到 {0} 条有效记忆，但被用作最终回复，流程未正确继续到 ollama_inference",
                            memoryCount);
                        // 不直接使用 memory_retrieval 的结果作为回复
                        responseParts.Add($"已检索到相关记忆信息，正在为您生成回答...");
                    }
                    else
                    {
                        logger?.LogWarning("⚠️ memory_retrieval 未检索到有效记忆，被用作最终回复");
                        // With no usable memories, the reply says none were found instead of
                        // inventing content.
                        responseParts.Add("没有找到相关记忆信息，我不会编造你的计划或过往内容。");
                    }
                    break;

                case "memory_storage":
                    responseParts.Add("信息已成功保存。");
                    break;

                case "memory_context_builder":
                    // Summary is used when present; otherwise a fixed completion message is added.
                    if (!string.IsNullOrEmpty(tr.Summary))
                    {
                        responseParts.Add(tr.Summary);
                    }
                    else
                    {
                        responseParts.Add("记忆上下文已构建完成。");
                    }
                    break;

                case "ImageGenerationTool":
                case "ImageEditTool":
                    // Both image cases share one branch and choose the message by name.
                    responseParts.Add(string.Equals(tr.ToolName, "ImageEditTool", StringComparison.OrdinalIgnoreCase)
                        ? "已为您完成图片编辑。"
                        : "已为您生成图片。");
                    break;

                case "ollama_inference":
                    // 优先使用Summary，其次使用Data
                    var hasSummary = !string.IsNullOrEmpty(tr.Summary);
                    // hasData relies on Data.ToString(), so non-string Data counts as present
                    // whenever its ToString text is non-empty.
                    var hasData = tr.Data != null && !string.IsNullOrEmpty(tr.Data.ToString());

                    logger?.LogInformation("✅ ollama_inference 工具结果处理（最终回答）- Summary存在: {0}, Data存在: {1}",
                        hasSummary, hasData);

                    // Summary wins over Data: if Summary is set, Data is ignored even when it is
                    // non-empty.
                    if (hasSummary && !string.IsNullOrEmpty(tr.Summary))
                    {
                        var fullContent = tr.Summary;
                        var preview = fullContent.Length > 200 ? fullContent[..200] + "..." : fullContent;
                        logger?.LogInformation("✅ 使用 Summary 作为最终回复，长度: {0}, 预览: {1}",
                            fullContent.Length, preview);
                        responseParts.Add(fullContent);
                    }
                    else if (hasData)
                    {
                        // The null and empty checks here repeat hasData, so this branch always
                        // adds the text.
                        var content = tr.Data?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(content))
                        {
                            var preview = content.Length > 200 ? content[..200] + "..." : content;
                            logger?.LogInformation("✅ 使用 Data 作为最终回复，长度: {0}, 预览: {1}", content.Length, preview);
                            responseParts.Add(content);
                        }
                    }
                    else
                    {
                        logger?.LogWarning("⚠️ ollama_inference 返回结果，但 Summary 和 Data 都为空！使用默认提示");
                        // Reached only when Summary and Data are both empty, so ollama_inference
                        // always contributes some text.
                        responseParts.Add("AI推理完成，但未生成有效内容。");
                    }
                    break;

                default:
                    // 其他工具：尝试获取摘要
                    if (!string.IsNullOrEmpty(tr.Summary))
                    {
                        // Other tools with an empty Summary add nothing.
                        responseParts.Add(tr.Summary);
                    }
                    break;
            }
        }

        // If no fragment was added (every tool failed, or only unknown tools without summaries
        // ran), a fixed completion text is returned, so the result is never empty.
        var finalResponse = responseParts.Count > 0
            ? string.Join(" ", responseParts)
            : "工具执行完成。";

        var finalPreview = finalResponse.Length > 200 ? finalResponse[..200] + "..." : finalResponse;
        logger?.LogInformation("工具结果回复生成完成 - 响应片段数: {0}, 最终长度: {1}, 预览: {2}",
            responseParts.Count, finalResponse.Length, finalPreview);

        return finalResponse;
    }

    /// <summary>
    /// 收集可传递到流式回调的生成图片路径（成功的生图/改图结果）。
    /// </summary>
    private static List<string> CollectGeneratedImagePaths(IEnumerable<ToolExecutionResult> toolResults)
    {
        var collected = new List<string>();
        // A null input yields an empty list rather than an exception.
        if (toolResults == null) return collected;

        foreach (var tr in toolResults)
        {
            // Only successful results can supply image paths.
            if (!tr.Success) continue;

            var isImageTool = string.Equals(tr.ToolName, "ImageGenerationTool", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(tr.ToolName, "ImageEditTool", StringComparison.OrdinalIgnoreCase);

            // Data 可能是字符串路径，也可能是包含路径的对象/摘要
            var rawPath = tr.Data?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                rawPath = (tr.Summary ?? tr.Content ?? string.Empty).Trim();
            }

            if (string.IsNullOrWhiteSpace(rawPath)) continue;

            // The extension check is case-insensitive, so "a.PNG" and "b.Jpeg" both match.
            var looksLikeImage = rawPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                                 || rawPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                 || rawPath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                                 || rawPath.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);

            // A result is kept if it came from an image tool or its text ends in an image
            // extension. For example, any successful tool whose Data is "out/a.png" is collected,
            // and an image tool's Data is collected even without an extension.
            if (!isImageTool && !looksLikeImage) continue;

            // Duplicates are dropped case-insensitively; the first spelling seen is kept and
            // insertion order is preserved.
            if (!collected.Contains(rawPath, StringComparer.OrdinalIgnoreCase))
            {
                collected.Add(rawPath);
            }
        }

        return collected;
    }
}
