/*
 * Runs a plan's predefined steps one at a time in a think-act-observe loop bounded by step, time
 * and token budgets. Each pass checks the budgets, advances CurrentStep, maps that number to the
 * matching plan step, runs it through the tool registry, and asks ObserveAndDecideAsync whether to
 * go on. All three stages share one OrchestrationContext holding the counters, actions and
 * observations. Failed tool calls are recorded as observations and the run still reports Success,
 * while an exception leaving the loop, such as the caller's cancellation, yields a failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Orchestration
{
    /// <summary>
    /// 多步规划执行器 - 支持Think-Act-Observe循环
    /// </summary>
    public class MultiStepPlanner
    {
        private readonly IToolRegistry _toolRegistry;
        private readonly IWslContainerdLogger _logger;

        public MultiStepPlanner(IToolRegistry toolRegistry, IWslContainerdLogger logger)
        {
            _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 执行多步规划
        /// </summary>
        public async Task<OrchestrationResult> ExecuteAsync(
            UserInput input,
            OrchestrationPlan plan,
            OrchestrationBudget budget,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var context = new OrchestrationContext
            {
                Input = input,
                Plan = plan,
                Budget = budget,
                StartTime = DateTime.UtcNow
            };

            _logger.LogInformation("开始多步编排，目标: {0}, 最大步数: {1}, 预算: {2}s",
                plan.Goal, budget.MaxSteps, budget.MaxDurationSeconds);

            try
            {
                // Budgets are checked only before a step starts. One long tool call can run past
                // MaxDurationSeconds, and the last step's tokens can push the total past
                // MaxTokens; the next pass then stops.
                while (context.CurrentStep < budget.MaxSteps)
                {
                    // 检查时间预算
                    if ((DateTime.UtcNow - context.StartTime).TotalSeconds >= budget.MaxDurationSeconds)
                    {
                        _logger.LogWarning("达到时间预算上限，终止编排");
                        context.TerminationReason = "时间预算耗尽";
                        break;
                    }

                    // 检查token预算
                    if (context.TotalTokensUsed >= budget.MaxTokens)
                    {
                        _logger.LogWarning("达到token预算上限，终止编排");
                        context.TerminationReason = "token预算耗尽";
                        break;
                    }

                    // Incremented before planning, so step numbers start at 1 and
                    // PlanNextActionAsync reads Steps[CurrentStep - 1].
                    context.CurrentStep++;
                    _logger.LogInformation("执行步骤 {0}/{1}", context.CurrentStep, budget.MaxSteps);

                    // Think: 决定下一步行动
                    var action = await PlanNextActionAsync(context, cancellationToken);
                    // A null action means the plan has no step for this number. CurrentStep is
                    // already incremented, so with three steps and MaxSteps 10 the run ends at
                    // CurrentStep 4 after three actions.
                    if (action == null)
                    {
                        _logger.LogInformation("无法规划下一步，终止编排");
                        context.TerminationReason = "无可行动作";
                        break;
                    }

                    // Added before execution so that ObserveAndDecideAsync can look the action up
                    // by step number.
                    context.Actions.Add(action);

                    // Act: 执行动作
                    var observation = await ExecuteActionAsync(action, context, cancellationToken);
                    // Failed tool calls still produce an observation. Only the caller's
                    // cancellation leaves ExecuteActionAsync as an exception.
                    context.Observations.Add(observation);

                    // Observe: 观察结果并决定是否继续
                    var shouldContinue = await ObserveAndDecideAsync(context, observation, cancellationToken);
                    if (!shouldContinue)
                    {
                        _logger.LogInformation("达成目标，终止编排");
                        context.TerminationReason = "目标达成";
                        break;
                    }
                }

                // Runs when the loop condition ended the loop. A break on the final allowed step
                // keeps its own reason. With MaxSteps 0 the loop never runs and this reason is set
                // at once.
                if (context.CurrentStep >= budget.MaxSteps && string.IsNullOrEmpty(context.TerminationReason))
                {
                    context.TerminationReason = "达到最大步数";
                }

                // Success is true whenever the loop finishes, even if every step failed, so check
                // Observations for each step's outcome. FinalOutput is the last observation's
                // Data, which can be null when that step failed.
                var result = new OrchestrationResult
                {
                    Success = true,
                    TotalSteps = context.CurrentStep,
                    TotalTokensUsed = context.TotalTokensUsed,
                    TotalDurationMs = (long)(DateTime.UtcNow - context.StartTime).TotalMilliseconds,
                    Actions = context.Actions.ToArray(),
                    Observations = context.Observations.ToArray(),
                    TerminationReason = context.TerminationReason ?? "完成",
                    FinalOutput = context.Observations.LastOrDefault()?.Data
                };

                _logger.LogInformation("编排完成 - 步数: {0}, tokens: {1}, 耗时: {2}ms, 原因: {3}",
                    result.TotalSteps, result.TotalTokensUsed, result.TotalDurationMs, result.TerminationReason);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "编排执行异常");
                // The failure result keeps only the step count, duration and message; actions,
                // observations and tokens stay at their defaults.
                return new OrchestrationResult
                {
                    Success = false,
                    TotalSteps = context.CurrentStep,
                    TotalDurationMs = (long)(DateTime.UtcNow - context.StartTime).TotalMilliseconds,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 规划下一步行动
        /// </summary>
        private Task<OrchestrationAction?> PlanNextActionAsync(OrchestrationContext context, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // 如果有预定义的步骤计划，按顺序执行
                var steps = context.Plan.Steps;
                // Steps are taken strictly in list order, one per pass. A step number past the end
                // of the list returns null.
                if (context.CurrentStep <= steps.Count)
                {
                    var step = steps[context.CurrentStep - 1];
                    return Task.FromResult<OrchestrationAction?>(new OrchestrationAction
                    {
                        StepNumber = context.CurrentStep,
                        ActionType = step.ActionType,
                        ToolName = step.ToolName,
                        Parameters = step.Parameters,
                        ExpectedOutcome = step.ExpectedOutcome
                    });
                }

                return Task.FromResult<OrchestrationAction?>(null);
            }
            catch (Exception ex)
            {
                // Any exception here, such as from a Steps list set to null, is logged and treated
                // as no next action, which ends the run normally.
                _logger.LogError(ex, "规划下一步失败");
                return Task.FromResult<OrchestrationAction?>(null);
            }
        }

        /// <summary>
        /// 执行动作
        /// </summary>
        private async Task<OrchestrationObservation> ExecuteActionAsync(
            OrchestrationAction action,
            OrchestrationContext context,
            System.Threading.CancellationToken cancellationToken)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Only the exact, case-sensitive action type call_tool is executed. Any other type
                // produces a failed observation without running anything.
                if (action.ActionType == "call_tool")
                {
                    var tool = _toolRegistry.GetTool(action.ToolName!);
                    // A missing tool yields a failed observation with zero duration and tokens
                    // instead of an exception, so the loop goes on unless StopOnFirstFailure is
                    // set.
                    if (tool == null)
                    {
                        return new OrchestrationObservation
                        {
                            StepNumber = action.StepNumber,
                            Success = false,
                            ErrorMessage = $"工具不存在: {action.ToolName}"
                        };
                    }

                    // The step's parameter dictionary is passed as is, or an empty one when the
                    // step has none.
                    var result = await tool.ExecuteAsync(
                        context.Input,
                        action.Parameters ?? new Dictionary<string, object>(),
                        cancellationToken);

                    sw.Stop();

                    // 估算token使用
                    var tokensUsed = EstimateTokens(result.Data?.ToString() ?? "");

                    // Tokens are estimated from the text of result.Data and added whether or not
                    // the tool reported success. The budget check at the top of the loop reads
                    // this running total.
                    context.TotalTokensUsed += tokensUsed;

                    // Success and ErrorMessage come from the tool's own result; DurationMs covers
                    // only the tool call.
                    return new OrchestrationObservation
                    {
                        StepNumber = action.StepNumber,
                        Success = result.Success,
                        Data = result.Data,
                        ErrorMessage = result.ErrorMessage,
                        DurationMs = sw.ElapsedMilliseconds,
                        TokensUsed = tokensUsed
                    };
                }

                return new OrchestrationObservation
                {
                    StepNumber = action.StepNumber,
                    Success = false,
                    ErrorMessage = $"不支持的动作类型: {action.ActionType}"
                };
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any exception from the tool becomes a failed observation instead of ending the
                // run; the caller's cancellation ends the run as a failure.
                sw.Stop();
                // The logged name falls back to unknown when the action has no tool name. The
                // observation keeps the time elapsed up to the failure.
                _logger.LogError(ex, "执行动作失败: {0}", action.ToolName ?? "unknown");
                return new OrchestrationObservation
                {
                    StepNumber = action.StepNumber,
                    Success = false,
                    ErrorMessage = ex.Message,
                    DurationMs = sw.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// 观察结果并决定是否继续
        /// </summary>
        private Task<bool> ObserveAndDecideAsync(
            OrchestrationContext context,
            OrchestrationObservation observation,
            System.Threading.CancellationToken cancellationToken)
        {
            // 如果上次执行失败且配置了停止，则终止
            if (!observation.Success && context.Plan.StopOnFirstFailure)
            {
                // Returning false stops the loop. ExecuteAsync records every false from here with
                // the same termination reason, whether the step failed or succeeded.
                return Task.FromResult(false);
            }

            // 查找本次观察对应的动作
            var observedAction = context.Actions.FirstOrDefault(a => a.StepNumber == observation.StepNumber);

            // 如果配置了期望结果且达到，可以终止
            if (observedAction != null && !string.IsNullOrEmpty(observedAction.ExpectedOutcome))
            {
                // Only the presence of ExpectedOutcome is checked, not its text. With steps A and
                // B where only B has one, the run ends right after B succeeds, even if more steps
                // follow.
                if (observation.Success)
                {
                    return Task.FromResult(false);
                }
            }

            // The run continues when a step failed without StopOnFirstFailure, or succeeded
            // without an expected outcome.
            return Task.FromResult(true);
        }

        /// <summary>
        /// 简单估算token数量
        /// </summary>
        private int EstimateTokens(string text)
        {
            // Rounds length/4 up: 10 characters count as 3 tokens, 8 as 2, and null or empty text
            // as 0.
            if (string.IsNullOrEmpty(text)) return 0;
            // 粗略估算：1 token ≈ 4 字符
            return (int)Math.Ceiling(text.Length / 4.0);
        }
    }

    /// <summary>
    /// 编排计划
    /// </summary>
    public class OrchestrationPlan
    {
        /// <summary>目标描述</summary>
        public string Goal { get; set; } = string.Empty;

        /// <summary>步骤列表</summary>
        public List<OrchestrationStep> Steps { get; set; } = new();

        /// <summary>是否遇到失败就停止</summary>
        public bool StopOnFirstFailure { get; set; }
    }

    /// <summary>
    /// 编排步骤
    /// </summary>
    public class OrchestrationStep
    {
        /// <summary>动作类型</summary>
        public string ActionType { get; set; } = "call_tool";

        /// <summary>工具名称（如果是call_tool）</summary>
        public string? ToolName { get; set; }

        /// <summary>参数</summary>
        public Dictionary<string, object>? Parameters { get; set; }

        /// <summary>期望结果描述</summary>
        public string? ExpectedOutcome { get; set; }
    }

    /// <summary>
    /// 编排预算
    /// </summary>
    public class OrchestrationBudget
    {
        /// <summary>最大步数</summary>
        public int MaxSteps { get; set; } = 10;

        /// <summary>最大token数</summary>
        public int MaxTokens { get; set; } = 10000;

        /// <summary>最大时间（秒）</summary>
        public int MaxDurationSeconds { get; set; } = 60;
    }

    /// <summary>
    /// 编排上下文
    /// </summary>
    public class OrchestrationContext
    {
        /// <summary>
        /// The null-forgiving defaults rely on ExecuteAsync setting Input, Plan and Budget before
        /// any stage reads them.
        /// </summary>
        public UserInput Input { get; set; } = null!;
        public OrchestrationPlan Plan { get; set; } = null!;
        public OrchestrationBudget Budget { get; set; } = null!;
        public int CurrentStep { get; set; }
        public int TotalTokensUsed { get; set; }
        public DateTime StartTime { get; set; }
        public string? TerminationReason { get; set; }
        public List<OrchestrationAction> Actions { get; set; } = new();
        public List<OrchestrationObservation> Observations { get; set; } = new();
    }

    /// <summary>
    /// 编排动作
    /// </summary>
    public class OrchestrationAction
    {
        public int StepNumber { get; set; }
        public string ActionType { get; set; } = string.Empty;
        public string? ToolName { get; set; }
        public Dictionary<string, object>? Parameters { get; set; }
        public string? ExpectedOutcome { get; set; }
    }

    /// <summary>
    /// 编排观察结果
    /// </summary>
    public class OrchestrationObservation
    {
        /// <summary>
        /// Matches the StepNumber of its action, which ObserveAndDecideAsync uses to pair the two.
        /// </summary>
        public int StepNumber { get; set; }
        public bool Success { get; set; }
        public object? Data { get; set; }
        public string? ErrorMessage { get; set; }
        public long DurationMs { get; set; }
        public int TokensUsed { get; set; }
    }

    /// <summary>
    /// 编排结果
    /// </summary>
    public class OrchestrationResult
    {
        /// <summary>
        /// False only when an exception left the loop; ErrorMessage is then set and TotalTokensUsed
        /// stays 0.
        /// </summary>
        public bool Success { get; set; }
        public int TotalSteps { get; set; }
        public int TotalTokensUsed { get; set; }
        public long TotalDurationMs { get; set; }
        public string? TerminationReason { get; set; }
        public OrchestrationAction[] Actions { get; set; } = Array.Empty<OrchestrationAction>();
        public OrchestrationObservation[] Observations { get; set; } = Array.Empty<OrchestrationObservation>();
        public object? FinalOutput { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
