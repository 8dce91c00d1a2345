namespace Sydario.App.Services;

/// <summary>Outcome of AdvancedModelManagementService.ValidateModelAsync for one model.</summary>
public class ModelValidationResult
{
    public string ModelName { get; set; } = string.Empty;
    /// <summary>True when both the integrity and the format check passed.</summary>
    public bool IsValid { get; set; }
    public bool FileIntegrityValid { get; set; }
    public bool FormatValid { get; set; }
    public bool PerformanceTestPassed { get; set; }
    /// <summary>Problems that make the model invalid.</summary>
    public List<string> Issues { get; set; } = new();
    /// <summary>Findings that leave the model valid (e.g. a slow response).</summary>
    public List<string> Warnings { get; set; } = new();
    public TimeSpan ValidationTime { get; set; }
}
