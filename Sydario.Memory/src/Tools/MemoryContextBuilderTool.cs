/*
 * Exposes context building as a tool named memory_context_builder. ExecuteAsync reads user_id,
 * session_id, query and an optional int max_tokens from the parameter dictionary and passes them
 * to IntelligentContextBuilder.BuildContextAsync. It returns the resulting string with a token
 * count estimated at one token per four characters. ValidateParameters checks that the three
 * strings are present and non-empty. ExecuteAsync repeats only the emptiness check and turns any
 * exception into a failed ToolResult rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.Memory.Core;
using Sydario.Memory.Services;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Tools
{
    /// <summary>
    /// 记忆上下文构建工具
    /// 智能构建上下文，解决大模型上下文限制问题
    /// </summary>
    public class MemoryContextBuilderTool : ITool
    {
        private readonly IMemoryManager _memoryManager;
        /// <summary>
        /// Builds the context string, whose Length drives the log entry, the message and the token
        /// estimate.
        /// </summary>
        private readonly IntelligentContextBuilder _contextBuilder;
        private readonly IWslContainerdLogger _logger;

        public MemoryContextBuilderTool(
            IMemoryManager memoryManager,
            IntelligentContextBuilder contextBuilder,
            IWslContainerdLogger logger)
        {
            // Every dependency is required; a null argument fails construction instead of the
            // first execution.
            _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
            _contextBuilder = contextBuilder ?? throw new ArgumentNullException(nameof(contextBuilder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 工具名称
        /// </summary>
        public string Name => "memory_context_builder";

        /// <summary>
        /// 工具描述
        /// </summary>
        public string Description => "构建智能上下文，解决大模型上下文限制问题";

        /// <summary>
        /// 工具版本
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// 工具分类
        /// </summary>
        public ToolCategory Category => ToolCategory.Core;

        /// <summary>
        /// 工具优先级
        /// </summary>
        public int Priority => 2;

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool IsAvailable => true;

        /// <summary>
        /// 支持的意图类型
        /// </summary>
        public Sydario.IntelligentRouting.Intent.IntentType[] SupportedIntents => new[] { Sydario.IntelligentRouting.Intent.IntentType.Conversation, Sydario.IntelligentRouting.Intent.IntentType.Question, Sydario.IntelligentRouting.Intent.IntentType.Unknown };

        /// <summary>
        /// 支持的参数
        /// </summary>
        public ToolParameter[] SupportedParameters => new[]
        {
            new ToolParameter
            {
                // A fresh array is built on each read. The 4000 default here is descriptive only,
                // because ExecuteAsync hard-codes the same fallback, so both must change together.
                Name = "user_id",
                Type = typeof(string),
                Description = "用户ID",
                IsRequired = true
            },
            new ToolParameter
            {
                Name = "session_id",
                Type = typeof(string),
                Description = "会话ID",
                IsRequired = true
            },
            new ToolParameter
            {
                Name = "query",
                Type = typeof(string),
                Description = "当前查询",
                IsRequired = true
            },
            new ToolParameter
            {
                Name = "max_tokens",
                Type = typeof(int),
                Description = "最大token数量",
                IsRequired = false,
                DefaultValue = 4000
            }
        };

        /// <summary>
        /// 执行工具
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // Lookups and casts sit inside the try, so a missing key or a wrongly typed value is
            // returned as Success = false with the exception message.
            try
            {
                // All three lookups run before the emptiness check: a missing key or null value
                // throws into the catch, and only present but empty strings reach the message
                // below.
                var userId = parameters["user_id"].ToString();
                var sessionId = parameters["session_id"].ToString();
                var query = parameters["query"].ToString();
                // The cast unboxes, so the value must be a boxed int: a long 4000 or the string
                // "4000" throws InvalidCastException. The 4000 fallback applies only when the key
                // is missing.
                var maxTokens = (int)parameters.GetValueOrDefault("max_tokens", 4000);

                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(query))
                {
                    return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "用户ID、会话ID和查询内容不能为空" };
                }

                // 构建智能上下文
                var context = await _contextBuilder.BuildContextAsync(userId, sessionId, query, maxTokens, cancellationToken);

                _logger.LogInformation("上下文构建完成: 用户={0}, 会话={1}, 上下文长度={2}",
                    userId, sessionId, context.Length);

                // The estimate uses integer division on the character count: a 4,010-character
                // context gives 1,002 tokens, and a 3-character one gives 0. The same figure
                // appears in Data as tokens_used and in Metadata as estimated_tokens.
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Data = new { context = context, tokens_used = context.Length / 4 }, // 简单估算token数量
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = $"成功构建智能上下文，包含 {context.Length} 个字符",
                        ["context_length"] = context.Length,
                        ["estimated_tokens"] = context.Length / 4
                    }
                };
            }
            catch (Exception ex)
            {
                // The full exception is logged while the caller sees only its message.
                _logger.LogError(ex, "上下文构建工具执行失败");
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        {
            // Starts valid and flips only if a rule adds an error; all three checks always run, so
            // every missing value is reported at once.
            var result = new ToolValidationResult { IsValid = true };
            var errors = new List<string>();

            // The null-conditional call makes a key holding null count as empty rather than throw.
            if (!parameters.ContainsKey("user_id") || string.IsNullOrEmpty(parameters["user_id"]?.ToString()))
            {
                errors.Add("用户ID不能为空");
            }

            if (!parameters.ContainsKey("session_id") || string.IsNullOrEmpty(parameters["session_id"]?.ToString()))
            {
                errors.Add("会话ID不能为空");
            }

            if (!parameters.ContainsKey("query") || string.IsNullOrEmpty(parameters["query"]?.ToString()))
            {
                errors.Add("查询内容不能为空");
            }

            if (errors.Count > 0)
            {
                result.IsValid = false;
                result.ErrorMessages = errors.ToArray();
            }
            else
            {
                // This is a shallow copy: later edits to the caller's dictionary don't reach it,
                // though value objects are shared.
                result.ValidatedParameters = new Dictionary<string, object>(parameters);
            }

            return result;
        }

        /// <summary>
        /// 获取帮助信息
        /// </summary>
        public ToolHelpInfo GetHelpInfo()
        {
            // The text is fixed and kept apart from SupportedParameters, so a new parameter must
            // be added in both places.
            return new ToolHelpInfo
            {
                Name = Name,
                Description = Description,
                Examples = new[]
                {
                    "构建用户记忆上下文",
                    "为对话生成智能上下文",
                    "解决大模型上下文限制"
                },
                ParameterDescriptions = new Dictionary<string, string>
                {
                    ["user_id"] = "要构建上下文的用户ID",
                    ["session_id"] = "当前会话ID",
                    ["query"] = "当前查询或对话内容",
                    ["max_tokens"] = "最大token数量限制"
                },
                Notes = new[]
                {
                    "自动选择最相关的记忆",
                    "按重要性排序上下文内容",
                    "支持token数量控制"
                }
            };
        }

        /// <summary>
        /// 初始化工具
        /// </summary>
        public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // The tool holds no resources of its own, so both lifecycle calls complete
            // synchronously with true.
            return Task.FromResult(true);
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }
    }
}
