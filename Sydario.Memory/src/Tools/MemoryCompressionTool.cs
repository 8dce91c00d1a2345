/*
 * Exposes user memory compression as a tool named memory_compression and hands the real work to
 * MemoryCompressionService. ExecuteAsync reads user_id and the optional float settings
 * compression_ratio and similarity_threshold from the parameter dictionary. It then calls
 * CompressUserMemoriesAsync, logs the counts and wraps the service result in a ToolResult.
 * ValidateParameters applies the presence and range rules separately, since ExecuteAsync itself
 * checks only that the user id is non-empty. Any exception during execution becomes a failed
 * ToolResult rather than propagating.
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
    /// 记忆压缩工具
    /// 智能压缩和合并记忆，减少存储空间
    /// </summary>
    public class MemoryCompressionTool : ITool
    {
        private readonly IMemoryManager _memoryManager;
        /// <summary>
        /// Performs the compression and supplies CompressedCount, SpaceSaved and CompressionRatio,
        /// which ExecuteAsync reports back unchanged.
        /// </summary>
        private readonly MemoryCompressionService _compressionService;
        private readonly IWslContainerdLogger _logger;

        public MemoryCompressionTool(
            IMemoryManager memoryManager,
            MemoryCompressionService compressionService,
            IWslContainerdLogger logger)
        {
            // Every dependency is required: a null argument fails construction at once instead of
            // surfacing at the first execution.
            _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
            _compressionService = compressionService ?? throw new ArgumentNullException(nameof(compressionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 工具名称
        /// </summary>
        public string Name => "memory_compression";

        /// <summary>
        /// 工具描述
        /// </summary>
        public string Description => "智能压缩和合并记忆，减少存储空间";

        /// <summary>
        /// 工具版本
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// 工具分类
        /// </summary>
        public ToolCategory Category => ToolCategory.Memory;

        /// <summary>
        /// 工具优先级
        /// </summary>
        public int Priority => 3;

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool IsAvailable => true;

        /// <summary>
        /// 支持的意图类型
        /// </summary>
        public Sydario.IntelligentRouting.Intent.IntentType[] SupportedIntents => new[] { Sydario.IntelligentRouting.Intent.IntentType.Management, Sydario.IntelligentRouting.Intent.IntentType.TaskExecution };

        /// <summary>
        /// 支持的参数
        /// </summary>
        public ToolParameter[] SupportedParameters => new[]
        {
            new ToolParameter
            {
                // A fresh array is built on each read. The DefaultValue entries are descriptive
                // only, because ExecuteAsync hard-codes its own fallbacks of 0.5 and 0.8, so a
                // changed default must be edited in both places.
                Name = "user_id",
                Type = typeof(string),
                Description = "用户ID",
                IsRequired = true
            },
            new ToolParameter
            {
                Name = "compression_ratio",
                Type = typeof(float),
                Description = "压缩比例",
                IsRequired = false,
                DefaultValue = 0.5f
            },
            new ToolParameter
            {
                Name = "similarity_threshold",
                Type = typeof(float),
                Description = "相似度阈值",
                IsRequired = false,
                DefaultValue = 0.8f
            }
        };

        /// <summary>
        /// 执行工具
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // The try covers the dictionary lookups and casts, so a missing key or a wrongly typed
            // value comes back as Success = false with the exception message instead of being
            // thrown.
            try
            {
                // Indexing throws KeyNotFoundException when user_id is absent, and ToString throws
                // on a null value; both end up in the catch. An empty string passes here and is
                // rejected by the check below.
                var userId = parameters["user_id"].ToString();
                if (string.IsNullOrEmpty(userId))
                {
                    return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "用户ID不能为空" };
                }

                // The cast unboxes, so the stored value must be a float: a boxed double 0.5 or int
                // 1 throws InvalidCastException and the call fails. The 0.5 fallback applies only
                // when the key is missing, not when it holds null.
                var compressionRatio = (float)parameters.GetValueOrDefault("compression_ratio", 0.5f);
                var similarityThreshold = (float)parameters.GetValueOrDefault("similarity_threshold", 0.8f);

                // 执行压缩
                var result = await _compressionService.CompressUserMemoriesAsync(userId, compressionRatio, similarityThreshold, cancellationToken);

                _logger.LogInformation("记忆压缩完成: 用户={0}, 压缩数量={1}, 节省空间={2}",
                    userId, result.CompressedCount, result.SpaceSaved);

                // The compression_ratio in Metadata is the ratio the service reports, not the one
                // requested; Data carries the whole service result.
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Data = result,
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = $"成功压缩记忆，节省 {result.SpaceSaved} 字节存储空间",
                        ["compressed_count"] = result.CompressedCount,
                        ["space_saved"] = result.SpaceSaved,
                        ["compression_ratio"] = result.CompressionRatio
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "记忆压缩工具执行失败");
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
            // Starts valid and flips only if some rule adds an error; every rule runs, so all
            // problems are reported together.
            var result = new ToolValidationResult { IsValid = true };
            var errors = new List<string>();

            // The null-conditional call lets a key holding null count as empty instead of
            // throwing.
            if (!parameters.ContainsKey("user_id") || string.IsNullOrEmpty(parameters["user_id"]?.ToString()))
            {
                errors.Add("用户ID不能为空");
            }

            if (parameters.ContainsKey("compression_ratio"))
            {
                var ratio = parameters["compression_ratio"];
                // Only a float value is range-checked. The range is open at zero and closed at
                // one: 0 is rejected, while 0.5 and 1 pass.
                if (ratio is float r && (r <= 0 || r > 1))
                {
                    errors.Add("压缩比例必须在0到1之间");
                }
            }

            if (parameters.ContainsKey("similarity_threshold"))
            {
                var threshold = parameters["similarity_threshold"];
                // Unlike the ratio, both ends are allowed here, so 0 and 1 pass and 1.01 fails.
                if (threshold is float t && (t < 0 || t > 1))
                {
                    errors.Add("相似度阈值必须在0到1之间");
                }
            }

            if (errors.Count > 0)
            {
                result.IsValid = false;
                result.ErrorMessages = errors.ToArray();
            }
            else
            {
                // This is a shallow copy: later edits to the caller's dictionary don't change it,
                // but the value objects are shared.
                result.ValidatedParameters = new Dictionary<string, object>(parameters);
            }

            return result;
        }

        /// <summary>
        /// 获取帮助信息
        /// </summary>
        public ToolHelpInfo GetHelpInfo()
        {
            return new ToolHelpInfo
            {
                Name = Name,
                Description = Description,
                Examples = new[]
                {
                    "压缩用户记忆以节省存储空间",
                    "合并相似记忆内容",
                    "优化记忆存储结构"
                },
                ParameterDescriptions = new Dictionary<string, string>
                {
                    ["user_id"] = "要压缩记忆的用户ID",
                    ["compression_ratio"] = "压缩比例，0-1之间",
                    ["similarity_threshold"] = "相似度阈值，用于判断记忆是否相似"
                },
                Notes = new[]
                {
                    "压缩过程不可逆，请谨慎使用",
                    "相似度阈值越高，合并的记忆越相似",
                    "压缩比例影响最终内容长度"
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
