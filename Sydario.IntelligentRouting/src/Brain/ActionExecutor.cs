/*
 * Carries out one routing decision for a conversation turn and turns it into an ActionResult that
 * either ends the turn or hands control back to the router with IsFinal=false. ExecuteAsync first
 * repairs the decision in place through a fixed chain of normalizations and guards, then switches
 * on NextAction. Tool calls run through ExecuteToolsAsync, which enriches parameters, runs each
 * registered tool in order, reports progress and completion, and folds the outcomes into one
 * ToolExecutionResult that the switch inspects per tool name. Model calls run through
 * ExecuteModelCallAsync, which resolves an installed Ollama model, builds a persona-aware prompt
 * and retries empty generations under GenerationBudgetPolicy. ThinkingContext is the shared state:
 * Persona, RecallTruncated, memory-storage flags, capability markers and the progress reporters
 * are read and written across these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Tools;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Memory;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Ollama;
using WslContainerd.Logging.Abstractions;
using System.Text.Json;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Telemetry;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Generation;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.IntelligentRouting.Profile;

namespace Sydario.IntelligentRouting.Brain
{
    /// <summary>
    /// 执行路由大脑的决策：直接回答、调用工具、调用专家模型或向用户追问
    /// </summary>
    public class ActionExecutor
    {
        private readonly IToolRegistry _toolRegistry;
        private readonly IOllamaInferenceManager _ollamaManager;
        private readonly IUserPreferencesService _userPreferencesService;
        private readonly IModelConfigurationService _modelConfigurationService;
        private readonly ISystemClock _systemClock;
        /// <summary>
        /// Optional. When it is null, memory_storage content is passed to the tool without
        /// rewriting relative times, because EnrichToolParametersAsync tests for null before using
        /// it.
        /// </summary>
        private readonly ITemporalNormalizer _temporalNormalizer;
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Optional. Without it, BuildModelPromptAsync joins guide, evidence and history as plain
        /// text, and ollama_inference prompts are passed on uncomposed.
        /// </summary>
        private readonly Prompt.IPromptComposer _promptComposer;
        /// <summary>
        /// Optional. Builds the persona at most once per turn; both prompt builders store the
        /// result on context.Persona so that later calls in the same turn reuse it.
        /// </summary>
        private readonly Prompt.IPersonaContextBuilder _personaBuilder;
        /// <summary>
        /// Optional. When present, shell_command runs with the context's progress reporter attached
        /// to this bridge; when absent, the shell tool runs like any other tool.
        /// </summary>
        private readonly Shell.IShellCommandProgressBridge _shellProgressBridge;
        /// <summary>
        /// Optional. Receives one completion event per tool that was found and returned a result;
        /// the null-conditional call in EmitToolCompleted skips recording when it is absent.
        /// </summary>
        private readonly IInteractionEventStore _interactionEventStore;
        /// <summary>
        /// Handed to the capability gate as given, including when it was not supplied.
        /// </summary>
        private readonly Prompt.Pack.IPromptPackService _promptPack;
        /// <summary>
        /// Optional. When set, every generation attempt first protects the router and
        /// deep-reasoning models and asks for room for the target model.
        /// </summary>
        private readonly OllamaModelResidentService _modelResident;

        /// <summary>
        /// The first five services are required and throw ArgumentNullException when null. The
        /// clock falls back to SystemClockService. Every other optional service stays null when
        /// omitted, and the code that uses it branches on that.
        /// </summary>
        public ActionExecutor(
            IToolRegistry toolRegistry,
            IOllamaInferenceManager ollamaManager,
            IUserPreferencesService userPreferencesService,
            IModelConfigurationService modelConfigurationService,
            IWslContainerdLogger logger,
            ISystemClock? systemClock = null,
            ITemporalNormalizer? temporalNormalizer = null,
            Prompt.IPromptComposer? promptComposer = null,
            Prompt.IPersonaContextBuilder? personaBuilder = null,
            Shell.IShellCommandProgressBridge? shellProgressBridge = null,
            IInteractionEventStore? interactionEventStore = null,
            Prompt.Pack.IPromptPackService? promptPack = null,
            OllamaModelResidentService? modelResident = null)
        {
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
            _ollamaManager = ollamaManager ?? throw new ArgumentNullException(nameof(ollamaManager));
            _userPreferencesService = userPreferencesService ?? throw new ArgumentNullException(nameof(userPreferencesService));
            _modelConfigurationService = modelConfigurationService ?? throw new ArgumentNullException(nameof(modelConfigurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _systemClock = systemClock ?? new SystemClockService();
            _temporalNormalizer = temporalNormalizer!;
            _promptComposer = promptComposer!;
            _personaBuilder = personaBuilder!;
            _shellProgressBridge = shellProgressBridge!;
            _interactionEventStore = interactionEventStore!;
            _promptPack = promptPack!;
            _modelResident = modelResident!;
        }

        /// <summary>
        /// 执行AI推理引擎的决策
        /// </summary>
        public async Task<ActionResult> ExecuteAsync(RouterDecision decision, ThinkingContext context, CancellationToken ct = default)
        {
            // 路由纠偏：settings_router 会把 next_action 系统性地填成违法枚举（"model_call"/"CallModel"/...）。
            // 必须在按枚举 switch 之前归一，否则请求会当成未知行动走 direct_answer 兜底，大脑输出被丢弃。
            var originalAction = decision.NextAction;
            // Maps aliases such as "model_call" onto "call_model" before any comparison below.
            // Without it the switch falls to default and the router's output is dropped.
            NormalizeNextActionAliases(decision);
            // The comparison ignores case, so nothing is logged when no alias matched; "CallModel"
            // becoming "call_model" is logged because the text differs beyond case.
            if (!string.Equals(originalAction, decision.NextAction, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("纠偏路由决策: next_action={0} → {1}", originalAction, decision.NextAction);
            }

            // An empty or need_user_input action is kept when no payload exists. If a payload
            // exists, it decides the action: tool_calls win over model_call.
            if (decision.NextAction == "need_user_input" || string.IsNullOrWhiteSpace(decision.NextAction))
            {
                if (decision.ToolCalls != null && decision.ToolCalls.Count > 0)
                {
                    _logger.LogInformation("纠偏路由决策: next_action={0} 但包含tool_calls，改为call_tool", decision.NextAction);
                    // Any AskUser text set by the router stays on the decision; the call_tool case
                    // attaches it to the tool result and asks the user after the tools run.
                    decision.NextAction = "call_tool";
                }
                else if (decision.ModelCall != null)
                {
                    _logger.LogInformation("纠偏路由决策: next_action={0} 但包含 model_call 载荷，改为 call_model", decision.NextAction);
                    decision.NextAction = "call_model";
                }
            }

            // A router may put a tool name into next_action. If the name is a registered tool and
            // not one of the known actions, the call becomes call_tool, and a one-call list with
            // empty params is built when none was given.
            if (!string.IsNullOrWhiteSpace(decision.NextAction)
                && decision.NextAction is not ("direct_answer" or "call_tool" or "call_model" or "ask_user" or "need_user_input" or "incomplete")
                && _toolRegistry.GetTool(decision.NextAction) != null)
            {
                var mistakenTool = decision.NextAction;
                _logger.LogWarning("纠偏路由决策: next_action 误用工具名 {Tool}，改为 call_tool", mistakenTool);
                decision.NextAction = "call_tool";
                // Tool calls that already exist are kept. In that case the mistaken name only
                // triggers the action switch and is not added to the list.
                if (decision.ToolCalls == null || decision.ToolCalls.Count == 0)
                {
                    // Params starts empty on purpose: EnrichToolParametersAsync later adds
                    // user_id, session_id, query or prompt defaults for the tools it knows.
                    decision.ToolCalls = new List<ToolCallRequest>
                    {
                        new ToolCallRequest { Tool = mistakenTool, Params = new Dictionary<string, object>(), Reason = "normalized_from_next_action" }
                    };
                }
            }

            // A call_model with no payload is given one made from the trimmed user input. If the
            // input is blank, no payload is built and the switch returns the configuration-error
            // reply.
            if (string.Equals(decision.NextAction, "call_model", StringComparison.OrdinalIgnoreCase)
                && decision.ModelCall == null
                && !string.IsNullOrWhiteSpace(context.UserInput?.Content))
            {
                // text_model maps to the "text" tag in GetModelNameByTypeAsync. For input "  写一首诗
                // " the guide becomes "写一首诗"; the Reason value marks the payload as filled in
                // here.
                decision.ModelCall = new ModelCallRequest
                {
                    ModelType = "text_model",
                    PromptGuide = context.UserInput!.Content!.Trim(),
                    Reason = "synthesized_missing_model_call"
                };
                _logger.LogInformation("纠偏路由决策: call_model 缺少 model_call 载荷，已用用户输入补全");
            }

            // The capability gate may rewrite the decision in place and records its class and
            // action on the context. Its locale is fixed to "zh" here.
            var boundAction = CapabilityBoundGate.TryApply(decision, context.UserInput?.Content, context, "zh", _promptPack);
            // CapabilityClass and BoundAction are read from the context after the gate ran;
            // FormatBoundAction is used only when the gate left BoundAction unset.
            if (boundAction != CapabilityBoundAction.None)
                _logger.LogInformation("执行前能力闸门: capability_class={Class} bound_action={Action}", context.CapabilityClass ?? "None", context.BoundAction ?? CapabilityBoundGate.FormatBoundAction(boundAction));

            // Kept only for the guard log lines; each guard still receives the live input from the
            // context.
            var originalUserInput = context.UserInput?.Content ?? string.Empty;
            // At most one guard applies per turn. The identity question guard takes priority over
            // rename, and rename over the referenced-message short-op guard.
            if (IdentityQuestionDecisionGuard.TryCorrect(decision, context.UserInput?.Content, context.Persona))
                _logger.LogInformation("执行前身份问答纠偏: direct_answer from Persona input={Input}", originalUserInput);
            else if (IdentityRenameDecisionGuard.TryCorrect(decision, context.UserInput?.Content))
                _logger.LogInformation("执行前身份改名纠偏: force identity_rename input={Input}", originalUserInput);
            else if (MessageRefsShortOpDecisionGuard.TryCorrect(decision, context.UserInput?.Content, context))
                _logger.LogInformation("执行前引用短指令纠偏: call_model short guide input={Input}", originalUserInput);

            // A truncated router output is turned into a request to resend. All payloads are
            // cleared so that no half-parsed tool or model call runs.
            if (RouterOutputCompleteness.IsIncompleteDecision(decision))
            {
                // The resend prompt is in Chinese if the user's input contains any CJK Unified
                // Ideograph, and in English otherwise.
                var zhLocale = ContainsCjk(context.UserInput?.Content);
                decision.NextAction = "ask_user";
                decision.AskUser = zhLocale
                    ? "刚才决策输出不完整，我还没法可靠处理这一轮。请再发一次，或把指令说得更短一些，我马上继续。"
                    : "The routing output was truncated, so I can't safely continue this turn. Please resend, or shorten the instruction.";
                decision.DirectAnswer = null;
                decision.ToolCalls = null;
                decision.ModelCall = null;
                _logger.LogWarning("执行前 incomplete 决策已转为 ask_user");
            }

            // 路由纠偏：direct_answer 但 answer 为空，而工具调用已填好，所以改走 call_tool
            if (decision.NextAction == "direct_answer"
                && string.IsNullOrWhiteSpace(decision.DirectAnswer))
            {
                // This runs after the truncation check, which clears ToolCalls, so a truncated
                // decision cannot be turned back into call_tool here.
                if (decision.ToolCalls != null && decision.ToolCalls.Count > 0)
                {
                    _logger.LogInformation("纠偏路由决策: direct_answer为空但存在tool_calls，改为call_tool");
                    decision.NextAction = "call_tool";
                }
            }

            // The progress emission that follows runs before the switch, so the user may already
            // see a short report even when the chosen action later falls back or fails.
            _logger.LogInformation("执行路由决策: {0}", decision.NextAction);

            // 经能力闸门（put/mark/reply/list）的 direct_answer 同样允许一句简短确认/查询报告
            await MaybeEmitUserVisibleProgressAsync(decision, context, ct);

            // The placeholder is replaced on the decision itself, so later readers of the decision
            // see the fallback too. The same check repeats in the switch case.
            if (decision.NextAction == "direct_answer"
                && DirectAnswerCompleter.IsMissingOrPlaceholder(decision.DirectAnswer))
            {
                // The fallback text is derived from the user's input; an empty string is passed
                // when there is no input.
                var fallback = DirectAnswerCompleter.GetFriendlyFallback(context.UserInput?.Content ?? string.Empty);
                _logger.LogWarning("执行前检出 direct_answer 占位/空正文，使用友好兜底: {Preview}", fallback);
                decision.DirectAnswer = fallback;
            }

            // Cases are matched with exact, case-sensitive strings. A spelling such as "Call_Tool"
            // that no step above rewrote reaches default.
            switch (decision.NextAction)
            {
                case "direct_answer":
                    var directAnswer = decision.DirectAnswer;
                    if (DirectAnswerCompleter.IsMissingOrPlaceholder(directAnswer))
                    {
                        directAnswer = DirectAnswerCompleter.GetFriendlyFallback(context.UserInput?.Content ?? string.Empty);
                        _logger.LogWarning("ActionExecutor 拦截到空/占位 direct_answer，已替换为友好兜底");
                    }
                    // Source "router_brain" marks that the reply text came from the router or from
                    // the placeholder fallback, not from a tool or model.
                    return new ActionResult
                    {
                        IsFinal = true,
                        FinalAnswer = directAnswer,
                        Source = "router_brain",
                    };

                case "call_tool":
                    // An empty or null ToolCalls list goes to the configuration-error reply
                    // instead of running anything.
                    if (decision.ToolCalls != null && decision.ToolCalls.Count > 0)
                    {
                        // May replace every tool call with a single system_datetime call when the
                        // user asks for the current time and the router picked other tools.
                        TryCorrectCurrentDateTimeMisroute(decision, context);

                        // For exactly one call this is that tool's detailed result under its own
                        // name; for several calls it is an aggregate named "multiple_tools".
                        var toolResult = await ExecuteToolsAsync(decision.ToolCalls, context, ct);

                        // 软失败纠偏：memory_retrieval 返回 no_memory_found 属于预期（无匹配回忆），
                        // 把 ToolResult 的失败灰度归一为成功，避免日志出现"记忆操作执行失败"的假阳性报警。
                        if (!toolResult.Success && IsSoftToolFailure(toolResult))
                        {
                            NormalizeSoftToolFailure(toolResult);
                            _logger.LogInformation("工具软失败已归一化: {Tool} Content={Content}", toolResult.ToolName, toolResult.Content);
                        }

                        // 检查是否有需要询问用户的内容
                        if (!string.IsNullOrEmpty(decision.AskUser))
                        {
                            // The tool result is not dropped: it is returned with the question so
                            // the next stage can phrase the question around the result.
                            _logger.LogInformation("工具执行完成，需要询问用户: {0}", decision.AskUser);

                            // 方案 B：工具结果不再绕过合成。把 AskUser 挂到工具结果上，
                            // ResponseSynthesizer 会让专家在此基础上自然化（不再"逐字回显"）。
                            return new ActionResult
                            {
                                IsFinal = false,
                                Source = "tool_execution",
                                ToolResults = new List<ToolExecutionResult> { toolResult },
                                RequiresUserInput = true,
                                AskUserContent = decision.AskUser
                            };
                        }
                        
                        // 工具执行成功或失败，都需要继续思考
                        if (toolResult.Success)
                        {
                            // system_datetime：工具已给出结构化时间，必须由路由大脑合成口语回复（禁止直接返回钟面串）
                            if (IsSystemDateTimeToolResult(toolResult, decision))
                            {
                                // Each Is...ToolResult check matches the result's ToolName or any
                                // requested call, so in a batch such as [memory_retrieval,
                                // system_datetime] the aggregate "multiple_tools" result is caught
                                // by this first check and returns non-final.
                                _logger.LogInformation("system_datetime 完成，继续思考由路由大脑合成最终回复");

                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // The shell summary carries status and exit code, or the tool's
                            // readable message, so the router can phrase the outcome on the next
                            // pass.
                            if (IsShellCommandToolResult(toolResult, decision))
                            {
                                _logger.LogInformation("shell_command 完成，继续思考由路由大脑合成最终回复");

                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            if (IsIdentityRenameToolResult(toolResult, decision))
                            {
                                // A rename with a readable message ends the turn and may carry a
                                // pending proposal for the user to confirm. Without a message, the
                                // router continues from the raw result.
                                if (TryBuildIdentityRenameFinal(toolResult, out var renameResult))
                                {
                                    _logger.LogInformation(
                                        "identity_rename 完成，终态回复并附带确认提议 pending={Pending}",
                                        renameResult!.IdentityRenameProposal != null);
                                    return renameResult;
                                }

                                // Reached when the rename succeeded but no message was found in
                                // data, metadata, Summary or Content, or when the tool reported
                                // failure.
                                _logger.LogInformation("identity_rename 未产出有效提议，继续思考: {Content}", toolResult.Content);
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // date_resolve 等结构化工具：须由路由大脑合成口语回复（禁止直接回 cannot_resolve）
                            if (IsDateResolveToolResult(toolResult, decision))
                            {
                                // cannot_resolve from date_resolve also continues thinking, so the
                                // router can retry with structured offset, unit and anchor
                                // parameters.
                                if (IsDateResolveSoftFailure(toolResult))
                                {
                                    _logger.LogInformation("date_resolve 软失败，继续思考以改用结构化参数: {Content}", toolResult.Content);
                                    return new ActionResult
                                    {
                                        IsFinal = false,
                                        Source = "tool_execution",
                                        ToolResults = new List<ToolExecutionResult> { toolResult }
                                    };
                                }

                                // A resolved date is never sent to the user directly; the router
                                // composes the spoken reply from the structured result.
                                _logger.LogInformation("date_resolve 完成，继续思考由路由大脑合成最终回复");
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            if (IsConversationRecallToolResult(toolResult, decision))
                            {
                                // 标定召回结果是否被截断：大脑提示词会据此如实告知"找回了前 N 条"
                                if (context != null)
                                {
                                    var recallText = toolResult.Content ?? toolResult.Summary ?? string.Empty;
                                    // Truncation is detected from the Chinese word for truncated
                                    // in the content, or "truncated" in the summary. The flag lets
                                    // the prompt say honestly that only the first N items came
                                    // back.
                                    context.RecallTruncated = recallText.Contains("截断", StringComparison.Ordinal)
                                        || (toolResult.Summary ?? string.Empty).Contains("truncated", StringComparison.OrdinalIgnoreCase);
                                }

                                // The recall result is returned as evidence; RecallTruncated was
                                // set on the context just before so the next prompt can report
                                // partial recall.
                                _logger.LogInformation("conversation_recall 完成，继续思考由路由大脑合成最终回复");
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // Statistics are returned non-final so that the router turns the
                            // numbers into a reply.
                            if (IsMemoryStatsToolResult(toolResult, decision))
                            {
                                _logger.LogInformation("memory_stats 完成，继续思考合成最终回复");
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            if (IsKnowledgeStatsToolResult(toolResult, decision))
                            {
                                _logger.LogInformation("knowledge_stats 完成，继续思考合成最终回复");
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // Both tools share one branch; the logged name is the actual tool, or
                            // "multiple_tools" for a batch.
                            if (IsKnowledgeRetrievalToolResult(toolResult, decision)
                                || IsReferencedDocumentsPrepareToolResult(toolResult, decision))
                            {
                                _logger.LogInformation("{Tool} 完成，继续思考合成最终回复",
                                    toolResult.ToolName);
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            if (IsImageGenerationToolResult(toolResult, decision)
                                || IsImageEditToolResult(toolResult, decision))
                            {
                                // Image tools end the turn with a short fixed reply, so the image
                                // is not generated twice. The wording changes only by whether an
                                // output path was recognized.
                                MultiGoalTracker.MarkImageGenCompleted(context);
                                // A recognized path is only used to choose the reply wording here;
                                // the image itself was already announced by the Done signal in
                                // ExecuteToolsAsync.
                                var imagePath = ResolveImageToolOutputPath(toolResult);
                                var zh = ContainsCjk(context.UserInput?.Content);
                                // For example, a Chinese request whose result Data is "out.png"
                                // gets the second Chinese sentence; an English request with no
                                // recognizable path gets "Image generated.".
                                var reply = string.IsNullOrWhiteSpace(imagePath)
                                    ? (zh ? "图片已生成。" : "Image generated.")
                                    : (zh ? "已为您生成图片。" : "Here's the image I generated.");
                                _logger.LogInformation("{Tool} 完成，终态返回（不再二次调用）path={Path}",
                                    toolResult.ToolName, imagePath ?? "");
                                return new ActionResult
                                {
                                    IsFinal = true,
                                    FinalAnswer = reply,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // These flags look at the requested calls, not at which tool produced
                            // the aggregated result.
                            var isOllamaInference = decision.ToolCalls?.Any(tc => tc.Tool == "ollama_inference") == true;
                            var isMemoryRetrieval = decision.ToolCalls?.Any(tc => tc.Tool == "memory_retrieval") == true;

                            // ollama_inference 有可用正文 → 终态返回
                            if (isOllamaInference)
                            {
                                _logger.LogInformation("✅ ollama_inference 工具执行完成");
                                _logger.LogInformation("   - ToolName: {0}", toolResult.ToolName);
                                _logger.LogInformation("   - Success: {0}", toolResult.Success);
                                _logger.LogInformation("   - Content长度: {0}", toolResult.Content?.Length ?? 0);
                                _logger.LogInformation("   - Summary长度: {0}", toolResult.Summary?.Length ?? 0);
                                _logger.LogInformation("   - Data类型: {0}", toolResult.Data?.GetType().Name ?? "null");

                                // Previews are capped at 300 characters plus "..."; a
                                // 1000-character summary logs only its first 300.
                                if (!string.IsNullOrEmpty(toolResult.Summary))
                                {
                                    var summaryPreview = toolResult.Summary.Length > 300
                                        ? toolResult.Summary.Substring(0, 300) + "..."
                                        : toolResult.Summary;
                                    _logger.LogInformation("   - Summary内容预览: {0}", summaryPreview);
                                }

                                if (toolResult.Data != null && !string.IsNullOrEmpty(toolResult.Data.ToString()))
                                {
                                    var dataText = toolResult.Data.ToString()!;
                                    var dataPreview = dataText.Length > 300 ? dataText.Substring(0, 300) + "..." : dataText;
                                    _logger.LogInformation("   - Data内容预览: {0}", dataPreview);
                                }

                                // Logging only: the usable-content check below still decides
                                // whether the turn ends.
                                if (string.IsNullOrEmpty(toolResult.Summary)
                                    && (toolResult.Data == null || string.IsNullOrEmpty(toolResult.Data.ToString())))
                                {
                                    _logger.LogWarning("⚠️ ollama_inference 工具执行成功，但 Summary 和 Data 都为空！");
                                }

                                // Ends the turn only when Summary, Content or Data carries real
                                // text. A placeholder, or two or fewer punctuation characters,
                                // falls through and the turn continues.
                                if (HasUsableOllamaInferenceContent(toolResult))
                                {
                                    _logger.LogInformation("✅ ollama_inference 生成有效内容，结束思考流程");
                                    // FinalAnswer stays unset; the generated text travels in the
                                    // tool result, whose Summary and Content hold the full model
                                    // output from SummarizeToolResult.
                                    return new ActionResult
                                    {
                                        IsFinal = true,
                                        Source = "tool_execution",
                                        ToolResults = new List<ToolExecutionResult> { toolResult }
                                    };
                                }

                                // The turn continues through the checks below; ollama_inference is
                                // exempt from the empty-content rewrite, so its result is not
                                // turned into no_memory_found.
                                _logger.LogWarning("⚠️ ollama_inference 无可用正文，不作为终态（Summary/Data 为空或占位）");
                            }

                            // 记忆检索：仅记录检索结果，继续后续处理
                            if (isMemoryRetrieval)
                            {
                                // Logging only: both paths continue to the empty-content and
                                // no_memory_found handling below.
                                if (!string.IsNullOrEmpty(toolResult.Content)
                                    && !toolResult.Content.Contains("no_memory_found", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Previews are cut to 100 characters plus "...".
                                    var preview = toolResult.Content?.Length > 100
                                        ? toolResult.Content.Substring(0, 100) + "..."
                                        : toolResult.Content ?? "null";
                                    _logger.LogInformation("✅ memory_retrieval 检索到有效结果: {0}，继续思考以生成最终回答", preview);
                                }
                                else
                                {
                                    _logger.LogInformation("memory_retrieval 未检索到有效结果，继续处理存储逻辑");
                                }
                            }

                            // A successful but empty result from any tool outside this list is
                            // rewritten to "no_memory_found". That feeds the memory fallback
                            // below.
                            if (string.IsNullOrEmpty(toolResult.Content))
                            {
                                if (!string.Equals(toolResult.ToolName, "knowledge_retrieval", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(toolResult.ToolName, "shell_command", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(toolResult.ToolName, "system_datetime", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(toolResult.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(toolResult.ToolName, "ollama_inference", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Example: a tool whose Data is the empty string summarizes to
                                    // "", so its Content becomes "no_memory_found" here and may
                                    // trigger the clock guard or the memory fallback below.
                                    toolResult.Content = "no_memory_found";
                                    _logger.LogInformation("工具执行成功（结果为空，标记为 no_memory_found），继续思考以决定下一步");
                                }
                            }
                            else
                            {
                                _logger.LogDebug("工具执行成功，结果摘要: {0}", toolResult.Content);
                            }

                            // 检查结果是否为 no_memory_found，需要自动触发存储
                            if (!string.IsNullOrEmpty(toolResult.Content) && toolResult.Content.Contains("no_memory_found", StringComparison.OrdinalIgnoreCase))
                            {
                                // 时钟守卫：no_memory_found 但用户在问现在几点/星期几 → 必须补调 system_datetime
                                if (SystemClockIntent.IsCurrentDateTimeQuery(context.UserInput?.Content))
                                {
                                    _logger.LogWarning("no_memory_found 但用户在问当前时间，立即补调 system_datetime 后回灌 L1");

                                    // The decision itself is rewritten, so anything reading it
                                    // after this call sees system_datetime as the chosen tool and
                                    // no direct answer.
                                    decision.NextAction = "call_tool";
                                    decision.DirectAnswer = null;
                                    decision.ToolCalls = new List<ToolCallRequest>
                                    {
                                        new ToolCallRequest
                                        {
                                            Tool = "system_datetime",
                                            Params = new Dictionary<string, object>(),
                                            Reason = "clock_guard: empty memory → system_datetime"
                                        }
                                    };

                                    // A one-item list, so the clock result comes back under its
                                    // own name rather than as an aggregate.
                                    var clockToolResult = await ExecuteToolsAsync(decision.ToolCalls, context, ct);
                                    var clockResults = new List<ToolExecutionResult> { toolResult };
                                    // ExecuteToolsAsync returns a new result object on every path,
                                    // so this null check is always true.
                                    if (clockToolResult != null)
                                        clockResults.Add(clockToolResult);

                                    // Both the empty memory result and the clock result go back to
                                    // the router, which composes the spoken time reply on the next
                                    // pass.
                                    return new ActionResult
                                    {
                                        IsFinal = false,
                                        ToolResults = clockResults,
                                        Source = "tool_execution"
                                    };
                                }
                                // The auto-store fallback applies only when memory_retrieval was
                                // among the requested calls. Other tools that reach
                                // no_memory_found continue to the non-final return.
                                if (decision.ToolCalls?.Any(tc => tc.Tool == "memory_retrieval") == true)
                                {
                                    // 能力边界拔牙：MemoryRecall 检索不到 → 诚实拒出口（不回"已记录"类话术）
                                    if (CapabilityIntentClassifier.Classify(context.UserInput?.Content) == CapabilityClass.MemoryRecall
                                        || string.Equals(context.CapabilityClass, CapabilityClass.MemoryRecall.ToString(), StringComparison.Ordinal))
                                    {
                                        // The refusal text is always the Chinese one here,
                                        // whatever language the user wrote in.
                                        var refuse = HonestRefuseComposer.MemoryNotFound("zh");
                                        // These markers record on the context that this turn ended
                                        // as a capability refusal; ??= keeps any class the gate
                                        // already set.
                                        context.CapabilityRefuse = true;
                                        context.BoundAction = "refuse";
                                        context.CapabilityClass ??= CapabilityClass.MemoryRecall.ToString();
                                        _logger.LogInformation("capability_class=MemoryRecall bound_action=refuse (no_memory_found)");
                                        return new ActionResult
                                        {
                                            IsFinal = true,
                                            FinalAnswer = refuse,
                                            Source = "capability_refuse",
                                            ToolResults = new List<ToolExecutionResult> { toolResult }
                                        };
                                    }

                                    // 检查是否已经触发过存储，防止无限循环
                                    if (context.HasTriggeredMemoryStorage)
                                    {
                                        // Stops a second automatic store in the same context and
                                        // answers with the same not-found text as the refusal
                                        // above.
                                        _logger.LogInformation("memory_retrieval 已在之前的轮次触发过自动存储，结束思考流程");
                                        return new ActionResult
                                        {
                                            IsFinal = true,
                                            FinalAnswer = HonestRefuseComposer.MemoryNotFound("zh"),
                                            Source = "capability_refuse",
                                            ToolResults = new List<ToolExecutionResult> { toolResult }
                                        };
                                    }

                                    _logger.LogInformation("检测到 memory_retrieval 返回 no_memory_found，自动触发存储操作");

                                    // 使用原始用户输入进行存储，避免将 no_memory_found 作为记忆内容存储
                                    try
                                    {
                                        // Because content, user_id and session_id are already
                                        // present, EnrichToolParametersAsync keeps them, but it
                                        // may still rewrite relative times in content and add
                                        // event_date metadata.
                                        var storageToolCall = new ToolCallRequest
                                        {
                                            Tool = "memory_storage",
                                            Params = new Dictionary<string, object>
                                            {
                                                ["content"] = context.UserInput?.Content ?? string.Empty,
                                                ["user_id"] = context.UserInput?.UserId ?? string.Empty,
                                                ["session_id"] = context.UserInput?.SessionId ?? string.Empty
                                            }
                                        };

                                        var storageResult = await ExecuteToolsAsync(new List<ToolCallRequest> { storageToolCall }, context, ct);
                                        // Success here is the result of the single storage call,
                                        // because the list holds one request.
                                        _logger.LogInformation("自动存储操作完成，结果: {0}", storageResult.Success ? "成功" : "失败");

                                        var results = new List<ToolExecutionResult> { toolResult };
                                        if (storageResult.Success)
                                        {
                                            results.Add(storageResult);
                                            // Set only on success, so a failed store leaves the
                                            // flag clear and a later empty retrieval in the same
                                            // context can try storing again.
                                            context.HasTriggeredMemoryStorage = true;

                                            // 跟踪存储内容
                                            var storedContent = context.UserInput?.Content ?? string.Empty;
                                            // The stored text is recorded once: blanks and exact
                                            // duplicates are skipped.
                                            if (!string.IsNullOrEmpty(storedContent) && !context.StoredMemoryContents.Contains(storedContent))
                                            {
                                                context.StoredMemoryContents.Add(storedContent);
                                            }
                                        }

                                        // This is final even when storage failed. IsFinal=true
                                        // with no FinalAnswer leaves the reply text to the caller.
                                        return new ActionResult
                                        {
                                            IsFinal = true,
                                            Source = "tool_execution",
                                            ToolResults = results
                                        };
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception from building or running the storage call
                                        // still ends the turn with only the retrieval result and
                                        // no reply text.
                                        _logger.LogError(ex, "自动触发存储操作失败");
                                        return new ActionResult
                                        {
                                            IsFinal = true,
                                            Source = "tool_execution",
                                            ToolResults = new List<ToolExecutionResult> { toolResult }
                                        };
                                    }
                                }
                            }

                            // Default for a successful tool that no branch above claimed: return
                            // the result and let the router decide the next step.
                            return new ActionResult
                            {
                                IsFinal = false,
                                Source = "tool_execution",
                                ToolResults = new List<ToolExecutionResult> { toolResult }
                            };
                        }
                        else
                        {
                            // A failure that still reads as soft continues thinking and does not
                            // produce an error reply.
                            if (IsSoftToolFailure(toolResult))
                            {
                                NormalizeSoftToolFailure(toolResult);
                                _logger.LogDebug("硬失败分支检出软失败，继续思考: {0}", toolResult.Content);
                                return new ActionResult
                                {
                                    IsFinal = false,
                                    Source = "tool_execution",
                                    ToolResults = new List<ToolExecutionResult> { toolResult }
                                };
                            }

                            // The user sees the tool's own metadata "message" when it has one,
                            // otherwise a generic Chinese apology; no tool results are attached.
                            return new ActionResult
                            {
                                IsFinal = true,
                                FinalAnswer = TryGetToolUserFacingMessage(toolResult) ?? "抱歉，这次没能完成操作，请换个说法再试一次。",
                                Source = "error"
                            };
                        }
                    }
                    else
                    {
                        // The call_tool action arrived without any tool calls to run.
                        return new ActionResult
                        {
                            IsFinal = true,
                            FinalAnswer = "抱歉，工具调用配置错误。",
                            Source = "error"
                        };
                    }

                case "call_model":
                    if (decision.ModelCall != null)
                    {
                        var modelResult = await ExecuteModelCallAsync(decision.ModelCall, context, ct);
                        // A model call always ends the turn, including the apology text returned
                        // on failure.
                        return new ActionResult
                        {
                            IsFinal = true,
                            FinalAnswer = modelResult.Content,
                            Source = "model_call"
                        };
                    }
                    else
                    {
                        // Reachable when the payload synthesis near the top was skipped because
                        // the user input was blank.
                        return new ActionResult
                        {
                            IsFinal = true,
                            FinalAnswer = "抱歉，模型调用配置错误。",
                            Source = "error"
                        };
                    }

                case "ask_user":
                case "need_user_input":
                    // need_user_input arrives here only when it had no tool or model payload,
                    // since earlier steps rewrote it otherwise.
                    var askUserContent = decision.AskUser;
                    // An invalid or placeholder question is replaced with a clarification built
                    // from the user's input. Source "ask_user_guard" marks that the replacement
                    // happened.
                    if (Prompt.Pack.AskUserSpeechGuard.IsPlaceholderOrInvalid(askUserContent))
                    {
                        var fallback = Prompt.Pack.AskUserSpeechGuard.BuildFriendlyClarification(context.UserInput?.Content);
                        _logger.LogWarning("ask_user 正文无效或为占位词（原值={Raw}），已替换为友好澄清",
                            askUserContent ?? "(null)");
                        // IsFinal stays false so the main loop waits for the user; the same
                        // clarification is placed in FinalAnswer and AskUserContent.
                        return new ActionResult
                        {
                            IsFinal = false,
                            FinalAnswer = fallback,
                            Source = "ask_user_guard",
                            RequiresUserInput = true,
                            AskUserContent = fallback
                        };
                    }

                    // The question is trimmed once and returned in both FinalAnswer and
                    // AskUserContent.
                    var trimmedAskUser = askUserContent!.Trim();
                    _logger.LogInformation("AI需要询问用户: {0}", trimmedAskUser);
                    return new ActionResult
                    {
                        IsFinal = false,  // 不是最终答案，需要返回主循环
                        FinalAnswer = trimmedAskUser,
                        Source = "router_brain",
                        RequiresUserInput = true,
                        AskUserContent = trimmedAskUser
                    };

                default:
                    // Reached for any value the switch does not list, including "incomplete" when
                    // the completeness check did not fire, and differently cased spellings.
                    _logger.LogWarning("未知行动类型: {0}，默认直接回答", decision.NextAction);
                    // Unknown actions end the turn with the router's direct answer when one
                    // exists, and a fixed apology otherwise.
                    var fallbackAnswer = !string.IsNullOrWhiteSpace(decision.DirectAnswer)
                        ? decision.DirectAnswer
                        : "抱歉，我暂时无法完成这次生成，请再试一次。";
                    return new ActionResult
                    {
                        IsFinal = true,
                        FinalAnswer = fallbackAnswer,
                        Source = "fallback"
                    };
            }
        }

        /// <summary>
        /// 路由纠偏：小模型偶发把 <c>next_action</c> 填成 "model_call"/"CallModel"/"expert_model" 等
        /// 不属于合法枚举的词。不纠偏就会按枚举 switch 走到 default 兜底（direct_answer），
        /// 最终大脑输出被悄悄替换掉，专家模型等于白调。
        /// </summary>
        public static void NormalizeNextActionAliases(RouterDecision decision)
        {
            // A null decision or blank action is left as it is; blank actions are handled later by
            // the payload checks in ExecuteAsync.
            if (decision == null || string.IsNullOrWhiteSpace(decision.NextAction))
                return;

            // The trimmed value is only used for the comparison; an action such as " call_tool "
            // that is not an alias keeps its spaces.
            var raw = decision.NextAction.Trim();
            if (string.Equals(raw, "model_call", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "callmodel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "expert_model", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "CallModel" matches "callmodel" ignoring case and becomes "call_model";
                // "call_model" itself is left as it was.
                decision.NextAction = "call_model";
            }
        }

        /// <summary>
        /// 执行工具调用列表（按顺序执行，依次调用工具然后汇总结果）
        /// </summary>
        public async Task<ToolExecutionResult> ExecuteToolsAsync(List<ToolCallRequest> toolCalls, ThinkingContext context, CancellationToken ct)
        {
            // One line per call in call order: the summary on success, or a Chinese "not found",
            // "failed" or "exception" line otherwise.
            var results = new List<string>();
            // Captured only when the batch holds exactly one call, so that its full result can be
            // returned unaggregated.
            Tools.ToolResult? singleToolResult = null;
            string? singleToolName = null;

            // Calls run one after another; a failing or missing tool does not stop the rest, and
            // the token is passed to each tool and is not checked between calls.
            foreach (var toolCall in toolCalls)
            {
                try
                {
                    _logger.LogInformation("执行工具: {0}", toolCall.Tool);

                    var tool = _toolRegistry.GetTool(toolCall.Tool);
                    // An unknown tool is reported in the summary text and skipped. It is not
                    // recorded as a completion event and does not abort the batch.
                    if (tool == null)
                    {
                        _logger.LogWarning("工具不存在: {0}", toolCall.Tool);
                        results.Add($"工具 {toolCall.Tool} 不存在");
                        continue;
                    }

                    // Each tool gets a copy of its params with defaults added. The request's own
                    // dictionary is not modified.
                    var enrichedParams = await EnrichToolParametersAsync(toolCall.Params, context, toolCall.Tool, ct);

                    // 工具开始：文案为转折词 + 动作（结果由后续 Chunk 另发，不与工具名拼接）
                    await ReportProgressAsync(
                        context,
                        ToolChainUserHint.ForToolStart(toolCall.Tool, enrichedParams));

                    // Image tools are detected ignoring case here for the job signals, while
                    // parameter enrichment matches their names exactly.
                    var isImageTool = string.Equals(toolCall.Tool, "ImageGenerationTool", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(toolCall.Tool, "ImageEditTool", StringComparison.OrdinalIgnoreCase);
                    // The image job start signal comes before the tool runs. Done or Fail follows,
                    // so a client can show job state.
                    if (isImageTool)
                        await ReportImageJobSignalAsync(context, "[[chat_image_job:start]]");

                    Tools.ToolResult result;
                    if (string.Equals(toolCall.Tool, "shell_command", StringComparison.OrdinalIgnoreCase)
                        && _shellProgressBridge != null)
                    {
                        // The shell tool streams progress through the bridge while it runs. The
                        // using block detaches the reporter when the command finishes or throws.
                        using (_shellProgressBridge.Push(context.ProgressReporter))
                        {
                            result = await tool.ExecuteAsync(context.UserInput, enrichedParams, ct);
                        }
                    }
                    else
                    {
                        result = await tool.ExecuteAsync(context.UserInput, enrichedParams, ct);
                    }

                    // Done carries the Data text, usually the output path; Fail carries
                    // ErrorMessage or a default Chinese failure text when the tool gave none.
                    if (isImageTool)
                    {
                        if (result.Success && result.Data != null && !string.IsNullOrWhiteSpace(result.Data.ToString()))
                            await ReportImageJobSignalAsync(context, ChatImageJobSignals.Done(result.Data.ToString()!));
                        else
                            await ReportImageJobSignalAsync(context, ChatImageJobSignals.Fail(result.ErrorMessage ?? "生图失败"));
                    }

                    // Recorded before the soft-failure normalization below, so the event's Success
                    // reflects what the tool itself reported.
                    EmitToolCompleted(context, toolCall.Tool, result);

                    // A single call is captured for the detailed return. A single call that throws
                    // leaves it null, and the aggregated path below runs instead.
                    if (toolCalls.Count == 1)
                    {
                        // The same object is normalized below, so a captured soft failure also
                        // reads as a success in the single-call return.
                        singleToolResult = result;
                        singleToolName = toolCall.Tool;
                    }

                    // 软失败纠偏：本身就属于正常流转（无记忆/cannot_resolve）的工具，
                    // 在这里先把 ToolResult 自身的 Success 归一化，后续的硬失败分支才能区分真正的异常。
                    if (!result.Success && IsSoftToolFailureFromToolResult(result))
                    {
                        // Example: memory_retrieval returning an empty array and no error message
                        // becomes Success=true with ErrorMessage "no_memory_found", and its
                        // summary then also reads "no_memory_found".
                        result.Success = true;
                        if (string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            result.ErrorMessage = "no_memory_found";
                        }
                        _logger.LogInformation("工具 {0} 软失败归一化为成功结果: {1}", toolCall.Tool, result.ErrorMessage);
                    }
                    
                    if (result.Success)
                    {
                        // The summary is taken after normalization, so soft failures are
                        // summarized as successes.
                        var summary = SummarizeToolResult(result);
                        results.Add(summary);
                        
                        // ollama_inference特殊日志
                        if (toolCall.Tool == "ollama_inference")
                        {
                            _logger.LogInformation("✅ ollama_inference 工具执行成功");
                            _logger.LogInformation("   - 原始ToolResult.Data类型: {0}", result.Data?.GetType().Name ?? "null");
                            _logger.LogInformation("   - 原始ToolResult.Data长度: {0}", result.Data?.ToString()?.Length ?? 0);
                            _logger.LogInformation("   - 生成的Summary: {0}", summary);
                            
                            if (result.Data != null && !string.IsNullOrEmpty(result.Data.ToString()))
                            {
                                var dataStr = result.Data.ToString();
                                // 记录完整数据（截断前500字符）
                                var dataPreview = dataStr!.Length > 500 ? dataStr.Substring(0, 500) + "..." : dataStr;
                                _logger.LogInformation("   - Data内容预览（前500字符）: {0}", dataPreview);
                            }
                        }
                        else
                        {
                            _logger.LogInformation("工具 {0} 执行成功，摘要: {1}", toolCall.Tool, summary);
                        }
                    }
                    else
                    {
                        // The line contains the Chinese word for "failed", which the aggregate
                        // Success check below looks for.
                        results.Add($"工具 {toolCall.Tool} 执行失败: {(result.ErrorMessage ?? string.Empty)}");
                        _logger.LogError("工具 {0} 执行失败: {1}", toolCall.Tool, result.ErrorMessage ?? string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "工具调用异常: {0}", toolCall.Tool);
                    // The line contains the Chinese word for "exception", which the aggregate
                    // Success check below also looks for.
                    results.Add($"工具 {toolCall.Tool} 执行异常: {ex.Message}");
                }
            }

            // 返回单个工具的详细结果，如果只有一个工具调用
            if (toolCalls.Count == 1 && singleToolResult != null)
            {
                // A failed single call reports its ErrorMessage, or a default Chinese failure
                // text, as both Content and Summary.
                var rawContent = singleToolResult.Success
                    ? SummarizeToolResult(singleToolResult)
                    : (singleToolResult.ErrorMessage ?? "工具执行失败");
                _logger.LogInformation("单个工具调用完成: {0}, success={1}", singleToolName ?? "unknown", singleToolResult.Success);
                // Metadata is passed through so TryGetToolUserFacingMessage can read "message".
                // When this return is skipped, the aggregate below joins all lines into Content,
                // puts the first three into Summary, and is successful when any line lacks both
                // failure words.
                return new ToolExecutionResult
                {
                    ToolName = singleToolName ?? "unknown",
                    Content = rawContent,
                    Summary = rawContent,
                    Data = singleToolResult.Data,
                    Success = singleToolResult.Success,
                    Metadata = singleToolResult.Metadata
                };
            }

            // 多个工具调用，返回汇总结果
            return new ToolExecutionResult
            {
                ToolName = "multiple_tools",
                Content = string.Join("\n", results),
                Summary = string.Join("; ", results.Take(3)),
                Success = results.Any(r => !r.Contains("失败") && !r.Contains("异常"))
            };
        }

        /// <summary>
        /// 执行模型调用
        /// </summary>
        public async Task<ModelExecutionResult> ExecuteModelCallAsync(ModelCallRequest modelCall, ThinkingContext context, CancellationToken ct)
        {
            // Everything runs inside one try, so any exception not caught inside becomes a
            // Success=false apology rather than propagating.
            try
            {
                _logger.LogInformation("调用模型: {0}", modelCall.ModelType);

                // Progress reporting swallows its own errors, so a failing sink cannot stop the
                // model call.
                await ReportProgressAsync(context, "稍等，我仔细想一下。");

                // 获取对应的 Ollama 模型名称
                var modelName = await GetModelNameByTypeAsync(modelCall.ModelType);

                // 根据 modelCall.PromptGuide 构建正确的 prompt
                var prompt = await BuildModelPromptAsync(modelCall, context, ct);

                // Deep reasoning is recognized only from the exact type "reasoning_model",
                // ignoring case; other types keep the default policy settings.
                var isDeepReasoning = string.Equals(modelCall.ModelType, "reasoning_model", StringComparison.OrdinalIgnoreCase);
                // CapabilityClass is the value the capability gate recorded on the context earlier
                // in ExecuteAsync.
                var isCreative = string.Equals(context.CapabilityClass, CapabilityClass.Creative.ToString(), StringComparison.OrdinalIgnoreCase);

                // A hint of "-1" counts as long-form intent, the same as long-form wording in the
                // user's input.
                var longForm = GenerationBudgetPolicy.LooksLikeExplicitLongForm(context.UserInput?.Content)
                               || string.Equals(context.GenBudgetHint, "-1", StringComparison.OrdinalIgnoreCase);
                // Deep reasoning turns thinking on by default. The policy returns both the
                // starting think flag and the budget tier.
                var initial = GenerationBudgetPolicy.ResolveInitial(new GenerationBudgetRequest(
                    creative: isCreative,
                    deepReasoningModel: isDeepReasoning,
                    routerReasoningTier: context.ReasoningTier,
                    reasoningModelDefaultThink: isDeepReasoning,
                    longFormIntent: longForm,
                    isThinkingModel: isDeepReasoning));
                // These two values change between attempts as the retry policy decides.
                bool think = initial.Think;
                var tier = initial.Tier;

                // L1 路由脑显式给预算时覆盖（否则用默认表）
                if (!string.IsNullOrWhiteSpace(context.GenBudgetHint) && !longForm
                    && TryParseBudgetHint(context.GenBudgetHint, out var hintTier))
                {
                    // Never reached with a "-1" hint, because that hint already made longForm
                    // true; the long-form intent is then expressed through the policy request
                    // instead.
                    tier = hintTier;
                }

                // This second progress message replaces the generic one sent before the model was
                // resolved, so a reasoning run can show that it is reasoning.
                await ReportProgressAsync(context,
                    think || isDeepReasoning
                        ? "深度思考：正在展开推理…"
                        : "稍等，我仔细想一下。");

                // Declared outside the loop so the check after the loop sees the last attempt's
                // response.
                WslContainerd.Ollama.OllamaGenerateResponse? resp = null;
                // Up to four generation attempts per call. An attempt with a non-empty Response
                // ends the loop at once. Otherwise GenerationBudgetPolicy picks the think flag and
                // budget tier for the next attempt, or ends the loop when it returns Fail.
                const int maxAttempts = GenerationBudgetPolicy.MaxAttemptsPerTurn;
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    // A fresh buffer per attempt, so the preview and the thinking length describe
                    // only the current attempt.
                    var thinkingBuffer = new System.Text.StringBuilder();
                    var lastReportUtc = DateTime.MinValue;
                    // The token cap for this attempt follows from the current tier and changes
                    // when a retry moves the tier.
                    var numPredict = GenerationBudgetPolicy.ToNumPredict(tier);
                    var baseScenario = isDeepReasoning ? "深度思考推理" : "专家模型生成";
                    // Example: attempt 1 with think off in the K4 tier gives
                    // "专家模型生成(重试1:nothink/4k)", which marks the retry in the request's Scenario.
                    var scenario = attempt == 0 ? baseScenario : $"{baseScenario}(重试{attempt}:{(think ? "think" : "nothink")}/{DescribeTier(tier)})";

                    // 无限档：单次尝试可单独取消（防止 stream 永久挂起压住 ModelGate）
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Only the Unlimited tier gets a per-attempt timeout of 180 seconds, set on a
                    // token linked to the caller's ct. If the stream hangs, that one attempt is
                    // cancelled and the whole call is not.
                    if (tier == GenBudgetTier.Unlimited)
                        attemptCts.CancelAfter(TimeSpan.FromSeconds(GenerationBudgetPolicy.UnlimitedWallClockSeconds));

                    _logger.LogInformation("专家生成 attempt={Attempt} think={Think} tier={Tier} num_predict={NumPredict}",
                        attempt, think, tier, numPredict);

                    // An OperationCanceledException from the caller's token, or from any tier
                    // other than Unlimited, is not caught by the filter below and reaches the
                    // method's outer catch, which returns the exception apology.
                    try
                    {
                        // Before each attempt, the router and deep-reasoning models are pinned and
                        // room is made for the target model. Any failure here is logged at debug
                        // level only and generation still proceeds.
                        if (_modelResident != null)
                        {
                            try
                            {
                                var prefs = await _userPreferencesService.GetUserPreferencesAsync().ConfigureAwait(false);
                                // Protects the user's router and deep-reasoning models before
                                // capacity is freed for this model.
                                _modelResident.ProtectModels(prefs.DefaultRouterModelId, prefs.DefaultDeepReasoningModelId);
                                // Passes 0L as the size. Capacity is requested for the model by
                                // name, with no explicit byte estimate.
                                await _modelResident.EnsureCapacityAsync(modelName, 0L, attemptCts.Token).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug("专家生成 EnsureCapacity 跳过: {Error}", ex.Message);
                            }
                        }

                        // Temperature 0.7 and a 30-minute keep-alive are fixed for every attempt;
                        // the thinking callback is attached only when think is on.
                        resp = await _ollamaManager.GenerateTextStreamAsync(new WslContainerd.Ollama.OllamaGenerateRequest
                        {
                            Model = modelName,
                            Prompt = prompt,
                            Temperature = 0.7f,
                            NumPredict = numPredict,
                            Think = think,
                            KeepAlive = "30m",
                            Scenario = scenario
                        }, think ? delta =>
                        {
                            // Empty deltas neither grow the buffer nor count toward the throttle.
                            if (string.IsNullOrEmpty(delta)) return;
                            thinkingBuffer.Append(delta);
                            var now = DateTime.UtcNow;
                            // Throttles the thinking preview to one progress message per 450 ms.
                            // The first delta always reports because lastReportUtc starts at
                            // MinValue.
                            if (lastReportUtc != DateTime.MinValue && (now - lastReportUtc).TotalMilliseconds < 450)
                                return;
                            // Only reports that pass the throttle move the timestamp, so the 450
                            // ms window is measured from the last sent preview.
                            lastReportUtc = now;
                            // The preview is rebuilt from the whole buffer each time, and only its
                            // tail is shown.
                            var preview = FormatThinkingPreview(thinkingBuffer.ToString());
                            // Fire-and-forget: the stream callback does not wait on the progress
                            // sink. ReportProgressAsync swallows its own errors, so a failed
                            // report cannot break generation.
                            _ = ReportProgressAsync(context, "深度思考：" + preview);
                        } : null, null, attemptCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested && tier == GenBudgetTier.Unlimited)
                    {
                        // Only the per-attempt 180-second timeout of the Unlimited tier is handled
                        // here; the loop then goes on to classify the empty result.
                        _logger.LogWarning("无限档生成超时（{Seconds}s）", GenerationBudgetPolicy.UnlimitedWallClockSeconds);
                        // A timed-out attempt becomes an empty response that keeps the thinking
                        // streamed so far. The retry classifier below can then treat it like any
                        // other empty answer.
                        resp = new WslContainerd.Ollama.OllamaGenerateResponse { Response = string.Empty, Thinking = thinkingBuffer.ToString() };
                    }

                    // Any non-empty response ends the loop, even a short one, without a quality
                    // check.
                    if (resp != null && !string.IsNullOrEmpty(resp.Response))
                        break;

                    // 判定本次为何无正文 → 决定是否重试以及下一档参数
                    var thinkingLen = resp?.Thinking?.Length ?? thinkingBuffer.Length;
                    // The reason for the empty output depends on whether thinking was on, the
                    // num_predict cap, how much thinking text came back and Ollama's done_reason.
                    // That reason decides the next step.
                    var kind = GenerationBudgetPolicy.ClassifyEmpty(think, numPredict, thinkingLen, resp?.DoneReason);
                    // The retry decision gets the attempt index and the maximum, so the policy can
                    // stop before the loop bound.
                    var retry = GenerationBudgetPolicy.DecideRetry(think, tier, kind, attempt, maxAttempts);
                    _logger.LogWarning("模型空正文 kind={Kind} action={Action} thinkingLen={ThinkingLen} doneReason={DoneReason} → think={NextThink} tier={NextTier}",
                        kind, retry.Action, thinkingLen, resp?.DoneReason ?? "-", retry.Think, retry.Tier);

                    // On Fail the loop stops without applying the returned think flag or tier.
                    if (retry.Action == GenRetryAction.Fail)
                        break;
                    // The next attempt uses the new settings; if this was the last attempt, the
                    // loop ends anyway and the apology below is returned.
                    think = retry.Think;
                    tier = retry.Tier;
                }

                // All attempts failed or produced no text. The caller still gets a fixed apology
                // with Success=false, never an empty string.
                if (resp == null || string.IsNullOrEmpty(resp.Response))
                {
                    // A null response, or an empty one after every attempt, gives a fixed Chinese
                    // apology with Success=false.
                    return new ModelExecutionResult { Content = "抱歉，模型这次没有写出正文，请稍后再试。", Success = false };
                }

                _logger.LogInformation("模型调用成功，输出长度: {0}, thinking长度: {1}", resp.Response.Length, resp.Thinking?.Length ?? 0);

                // Only the answer text is returned; the thinking text is logged by length and
                // dropped.
                return new ModelExecutionResult
                {
                    Content = resp.Response,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, so a cancelled call still returns an apology with
                // Success=false instead of throwing.
                _logger.LogError(ex, "模型调用异常");
                // The exception message is appended to the user-facing reply.
                return new ModelExecutionResult { Content = "抱歉，推理过程出现异常: " + ex.Message, Success = false };
            }
        }

        // ---------- 私有方法 ----------

        /// <summary>
        /// 构建发送给本地 LLM 的 prompt。
        /// 优先复用 PromptComposer 组装带"人格 + 证据 + 任务"的完整 system prompt；
        /// PromptComposer 不可用时退化回原始拼接逻辑，保证无副作用兼容。
        /// </summary>
        private async Task<string> BuildModelPromptAsync(ModelCallRequest modelCall, ThinkingContext context, CancellationToken ct)
        {
            // The locale controls section headings and default texts; one Han character in the
            // input is enough to choose "zh".
            var locale = ContainsCjk(context.UserInput?.Content) ? "zh" : "en";

            // 若 Persona 尚未构建，先构建一次（保证整轮复用）
            var persona = context.Persona;
            // The persona is built only when the turn has none yet, and it is stored on the
            // context for the rest of the turn.
            if (persona == null && _personaBuilder != null)
            {
                persona = await _personaBuilder.BuildAsync(context.UserInput?.UserId, ct);
                context.Persona = persona;
            }

            // 组装证据段：记忆碎片 + 工具执行结果（接入原 BuildModelPrompt 从未输出过的内容）
            var evidence = new System.Text.StringBuilder();
            // A null fragment renders as "- " with no text instead of being skipped.
            if (context.MemoryFragments?.Any() == true)
            {
                evidence.AppendLine(locale == "zh" ? "### 相关记忆碎片" : "### Related memory");
                foreach (var memory in context.MemoryFragments!)
                    evidence.AppendLine($"- {memory?.Content ?? ""}");
                evidence.AppendLine();
            }

            // Only successful tool results go into the evidence, each as name plus summary.
            if (context.ToolResults?.Any(r => r?.Success == true) == true)
            {
                // Failed tool results are left out so the model does not treat error text as
                // evidence.
                evidence.AppendLine(locale == "zh" ? "### 工具执行结果" : "### Tool results");
                foreach (var result in context.ToolResults!.Where(r => r?.Success == true))
                    evidence.AppendLine($"- **{result.ToolName}**: {result.Summary ?? ""}");
                evidence.AppendLine();
            }

            // 最近对话滚动历史（保证模型写第 N 次回复时还记得「我说过什么」）
            string? history = null;
            // When there are no turns, history stays null, and both prompt paths leave it out.
            if (context.ConversationTurns?.Any() == true)
            {
                var historyBuilder = new System.Text.StringBuilder();
                historyBuilder.AppendLine(locale == "zh" ? "### 最近对话" : "### Recent dialogue");
                // Only the last three turns are included, to keep the prompt short.
                foreach (var turn in context.ConversationTurns.TakeLast(3))
                {
                    // Null turns are skipped; the speaker labels stay Chinese even when the locale
                    // is "en".
                    if (turn == null) continue;
                    historyBuilder.AppendLine($"- 用户: {turn.UserInput ?? ""}");
                    if (!string.IsNullOrEmpty(turn.AssistantResponse))
                        historyBuilder.AppendLine($"- 助手: {turn.AssistantResponse}");
                }

                history = historyBuilder.ToString();
            }

            // The composer path needs both a composer and a persona. Without either, the guide,
            // evidence and history are joined as plain text.
            if (_promptComposer != null && persona != null)
            {
                // The default guide text depends on the locale only on this composer path.
                var task = modelCall.PromptGuide ?? (locale == "zh" ? "任务描述未提供" : "No task guide");
                // Referenced messages are added to the guide before composing, so the composer
                // treats them as part of the request.
                task = AppendReferencedMessagesForAnswer(task, context);

                // The composer gets a 4000-token budget; evidence is passed as null when nothing
                // was collected.
                return _promptComposer.Compose(new PromptComposeRequest
                {
                    Mode = PromptComposeMode.Answer,
                    Locale = locale,
                    Persona = persona,
                    ContinuityHeader = context.ContinuityHeader,
                    Evidence = evidence.Length > 0 ? evidence.ToString() : null,
                    History = history,
                    Task = task,
                    TotalTokenBudget = 4000
                });
            }

            // ---- PromptComposer 缺失时的退化拼接（与重构前行为一致，仅多输出证据摘要）----
            var prompt = new System.Text.StringBuilder();
            // The fallback path uses the Chinese default guide whatever the locale, then adds a
            // blank line, the evidence and the history in that order.
            var rawTask = AppendReferencedMessagesForAnswer(modelCall.PromptGuide ?? "任务描述未提供", context);
            prompt.AppendLine(rawTask);
            prompt.AppendLine();
            if (evidence.Length > 0) prompt.Append(evidence);
            if (!string.IsNullOrEmpty(history)) prompt.Append(history);
            return prompt.ToString();
        }

        private static bool ContainsCjk(string? text)
        {
            // Null or empty text counts as non-Chinese. Mixed text such as "hello 世界" counts as
            // Chinese, because a single ideograph is enough.
            if (string.IsNullOrEmpty(text)) return false;
            // Tests only the CJK Unified Ideographs block, U+4E00 to U+9FFF. Kana-only or
            // Hangul-only text counts as non-Chinese.
            return text.Any(c => c >= 0x4E00 && c <= 0x9FFF);
        }

        /// <summary>
        /// 根据模型类型获取对应的Ollama模型名称（从用户偏好）
        /// </summary>
        private async Task<string> GetModelNameByTypeAsync(string modelType)
        {
            // Every failure is logged and becomes an empty string, so callers never see an
            // exception from this lookup.
            try
            {
                var userPreferences = await _userPreferencesService.GetUserPreferencesAsync();
                
                // Unknown types, including the legacy "llama3.1" value, map to the "text" tag; for
                // example, "code_model" maps to "code".
                string? userModelId = null;
                // 动态规范：优先从用户偏好中获取默认模型
                // 兼容历史命名（text_model/code_model/reasoning_model），推导 ModelTag
                var modelTag = modelType switch
                {
                    "text_model" => "text",
                    "code_model" => "code",
                    "reasoning_model" => "deep_reasoning",
                    // 兼容历史：旧链路误传模型名，映射为默认文本模型
                    "llama3.1" => "text",
                    _ => "text"
                };

                // The preferred model is taken only if its configuration exists and is marked
                // installed; otherwise the tag search below runs.
                userModelId = userPreferences.GetDefaultModelId(modelTag);
                
                // 如果用户偏好中有对应模型，验证它是否已安装
                if (!string.IsNullOrEmpty(userModelId))
                {
                    var userModel = await _modelConfigurationService.GetConfigurationAsync(userModelId);
                    if (userModel != null && userModel.IsInstalled)
                    {
                        _logger.LogInformation("使用用户偏好的{0}模型: {1}", modelTag, userModel.OllamaName);
                        return userModel.OllamaName;
                    }
                }

                // 如果用户偏好中的模型不存在或未安装，查找已安装的对应类型模型
                var models = await _modelConfigurationService.GetModelsByTagsAsync(new List<string> { modelTag });
                // The first installed model is taken in the order the configuration service
                // returns them.
                var firstAvailableModel = models.FirstOrDefault(m => m.IsInstalled);
                
                if (firstAvailableModel != null)
                {
                    _logger.LogInformation("使用已安装的{0}模型: {1}", modelTag, firstAvailableModel.OllamaName);
                    return firstAvailableModel.OllamaName;
                }

                // 仍未找到：回退任意已安装模型
                var fallbackModel = await OllamaModelResolver.TryResolveInstalledAsync(
                    _userPreferencesService, _modelConfigurationService, _logger, default).ConfigureAwait(false);
                // The any-installed fallback is called without the caller's token.
                if (!string.IsNullOrWhiteSpace(fallbackModel))
                {
                    _logger.LogWarning("未找到合适的{0}模型，回退已安装模型: {1}", modelTag, fallbackModel);
                    return fallbackModel;
                }
                
                _logger.LogError("未找到任何已安装模型");
                // An empty name reaches the callers as is: ExecuteModelCallAsync sends it in the
                // generation request, and EnrichToolParametersAsync stores it as "model".
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取模型名称失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// 当前时间/星期等事实只认 SystemClock，不得走记忆链路。
        /// 在小模型输出前纠偏，避免 memory_retrieval 先命中「没存过」而错过时钟工具。
        /// </summary>
        private bool TryCorrectCurrentDateTimeMisroute(RouterDecision decision, ThinkingContext context)
        {
            // Only a current-time question can trigger the rewrite; other questions leave the tool
            // calls untouched.
            if (!SystemClockIntent.IsCurrentDateTimeQuery(context.UserInput?.Content))
                return false;

            var calls = decision.ToolCalls;
            if (calls == null || calls.Count == 0)
                return false;

            // If system_datetime is already among the calls, the other calls are kept as the
            // router chose them.
            if (calls.Any(tc => string.Equals(tc.Tool, "system_datetime", StringComparison.OrdinalIgnoreCase)))
                return false;

            _logger.LogWarning(
                "误路由纠偏: 当前时间意图却调用 [{Tools}]，改强制 system_datetime 后续跑 L1",
                string.Join(", ", calls.Select(t => t.Tool)));

            // All other calls are dropped; for example, [memory_retrieval] for "what time is it"
            // becomes a single system_datetime call.
            decision.NextAction = "call_tool";
            decision.DirectAnswer = null;
            decision.ToolCalls = new List<ToolCallRequest>
            {
                new ToolCallRequest
                {
                    Tool = "system_datetime",
                    Params = new Dictionary<string, object>(),
                    Reason = "clock_misroute: force system_datetime"
                }
            };
            return true;
        }

        private static bool IsSystemDateTimeToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Names are compared ignoring case. The second test also matches when the tool was
            // only requested, which lets a multi-tool aggregate take this branch.
            if (string.Equals(toolResult.ToolName, "system_datetime", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "system_datetime", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsImageGenerationToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for image generation.
            if (string.Equals(toolResult.ToolName, "ImageGenerationTool", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "ImageGenerationTool", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsImageEditToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for image editing.
            if (string.Equals(toolResult.ToolName, "ImageEditTool", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "ImageEditTool", StringComparison.OrdinalIgnoreCase));
        }

        private static string? ResolveImageToolOutputPath(ToolExecutionResult toolResult)
        {
            // Data is checked first, then Summary or Content. Text counts as a path when it ends
            // in a known image extension or is rooted.
            var path = toolResult.Data?.ToString()?.Trim();
            // Example: a Data value of "C:\out\a.bin" is rooted and is returned despite its
            // extension; "done" falls through to the summary check.
            if (!string.IsNullOrWhiteSpace(path)
                && (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
                    || System.IO.Path.IsPathRooted(path)))
            {
                return path;
            }

            // Content is used only when Summary is null; an empty Summary string blocks Content
            // and gives no path.
            var summary = (toolResult.Summary ?? toolResult.Content ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(summary)
                && (summary.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    || summary.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || summary.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                    || summary.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
                    || System.IO.Path.IsPathRooted(summary)))
            {
                return summary;
            }

            return null;
        }

        private static bool IsShellCommandToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            if (string.Equals(toolResult.ToolName, "shell_command", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "shell_command", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsIdentityRenameToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            if (string.Equals(toolResult.ToolName, "identity_rename", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "identity_rename", StringComparison.OrdinalIgnoreCase));
        }

        private void EmitToolCompleted(ThinkingContext context, string toolName, Tools.ToolResult result)
        {
            // SessionId may be null. The duration is clamped at zero and truncated to whole
            // milliseconds.
            _interactionEventStore?.RecordToolCompleted(new ToolCompletedEvent
            {
                UserId = context.UserInput?.UserId ?? string.Empty,
                SessionId = context.UserInput?.SessionId,
                ToolName = toolName,
                Success = result.Success,
                DurationMs = (int)Math.Max(0, result.ExecutionTime.TotalMilliseconds)
            });
        }

        private static string? TryGetToolUserFacingMessage(ToolExecutionResult toolResult)
        {
            // Only the metadata "message" key is read, trimmed; Data, Summary and Content are not
            // used here.
            if (toolResult?.Metadata != null
                && toolResult.Metadata.TryGetValue("message", out var message)
                && message != null
                && !string.IsNullOrWhiteSpace(message.ToString()))
            {
                return message.ToString()!.Trim();
            }

            return null;
        }

        private static bool TryBuildIdentityRenameFinal(ToolExecutionResult toolResult, out ActionResult? result)
        {
            result = null;
            // A failed rename never builds a final reply, so the caller continues thinking with
            // the raw result.
            if (!toolResult.Success) return false;

            string? message = null;
            IdentityRenameProposal? proposal = null;

            // Only a Dictionary<string, object> in Data is read; any other data shape skips
            // straight to the metadata and text fallbacks.
            if (toolResult.Data is Dictionary<string, object> data)
            {
                if (data.TryGetValue("message", out var msgObj) && msgObj != null)
                    message = msgObj.ToString();

                // pending_rename accepts a bool or the string "true" in any case. A proposal is
                // built only with a non-blank new_value.
                var pendingRename = false;
                // Example: the string "True" counts as pending, while "yes" or 1 do not.
                if (data.TryGetValue("pending_rename", out var pendingObj) && pendingObj != null)
                    pendingRename = pendingObj is bool b ? b : string.Equals(pendingObj.ToString(), "true", StringComparison.OrdinalIgnoreCase);

                if (pendingRename
                    && data.TryGetValue("new_value", out var newVal)
                    && !string.IsNullOrWhiteSpace(newVal?.ToString()))
                {
                    data.TryGetValue("kind", out var kindObj);
                    // Any kind other than "user_address", including a missing key, yields an
                    // assistant rename.
                    var kind = string.Equals(kindObj?.ToString(), "user_address", StringComparison.OrdinalIgnoreCase)
                        ? IdentityRenameKind.UserAddress
                        : IdentityRenameKind.Assistant;
                    // Missing old_value or confirm_question become empty strings; new_value is
                    // trimmed.
                    proposal = new IdentityRenameProposal
                    {
                        Kind = kind,
                        OldValue = data.TryGetValue("old_value", out var oldObj) ? oldObj?.ToString() ?? string.Empty : string.Empty,
                        NewValue = newVal!.ToString()!.Trim(),
                        ConfirmQuestion = data.TryGetValue("confirm_question", out var cqObj) ? cqObj?.ToString() ?? string.Empty : string.Empty
                    };
                }
            }

            // Message sources in order: data "message", metadata "message", Summary, Content. If
            // all are blank, no final result is built.
            if (string.IsNullOrWhiteSpace(message) && toolResult.Metadata != null
                && toolResult.Metadata.TryGetValue("message", out var metaMsg) && metaMsg != null)
                message = metaMsg.ToString();

            if (string.IsNullOrWhiteSpace(message))
                message = !string.IsNullOrWhiteSpace(toolResult.Summary) ? toolResult.Summary : toolResult.Content;

            if (string.IsNullOrWhiteSpace(message))
                return false;

            // The proposal may be null while a message exists; the reply then ends the turn with
            // no pending confirmation.
            result = new ActionResult
            {
                IsFinal = true,
                FinalAnswer = message,
                Source = "identity_rename",
                IdentityRenameProposal = proposal,
                ToolResults = new List<ToolExecutionResult> { toolResult }
            };
            return true;
        }

        /// <summary>
        /// Prefers a tool text that already reads as a date or time reply, Summary before Content,
        /// and builds a reply from the clock only when neither matches.
        /// </summary>
        private string ExtractSystemDateTimeReply(ToolExecutionResult toolResult, string? userInput)
        {
            if (!string.IsNullOrWhiteSpace(toolResult.Summary))
            {
                if (toolResult.Summary.Contains("当前时间")
                    || toolResult.Summary.Contains("current date", StringComparison.OrdinalIgnoreCase)
                    || toolResult.Summary.Contains("current time", StringComparison.OrdinalIgnoreCase))
                {
                    return toolResult.Summary;
                }
            }

            if (!string.IsNullOrWhiteSpace(toolResult.Content))
            {
                if (toolResult.Content.Contains("当前时间")
                    || toolResult.Content.Contains("current date", StringComparison.OrdinalIgnoreCase)
                    || toolResult.Content.Contains("current time", StringComparison.OrdinalIgnoreCase))
                {
                    return toolResult.Content;
                }
            }

            // A null user input is passed as an empty string to the clock responder.
            return SystemClockResponder.BuildReply(userInput ?? string.Empty, _systemClock);
        }

        private static bool IsDateResolveToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for date resolution.
            if (string.Equals(toolResult.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "date_resolve", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsConversationRecallToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for conversation recall.
            if (string.Equals(toolResult.ToolName, "conversation_recall", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "conversation_recall", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsMemoryStatsToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for memory statistics.
            if (string.Equals(toolResult.ToolName, "memory_stats", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "memory_stats", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsKnowledgeStatsToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for knowledge statistics.
            if (string.Equals(toolResult.ToolName, "knowledge_stats", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "knowledge_stats", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsKnowledgeRetrievalToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for knowledge retrieval.
            if (string.Equals(toolResult.ToolName, "knowledge_retrieval", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "knowledge_retrieval", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsReferencedDocumentsPrepareToolResult(ToolExecutionResult toolResult, RouterDecision decision)
        {
            // Same two-way match as the other Is...ToolResult helpers, for referenced document
            // preparation.
            if (string.Equals(toolResult.ToolName, "referenced_documents_prepare", StringComparison.OrdinalIgnoreCase))
                return true;

            return decision.ToolCalls != null
                   && decision.ToolCalls.Any(tc => string.Equals(tc.Tool, "referenced_documents_prepare", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 软失败检测：判定是否属于"正常无数据"（无记忆 / cannot_resolve / 无对话）这类不应触发兜底回复的情形。
        /// </summary>
        private static bool IsSoftToolFailure(ToolExecutionResult toolResult)
        {
            if (toolResult == null)
            {
                return false;
            }

            // Each marker is a case-insensitive substring test; for example, a Summary starting
            // with "cannot_resolve: ..." is enough.
            return ContainsNoMemoryFound(toolResult.Content)
                   || ContainsNoMemoryFound(toolResult.Summary)
                   || ContainsNoConversationFound(toolResult.Content)
                   || ContainsNoConversationFound(toolResult.Summary)
                   || ContainsCannotResolve(toolResult.Content)
                   || ContainsCannotResolve(toolResult.Summary);
        }

        /// <summary>
        /// ToolResult 层面的软失败检测：
        /// 把"无记忆 / cannot_resolve / memory_retrieval 返回空集合"等常见正常情形归一化为软失败，
        /// 这样执行器就不会把它当成"工具硬失败"而走兜底回复分支。
        /// </summary>
        private static bool IsSoftToolFailureFromToolResult(Tools.ToolResult toolResult)
        {
            if (toolResult == null)
            {
                return false;
            }

            // This works on the raw tool result before summarizing, so the markers are looked for
            // in ErrorMessage rather than Content.
            if (ContainsNoMemoryFound(toolResult.ErrorMessage) || ContainsCannotResolve(toolResult.ErrorMessage))
            {
                return true;
            }

            // A soft_result entry counts when it is the bool true, a string that parses as true in
            // any case, or text that contains one of the markers.
            if (toolResult.Metadata != null
                && toolResult.Metadata.TryGetValue("soft_result", out var soft)
                && soft != null)
            {
                // 工具自身已在 Metadata 标定了软失败意图，直接信任
                if (soft is bool boolSoft && boolSoft)
                {
                    return true;
                }

                if (bool.TryParse(soft.ToString(), out var parsedSoft) && parsedSoft)
                {
                    return true;
                }

                if (ContainsNoMemoryFound(soft.ToString()) || ContainsCannotResolve(soft.ToString()))
                {
                    return true;
                }
            }

            // 兜底：memory_retrieval 本身返回空集合/空结果，也按软失败处理
            if (string.Equals(toolResult.ToolName, "memory_retrieval", StringComparison.OrdinalIgnoreCase)
                && toolResult.Data is Array arr && arr.Length == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 把 ToolExecutionResult 中的软失败字段灰度归一为"正常"，后续链路便不会再因为工具"失败"而中断生成。
        /// 归一后仍保留原始字段（Content/Summary 等）以便日志和调试。
        /// </summary>
        private static void NormalizeSoftToolFailure(ToolExecutionResult toolResult)
        {
            // Success is forced first. A cannot_resolve text is then kept, or a retry hint is put
            // in its place, so the date parameter contract still reaches the router.
            toolResult.Success = true;

            if (ContainsCannotResolve(toolResult.Content) || ContainsCannotResolve(toolResult.Summary))
            {
                // Content wins over Summary; the fixed hint is used only when both are blank, and
                // both fields then hold the same text.
                var raw = !string.IsNullOrWhiteSpace(toolResult.Content) ? toolResult.Content
                         : !string.IsNullOrWhiteSpace(toolResult.Summary) ? toolResult.Summary
                         : "cannot_resolve: retry date_resolve with {\"offset\":N,\"unit\":\"day\",\"anchor\":\"today\"}";
                toolResult.Content = raw;
                toolResult.Summary = raw;
                return;
            }

            // Other soft failures get the canonical "no_memory_found" content unless it is already
            // present. A blank summary is filled from that content.
            if (string.IsNullOrWhiteSpace(toolResult.Content) || !ContainsNoMemoryFound(toolResult.Content))
            {
                // Content without the marker is replaced entirely; for example,
                // "no_conversation_found" becomes "no_memory_found", which the no_memory_found
                // handling in ExecuteAsync then reacts to.
                toolResult.Content = "no_memory_found";
            }

            if (string.IsNullOrWhiteSpace(toolResult.Summary))
            {
                // A filled Summary is kept as the tool wrote it.
                toolResult.Summary = toolResult.Content;
            }
        }

        private static bool ContainsNoMemoryFound(string? text)
        {
            // Null or empty text never matches; the match is a case-insensitive substring test.
            return !string.IsNullOrEmpty(text)
                   && text.IndexOf("no_memory_found", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsNoConversationFound(string? text)
        {
            return !string.IsNullOrEmpty(text)
                   && (text.IndexOf("no_conversation_found", StringComparison.OrdinalIgnoreCase) >= 0
                       || text.IndexOf("no_conversation_found", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool ContainsCannotResolve(string? text)
        {
            // Null or empty text never matches; the match is a case-insensitive substring test.
            return !string.IsNullOrEmpty(text)
                   && text.IndexOf("cannot_resolve", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsDateResolveSoftFailure(ToolExecutionResult toolResult)
        {
            // Looks only at Content and Summary of the summarized result, not at the tool's raw
            // error message.
            return ContainsCannotResolve(toolResult.Content) || ContainsCannotResolve(toolResult.Summary);
        }

        /// <summary>
        /// 生成工具结果摘要
        /// </summary>
        private string SummarizeToolResult(Tools.ToolResult toolResult)
        {
            // Readable text from metadata "message", data "digest_text" or data "message" takes
            // priority over every tool-specific rule below.
            if (TryGetReadableToolMessage(toolResult, out var msg))
                return msg;

            // The reply is built from the clock with an empty user input, not from the tool's
            // Data.
            if (string.Equals(toolResult.ToolName, "system_datetime", StringComparison.OrdinalIgnoreCase))
                return SystemClockResponder.BuildReply(string.Empty, _systemClock);

            if (string.Equals(toolResult.ToolName, "shell_command", StringComparison.OrdinalIgnoreCase))
            {
                if (TryGetReadableToolMessage(toolResult, out var shellReadable))
                    return shellReadable.Length <= 2000 ? shellReadable : shellReadable.Substring(0, 2000) + "...";

                // Missing keys show as "?"; for example, {status:"timeout"} without an exit code
                // gives "指令执行 status=timeout exit=?".
                if (toolResult.Data is Dictionary<string, object> memDict)
                {
                    var exit = memDict.TryGetValue("exit_code", out var ea) ? ea?.ToString() : "?";
                    var status = memDict.TryGetValue("status", out var sa) ? sa?.ToString() : "?";
                    var digest = memDict.TryGetValue("digest_text", out var db) ? db?.ToString() : null;
                    if (!string.IsNullOrWhiteSpace(digest))
                        return $"指令执行 status={status} exit={exit}\n{TruncateShell(digest, 1200)}";
                    return $"指令执行 status={status} exit={exit}";
                }

                // Used when Data is not a dictionary; a failed run shows its ErrorMessage or a
                // default failure text.
                return toolResult.Success ? "指令执行完成" : (toolResult.ErrorMessage ?? "指令执行失败");
            }

            // date_resolve 软失败：把模型必读的 JSON 契约完整带回，不能截成「cannot_resolve」
            if (string.Equals(toolResult.ToolName, "date_resolve", StringComparison.OrdinalIgnoreCase)
                && ContainsCannotResolve(toolResult.ErrorMessage))
                return toolResult.ErrorMessage!;

            // Matched by exact, case-sensitive name. Every path in this block returns, and each
            // non-array result counts as no_memory_found.
            if (toolResult.ToolName == "memory_retrieval")
            {
                if (toolResult.Data is Array dataArray)
                {
                    _logger.LogDebug("memory_retrieval 返回数组，长度: {0}", dataArray.Length);
                    if (dataArray.Length == 0)
                    {
                        _logger.LogDebug("memory_retrieval 返回空结果（长度=0）");
                        return "no_memory_found";
                    }
                    
                    bool hasValidContent = false;
                    int validCount = 0;
                    // An entry counts when its Memory.Content has text. If dynamic access fails,
                    // it counts when ToString gives something other than empty or "null". For
                    // example, 3 entries with 2 non-empty give "检索到 2 条记忆".
                    for (int i = 0; i < dataArray.Length; i++)
                    {
                        var memResult = dataArray.GetValue(i);
                        if (memResult != null)
                        {
                            try
                            {
                                // Property access is resolved at run time; a missing Memory or
                                // Content property throws, and the catch below falls back to
                                // ToString.
                                dynamic dynResult = memResult;
                                if (dynResult.Memory != null)
                                {
                                    dynamic memoryContent = dynResult.Memory.Content;
                                    if (!string.IsNullOrEmpty(memoryContent?.ToString()))
                                    {
                                        hasValidContent = true;
                                        validCount++;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug("动态访问 MemoryResult 属性失败: {0}，尝试使用 ToString", ex.Message);
                                // 作为回退，尝试使用 ToString
                                var strContent = memResult.ToString();
                                if (!string.IsNullOrEmpty(strContent) && strContent != "null")
                                {
                                    hasValidContent = true;
                                    validCount++;
                                }
                            }
                        }
                    }
                    
                    if (!hasValidContent)
                    {
                        _logger.LogWarning("memory_retrieval 返回 {0} 条结果，但所有结果的 Memory.Content 都为空", dataArray.Length);
                        return "no_memory_found";
                    }
                    
                    _logger.LogDebug("memory_retrieval 返回 {0} 条结果，其中 {1} 条包含有效内容", dataArray.Length, validCount);
                    // The count covers only entries with content, not the array length.
                    return $"检索到 {validCount} 条记忆";
                }
                else if (!string.IsNullOrEmpty(toolResult.ErrorMessage) && toolResult.ErrorMessage.IndexOf("no_memory_found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _logger.LogWarning("memory_retrieval 返回错误信息指示无记忆: {0}", toolResult.ErrorMessage);
                    return "no_memory_found";
                }
                else if (toolResult.Data == null)
                {
                    // 检索未能找到任何条目，认为没有记忆存储
                    _logger.LogWarning("memory_retrieval 返回空数据指针，判定为 no_memory_found");
                    return "no_memory_found";
                }
                else
                {
                    _logger.LogWarning("memory_retrieval 返回非数组结果: {0}", toolResult.Data?.ToString() ?? "null");
                    return "no_memory_found";
                }
            }
            
            // Null data gives a fixed Chinese "no data returned" text for every remaining tool.
            if (toolResult.Data == null)
                return "无数据返回";
            
            // ollama_inference特殊处理：直接返回完整数据
            if (toolResult.ToolName == "ollama_inference")
                return toolResult.Data?.ToString() ?? "AI推理完成";
            
            if (toolResult.Data is string s)
            {
                // String data longer than 2000 characters is cut and gets "...".
                return s.Length <= 2000 ? s : s.Substring(0, 2000) + "...";
            }
            
            // 避免将CLR类型名或字典序列化输出，改为简洁摘要
            if (toolResult.Data is System.Collections.IDictionary)
            {
                return "成功";
            }
            var str = toolResult.Data.ToString();
            // Default ToString of framework collections begins with the type name; for example, a
            // List<int> would print "System.Collections.Generic.List`1[System.Int32]", so "成功" is
            // returned instead.
            if (string.IsNullOrWhiteSpace(str) || str.StartsWith("System.Collections.", StringComparison.Ordinal))
            {
                return "成功";
            }
            // Other data is cut to 200 characters, against 2000 for string data.
            return str.Length <= 200 ? str : str.Substring(0, 200) + "...";
        }

        private static bool TryGetReadableToolMessage(Tools.ToolResult toolResult, out string message)
        {
            // Checked in order: metadata "message", then data "digest_text", then data "message";
            // the first non-blank value is returned trimmed.
            message = string.Empty;

            if (toolResult.Metadata != null
                && toolResult.Metadata.TryGetValue("message", out var metaMsg)
                && metaMsg != null
                && !string.IsNullOrWhiteSpace(metaMsg.ToString()))
            {
                message = metaMsg.ToString()!.Trim();
                return true;
            }

            // Only a Dictionary<string, object> in Data is read; other dictionary types are
            // ignored.
            if (toolResult.Data is Dictionary<string, object> data)
            {
                if (data.TryGetValue("digest_text", out var digest)
                    && digest != null
                    && !string.IsNullOrWhiteSpace(digest.ToString()))
                {
                    message = digest.ToString()!.Trim();
                    return true;
                }

                if (data.TryGetValue("message", out var msg)
                    && msg != null
                    && !string.IsNullOrWhiteSpace(msg.ToString()))
                {
                    message = msg.ToString()!.Trim();
                    return true;
                }
            }

            return false;
        }

        private static string TruncateShell(string text, int max)
        {
            // Example: 1300 characters with max 1200 give the first 1200 plus "..."; shorter or
            // empty text comes back unchanged.
            if (string.IsNullOrEmpty(text) || text.Length <= max)
                return text;
            return text.Substring(0, max) + "...";
        }

        /// <summary>
        /// 将记忆结果转换为记忆碎片
        /// </summary>
        private List<MemoryFragment> ConvertToMemoryFragments(object? data)
        {
            // Non-array data gives an empty list; null elements are skipped.
            var fragments = new List<MemoryFragment>();
            if (data is Array array)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    var item = array.GetValue(i);
                    if (item != null)
                    {
                        // Each element is read dynamically. If Memory is null, ToString is used; a
                        // missing property or a failed cast drops to the catch, which uses
                        // ToString with score 0.5.
                        dynamic obj = item;
                        try
                        {
                            fragments.Add(new MemoryFragment
                            {
                                Content = (string)(obj.Memory?.Content ?? obj.ToString()),
                                RelevanceScore = (double)(obj.RelevanceScore ?? 0.5),
                                Tags = new List<string>()
                            });
                        }
                        catch
                        {
                            fragments.Add(new MemoryFragment
                            {
                                Content = item.ToString() ?? string.Empty,
                                RelevanceScore = 0.5,
                                Tags = new List<string>()
                            });
                        }
                    }
                }
            }
            return fragments;
        }

        private async Task<Dictionary<string, object>> EnrichToolParametersAsync(
            Dictionary<string, object> originalParams,
            ThinkingContext context,
            string toolName,
            CancellationToken ct = default)
        {
            // Tool identity, session and query defaults come from the current user input; a null
            // input gives empty strings.
            var userInput = context.UserInput;
            // The copy is shallow: nested objects such as metadata are shared with the original
            // params.
            var enrichedParams = new Dictionary<string, object>(originalParams);

            // Image tool names match exactly here. A missing or blank prompt becomes the trimmed
            // user input.
            if (toolName is "ImageGenerationTool" or "ImageEditTool")
            {
                if (!enrichedParams.TryGetValue("prompt", out var promptObj) || string.IsNullOrWhiteSpace(promptObj?.ToString()))
                    enrichedParams["prompt"] = userInput?.Content?.Trim() ?? string.Empty;

                if (toolName == "ImageGenerationTool"
                    && (!enrichedParams.TryGetValue("aspect_ratio", out var ar) || string.IsNullOrWhiteSpace(ar?.ToString())))
                {
                    // Image generation defaults to a square 1:1 ratio when none is given. Edits do
                    // not get a default ratio.
                    enrichedParams["aspect_ratio"] = "1:1";
                }
            }

            // Tools not named in this switch get the copy back unchanged, apart from the image
            // defaults above.
            switch (toolName)
            {
                case "memory_storage":
                case "memory_retrieval":
                case "memory_context_builder":
                case "memory_stats":
                case "conversation_recall":
                case "knowledge_retrieval":
                case "knowledge_stats":

                    // Identity and query keys are added only when missing, so values from the
                    // router win.
                    if (!enrichedParams.ContainsKey("user_id"))
                        enrichedParams["user_id"] = userInput?.UserId ?? string.Empty;

                    if (!enrichedParams.ContainsKey("session_id"))
                        enrichedParams["session_id"] = userInput?.SessionId ?? string.Empty;

                    // Only the retrieval-style tools get a default query, taken from the raw user
                    // input.
                    if (toolName == "memory_retrieval" || toolName == "memory_context_builder"
                        || toolName == "knowledge_retrieval")
                    {
                        if (!enrichedParams.ContainsKey("query"))
                            enrichedParams["query"] = userInput?.Content ?? string.Empty;
                    }

                    // 语义检索：存储前将口语相对时间（昨天/下周三）写成绝对日期，并落 event_date metadata
                    if (toolName == "memory_storage"
                        && _temporalNormalizer != null
                        && enrichedParams.TryGetValue("content", out var storageContentObj)
                        && storageContentObj != null)
                    {
                        // Blank content is not normalized and keeps its original value.
                        var rawStorageContent = storageContentObj.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(rawStorageContent))
                        {
                            // Relative times are resolved against the local time of the injected
                            // clock.
                            var normalized = await _temporalNormalizer.NormalizeAsync(
                                rawStorageContent,
                                _systemClock.LocalNow.DateTime,
                                ct);

                            // Content is rewritten only when at least one absolute time was found.
                            // The earliest date becomes event_date, stored both in round-trip "O"
                            // form and as yyyy-MM-dd.
                            if (normalized.AbsoluteTimes.Count > 0)
                            {
                                enrichedParams["content"] = normalized.NormalizedText;

                                // 取第一个绝对日期写入 metadata.event_date（与 RetentionCleanupService 的 ISO 解析一致）
                                if (!enrichedParams.TryGetValue("metadata", out var metaObj)
                                    || metaObj is not Dictionary<string, object> metadata)
                                {
                                    metadata = new Dictionary<string, object>();
                                    enrichedParams["metadata"] = metadata;
                                }

                                // When several absolute dates are found, the earliest one becomes
                                // event_date.
                                var primaryEventDate = normalized.AbsoluteTimes.Values.OrderBy(d => d).First();
                                // The round-trip "O" format keeps the full date and time;
                                // event_date_iso holds only the day.
                                metadata["event_date"] = primaryEventDate.ToString("O");
                                metadata["event_date_iso"] = primaryEventDate.ToString("yyyy-MM-dd");
                                // Marks that this executor added the event date metadata.
                                metadata["temporal_normalized_by"] = "action_executor";
                            }
                        }
                    }
                    break;

                // Turns model_type into a concrete model name under "model", fills a prompt when
                // none is given, and may wrap the prompt with the persona.
                case "ollama_inference":
                    // 从 model_type 获取实际的 model 名称
                    if (enrichedParams.TryGetValue("model_type", out var modelTypeObj))
                    {
                        try
                        {
                            // A null ToString falls back to "text_model"; unknown types resolve
                            // like text models in GetModelNameByTypeAsync.
                            var modelType = modelTypeObj.ToString() ?? "text_model";
                            var actualModel = await GetModelNameByTypeAsync(modelType);
                            // An unresolved model becomes an empty "model" value, which triggers
                            // the default lookup just below.
                            enrichedParams["model"] = !string.IsNullOrWhiteSpace(actualModel) ? actualModel : string.Empty;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("解析model_type失败: {0}", ex.Message);
                            enrichedParams["model"] = string.Empty;
                        }

                        // 移除 model_type，避免传递给 Ollama 的原始参数
                        enrichedParams.Remove("model_type");
                    }

                    // 如果仍然没有模型名，使用默认类型
                    if (!enrichedParams.ContainsKey("model") || string.IsNullOrWhiteSpace(enrichedParams["model"]?.ToString()))
                    {
                        // The default lookup runs when no model is set yet or the earlier lookup
                        // gave an empty name, so it may repeat the same text-model search.
                        try
                        {
                            var defaultModel = await GetModelNameByTypeAsync("text_model");
                            enrichedParams["model"] = !string.IsNullOrWhiteSpace(defaultModel) ? defaultModel : string.Empty;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("获取模型名称失败: {0}", ex.Message);
                            enrichedParams["model"] = string.Empty;
                        }
                    }

                    // 确保 prompt 参数存在
                    enrichedParams.TryAdd("prompt", userInput?.Content ?? string.Empty);

                    // ollama_inference的prompt是RouterBrain构建好的，已经包含了上下文信息
                    // 不需要在这里重复拼接，避免prompt过长
                    // 如果需要更多上下文，可以在RouterBrain的提示词中指导如何构建prompt

                    // —— Persona 接缝：用 PromptComposer 包裹上下文工具传入的 task prompt，
                    //    让身份/续接/专名反幻觉在「按 NextAction 直达」的场景里也生效；
                    //    若 prompt 已经是 persona 化的（例如 CallModel 路径已经组装过），
                    //    通过 marker 检测跳过，避免重复叠加。
                    if (enrichedParams.TryGetValue("prompt", out var promptObj) && promptObj != null)
                    {
                        // Referenced messages are appended before the marker test, so they are
                        // kept on every path below.
                        var rawPrompt = promptObj.ToString() ?? string.Empty;
                        // Adds nothing if a referenced-messages section is already present, so
                        // prompts built by the call_model path are not extended twice.
                        rawPrompt = AppendReferencedMessagesForAnswer(rawPrompt, context);
                        // A prompt that already contains "assistant_name=" counts as already
                        // persona-composed. Composing is skipped so the persona is not added
                        // twice.
                        const string personaMarker = "assistant_name=";
                        if (!rawPrompt.Contains(personaMarker, StringComparison.Ordinal))
                        {
                            var persona = context.Persona;
                            // Uses the turn's persona when one exists, and otherwise builds it
                            // once and stores it on the context.
                            if (persona == null && _personaBuilder != null)
                            {
                                persona = await _personaBuilder.BuildAsync(userInput?.UserId ?? string.Empty, ct);
                                context.Persona = persona;
                            }

                            if (persona != null && _promptComposer != null)
                            {
                                // The locale comes from the user's input, not from the prompt
                                // text.
                                var locale = ContainsCjk(userInput?.Content) ? "zh" : "en";
                                // No evidence or history is passed on this path, and the budget is
                                // 3000 tokens, against 4000 on the call_model path.
                                var composed = _promptComposer.Compose(new PromptComposeRequest
                                {
                                    Mode = PromptComposeMode.Answer,
                                    Locale = locale,
                                    Persona = persona,
                                    ContinuityHeader = context.ContinuityHeader,
                                    Task = rawPrompt,
                                    TotalTokenBudget = 3000
                                });
                                enrichedParams["prompt"] = composed;
                            }
                            else
                            {
                                // Without a persona or composer, the prompt plus any referenced
                                // messages is passed on unwrapped.
                                enrichedParams["prompt"] = rawPrompt;
                            }
                        }
                        else
                        {
                            enrichedParams["prompt"] = rawPrompt;
                        }
                    }

                    // 设置默认操作类型
                    enrichedParams.TryAdd("operation", "generate");
                    // "operation" is set to "generate" only when the router did not give one.
                    break;
            }

            return enrichedParams;
        }

        /// <summary>
        /// 将 UI 传入的「关联消息」注入到发给推理模型的 task，保证命中消息正文而非仅靠会话史。
        /// </summary>
        private static string AppendReferencedMessagesForAnswer(string task, ThinkingContext context)
        {
            // A blank task becomes the empty string, so the user-input section below may be empty.
            if (string.IsNullOrWhiteSpace(task))
                task = string.Empty;

            // Injects only when referenced ids and recent messages both exist. If a
            // referenced-messages header is already present, nothing is added, so repeat calls do
            // not stack sections.
            if (context.ReferencedMessageIds is not { Count: > 0 })
                return task;
            if (context.RecentMessages is not { Count: > 0 })
                return task;

            if (task.Contains("## 关联消息", StringComparison.Ordinal)
                || task.Contains("## Referenced Messages", StringComparison.Ordinal))
            {
                return task;
            }

            // Messages keep their order in RecentMessages, not the order of the ids; ids with no
            // recent message are dropped.
            var idSet = context.ReferencedMessageIds.ToHashSet();
            var ordered = context.RecentMessages
                .Where(m => idSet.Contains(m.Id))
                .ToList();
            if (ordered.Count == 0)
                return task;

            var sb = new System.Text.StringBuilder();
            // This header starts with the exact text that the Contains check above looks for, so
            // running the method again on its own output returns it unchanged.
            sb.AppendLine("## 关联消息（本轮主焦点）");
            sb.AppendLine("请直接处理下列用户勾选的消息正文（翻译/总结/改写等短指令优先作用于此处）；禁止补答未引用的旧多目标：");
            foreach (var m in ordered)
            {
                // Roles outside user, assistant and tool are labelled "Other".
                var role = m.Role switch
                {
                    WslContainerd.Ollama.OllamaInternalMessageRole.User => "User",
                    WslContainerd.Ollama.OllamaInternalMessageRole.Assistant => "Assistant",
                    WslContainerd.Ollama.OllamaInternalMessageRole.Tool => "Tool",
                    _ => "Other"
                };
                var content = m.Content ?? string.Empty;
                // Each referenced message is capped at 4000 characters.
                if (content.Length > 4000)
                    content = content.Substring(0, 4000) + "...";
                sb.AppendLine($"- [{m.Id:N}] **{role}:** {content}");
            }

            sb.AppendLine();
            // The original request follows the referenced messages, trimmed, under its own
            // heading.
            sb.AppendLine("## 当前用户输入");
            sb.AppendLine(task.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// 推理「每一轮」开始/结束都要推的中间过程（工具名、thinking 开始、产出说明）
        ///</summary>
        private static async Task ReportProgressAsync(ThinkingContext context, string message)
        {
            // A missing reporter or blank message is skipped, and reporter errors are swallowed so
            // that progress can never fail the turn.
            if (context.ProgressReporter == null || string.IsNullOrWhiteSpace(message)) return;
            try { await context.ProgressReporter(message); }
            catch { /* 进度回调失败不影响主流程 */ }
        }

        /// <summary>
        /// 生图进度协议信号：写入流式输出供 SSE 层解析，并尽量通过 UserVisibleProgressReporter 达到客户端。
        /// </summary>
        private static async Task ReportImageJobSignalAsync(ThinkingContext context, string signal)
        {
            if (string.IsNullOrWhiteSpace(signal)) return;
            // Prefers the user-visible reporter so that the signal reaches the client. Errors are
            // swallowed so the tool run continues.
            try
            {
                // The user-visible reporter wins; the general progress reporter is used only when
                // there is none.
                if (context.UserVisibleProgressReporter != null)
                    await context.UserVisibleProgressReporter(signal);
                else if (context.ProgressReporter != null)
                    await context.ProgressReporter(signal);
            }
            catch { /* 忽略 */ }
        }

        /// <summary>
        /// 格式化思考预览文本（去掉换行，保留尾部片段）
        /// </summary>
        private static string FormatThinkingPreview(string thinking, int maxChars = 96)
        {
            // Newlines become spaces and runs of spaces collapse. Only the last 96 characters are
            // kept, with a leading ellipsis. For example, 200 characters give "…" plus the final
            // 96.
            if (string.IsNullOrWhiteSpace(thinking)) return "…";
            var text = thinking.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Repeated replacement collapses any run of spaces; for example, "a    b" becomes "a
            // b".
            while (text.Contains("  ", StringComparison.Ordinal))
                text = text.Replace("  ", " ", StringComparison.Ordinal);
            if (text.Length <= maxChars) return text;
            // Long text keeps its tail, since the newest thinking is the most recent progress.
            return "…" + text.Substring(text.Length - maxChars);
        }

        /// <summary>
        /// L1 路由脑输出的预算档位（k1/k2/k4/k8/unlimited，兼容旧整数）
        /// </summary>
        private static bool TryParseBudgetHint(string hint, out GenBudgetTier tier)
        {
            // Unrecognized hints set K2 but return false, so the caller keeps the policy tier.
            // Plain integers are accepted only as 1024, 2048, 4096 or 8192.
            tier = GenBudgetTier.K2;
            if (string.IsNullOrWhiteSpace(hint)) return false;
            var tag = hint.Trim().ToLowerInvariant();
            // Example: " 4K " is trimmed and lowered to "4k" and gives K4 with true; "16k" gives
            // K2 with false.
            tier = tag switch
            {
                "1k" or "1024" => GenBudgetTier.K1,
                "2k" or "2048" => GenBudgetTier.K2,
                "4k" or "4096" => GenBudgetTier.K4,
                "8k" or "8192" => GenBudgetTier.K8,
                "-1" or "unlimited" => GenBudgetTier.Unlimited,
                _ => GenBudgetTier.K2
            };
            // This list matches the non-default arms of the switch above.
            return tag is "1k" or "2k" or "4k" or "8k" or "-1" or "1024" or "2048" or "4096" or "8192" or "unlimited";
        }

        /// <summary>
        /// Gives the short labels used in retry scenario names; tiers not listed fall back to their
        /// enum name.
        /// </summary>
        private static string DescribeTier(GenBudgetTier tier) => tier switch
        {
            GenBudgetTier.Unlimited => "-1",
            GenBudgetTier.K1 => "1k",
            GenBudgetTier.K2 => "2k",
            GenBudgetTier.K4 => "4k",
            GenBudgetTier.K8 => "8k",
            _ => tier.ToString()
        };

        /// <summary>
        /// ollama 推理步骤是否带来「可作为最终答复」的正文。
        /// Data 往往只是工具名等元信息，不可当作正文终态返回。
        /// </summary>
        private static bool HasUsableOllamaInferenceContent(ToolExecutionResult toolResult)
        {
            // Checked in order Summary, Content, Data; the first usable text is enough.
            if (IsUsableInferenceText(toolResult.Summary))
                return true;
            if (IsUsableInferenceText(toolResult.Content))
                return true;
            if (toolResult.Data != null && IsUsableInferenceText(toolResult.Data.ToString()))
                return true;
            return false;
        }

        /// <summary>
        /// 路由手册核心规则：阶段性报告必须放在 direct_answer 字段里直接输出。
        /// 若模型把报告写进 thinking、留空 direct_answer，在这里兜底发出一条真实正文。
        /// </summary>
        private static async Task MaybeEmitUserVisibleProgressAsync(
            RouterDecision decision,
            ThinkingContext context,
            CancellationToken ct)
        {
            // Sends a message only when the gate extracts report text from the decision. Delivery
            // errors are ignored.
            if (!UserVisibleProgressGate.TryResolve(decision, out var text))
                return;

            try
            {
                // The user-visible reporter wins over the general one; with neither, nothing is
                // sent.
                if (context.UserVisibleProgressReporter != null)
                    await context.UserVisibleProgressReporter(text);
                else if (context.ProgressReporter != null)
                    await context.ProgressReporter(text);
            }
            catch
            {
                /* 进度失败无大碍 */
            }
        }

        /// <summary>
        /// Internal so the same usability rule can be reached inside the assembly; null, blank, and
        /// text containing the Chinese "model returned no content" placeholder are not usable.
        /// </summary>
        internal static bool IsUsableInferenceText(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Contains("模型未返回内容", StringComparison.Ordinal)) return false;
            // Text of two or fewer non-blank characters that are all punctuation or symbols, such
            // as "。" or "..", is not usable.
            if (s.Trim().Length <= 2 && s.Trim().All(ch => char.IsPunctuation(ch) || char.IsSymbol(ch) || char.IsWhiteSpace(ch))) return false;
            // Any other text is usable; for example, "好。" has three characters and passes.
            return true;
        }
    }
}
