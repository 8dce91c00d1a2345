/*
 * Runs a prompt against an Ollama model for the routing layer and wraps the outcome in a
 * ToolResult. ExecuteAsync checks the parameter dictionary with ValidateParameters and fills in
 * defaults. It can ask the resident-model service to make room for the model, then hands off to a
 * generate, chat or analyze helper that calls IOllamaInferenceManager. The non-streaming generate
 * helper retries empty answers under GenerationBudgetPolicy, and the non-streaming chat helper
 * retries once with thinking off. ExecuteAsync turns exceptions, validation errors and empty or
 * whitespace answers into a ToolResult with Success false instead of throwing.
 */
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Ollama;
using Sydario.ModelManagement;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// Ollama 推理工具
/// </summary>
public class OllamaInferenceTool : ITool
{
    private readonly IOllamaInferenceManager _ollamaService;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Optional; when null, ExecuteAsync skips the capacity step and goes straight to inference.
    /// </summary>
    private readonly OllamaModelResidentService? _modelResident;

    public string Name => "ollama_inference";
    public string Description => "AI模型推理工具，支持文本生成、聊天对话和内容分析";
    /// <summary>
    /// Expression-bodied, so each read of this and the other array properties builds a new array.
    /// </summary>
    public string[] Capabilities => new[] { "text_generation", "chat", "content_analysis", "question_answering", "summarization", "translation" };
    public IntelligentRouting.Intent.IntentType[] SupportedIntents => new[]
    {
        IntelligentRouting.Intent.IntentType.Question,
        IntelligentRouting.Intent.IntentType.Generation,
        IntelligentRouting.Intent.IntentType.Analysis,
        IntelligentRouting.Intent.IntentType.Chat
    };
    public ToolCategory Category => ToolCategory.Inference;
    public int Priority => 1;
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "model", Type = typeof(string), Description = "模型名称", IsRequired = true },
        new ToolParameter { Name = "prompt", Type = typeof(string), Description = "输入提示或问题", IsRequired = true },
        new ToolParameter { Name = "operation", Type = typeof(string), Description = "操作类型: generate, chat, analyze", IsRequired = false },
        new ToolParameter { Name = "temperature", Type = typeof(float), Description = "温度参数 (0.0-2.0)", IsRequired = false },
        new ToolParameter { Name = "max_tokens", Type = typeof(int), Description = "最大生成token数", IsRequired = false },
        new ToolParameter { Name = "stream", Type = typeof(bool), Description = "是否流式输出", IsRequired = false }
    };
    public string Version => "1.0.0";
    public string Author => "Sydario Team";
    /// <summary>
    /// Flipped only by InitializeAsync (true) and CleanupAsync (false); ExecuteAsync does not check
    /// it.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;
    public string HelpText => @"
Ollama推理工具使用说明:

基本用法:
- model: 指定要使用的AI模型名称 (如: llama3.1, qwen2.5, gemma2)
- prompt: 输入提示文本或问题
- operation: 操作类型 (generate=文本生成, chat=对话, analyze=分析)

高级参数:
- temperature: 控制输出随机性 (0.0=确定性, 2.0=高随机性)
- max_tokens: 限制生成的最大token数量
- stream: 是否启用流式输出

