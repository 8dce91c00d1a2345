namespace Sydario.App.Services;

/// <summary>
/// A model as AdvancedModelManagementService searches and recommends it: the Ollama listing
/// fields plus type, size class, capabilities and catalog data (author, rating, downloads).
/// </summary>
public class ExtendedModelInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Size as Ollama formats it, e.g. "4.1 GB".</summary>
    public string Size { get; set; } = string.Empty;
    public string ModifiedAt { get; set; } = string.Empty;
    public string Digest { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsDownloaded { get; set; }
    public ModelType Type { get; set; }
    public ModelSizeRange SizeRange { get; set; }
    public List<ModelCapability> Capabilities { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public string Author { get; set; } = string.Empty;
    public float Rating { get; set; }
    public long DownloadCount { get; set; }
}
