namespace Sydario.App.Services;

/// <summary>Update state of one downloaded model.</summary>
public class ModelUpdateInfo
{
    public string ModelName { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public bool UpdateAvailable { get; set; }
}
