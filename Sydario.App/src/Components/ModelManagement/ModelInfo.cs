using System.ComponentModel;
using System.Runtime.CompilerServices;
using Sydario.ModelManagement.Models;

namespace Sydario.App.Components.ModelManagement;

/// <summary>
/// One row of the model management and recommended-model lists, mapped from a
/// <see cref="ModelConfiguration"/> (or an image/personal model entry).
/// </summary>
public class ModelInfo : INotifyPropertyChanged
{
    private bool _isSelected;

    public string Name { get; set; } = string.Empty;
    /// <summary>Ollama tag (or image model id) the row stands for.</summary>
    public string? OllamaName { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Formatted size, e.g. "4.1 GB"; "-" when unknown.</summary>
    public string Size { get; set; } = string.Empty;
    public bool IsDownloaded { get; set; }
    public List<string> Tags { get; set; } = new();
    /// <summary>Display text of the integrity/install state.</summary>
    public string Status { get; set; } = string.Empty;
    public ModelIntegrityStatus IntegrityStatus { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
    /// <summary>recommended, personal, imported, unknown ...</summary>
    public string Source { get; set; } = string.Empty;
    public string? ImportKind { get; set; }
    public bool PreferCdnOnly { get; set; }
    public string StoragePath { get; set; } = string.Empty;

    /// <summary>Checked in the list's selection column.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