示例:
1. 文本生成: {""model"": ""llama3.1"", ""prompt"": ""写一首关于春天的诗""}
2. 问答: {""model"": ""qwen2.5"", ""prompt"": ""什么是人工智能?"", ""operation"": ""chat""}
3. 内容分析: {""model"": ""gemma2"", ""prompt"": ""分析这段文本的情感"", ""operation"": ""analyze""}
";

    public OllamaInferenceTool(
        IOllamaInferenceManager ollamaService,
        IWslContainerdLogger logger,
        OllamaModelResidentService? modelResident = null)
    {
        _ollamaService = ollamaService ?? throw new ArgumentNullException(nameof(ollamaService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _modelResident = modelResident;
    }

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Logs every key=value pair, prompt text included, before validation runs.
            _logger.LogInformation("开始执行Ollama推理工具，参数: {Parameters}",
                string.Join(", ", parameters.Select(kvp => $"{kvp.Key}={kvp.Value}")));

            // 验证参数
            var validation = ValidateParameters(parameters);
            if (!validation.IsValid)
            {
                return CreateErrorResult($"参数验证失败: {string.Join("; ", validation.ErrorMessages)}", stopwatch);
            }

            // 获取参数
            var model = parameters["model"].ToString()!;
            var prompt = parameters["prompt"].ToString()!;
            // Defaults applied here line up with GetHelpInfo: operation generate, temperature 0.7,
            // max_tokens 2048, stream false.
            var operation = parameters.GetValueOrDefault("operation", "generate").ToString()!;
            var temperature = Convert.ToSingle(parameters.GetValueOrDefault("temperature", 0.7f));
            var maxTokens = Convert.ToInt32(parameters.GetValueOrDefault("max_tokens", 2048));
            var stream = Convert.ToBoolean(parameters.GetValueOrDefault("stream", false));
            // 工具路径默认关 think（qwen3 等推理模型空正文风险）；如需可显式 think=true
            var think = false;
            // think is read outside ValidateParameters and is not in SupportedParameters. It is
            // used only when its string form parses as a bool ("True", "false", and so on); any
            // other value leaves it false.
            if (parameters.TryGetValue("think", out var thinkObj) && thinkObj != null &&
                bool.TryParse(thinkObj.ToString(), out var thinkParsed))
                think = thinkParsed;

            if (_modelResident != null)
            {
                // A failure to make capacity is logged at debug level and swallowed, so inference
                // still goes ahead.
                try { await _modelResident.EnsureCapacityAsync(model, 0, cancellationToken).ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogDebug("ollama_inference EnsureCapacity 跳过: {Error}", ex.Message); }
            }

            // 执行推理
            string result;
            // Lower-cased to match ValidateParameters, which already rejects other values. The
            // default arm is a backstop whose exception becomes a failed result in the catch
            // below.
            switch (operation.ToLower())
            {
                case "generate":
                    result = await ExecuteTextGenerationAsync(model, prompt, temperature, maxTokens, stream, think, cancellationToken);
                    break;
                case "chat":
                    result = await ExecuteChatAsync(model, prompt, temperature, maxTokens, stream, think, cancellationToken);
                    break;
                case "analyze":
                    // The analyze path takes neither think nor the retry logic of the other two
                    // helpers.
                    result = await ExecuteAnalysisAsync(model, prompt, temperature, maxTokens, stream, cancellationToken);
                    break;
                default:
                    throw new ArgumentException($"不支持的操作类型: {operation}");
            }

            stopwatch.Stop();
            _logger.LogInformation("Ollama推理工具执行完成，耗时: {Duration}ms", stopwatch.ElapsedMilliseconds);

            var outBody = result ?? string.Empty;
            var olen = outBody.Length;
            // Example: a 200-character answer logs a 120-character head plus "..." and an empty
            // tail. A 300-character answer also logs characters 180–299 as the tail. The 240
            // threshold keeps head and tail from overlapping.
            var head = olen > 120 ? outBody.Substring(0, 120) + "..." : outBody;
            var tail = olen > 240 ? outBody.Substring(olen - 120) : string.Empty;
            _logger.LogInformation("模型返回长度: {Length}, 头部片段: [{Head}] 尾部片段: [{Tail}]", olen, head, tail);

            // A whitespace-only answer is a failure, with a user-facing retry hint in
            // Metadata["message"] rather than in Data.
            if (string.IsNullOrWhiteSpace(result))
            {
                // Stopping an already stopped Stopwatch has no effect, so the elapsed time is the
                // one taken above.
                stopwatch.Stop();
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "模型未返回可用正文",
                    ExecutionTime = stopwatch.Elapsed,
                    ExecutedAt = DateTime.UtcNow,
                    IsCacheable = false,
                    Metadata = new Dictionary<string, object?>
                    {
                        ["message"] = "模型这次没有写出正文，请稍后再试一次。",
                        ["model"] = model,
                        ["operation"] = operation,
                        ["think"] = think
                    }
                };
            }

            // think here is the caller's value; retries inside the helpers change only their own
            // copy, so a retry that dropped thinking is not reflected.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = result,
                ExecutionTime = stopwatch.Elapsed,
                Metadata = new Dictionary<string, object?>
                {
                    ["model"] = model,
                    ["operation"] = operation,
                    ["temperature"] = temperature,
                    ["max_tokens"] = maxTokens,
                    ["stream"] = stream,
                    ["think"] = think
                },
                ExecutedAt = DateTime.UtcNow,
                IsCacheable = false
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException, so caller cancellation
            // comes back as a failed result rather than an exception.
            stopwatch.Stop();
            _logger.LogError(ex, "Ollama推理工具执行失败");
            return CreateErrorResult($"执行失败: {ex.Message}", stopwatch);
        }
    }

    public ToolValidationResult ValidateParameters(Dictionary<string, object?> parameters)
    {
        // Every check runs and adds its message, so one call reports all problems at once.
        var errors = new List<string>();

        // A present key whose value is null or whitespace fails the same as a missing key.
        if (!parameters.ContainsKey("model") || string.IsNullOrWhiteSpace(parameters["model"]?.ToString()))
        {
            errors.Add("model参数是必需的且不能为空");
        }

        if (!parameters.ContainsKey("prompt") || string.IsNullOrWhiteSpace(parameters["prompt"]?.ToString()))
        {
            errors.Add("prompt参数是必需的且不能为空");
        }

        if (parameters.ContainsKey("temperature"))
        {
            // Parses the value's string form, so both 1.5f and "1.5" pass; the range 0.0–2.0 is
            // inclusive.
            if (!float.TryParse(parameters["temperature"].ToString(), out var temp) || temp < 0.0f || temp > 2.0f)
            {
                errors.Add("temperature参数必须是0.0到2.0之间的浮点数");
            }
        }

        if (parameters.ContainsKey("max_tokens"))
        {
            // Example: -1 passes as the special value, 0 fails, 8192 passes, 8193 fails.
            if (!int.TryParse(parameters["max_tokens"].ToString(), out var maxTokens) || (maxTokens != -1 && (maxTokens <= 0 || maxTokens > 8192)))
            {
                errors.Add("max_tokens参数必须是1到8192之间的整数，或 -1（不截断，慎用）");
            }
        }

        if (parameters.ContainsKey("operation"))
        {
            var operation = parameters["operation"].ToString()?.ToLower();
            if (!new[] { "generate", "chat", "analyze" }.Contains(operation))
            {
                errors.Add("operation参数必须是: generate, chat, analyze 之一");
            }
        }

        // ValidatedParameters is the caller's own dictionary, returned without defaults or
        // conversions.
        return new ToolValidationResult
        {
            IsValid = errors.Count == 0,
            ErrorMessages = errors.ToArray(),
            ValidatedParameters = parameters
        };
    }

    /// <summary>
    /// Does no I/O; it only marks the tool available.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("初始化Ollama推理工具");

            IsAvailable = true;
            _logger.LogInformation("Ollama推理工具初始化完成");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ollama推理工具初始化失败");
            IsAvailable = false;
            return Task.FromResult(false);
        }
    }

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("清理Ollama推理工具");

            IsAvailable = false;

            _logger.LogInformation("Ollama推理工具清理完成");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ollama推理工具清理失败");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Lists think among the parameters even though SupportedParameters does not.
    /// </summary>
    public ToolHelpInfo GetHelpInfo()
    {
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "文本生成: {\"model\": \"llama3.1\", \"prompt\": \"写一首诗\"}",
                "问答: {\"model\": \"qwen2.5\", \"prompt\": \"什么是AI?\", \"operation\": \"chat\"}",
                "分析: {\"model\": \"gemma2\", \"prompt\": \"分析情感\", \"operation\": \"analyze\"}"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["model"] = "模型名称 (必需)",
                ["prompt"] = "输入提示 (必需)",
                ["operation"] = "操作类型 (可选: generate/chat/analyze)",
                ["temperature"] = "温度参数 0.0-2.0 (可选，默认0.7)",
                ["max_tokens"] = "最大token数 (可选，默认2048；可用 -1 不截断)",
                ["stream"] = "是否流式输出 (可选，默认false)",
                ["think"] = "是否开启模型思考轨迹 (可选，默认false；深想请显式 true)"
            },
            Notes = new[]
            {
                "确保指定的模型已下载并可用",
                "temperature参数控制输出随机性，0.0为确定性输出",
                "stream模式适用于长文本生成，可实时获取结果",
                "max_tokens 与 think 共用配额；空正文会按档位升档或关 think 重试"
            },
            RelatedTools = new[] { "model_management", "ollama_service" }
        };
    }

    #region Private Methods

    private async Task<string> ExecuteTextGenerationAsync(string model, string prompt, float temperature, int maxTokens, bool stream, bool think, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行文本生成，模型: {Model}, 提示长度: {PromptLength}, think={Think}", model, prompt.Length, think);

        // Streaming joins the chunks in arrival order and never retries; an empty stream yields ""
        // and ExecuteAsync turns that into a failure.
        if (stream)
        {
            var responseBuilder = new List<string>();
            await _ollamaService.StreamGenerateTextAsync(new OllamaGenerateRequest
            {
                Model = model,
                Prompt = prompt,
                Temperature = temperature,
                NumPredict = maxTokens,
                Stream = true,
                Think = think,
                Scenario = "工具推理(流式)"
            }, chunk =>
            {
                responseBuilder.Add(chunk);
            }, cancellationToken);

            return string.Join("", responseBuilder);
        }

        // Each attempt rebuilds num_predict from the current tier, so a retry decision that raises
        // the tier enlarges the next request.
        const int maxAttempts = Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.MaxAttemptsPerTurn;
        var tier = Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.FromNumPredict(maxTokens);
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var numPredict = Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.ToNumPredict(tier);
            // Linked so the caller's token still cancels the attempt. Created per attempt so the
            // Unlimited timeout restarts each time, and disposed at the end of each iteration.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (tier == Sydario.IntelligentRouting.Generation.GenBudgetTier.Unlimited)
                attemptCts.CancelAfter(TimeSpan.FromSeconds(Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.UnlimitedWallClockSeconds));
            OllamaGenerateResponse response;
            // Only the Unlimited tier's own wall-clock timeout is swallowed here and turned into
            // an empty answer; cancellation by the caller propagates to ExecuteAsync.
            try
            {
                // Awaited for one complete response whose Response, Thinking and DoneReason feed
                // the empty-answer checks below. Retry attempts get a Scenario label carrying the
                // attempt number, think mode and num_predict.
                response = await _ollamaService.GenerateTextStreamAsync(new OllamaGenerateRequest
                {
                    Model = model,
                    Prompt = prompt,
                    Temperature = temperature,
                    NumPredict = numPredict,
                    Stream = true,
                    Think = think,
                    Scenario = attempt == 0 ? "工具推理" : $"工具推理(重试{attempt}:{(think ? "think" : "nothink")}/{numPredict})"
                }, null, null, attemptCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && tier == Sydario.IntelligentRouting.Generation.GenBudgetTier.Unlimited)
            {
                _logger.LogWarning("工具推理无限档超时（{Seconds}s）", Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.UnlimitedWallClockSeconds);
                return string.Empty;
            }

            var body = response.Response ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(body))
                return body;

            // The empty answer is classified from whether thinking was on, the budget used, how
            // much thinking text came back and why generation stopped.
            var kind = Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.ClassifyEmpty(
                think, numPredict, response.Thinking?.Length ?? 0, response.DoneReason);
            var decision = Sydario.IntelligentRouting.Generation.GenerationBudgetPolicy.DecideRetry(
                think, tier, kind, attempt, maxAttempts);
            _logger.LogWarning("工具推理空正文 kind={Kind} → {Action} think={Think} tier={Tier}",
                kind, decision.Action, decision.Think, decision.Tier);
            // Fail ends the loop at once. Any other action carries the decided think flag and tier
            // into the next attempt.
            if (decision.Action == Sydario.IntelligentRouting.Generation.GenRetryAction.Fail)
                return string.Empty;
            think = decision.Think;
            tier = decision.Tier;
        }

        // Reached only when every one of maxAttempts attempts came back empty without a Fail
        // decision.
        return string.Empty;
    }

    private async Task<string> ExecuteChatAsync(string model, string prompt, float temperature, int maxTokens, bool stream, bool think, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行聊天对话，模型: {Model}, 消息长度: {MessageLength}", model, prompt.Length);

        // A single user turn with no earlier history, so each call is a fresh conversation.
        var messages = new List<OllamaChatMessage>
        {
            new()
            {
                Role = "user",
                Content = prompt
            }
        };

        if (stream)
        {
            var responseBuilder = new List<string>();
            await _ollamaService.StreamChatAsync(new OllamaChatRequest
            {
                Model = model,
                Messages = messages,
                Temperature = temperature,
                NumPredict = maxTokens,
                Stream = true,
                Think = think
            }, chunk =>
            {
                responseBuilder.Add(chunk);
            }, cancellationToken);

            return string.Join("", responseBuilder);
        }

        // The non-streaming chat passes null as its second argument and no cancellation token.
        var response = await _ollamaService.ChatAsync(new OllamaChatRequest
        {
            Model = model,
            Messages = messages,
            Temperature = temperature,
            NumPredict = maxTokens,
            Stream = false,
            Think = think
        }, null);

        var chatContent = response.Message?.Content ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(chatContent))
            return chatContent;

        // Retries when thinking was requested or the model returned thinking text with no content,
        // which suggests the budget went to thinking.
        if (think || !string.IsNullOrWhiteSpace(response.Message?.Thinking))
        {
            _logger.LogWarning("聊天推理正文为空，关闭 think 后重试");
            // num_predict is raised to at least 2048. Example: 512 becomes 2048, -1 becomes 2048,
            // 4096 stays 4096. The retry's content is returned even if it is empty too.
            var retry = await _ollamaService.ChatAsync(new OllamaChatRequest
            {
                Model = model,
                Messages = messages,
                Temperature = temperature,
                NumPredict = Math.Max(maxTokens, 2048),
                Stream = false,
                Think = false
            }, null);
            return retry.Message?.Content ?? string.Empty;
        }

        return string.Empty;
    }

    private async Task<string> ExecuteAnalysisAsync(string model, string content, float temperature, int maxTokens, bool stream, CancellationToken cancellationToken)
    {
        _logger.LogDebug("执行内容分析，模型: {Model}, 内容长度: {ContentLength}", model, content.Length);

        // 构建分析提示
        var analysisPrompt = $"请分析以下内容：\n\n{content}\n\n请提供详细的分析结果，包括主要观点、情感倾向、关键信息等。";

        // Only model, the wrapped prompt and temperature are sent; a null reply becomes "" and
        // ExecuteAsync reports it as a failure.
        var response = await _ollamaService.GenerateSimpleTextAsync(model, analysisPrompt, temperature, null);
        return response ?? string.Empty;
    }

    private ToolResult CreateErrorResult(string errorMessage, System.Diagnostics.Stopwatch stopwatch)
    {
        // Stops the shared stopwatch so ExecutionTime covers the run up to the failure.
        stopwatch.Stop();
        return new ToolResult
        {
            ToolName = Name,
            Success = false,
            ErrorMessage = errorMessage,
            ExecutionTime = stopwatch.Elapsed,
            ExecutedAt = DateTime.UtcNow,
            IsCacheable = false
        };
    }

    #endregion
}
