/*
 * Turns a router model's raw text output into a RouterDecision. ParseAsync first rejects output
 * that RouterOutputCompleteness judges truncated. It then extracts a JSON candidate from a code
 * fence or from braces, repairs common formatting errors through a chain of regex rewrites, and
 * deserializes it with lenient options. Each deserialized or fuzzy result passes through
 * ValidateDecision, which fills the confidence, normalizes next_action aliases and downgrades
 * actions that lack their payload. When deserialization throws, FuzzyParse guesses the action by
 * keyword search, and any other failure yields a fixed apology decision; every result is returned
 * as an already completed task.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 路由决策解析器
/// </summary>
public class RouterDecisionParser
{
    private readonly IWslContainerdLogger _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    public RouterDecisionParser(IWslContainerdLogger logger)
    {
        // A null logger fails at construction, so every later path can log without checks.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // These options accept property names in any case, trailing commas and comments, which
        // covers several model mistakes that FixJsonFormat does not repair.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };
    }

    /// <summary>
    /// 解析路由器模型输出
    /// </summary>
    /// <param name="rawOutput">路由器原始输出</param>
    /// <returns>路由决策</returns>
    public Task<RouterDecision> ParseAsync(string rawOutput)
    {
        try
        {
            // 先于 JSON 定界：整段输出若已截断，禁止把残片当成可执行决策
            if (RouterOutputCompleteness.LooksIncomplete(rawOutput))
            {
                // This check runs before extraction. Output that is empty, has no brace, has an
                // unbalanced object or has text after the closing brace becomes the incomplete
                // placeholder, so its fragments never become tool or model calls. Prose followed
                // by a fenced block counts as text after the brace, because of the closing fence.
                _logger.LogWarning(
                    "路由输出 JSON 结构不完整，拒绝解析为有效决策（len={Len}）",
                    rawOutput?.Length ?? 0);
                return Task.FromResult(RouterOutputCompleteness.CreateIncompletePlaceholder(rawOutput));
            }

            // 1. 清理和提取JSON
            var json = ExtractJson(rawOutput);

            if (string.IsNullOrEmpty(json))
            {
                // An empty candidate goes straight to the apology fallback, not to FuzzyParse.
                _logger.LogWarning("无法从路由模型输出中提取JSON");
                return Task.FromResult(CreateFallbackDecision(rawOutput));
            }

            // 定界后再检一次（应对修复未生效或边界误切）
            if (RouterOutputCompleteness.LooksIncomplete(json))
            {
                // This second check runs on the extracted and repaired text. A regex match that
                // stops at the wrong fence, or a rewrite that unbalances the braces, again yields
                // the placeholder.
                _logger.LogWarning("提取后的 JSON 仍不完整，拒绝 FuzzyParse");
                return Task.FromResult(
                    RouterOutputCompleteness.CreateIncompletePlaceholder(json));
            }

            // 2. 解析JSON
            try
            {
                // A JSON literal null deserializes to null and takes the fallback branch below.
                var decision = JsonSerializer.Deserialize<RouterDecision>(json, _jsonOptions);
                if (decision != null)
                {
                    // This logs the raw model values before ValidateDecision rewrites them.
                    _logger.LogDebug("解析后的决策 - NextAction: {0}, ToolCalls: {1}, DirectAnswer: {2}",
                        decision.NextAction, decision.ToolCalls?.Count ?? 0, decision.DirectAnswer ?? "null");

                    // 3. 解析增强和验证
                    ValidateDecision(decision);

                    _logger.LogDebug("路由决策解析成功，下一步行动: {0}, 置信度: {1:F2}",
                        decision.NextAction, decision.Confidence ?? 0.5);

                    return Task.FromResult(decision);
                }
                else
                {
                    _logger.LogWarning("JSON反序列化返回null");
                    return Task.FromResult(CreateFallbackDecision(rawOutput));
                }
            }
            catch (JsonException ex)
            {
                // JSON 解析失败时，若判定为截断残片，禁止 FuzzyParse 救场
                if (RouterOutputCompleteness.LooksIncomplete(rawOutput))
                {
                    _logger.LogWarning("JSON解析失败且判定为截断残片: {0}", ex.Message);
                    return Task.FromResult(
                        RouterOutputCompleteness.CreateIncompletePlaceholder(rawOutput));
                }

                // The whole raw text, not the extracted candidate, goes to FuzzyParse, which
                // reruns the repairs on it and guesses the action from keywords.
                _logger.LogWarning("JSON解析失败: {0}，尝试模糊解析", ex.Message);

                // 尝试模糊解析
                return Task.FromResult(FuzzyParse(rawOutput));
            }
        }
        catch (Exception ex)
        {
            // Any exception other than JsonException ends in the same fixed apology decision.
            _logger.LogError(ex, "路由决策解析异常");
            return Task.FromResult(CreateFallbackDecision(rawOutput));
        }
    }

    /// <summary>
    /// 从输出中提取JSON
    /// </summary>
    private string ExtractJson(string output)
    {
        // The four strategies are tried in order, and the first hit is passed through
        // FixJsonFormat: a ```json fence, then any fence, then the span from the first { to the
        // last }, then the whole trimmed output.
        if (string.IsNullOrEmpty(output))
        {
            return string.Empty;
        }

        // 策略1: 查找JSON代码块（可能有换行符）
        var jsonBlockPattern = @"```json\s*([\s\S]*?)\s*```";
        // The lazy body stops at the first closing fence, so only the first json block is used
        // when several are present.
        var match = Regex.Match(output, jsonBlockPattern, RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var jsonText = match.Groups[1].Value.Trim();
            // 修复JSON格式问题
            return FixJsonFormat(jsonText);
        }

        // 策略2: 查找不带语言的代码块
        var codeBlockPattern = @"```\s*([\s\S]*?)\s*```";
        match = Regex.Match(output, codeBlockPattern);
        if (match.Success)
        {
            var jsonText = match.Groups[1].Value.Trim();
            // 修复JSON格式问题
            return FixJsonFormat(jsonText);
        }

        // 策略3: 查找大括号包围的内容
        var bracePattern = @"\{[\s\S]*\}";
        // The greedy pattern spans from the first { to the last }, so text between two objects
        // stays inside the candidate.
        match = Regex.Match(output, bracePattern, RegexOptions.Multiline);
        if (match.Success)
        {
            var jsonText = match.Value.Trim();
            // 修复JSON格式问题
            return FixJsonFormat(jsonText);
        }

        // 策略4: 整个输出就是JSON
        var fixedOutput = FixJsonFormat(output.Trim());
        return fixedOutput;
    }

    /// <summary>
    /// 修复JSON格式问题
    /// </summary>
    private string FixJsonFormat(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return json;
        }

        _logger.LogDebug("修复前JSON: {Json}", json);

        // 【第一步】优先移除```json代码块标记和换行符（必须在其他正则替换之前）
        // 原因：代码块标记会干扰后续正则表达式的匹配，导致修复失效
        var originalJson = json;
        // With Multiline these anchors strip a ```json opener at any line start and a ``` at any
        // line end. They matter mainly for strategy 4, which passes the output through without
        // removing fences.
        json = Regex.Replace(json, @"^```json\s*", "", RegexOptions.Multiline);
        json = Regex.Replace(json, @"\s*```$", "", RegexOptions.Multiline);
        if (originalJson != json)
        {
            _logger.LogDebug("已移除JSON代码块标记: {OriginalJson} -> {FixedJson}", originalJson, json);
        }

        // 修复next_action字段，移除错误的注释
        json = Regex.Replace(json, @"""next_action"":\s*""([^""/]*)/[^""]*""", @"""next_action"": ""$1""");

        // 移除JSON中的注释行
        json = Regex.Replace(json, @"(?<![:/])//.*$", "", RegexOptions.Multiline);
        
        // 将 \r\n（Windows 换行符）替换为 \n，避免影响字符串字面量
        json = Regex.Replace(json, @"\r\n", "\n");
        // Lone carriage returns also become newlines, so the later patterns only need to handle
        // \n.
        json = Regex.Replace(json, @"\r", "\n");

        // 正确处理多行字符串：将被换行符分割的字符串合并
        // 匹配模式：字符串开始 + 换行符 + 空格 + 字符串继续
        json = Regex.Replace(json, @"""\s*\n\s*""", @""",\n  """, RegexOptions.Multiline);

        // 修复缺少逗号分隔的连续字符串
        json = Regex.Replace(json, @"(?<![:\\]\s*)""\s+""", @""", """);

        // 修复对象/数组闭合引号后缺少逗号的问题
        json = Regex.Replace(json, @"}\s*\n\s*""", @"},\n  """, RegexOptions.Multiline);
        // Together with the line above, this adds a comma where a closing } or ] ends a line and a
        // quoted key starts the next. An existing comma blocks the match, because only whitespace
        // may sit between the bracket and the newline.
        json = Regex.Replace(json, @"]\s*\n\s*""", @"],\n  """, RegexOptions.Multiline);
        
        // 修复字符串值后缺少逗号的问题（针对 ask_user、reasoning_trace 等字段）
        json = Regex.Replace(json, @"""ask_user"":\s*""([^""]*?)""\s*\n\s*""", @"""ask_user"": ""$1"",\n  """, RegexOptions.Multiline);
        // This is the same comma repair as the ask_user line above, applied to a reasoning_trace
        // value that ends a line before the next quoted key.
        json = Regex.Replace(json, @"""reasoning_trace"":\s*""([^""]*?)""\s*\n\s*""", @"""reasoning_trace"": ""$1"",\n  """, RegexOptions.Multiline);
        
        // 修复属性名缺少引号的情况，如 understanding: "用户询问"
        json = Regex.Replace(json, @"(\w+):\s*""", @"""$1"": """, RegexOptions.Multiline);

        // This only logs; the text is left unchanged. ValidateDecision later turns call_tool with
        // no tool calls into incomplete. The match needs exactly one space after each colon.
        if (json.Contains("\"next_action\": \"call_tool\"") && json.Contains("\"tool_calls\": []"))
        {
            _logger.LogDebug("检测到tool_calls为空但next_action为call_tool，这是正常情况，ActionExecutor会通过need_memory字段处理");
        }

        // 修复非法的转义序列
        json = Regex.Replace(json, @"\\([^""\\/bfnrtu])", @"\\$1");

        // 修复数字字段后的null值
        json = Regex.Replace(json, @"""context_turns"":\s*null", @"""context_turns"": 3", RegexOptions.IgnoreCase);
        // Literal nulls for these numeric fields become fixed defaults wherever they appear, tool
        // params included: context_turns becomes 3, max_count 5 and time_range_days 30.
        json = Regex.Replace(json, @"""max_count"":\s*null", @"""max_count"": 5", RegexOptions.IgnoreCase);
        json = Regex.Replace(json, @"""time_range_days"":\s*null", @"""time_range_days"": 30", RegexOptions.IgnoreCase);
        // A null confidence becomes 0.8, the same value ValidateDecision uses for a missing one.
        json = Regex.Replace(json, @"""confidence"":\s*null", @"""confidence"": 0.8", RegexOptions.IgnoreCase);

        // 修复布尔值字段后的null值
        json = Regex.Replace(json, @"""ask_user"":\s*false", @"""ask_user"": null", RegexOptions.IgnoreCase);
        json = Regex.Replace(json, @"""ask_user"":\s*null", @"""ask_user"": null", RegexOptions.IgnoreCase);

        // 修复中文引号为普通引号
        // Only quotes that open or close a key or value are replaced; quotes inside the text stay.
        json = Regex.Replace(json, @"(?<=[{\[,:]\s*)\u201C", @"""");
        // Example: {“next_action”: “call_tool”} becomes {"next_action": "call_tool"}. Each opener
        // follows {, : or a comma, and each closer precedes : or }.
        json = Regex.Replace(json, @"\u201D(?=\s*[:,}\]])", @"""");

        // 修复非法转义字符前的单个反斜杠
        json = Regex.Replace(json, @"([^\\])\\([^""\\/bfnrtu])", @"$1\\$2");

        // 【最终修复】修复属性名与值之间的格式问题（针对 "understanding": 用户询问 的情况）
        // 如果属性名后直接是冒号和中文，需要添加引号包裹中文值
        json = Regex.Replace(json, @"""understanding""\s*:\s*([\u4e00-\u9fff])", @"""understanding"": ""$1", RegexOptions.Multiline);
        // This is the general form of the line above: any quoted key followed directly by a CJK
        // character gets an opening quote. No closing quote is added, so the value must already
        // end with one.
        json = Regex.Replace(json, @"""(\w+)""\s*:\s*([\u4e00-\u9fff])", @"""$1"": ""$2", RegexOptions.Multiline);
        
        // 【最终修复】替换所有字符串中的换行符为 \n，避免传统JSON解析失败
        var result = new System.Text.StringBuilder();
        // This scan tracks string state by toggling on each unescaped quote, and replaces raw line
        // breaks inside strings with the two-character escape \n. A value split across two lines
        // thus becomes one line that the deserializer accepts.
        bool inString = false;
        bool escaped = false;
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            
            // A character after a backslash is copied as is, so an escaped quote never toggles
            // inString.
            if (escaped)
            {
                result.Append(c);
                escaped = false;
                continue;
            }
            
            if (c == '\\')
            {
                result.Append(c);
                escaped = true;
                continue;
            }
            
            if (c == '"')
            {
                inString = !inString;
                result.Append(c);
                continue;
            }
            
            if (inString)
            {
                if (c == '\n' || c == '\r')
                {
                    // 断开组合的换行符
                    result.Append(@"\n");
                    // A \r\n pair inside a string yields a single \n escape rather than two.
                    if (c == '\r' && i + 1 < json.Length && json[i + 1] == '\n')
                    {
                        i++; // 跳过紧随其后的\n
                    }
                    continue;
                }
            }
            
            result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>
    /// 模糊解析（当JSON解析失败时）
    /// </summary>
    private RouterDecision FuzzyParse(string output)
    {
        // The result starts at confidence 0.3, with a trace marking the downgrade.
        // ValidateDecision at the end can still change the chosen action.
        var decision = new RouterDecision
        {
            ReasoningTrace = "模糊解析降级",
            Confidence = 0.3
        };

        // 先修复JSON格式
        var fixedOutput = FixJsonFormat(output);
        _logger.LogDebug("模糊解析 - 修复后的输出: {FixedOutput}", fixedOutput);

        // 尝试提取关键信息
        if (fixedOutput.Contains("\"next_action\"", StringComparison.OrdinalIgnoreCase) ||
            fixedOutput.Contains("direct_answer", StringComparison.Ordinal) ||
            fixedOutput.Contains("call_tool", StringComparison.Ordinal) ||
            fixedOutput.Contains("call_model", StringComparison.Ordinal) ||
            fixedOutput.Contains("ask_user", StringComparison.Ordinal))
        {
            // 检测next_action
            if (fixedOutput.Contains("\"next_action\": \"direct_answer\"", StringComparison.OrdinalIgnoreCase) ||
                fixedOutput.Contains("\"next_action\":\"direct_answer\"", StringComparison.OrdinalIgnoreCase) ||
                (fixedOutput.Contains("direct_answer", StringComparison.Ordinal) &&
                 !fixedOutput.Contains("call_tool", StringComparison.Ordinal) &&
                 !fixedOutput.Contains("call_model", StringComparison.Ordinal)))
            {
                // This branch is chosen when next_action is literally direct_answer, with or
                // without one space after the colon. It is also chosen when direct_answer appears
                // and neither call_tool nor call_model does. The answer text is filled only if a
                // quoted direct_answer value exists.
                decision.NextAction = "direct_answer";
                decision.DirectAnswer = ExtractQuotedValue(fixedOutput, "direct_answer");
            }
            else if (fixedOutput.Contains("call_tool", StringComparison.OrdinalIgnoreCase))
            {
                // No tool calls are extracted, so ValidateDecision turns this into incomplete.
                decision.NextAction = "call_tool";
            }
            else if (fixedOutput.Contains("call_model", StringComparison.OrdinalIgnoreCase))
            {
                // ModelCall stays null, so validation downgrades this to direct_answer with no
                // answer text.
                decision.NextAction = "call_model";
            }
            else if (fixedOutput.Contains("ask_user", StringComparison.OrdinalIgnoreCase))
            {
                // Only the action is set; no question text is extracted, so AskUser stays null.
                decision.NextAction = "ask_user";
            }
            else
            {
                // 默认为direct_answer，避免空引用错误
                decision.NextAction = "direct_answer";
                decision.DirectAnswer = null;  // 保持为null，但NextAction不为空
            }
        }
        else
        {
            // 非 JSON 的自由文本：视为对用户的正常回复
            decision.NextAction = "direct_answer";
            // The whole trimmed raw output becomes the answer, with confidence 0.35 instead of the
            // keyword path's 0.3.
            decision.DirectAnswer = string.IsNullOrWhiteSpace(output) ? null : output.Trim();
            decision.Confidence = 0.35;
        }

        _logger.LogWarning("使用模糊解析: {0}", decision.NextAction);

        ValidateDecision(decision);

        return decision;
    }

    /// <summary>
    /// 提取双引号中的值
    /// </summary>
    private string? ExtractQuotedValue(string text, string fieldName)
    {
        // The pattern requires the field name directly followed by a colon, then optional
        // whitespace and a non-empty quoted value. The value ends at the first quote character, so
        // an escaped quote cuts it short, and an empty string yields null.
        var pattern = $@"""{fieldName}"":\s*""([^""]+)""";
        var match = Regex.Match(text, pattern);
        if (match.Success)
        {
            return match.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// 验证并修正决策
    /// </summary>
    private void ValidateDecision(RouterDecision decision)
    {
        // 置信度缺失时使用默认值0.8
        if (decision.Confidence == null)
        {
            decision.Confidence = 0.8;
        }

        // 将 next_action 常见别名归一为合法值
        var originalNextAction = decision.NextAction;
        // This rewrites NextAction in place. The change is logged only when the original was
        // non-empty and differs ignoring case.
        global::Sydario.IntelligentRouting.Brain.ActionExecutor.NormalizeNextActionAliases(decision);
        if (!string.Equals(originalNextAction, decision.NextAction, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(originalNextAction))
        {
            _logger.LogInformation("解析纠偏: next_action={0} → {1}", originalNextAction, decision.NextAction);
        }

        // 确保next_action不为null或空
        if (string.IsNullOrEmpty(decision.NextAction))
        {
            // This check follows alias normalization, so it also catches a value that
            // normalization leaves empty.
            _logger.LogWarning("next_action为空，默认为direct_answer");
            decision.NextAction = "direct_answer";
        }

        // next_action为call_tool但tool_calls为空：标为不完整
        if (decision.NextAction == "call_tool" && 
            (decision.ToolCalls == null || decision.ToolCalls.Count == 0))
        {
            // The incomplete action, zero confidence and IncompleteTraceMarker prefix match
            // CreateIncompletePlaceholder, so IsIncompleteDecision treats both the same way. The
            // checks from here on compare NextAction ordinally and case-sensitively.
            _logger.LogWarning("tool_calls为空，标为 incomplete（拒绝假决策）");
            decision.NextAction = "incomplete";
            decision.DirectAnswer = null;
            decision.ReasoningTrace = "incomplete_router_json: empty_tool_calls";
            decision.Confidence = 0.0;
        }

        // next_action为call_model但model_call为空
        if (decision.NextAction == "call_model" && decision.ModelCall == null)
        {
            // Unlike the tool case, this becomes direct_answer with a null answer, leaving the
            // text to be filled later.
            _logger.LogWarning("model_call为空，改为direct_answer（待补全）");
            decision.NextAction = "direct_answer";
            decision.DirectAnswer = null;
        }

        // model_call字段不完整
        if (decision.NextAction == "call_model" && decision.ModelCall != null)
        {
            // model_type defaults to text_model only when absent; an explicit empty string or null
            // from the JSON lands here.
            if (string.IsNullOrEmpty(decision.ModelCall.ModelType) ||
                string.IsNullOrEmpty(decision.ModelCall.PromptGuide))
            {
                _logger.LogWarning("model_call字段不完整，改为direct_answer（待补全）");
                decision.NextAction = "direct_answer";
                decision.DirectAnswer = null;
            }
        }
    }

    /// <summary>
    /// 创建降级决策（当解析完全失败时）
    /// </summary>
    private RouterDecision CreateFallbackDecision(string rawOutput)
    {
        // Every total failure gets the same apology text with confidence 0.1, below FuzzyParse's
        // 0.3 and 0.35.
        return new RouterDecision
        {
            Understanding = "解析失败，使用降级策略",
            NextAction = "direct_answer",
            DirectAnswer = "抱歉，我在处理您的请求时遇到了问题。请尝试用不同的方式表达。",
            ReasoningTrace = "路由模型输出格式异常，触发降级策略",
            Confidence = 0.1
        };
    }
}
