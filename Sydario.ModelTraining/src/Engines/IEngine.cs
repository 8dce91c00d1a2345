/*
 * Plain data holders that describe an engine: its name, version and description, the model types
 * and data formats it accepts, the memory, CPU and GPU it needs, and the outcome of a validation,
 * with errors and warnings kept in separate lists.
 */
using Sydario.ModelTraining.API;

namespace Sydario.ModelTraining.Engines;

/// <summary>
/// Validation result
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; set; }
    /// <summary>
    /// Starts as an empty array, so a freshly built result can be enumerated without a null check.
    /// </summary>
    public string[] ErrorMessages { get; set; } = Array.Empty<string>();
    public string[] WarningMessages { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Engine information
/// </summary>
public class EngineInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ModelType[] SupportedModelTypes { get; set; } = Array.Empty<ModelType>();
    public string[] SupportedDataFormats { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Each EngineInfo starts with its own ResourceRequirements instance rather than null.
    /// </summary>
    public ResourceRequirements ResourceRequirements { get; set; } = new();
}

/// <summary>
/// Resource requirements
/// </summary>
public class ResourceRequirements
{
    public long MinMemoryMB { get; set; }
    public long RecommendedMemoryMB { get; set; }
    public int MinCpuCores { get; set; }
    public int RecommendedCpuCores { get; set; }
    public bool RequiresGpu { get; set; }
    public string[] SupportedGpuTypes { get; set; } = Array.Empty<string>();
}
