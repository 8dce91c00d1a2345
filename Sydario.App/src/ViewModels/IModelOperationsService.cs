/*
 * Performs model operations by name: download, delete, validate, search, recommend and check for
 * updates. Search, recommend and update check return lists of model names. Progress goes to plain
 * Action callbacks that carry no synchronization context, so any UI update inside a callback must
 * dispatch itself if the implementation invokes it off the UI thread.
 */
using WslContainerd.Ollama;

namespace Sydario.App.ViewModels;

/// <summary>模型操作服务接口（下载、删除、验证、搜索、推荐与更新检查）。</summary>
public interface IModelOperationsService
{
    Task<bool> DownloadModelAsync(string modelName, Action<DownloadProgressInfo>? progressCallback = null);

    Task<bool> DeleteModelAsync(string modelName);

    Task<bool> ValidateModelsAsync(List<string> modelNames, Action<string>? progressCallback = null);

    Task<List<string>> SearchModelsAsync(string searchText, Action<string>? progressCallback = null);

    Task<List<string>> GetRecommendedModelsAsync(Action<string>? progressCallback = null);

    Task<List<string>> CheckModelUpdatesAsync(Action<string>? progressCallback = null);
}
