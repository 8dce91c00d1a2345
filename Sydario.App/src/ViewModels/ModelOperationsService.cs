/*
 * Wraps the model service's download, delete and downloaded-list calls with logging and progress
 * messages. Every exception is turned into a false or empty result instead of propagating.
 * Download progress is reported as structured progress objects, while the other operations send
 * plain strings through an optional callback. Validation compares the requested names with a
 * single fetched list of downloaded models. Search, recommendation and update checks do not call
 * the model service; each waits briefly and returns a list built locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WslContainerd.Ollama;

namespace Sydario.App.ViewModels
{
    /// <summary>
    /// 模型操作服务实现
    /// </summary>
    public class ModelOperationsService : IModelOperationsService
    {
        private readonly IOllamaService _ollamaService;
        private readonly IDebugLogger _logger;

        public ModelOperationsService(
            IOllamaService ollamaService,
            IDebugLogger logger)
        {
            _ollamaService = ollamaService;
            _logger = logger;
        }

        /// <summary>
        /// 下载模型
        /// </summary>
        public async Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null)
        {
            // The same callback is passed to the model service. A caller therefore gets this
            // method's start report first, then whatever the service reports, then one completed
            // or failed report from this method.
            try
            {
                _logger.AddLog($"开始下载模型: {modelName}");
                
                // 发送开始下载的进度信息
                progressCallback?.Invoke(DownloadProgressInfo.CreateStart(modelName));
                
                // 使用带进度回调的下载方法
                var success = await _ollamaService.DownloadModelAsync(modelName, progressCallback);
                
                if (success)
                {
                    _logger.AddSuccess($"模型 {modelName} 下载完成");
                    
                    // 发送下载完成的进度信息
                    progressCallback?.Invoke(DownloadProgressInfo.CreateCompleted(modelName));
                }
                else
                {
                    // The failed report here carries a fixed reason, while the exception path
                    // below uses the exception message.
                    _logger.AddError($"模型 {modelName} 下载失败", null);
                    
                    // 发送下载失败的进度信息
                    progressCallback?.Invoke(DownloadProgressInfo.CreateFailed(modelName, "下载失败"));
                }
                
                return success;
            }
            catch (Exception ex)
            {
                // The caller gets false and a failed progress report carrying the exception
                // message, not the exception itself.
                _logger.AddError($"下载模型 {modelName} 时发生异常", ex);
                
                // 发送下载失败的进度信息
                progressCallback?.Invoke(DownloadProgressInfo.CreateFailed(modelName, ex.Message));
                
                return false;
            }
        }

        /// <summary>
        /// 删除模型
        /// </summary>
        public async Task<bool> DeleteModelAsync(string modelName)
        {
            // Adds only logging: the service's boolean is returned unchanged, and an exception
            // becomes false.
            try
            {
                _logger.AddLog($"开始删除模型: {modelName}");
                
                var success = await _ollamaService.DeleteModelAsync(modelName);
                
                if (success)
                {
                    _logger.AddSuccess($"模型 {modelName} 删除完成");
                }
                else
                {
                    _logger.AddError($"模型 {modelName} 删除失败", null);
                }
                
                return success;
            }
            catch (Exception ex)
            {
                _logger.AddError($"删除模型 {modelName} 时发生异常", ex);
                return false;
            }
        }

        /// <summary>
        /// 批量验证模型
        /// </summary>
        public async Task<bool> ValidateModelsAsync(List<string> modelNames, Action<string>? progressCallback = null)
        {
            // A null name list fails at the first Count read, and the catch reports it as false.
            try
            {
                _logger.AddLog($"开始验证 {modelNames.Count} 个模型");
                progressCallback?.Invoke($"开始验证 {modelNames.Count} 个模型");

                // The downloaded list is fetched once before the loop, so every name is checked
                // against the same snapshot.
                var downloadedModels = await _ollamaService.GetDownloadedModelsAsync();
                var validModels = new List<string>();
                var invalidModels = new List<string>();

                foreach (var modelName in modelNames)
                {
                    progressCallback?.Invoke($"验证模型: {modelName}");
                    
                    // A name counts as valid only if some downloaded model has exactly that name.
                    var isValid = downloadedModels.Any(m => m.Name == modelName);
                    if (isValid)
                    {
                        validModels.Add(modelName);
                        _logger.AddSuccess($"模型 {modelName} 验证通过");
                    }
                    else
                    {
                        invalidModels.Add(modelName);
                        _logger.AddWarning($"模型 {modelName} 未下载");
                    }
                }

                // Example: for ["gemma2b", "llama2"] with only "llama2" downloaded, each list
                // holds one name. The summary then reads "1 个模型验证通过，1 个模型未下载" and the method
                // returns false. An empty input list has no invalid names and returns true.
                var allValid = invalidModels.Count == 0;
                var summary = allValid 
                    ? $"所有 {modelNames.Count} 个模型验证通过"
                    : $"{validModels.Count} 个模型验证通过，{invalidModels.Count} 个模型未下载";
                
                _logger.AddLog(summary);
                progressCallback?.Invoke(summary);

                return allValid;
            }
            catch (Exception ex)
            {
                _logger.AddError("验证模型时发生异常", ex);
                progressCallback?.Invoke($"验证模型时发生异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 搜索模型
        /// </summary>
        public async Task<List<string>> SearchModelsAsync(string searchText, Action<string>? progressCallback = null)
        {
            try
            {
                _logger.AddLog($"搜索模型: {searchText}");
                progressCallback?.Invoke($"搜索模型: {searchText}");

                await Task.Delay(100); // 模拟搜索延迟

                var results = new List<string>();
                
                _logger.AddLog($"搜索完成，找到 {results.Count} 个结果");
                progressCallback?.Invoke($"搜索完成，找到 {results.Count} 个结果");

                return results;
            }
            catch (Exception ex)
            {
                _logger.AddError("搜索模型时发生异常", ex);
                progressCallback?.Invoke($"搜索模型时发生异常: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// 获取推荐模型
        /// </summary>
        public async Task<List<string>> GetRecommendedModelsAsync(Action<string>? progressCallback = null)
        {
            try
            {
                _logger.AddLog("获取推荐模型");
                progressCallback?.Invoke("获取推荐模型");

                await Task.Delay(100); // 模拟获取延迟

                // The names come from a fixed list of three entries, so every call returns the
                // same names in the same order, in a new list each time.
                var recommendedModels = new List<string>
                {
                    "llama2",
                    "gemma2b",
                    "mistral"
                };

                _logger.AddLog($"获取到 {recommendedModels.Count} 个推荐模型");
                progressCallback?.Invoke($"获取到 {recommendedModels.Count} 个推荐模型");

                return recommendedModels;
            }
            catch (Exception ex)
            {
                _logger.AddError("获取推荐模型时发生异常", ex);
                progressCallback?.Invoke($"获取推荐模型时发生异常: {ex.Message}");
                // Each failure path returns a new empty list, so callers can join or count the
                // result without a null check.
                return new List<string>();
            }
        }

        /// <summary>
        /// 检查模型更新
        /// </summary>
        public async Task<List<string>> CheckModelUpdatesAsync(Action<string>? progressCallback = null)
        {
            try
            {
                _logger.AddLog("检查模型更新");
                progressCallback?.Invoke("检查模型更新");

                await Task.Delay(100); // 模拟检查延迟

                var updates = new List<string>();

                _logger.AddLog($"检查完成，发现 {updates.Count} 个更新");
                progressCallback?.Invoke($"检查完成，发现 {updates.Count} 个更新");

                return updates;
            }
            catch (Exception ex)
            {
                _logger.AddError("检查模型更新时发生异常", ex);
                progressCallback?.Invoke($"检查模型更新时发生异常: {ex.Message}");
                return new List<string>();
            }
        }
    }
}
