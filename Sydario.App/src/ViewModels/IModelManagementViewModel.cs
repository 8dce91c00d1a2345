/*
 * Binding surface for the model management view. Two observable collections split models into
 * routing and functional groups. SearchText, IsLoading and SelectedModel hold UI state that is
 * announced through INotifyPropertyChanged. Each command has an async method counterpart for
 * refresh, download, delete, search or validation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Sydario.App.Models;

namespace Sydario.App.ViewModels;

/// <summary>模型管理视图模型接口。</summary>
public interface IModelManagementViewModel : INotifyPropertyChanged
{
    ObservableCollection<ModelInfo> RoutingModels { get; }

    ObservableCollection<ModelInfo> FunctionalModels { get; }

    string SearchText { get; set; }

    bool IsLoading { get; set; }

    ModelInfo? SelectedModel { get; set; }

    ICommand RefreshModelsCommand { get; }

    ICommand DownloadModelCommand { get; }

    ICommand DeleteModelCommand { get; }

    ICommand SearchModelsCommand { get; }

    ICommand GetRecommendedCommand { get; }

    ICommand ValidateModelsCommand { get; }

    ICommand CheckUpdatesCommand { get; }

    Task InitializeAsync();

    Task RefreshModelsAsync();

    Task<bool> DownloadModelAsync(string modelName);

    Task<bool> DeleteModelAsync(string modelName);

    Task SearchModelsAsync(string searchText);

    Task ValidateModelsAsync(List<string> modelNames);
}
