/*
 * Exposes model operations as a tool that takes a string-keyed parameter dictionary: downloading,
 * deleting, listing, inspecting, verifying, repairing and moving models, checking or cancelling
 * downloads, managing the storage path, and configuring Ollama. ExecuteAsync runs
 * ValidateParameters, lowercases the action and reads the optional strings, defaulting them to
 * empty. It then hands control to one private Execute method, which calls IModelManagementService
 * and wraps the answer in an anonymous object. A successful dispatch becomes a ToolResult with
 * action and model_name metadata. Validation errors, unknown actions and exceptions all go through
 * CreateErrorResult, which stops the stopwatch ExecuteAsync started. InitializeAsync sets
 * IsAvailable to true and CleanupAsync sets it to false, but ExecuteAsync never reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools
{
    /// <summary>
    /// 模型管理工具
    /// </summary>
    public class ModelManagementTool : ITool
    {
        /// <summary>
        /// Every private Execute method calls into this service. The constructor rejects null, so
        /// it is never null here.
        /// </summary>
        private readonly IModelManagementService _modelService;
        private readonly IWslContainerdLogger _logger;

        /// <summary>
        /// 工具名称
        /// </summary>
        public string Name => "model_management";

        /// <summary>
        /// 工具描述
        /// </summary>
        public string Description => "AI模型管理工具，支持模型下载、删除、列表查询、配置管理等功能。";

        /// <summary>
        /// 工具版本
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// 支持的意图类型
        /// </summary>
        public IntentType[] SupportedIntents => new[] { IntentType.Management, IntentType.Information, IntentType.Command };

        /// <summary>
        /// 工具类别
        /// </summary>
        public ToolCategory Category => ToolCategory.ModelManagement;

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool IsAvailable { get; private set; } = true;

        /// <summary>
        /// 优先级
        /// </summary>
        public int Priority => 2; // 中等优先级

        /// <summary>
        /// 支持的参数列表
        /// </summary>
        public ToolParameter[] SupportedParameters => new[]
        {
            new ToolParameter
            {
                // SupportedParameters and SupportedIntents are expression-bodied, so each read
                // builds a new array. The dispatch in ExecuteAsync and the check in
                // ValidateParameters do not read this list.
                Name = "action",
                Type = typeof(string),
                Description = "操作类型: download, delete, list, info, verify, repair, move, status, cancel",
                IsRequired = true
            },
            new ToolParameter
            {
                Name = "model_name",
                Type = typeof(string),
                Description = "模型名称",
                IsRequired = false
            },
            new ToolParameter
            {
                Name = "new_path",
                Type = typeof(string),
                Description = "新路径（用于move操作）",
                IsRequired = false
            },
            new ToolParameter
            {
                Name = "storage_path",
                Type = typeof(string),
                Description = "存储路径（用于设置默认路径）",
                IsRequired = false
            }
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        public ModelManagementTool(IModelManagementService modelService, IWslContainerdLogger logger)
        {
            // Both dependencies are checked when the object is built, so the Execute methods do
            // not need their own null checks.
            _modelService = modelService ?? throw new ArgumentNullException(nameof(modelService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 执行工具
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
        {
            // The stopwatch starts before validation. A failed result's ExecutionTime therefore
            // covers validation too, because the same stopwatch is passed to CreateErrorResult.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // A null dictionary makes Select throw right here, inside the try. The catch block
                // then reports it as a failed result instead of letting it escape.
                _logger.LogInformation("开始执行模型管理工具，参数: {Parameters}", string.Join(", ", parameters.Select(kvp => $"{kvp.Key}={kvp.Value}")));

                // 验证参数
                var validationResult = ValidateParameters(parameters);
                // If validation fails, the method returns before any service call. All collected
                // messages are joined with "; " into one error string.
                if (!validationResult.IsValid)
                {
                    return CreateErrorResult($"参数验证失败: {string.Join("; ", validationResult.ErrorMessages)}", stopwatch);
                }

                // 获取参数
                var action = parameters["action"].ToString()!.ToLower();
                // GetValueOrDefault only covers a missing key. A key that is present but holds
                // null gives null, which the ?. and ?? turn into "". For example, {"model_name":
                // null} becomes "".
                var modelName = parameters.GetValueOrDefault("model_name", "")?.ToString() ?? "";
                var newPath = parameters.GetValueOrDefault("new_path", "")?.ToString() ?? "";
                var storagePath = parameters.GetValueOrDefault("storage_path", "")?.ToString() ?? "";

                // 执行相应操作
                object result;
                // The cases match the validActions list in ValidateParameters, and both lowercase
                // the action. Any value that reaches default has already been rejected by
                // validation, so default is a second check. Only download and repair pass the
                // cancellation token on to the service.
                switch (action)
                {
                    case "download":
                        result = await ExecuteDownloadAsync(modelName, cancellationToken);
                        break;
                    case "delete":
                        result = await ExecuteDeleteAsync(modelName);
                        break;
                    case "list":
                        result = await ExecuteListAsync();
                        break;
                    case "info":
                        result = await ExecuteInfoAsync(modelName);
                        break;
                    case "verify":
                        result = await ExecuteVerifyAsync(modelName);
                        break;
                    case "repair":
                        result = await ExecuteRepairAsync(modelName, cancellationToken);
                        break;
                    case "move":
                        result = await ExecuteMoveAsync(modelName, newPath);
                        break;
                    case "status":
                        result = await ExecuteStatusAsync(modelName);
                        break;
                    case "cancel":
                        result = await ExecuteCancelAsync(modelName);
                        break;
                    case "set_storage_path":
                        result = await ExecuteSetStoragePathAsync(storagePath);
                        break;
                    case "get_storage_path":
                        result = await ExecuteGetStoragePathAsync();
                        break;
                    case "configure_ollama":
                        result = await ExecuteConfigureOllamaAsync();
                        break;
                    default:
                        return CreateErrorResult($"不支持的操作类型: {action}", stopwatch);
                }

                // The stopwatch is stopped here only on the success path. Failure paths stop it
                // inside CreateErrorResult.
                stopwatch.Stop();

                _logger.LogInformation("模型管理工具执行完成，耗时: {Elapsed}ms", stopwatch.ElapsedMilliseconds);

                // Success here means dispatch finished without an exception. An operation result
                // that reports failure (for example a delete that returned false) still arrives as
                // Success = true, with the failure carried in Data.success.
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Data = result,
                    ExecutionTime = stopwatch.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        { "action", action },
                        { "model_name", modelName ?? "" }
                    }
                };
            }
            catch (Exception ex)
            {
                // This catch turns any service exception into a failed ToolResult instead of
                // rethrowing it. That includes an OperationCanceledException from a cancelled
                // download or repair.
                _logger.LogError(ex, "模型管理工具执行失败");
                return CreateErrorResult($"执行失败: {ex.Message}", stopwatch);
            }
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        {
            // Errors are collected rather than returned at the first one. For example, {"action":
            // "move"} produces two messages, one for model_name and one for new_path.
            var errorMessages = new List<string>();

            // 检查必需参数
            if (!parameters.ContainsKey("action") || string.IsNullOrWhiteSpace(parameters["action"]?.ToString()))
            {
                // A missing key, a null value and a whitespace-only string all count as absent.
                errorMessages.Add("action参数是必需的。");
            }

            // 验证action值
            if (parameters.TryGetValue("action", out var actionValue) && actionValue != null)
            {
                // Lowercasing makes the match case-insensitive, so "DOWNLOAD" is accepted. An
                // empty action fails both this check and the required-action check, which gives
                // two messages.
                var action = actionValue.ToString()?.ToLower();
                // This list must stay in step with the switch in ExecuteAsync. An action added to
                // one but not the other is either rejected here or sent to the switch's default.
                var validActions = new[] { "download", "delete", "list", "info", "verify", "repair", "move", "status", "cancel", "set_storage_path", "get_storage_path", "configure_ollama" };
                if (!validActions.Contains(action))
                {
                    errorMessages.Add($"action参数必须是以下之一: {string.Join(", ", validActions)}");
                }
            }

            // 根据具体操作验证特定参数
            var requiresModelName = new[] { "download", "delete", "info", "verify", "repair", "move", "status", "cancel" };
            // Eight of the twelve actions need a model name. list, set_storage_path,
            // get_storage_path and configure_ollama run without one.
            if (parameters.TryGetValue("action", out var actionVal) && actionVal != null)
            {
                var action = actionVal.ToString()?.ToLower();
                if (requiresModelName.Contains(action))
                {
                    // Same emptiness rule as for action. The message names the lowercased action,
                    // so "Delete" is reported as 'delete'.
                    if (!parameters.ContainsKey("model_name") || string.IsNullOrWhiteSpace(parameters["model_name"]?.ToString()))
                    {
                        errorMessages.Add($"操作 '{action}' 需要提供 model_name 参数。");
                    }
                }
            }

            if (parameters.TryGetValue("action", out var actionV) && actionV != null)
            {
                // move is the only action that also needs new_path. It is validated here on top of
                // the model_name check above.
                if (actionV.ToString()?.ToLower() == "move")
                {
                    if (!parameters.ContainsKey("new_path") || string.IsNullOrWhiteSpace(parameters["new_path"]?.ToString()))
                    {
                        errorMessages.Add("move操作需要提供 new_path 参数。");
                    }
                }
            }

            if (parameters.TryGetValue("action", out var actionVa) && actionVa != null)
            {
                // set_storage_path needs a non-blank storage_path. Its handler can therefore
                // assume a non-empty string.
                if (actionVa.ToString()?.ToLower() == "set_storage_path")
                {
                    if (!parameters.ContainsKey("storage_path") || string.IsNullOrWhiteSpace(parameters["storage_path"]?.ToString()))
                    {
                        errorMessages.Add("set_storage_path操作需要提供 storage_path 参数。");
                    }
                }
            }

            // IsValid is true only when no error message was added. The incoming dictionary is
            // passed back as ValidatedParameters without being changed.
            return new ToolValidationResult
            {
                IsValid = errorMessages.Count == 0,
                ErrorMessages = errorMessages.ToArray(),
                ValidatedParameters = parameters
            };
        }

        /// <summary>
        /// 获取帮助信息
        /// </summary>
        public ToolHelpInfo GetHelpInfo()
        {
            // Help content is fixed data built on every call. The examples include the three
            // storage and Ollama actions, which the SupportedParameters description does not list.
            return new ToolHelpInfo
            {
                Name = Name,
                Description = Description,
                Examples = new[]
                {
                    "下载模型: {\"action\": \"download\", \"model_name\": \"llama3.1\"}",
                    "删除模型: {\"action\": \"delete\", \"model_name\": \"llama3.1\"}",
                    "列出模型: {\"action\": \"list\"}",
                    "获取模型信息: {\"action\": \"info\", \"model_name\": \"llama3.1\"}",
                    "验证模型: {\"action\": \"verify\", \"model_name\": \"llama3.1\"}",
                    "修复模型: {\"action\": \"repair\", \"model_name\": \"llama3.1\"}",
                    "移动模型: {\"action\": \"move\", \"model_name\": \"llama3.1\", \"new_path\": \"/new/path\"}",
                    "获取下载状态: {\"action\": \"status\", \"model_name\": \"llama3.1\"}",
                    "取消下载: {\"action\": \"cancel\", \"model_name\": \"llama3.1\"}",
                    "设置存储路径: {\"action\": \"set_storage_path\", \"storage_path\": \"/new/storage/path\"}",
                    "获取存储路径: {\"action\": \"get_storage_path\"}",
                    "配置Ollama: {\"action\": \"configure_ollama\"}"
                },
                ParameterDescriptions = new Dictionary<string, string>
                {
                    ["action"] = "操作类型 (必需)",
                    ["model_name"] = "模型名称 (download/delete/info/verify/repair/move/status/cancel操作需要)",
                    ["new_path"] = "新路径 (move操作需要)",
                    ["storage_path"] = "存储路径 (set_storage_path操作需要)"
                },
                Notes = new[]
                {
                    "download操作支持进度回调，可通过智能路由系统获取实时进度",
                    "delete操作会永久删除模型文件，请谨慎使用",
                    "list操作返回所有已安装的模型信息",
                    "verify操作检查模型文件完整性",
                    "repair操作会重新下载损坏的模型",
                    "move操作将模型移动到新路径",
                    "status操作获取模型下载状态",
                    "cancel操作取消正在进行的下载",
                    "存储路径操作影响所有模型的默认存储位置"
                },
                RelatedTools = new[] { "ollama_inference", "ollama_service" }
            };
        }

        /// <summary>
        /// 初始化工具
        /// </summary>
        public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Only the logger calls can throw here. When they do, the tool is marked unavailable
            // and false is returned. Both paths return an already completed task.
            try
            {
                _logger.LogInformation("初始化模型管理工具");
                
                IsAvailable = true;
                
                _logger.LogInformation("模型管理工具初始化完成");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "模型管理工具初始化失败");
                IsAvailable = false;
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// 清理工具
        /// </summary>
        public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
        {
            // Cleanup only sets IsAvailable to false and logs. It releases nothing, and it does
            // not stop later ExecuteAsync calls because that method never checks availability.
            try
            {
                _logger.LogInformation("清理模型管理工具");
                
                // 模型管理工具通常不需要特殊清理
                IsAvailable = false;
                
                _logger.LogInformation("模型管理工具清理完成");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "模型管理工具清理失败");
                return Task.FromResult(false);
            }
        }

        #region 私有方法

        /// <summary>
        /// 执行下载模型操作
        /// </summary>
        private async Task<object> ExecuteDownloadAsync(string modelName, CancellationToken cancellationToken)
        {
            // modelName is non-empty because validation requires model_name for download.
            _logger.LogInformation("开始下载模型: {ModelName}", modelName);
            
            // 创建进度回调
            var progressInfo = new List<string>();
            // Progress<T> runs its handler through the SynchronizationContext captured at
            // construction, or on the thread pool when there is none. Entries are therefore
            // appended asynchronously with respect to the service call.
            var progress = new Progress<WslContainerd.Ollama.DownloadProgressInfo>(info =>
            {
                // F1 formats the percentage to one decimal place. For example, ProgressPercentage
                // 42.35 with 420/1000 bytes gives "42.4% (420/1000 bytes)".
                var progressMessage = $"下载进度: {info.ProgressPercentage:F1}% ({info.CompletedSize}/{info.TotalSize} bytes)";
                progressInfo.Add(progressMessage);
                _logger.LogDebug("模型下载进度: {Progress}", progressMessage);
            });

            // The service returns a boolean. It becomes both success and the choice between the
            // success and failure messages below.
            var result = await _modelService.DownloadModelAsync(modelName, progress, cancellationToken);
            
            // These snake_case anonymous properties become ToolResult.Data. The collected progress
            // strings are returned with the final status.
            return new
            {
                success = result,
                model_name = modelName,
                action = "download",
                progress_info = progressInfo,
                message = result ? $"模型 {modelName} 下载成功" : $"模型 {modelName} 下载失败"
            };
        }

        /// <summary>
        /// 执行删除模型操作
        /// </summary>
        private async Task<object> ExecuteDeleteAsync(string modelName)
        {
            _logger.LogInformation("开始删除模型: {ModelName}", modelName);
            
            // Delete gets no cancellation token, so a cancelled request cannot interrupt it.
            var result = await _modelService.DeleteModelAsync(modelName);
            
            return new
            {
                success = result,
                model_name = modelName,
                action = "delete",
                message = result ? $"模型 {modelName} 删除成功" : $"模型 {modelName} 删除失败"
            };
        }

        /// <summary>
        /// 执行列表查询操作
        /// </summary>
        private async Task<object> ExecuteListAsync()
        {
            _logger.LogInformation("获取已安装模型列表");
            
            // models must expose Count, which is used twice below. An empty collection gives count
            // 0 and "找到 0 个" with success still true.
            var models = await _modelService.GetInstalledModelsAsync();
            
            // Each model is projected to the same field set as the info action, minus the
            // integrity fields. formatted_size comes from GetFormattedFileSize on the model.
            return new
            {
                success = true,
                action = "list",
                models = models.Select(m => new
                {
                    name = m.Name,
                    ollama_name = m.OllamaName,
                    description = m.Description,
                    version = m.Version,
                    author = m.Author,
                    license = m.License,
                    size_category = m.SizeCategory,
                    file_size = m.FileSize,
                    formatted_size = m.GetFormattedFileSize(),
                    storage_path = m.StoragePath,
                    is_installed = m.IsInstalled,
                    downloaded_at = m.DownloadedAt,
                    tags = m.Tags,
                    is_recommended = m.IsRecommended,
                    is_default = m.IsDefault
                }).ToArray(),
                count = models.Count,
                message = $"找到 {models.Count} 个已安装的模型"
            };
        }

        /// <summary>
        /// 执行模型信息查询操作
        /// </summary>
        private async Task<object> ExecuteInfoAsync(string modelName)
        {
            _logger.LogInformation("获取模型信息: {ModelName}", modelName);
            
            var model = await _modelService.GetModelAsync(modelName);
            
            // An unknown model is not an exception. It gives success = false inside Data, while
            // the outer ToolResult remains successful.
            if (model == null)
            {
                return new
                {
                    success = false,
                    model_name = modelName,
                    action = "info",
                    message = $"模型 {modelName} 不存在"
                };
            }

            // Unlike the list projection, this adds integrity_status and last_verified_at.
            return new
            {
                success = true,
                model_name = modelName,
                action = "info",
                model_info = new
                {
                    name = model.Name,
                    ollama_name = model.OllamaName,
                    description = model.Description,
                    version = model.Version,
                    author = model.Author,
                    license = model.License,
                    size_category = model.SizeCategory,
                    file_size = model.FileSize,
                    formatted_size = model.GetFormattedFileSize(),
                    storage_path = model.StoragePath,
                    is_installed = model.IsInstalled,
                    downloaded_at = model.DownloadedAt,
                    tags = model.Tags,
                    is_recommended = model.IsRecommended,
                    is_default = model.IsDefault,
                    integrity_status = model.IntegrityStatus,
                    last_verified_at = model.LastVerifiedAt
                },
                message = $"模型 {modelName} 信息获取成功"
            };
        }

        /// <summary>
        /// 执行验证模型操作
        /// </summary>
        private async Task<object> ExecuteVerifyAsync(string modelName)
        {
            _logger.LogInformation("验证模型完整性: {ModelName}", modelName);
            
            // A false from the service is reported as a verification failure. No detail beyond the
            // boolean is passed on.
            var result = await _modelService.VerifyModelIntegrityAsync(modelName);
            
            return new
            {
                success = result,
                model_name = modelName,
                action = "verify",
                message = result ? $"模型 {modelName} 验证通过" : $"模型 {modelName} 验证失败"
            };
        }

        /// <summary>
        /// 执行修复模型操作
        /// </summary>
        private async Task<object> ExecuteRepairAsync(string modelName, CancellationToken cancellationToken)
        {
            _logger.LogInformation("修复模型: {ModelName}", modelName);
            
            // 创建进度回调
            var progressInfo = new List<string>();
            // The same progress pattern as download, with a different message prefix and log text.
            // The list is local, so entries from separate calls never mix.
            var progress = new Progress<WslContainerd.Ollama.DownloadProgressInfo>(info =>
            {
                var progressMessage = $"修复进度: {info.ProgressPercentage:F1}% ({info.CompletedSize}/{info.TotalSize} bytes)";
                progressInfo.Add(progressMessage);
                _logger.LogDebug("模型修复进度: {Progress}", progressMessage);
            });

            var result = await _modelService.RepairModelAsync(modelName, progress, cancellationToken);
            
            return new
            {
                success = result,
                model_name = modelName,
                action = "repair",
                progress_info = progressInfo,
                message = result ? $"模型 {modelName} 修复成功" : $"模型 {modelName} 修复失败"
            };
        }

        /// <summary>
        /// 执行移动模型操作
        /// </summary>
        private async Task<object> ExecuteMoveAsync(string modelName, string newPath)
        {
            _logger.LogInformation("移动模型: {ModelName} 到 {NewPath}", modelName, newPath);
            
            // newPath is non-empty because validation requires new_path for move.
            var result = await _modelService.MoveModelAsync(modelName, newPath);
            
            return new
            {
                success = result,
                model_name = modelName,
                new_path = newPath,
                action = "move",
                message = result ? $"模型 {modelName} 移动成功" : $"模型 {modelName} 移动失败"
            };
        }

        /// <summary>
        /// 执行状态查询操作
        /// </summary>
        private async Task<object> ExecuteStatusAsync(string modelName)
        {
            _logger.LogInformation("获取模型下载状态: {ModelName}", modelName);
            
            // success is fixed to true here. The download state, byte counts, speed, timing and
            // any error message are copied from the status object into status_info.
            var status = await _modelService.GetDownloadStatusAsync(modelName);
            
            return new
            {
                success = true,
                model_name = modelName,
                action = "status",
                status_info = new
                {
                    model_name = status.ModelName,
                    state = status.State,
                    progress = status.Progress,
                    downloaded_bytes = status.DownloadedBytes,
                    total_bytes = status.TotalBytes,
                    download_speed = status.DownloadSpeed,
                    start_time = status.StartTime,
                    estimated_completion_time = status.EstimatedCompletionTime,
                    error_message = status.ErrorMessage
                },
                message = $"模型 {modelName} 状态获取成功"
            };
        }

        /// <summary>
        /// 执行取消下载操作
        /// </summary>
        private async Task<object> ExecuteCancelAsync(string modelName)
        {
            _logger.LogInformation("取消模型下载: {ModelName}", modelName);
            
            // A false result from the service only changes the message and success flag. It does
            // not throw.
            var result = await _modelService.CancelDownloadAsync(modelName);
            
            return new
            {
                success = result,
                model_name = modelName,
                action = "cancel",
                message = result ? $"模型 {modelName} 下载已取消" : $"模型 {modelName} 下载取消失败"
            };
        }

        /// <summary>
        /// 执行设置存储路径操作
        /// </summary>
        private async Task<object> ExecuteSetStoragePathAsync(string storagePath)
        {
            _logger.LogInformation("设置默认存储路径: {StoragePath}", storagePath);
            
            // storagePath was checked as non-blank during validation. The second argument is
            // passed as the literal true.
            var result = await _modelService.SetDefaultStoragePathAsync(storagePath, true);
            
            return new
            {
                success = result,
                storage_path = storagePath,
                action = "set_storage_path",
                message = result ? $"存储路径设置成功: {storagePath}" : $"存储路径设置失败: {storagePath}"
            };
        }

        /// <summary>
        /// 执行获取存储路径操作
        /// </summary>
        private async Task<object> ExecuteGetStoragePathAsync()
        {
            _logger.LogInformation("获取默认存储路径");
            
            // The returned path is placed directly into both storage_path and the message text.
            var storagePath = await _modelService.GetDefaultStoragePathAsync();
            
            return new
            {
                success = true,
                storage_path = storagePath,
                action = "get_storage_path",
                message = $"当前存储路径: {storagePath}"
            };
        }

        /// <summary>
        /// 执行配置Ollama操作
        /// </summary>
        private async Task<object> ExecuteConfigureOllamaAsync()
        {
            _logger.LogInformation("配置Ollama使用当前存储路径");
            
            // Takes no parameters. It calls the service's ConfigureOllamaStoragePathAsync and
            // turns the boolean it returns into the success flag and message.
            var result = await _modelService.ConfigureOllamaStoragePathAsync();
            
            return new
            {
                success = result,
                action = "configure_ollama",
                message = result ? "Ollama配置成功" : "Ollama配置失败"
            };
        }

        /// <summary>
        /// 创建错误结果
        /// </summary>
        private ToolResult CreateErrorResult(string errorMessage, Stopwatch stopwatch)
        {
            // This stops the stopwatch that ExecuteAsync started, so ExecutionTime covers the time
            // from the start of ExecuteAsync up to the failure. Data and Metadata are left unset
            // on error results.
            stopwatch.Stop();
            
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = errorMessage,
                ExecutionTime = stopwatch.Elapsed
            };
        }

        #endregion
    }
}
