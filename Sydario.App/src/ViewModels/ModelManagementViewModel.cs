/*
 * Keeps two fixed model catalogs, one for routing models and one for functional models, and
 * updates each entry's downloaded flag, status text and size from the list of downloaded models
 * that the model service returns. The constructor seeds the catalogs and builds the commands, but
 * it fetches no status. Callers must run InitializeAsync or RefreshModelsAsync after construction
 * to get real status. Download, delete, search, validation, recommendation and update checks are
 * passed to the model-operations service, and their results and progress messages go only to the
 * debug logger. Setters for search text, loading state and selection go through SetProperty so
 * bindings see each change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using WslContainerd.Ollama;
using Sydario.App.Models;

namespace Sydario.App.ViewModels
{
    /// <summary>
    /// 模型管理视图模型
    /// </summary>
    public class ModelManagementViewModel : IModelManagementViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to read the downloaded-model list during a refresh; downloads and deletes go
        /// through the operations service.
        /// </summary>
        private readonly IOllamaService _ollamaService;
        private readonly IModelOperationsService _modelOperationsService;
        private readonly IDebugLogger _logger;
        private bool _isLoading;
        private ModelInfo? _selectedModel;
        private string _searchText = "";

        public ModelManagementViewModel(
            IOllamaService ollamaService,
            IModelOperationsService modelOperationsService,
            IDebugLogger logger)
        {
            _ollamaService = ollamaService;
            _modelOperationsService = modelOperationsService;
            _logger = logger;

            // Both collection objects are created once here and are never replaced, because the
            // properties have no setter, so bound views can keep them. A refresh changes the items
            // in place.
            RoutingModels = new ObservableCollection<ModelInfo>();
            FunctionalModels = new ObservableCollection<ModelInfo>();
            
            // Both steps must finish inside the constructor, because the command properties start
            // as null and the catalogs start empty.
            InitializeCommands();
            InitializeModels();
        }

        /// <summary>
        /// 路由模型集合
        /// </summary>
        public ObservableCollection<ModelInfo> RoutingModels { get; }

        /// <summary>
        /// 功能模型集合
        /// </summary>
        public ObservableCollection<ModelInfo> FunctionalModels { get; }

        /// <summary>
        /// 搜索文本
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        /// <summary>
        /// 是否正在加载
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// 选中的模型
        /// </summary>
        public ModelInfo? SelectedModel
        {
            get => _selectedModel;
            set => SetProperty(ref _selectedModel, value);
        }

        /// <summary>
        /// 刷新命令
        /// </summary>
        public ICommand RefreshModelsCommand { get; private set; } = null!;

        /// <summary>
        /// 下载命令
        /// </summary>
        public ICommand DownloadModelCommand { get; private set; } = null!;

        /// <summary>
        /// 删除命令
        /// </summary>
        public ICommand DeleteModelCommand { get; private set; } = null!;

        /// <summary>
        /// 搜索命令
        /// </summary>
        public ICommand SearchModelsCommand { get; private set; } = null!;

        /// <summary>
        /// 获取推荐命令
        /// </summary>
        public ICommand GetRecommendedCommand { get; private set; } = null!;

        /// <summary>
        /// 验证命令
        /// </summary>
        public ICommand ValidateModelsCommand { get; private set; } = null!;

        /// <summary>
        /// 检查更新命令
        /// </summary>
        public ICommand CheckUpdatesCommand { get; private set; } = null!;

        /// <summary>
        /// 属性变更事件
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 初始化视图模型
        /// </summary>
        public async Task InitializeAsync()
        {
            _logger.AddLog("初始化模型管理ViewModel");
            await RefreshModelsAsync();
        }

        /// <summary>
        /// 刷新模型状态
        /// </summary>
        public async Task RefreshModelsAsync()
        {
            // An exception from fetching or updating is logged and swallowed, so callers never see
            // the failure. Entries not yet updated keep their previous status, and the finally
            // block always clears IsLoading.
            try
            {
                IsLoading = true;
                _logger.AddLog("开始刷新模型状态");

                var downloadedModels = await _ollamaService.GetDownloadedModelsAsync();
                
                // Both catalogs are checked against the same fetched list, so one refresh makes a
                // single call to the service.
                UpdateRoutingModels(downloadedModels);
                UpdateFunctionalModels(downloadedModels);
                
                _logger.AddLog("模型状态刷新完成");
            }
            catch (Exception ex)
            {
                _logger.AddError("刷新模型状态时发生异常", ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// 下载模型
        /// </summary>
        public async Task<bool> DownloadModelAsync(string modelName)
        {
            // Each progress report is reduced to its status message and written to the log. The
            // boolean result is passed through unchanged, and this method does not refresh the
            // catalogs.
            return await _modelOperationsService.DownloadModelAsync(modelName, progressInfo =>
            {
                _logger.AddLog(progressInfo.StatusMessage);
            });
        }

        /// <summary>
        /// 删除模型
        /// </summary>
        public async Task<bool> DeleteModelAsync(string modelName)
        {
            // The catalogs are refreshed only after a successful delete; after a failure the
            // entries keep their last known status.
            var success = await _modelOperationsService.DeleteModelAsync(modelName);
            if (success)
            {
                await RefreshModelsAsync();
            }
            return success;
        }

        /// <summary>
        /// 搜索模型
        /// </summary>
        public async Task SearchModelsAsync(string searchText)
        {
            var results = await _modelOperationsService.SearchModelsAsync(searchText, message =>
            {
                _logger.AddLog(message);
            });
            // The result strings are joined with ", " into a single log line; an empty result logs
            // only the prefix.
            _logger.AddLog($"搜索结果: {string.Join(", ", results)}");
        }

        /// <summary>
        /// 验证模型
        /// </summary>
        public async Task ValidateModelsAsync(List<string> modelNames)
        {
            // The boolean returned by validation is discarded, so the outcome shows only in the
            // logged messages.
            await _modelOperationsService.ValidateModelsAsync(modelNames, message =>
            {
                _logger.AddLog(message);
            });
        }

        /// <summary>
        /// 初始化命令
        /// </summary>
        private void InitializeCommands()
        {
            RefreshModelsCommand = new RelayCommand(async () => await RefreshModelsAsync());
            
            DownloadModelCommand = new RelayCommand(async () =>
            {
                // When nothing is selected the command does nothing. The name is read from the
                // selection when the command runs, not when it was created.
                if (SelectedModel != null)
                {
                    // The refresh runs after the download whatever the download returned, so a
                    // failed download still re-reads the status.
                    await DownloadModelAsync(SelectedModel.Name);
                    await RefreshModelsAsync();
                }
            });
            
            DeleteModelCommand = new RelayCommand(async () =>
            {
                if (SelectedModel != null)
                {
                    // No extra refresh is done here, because DeleteModelAsync already refreshes
                    // after a successful delete.
                    await DeleteModelAsync(SelectedModel.Name);
                }
            });
            
            SearchModelsCommand = new RelayCommand(async () => await SearchModelsAsync(SearchText));
            
            GetRecommendedCommand = new RelayCommand(async () =>
            {
                var recommendedModels = await _modelOperationsService.GetRecommendedModelsAsync(message =>
                {
                    _logger.AddLog(message);
                });
                _logger.AddLog($"推荐模型: {string.Join(", ", recommendedModels)}");
            });
            
            ValidateModelsCommand = new RelayCommand(async () =>
            {
                // Routing names come first, then functional names. Duplicates across the two
                // catalogs are not removed, so a name present in both would be validated twice.
                var allModels = RoutingModels.Concat(FunctionalModels).Select(m => m.Name).ToList();
                await ValidateModelsAsync(allModels);
            });
            
            CheckUpdatesCommand = new RelayCommand(async () =>
            {
                var updates = await _modelOperationsService.CheckModelUpdatesAsync(message =>
                {
                    _logger.AddLog(message);
                });
                _logger.AddLog($"发现更新: {string.Join(", ", updates)}");
            });
        }

        /// <summary>
        /// 初始化模型
        /// </summary>
        private void InitializeModels()
        {
            // 添加默认路由模型
            RoutingModels.Add(new ModelInfo
            {
                Name = "gemma2b",
                DisplayName = "Gemma 2B",
                Description = "Google 的轻量级语言模型，适合智能路由决策",
                Category = ModelCategory.Routing,
                Size = "1.5GB"
            });

            // 添加默认功能模型
            FunctionalModels.Add(new ModelInfo
            {
                Name = "llama2",
                DisplayName = "Llama 2",
                Description = "Meta 的大型语言模型，适合复杂任务处理",
                Category = ModelCategory.Functional,
                Size = "7GB"
            });
        }

        /// <summary>
        /// 更新路由模型状态
        /// </summary>
        private void UpdateRoutingModels(List<OllamaModel> downloadedModels)
        {
            // Each entry is matched by exact, case-sensitive name equality against the first
            // matching downloaded model. Example: if the fetched list holds only "llama2", the
            // "gemma2b" entry gets IsDownloaded false and status "未下载", and it keeps its seeded
            // size "1.5GB".
            foreach (var model in RoutingModels)
            {
                var downloadedModel = downloadedModels.FirstOrDefault(m => m.Name == model.Name);
                model.IsDownloaded = downloadedModel != null;
                model.Status = model.IsDownloaded ? "已下载" : "未下载";
                // A reported size replaces the current value only when the model was found and the
                // service gave a non-null size; otherwise the previous size stays.
                model.Size = downloadedModel?.Size ?? model.Size;
            }
        }

        /// <summary>
        /// 更新功能模型状态
        /// </summary>
        private void UpdateFunctionalModels(List<OllamaModel> downloadedModels)
        {
            // Applies the same rules as UpdateRoutingModels to the functional catalog. Example: a
            // downloaded "llama2" entry takes its reported size in place of the seeded "7GB".
            foreach (var model in FunctionalModels)
            {
                var downloadedModel = downloadedModels.FirstOrDefault(m => m.Name == model.Name);
                model.IsDownloaded = downloadedModel != null;
                model.Status = model.IsDownloaded ? "已下载" : "未下载";
                model.Size = downloadedModel?.Size ?? model.Size;
            }
        }

        /// <summary>
        /// 属性变更通知
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // The null-conditional invoke makes raising the event a no-op when no handler is
            // attached.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 设置属性值并触发变更通知
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // Equal values return early, so assigning the current value raises no event. Example:
            // setting IsLoading to false while it is already false returns false and notifies no
            // binding.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // The field is written before the event fires, so a handler that reads the property
            // sees the new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
