namespace Sydario.App.Components.ModelManagement;

/// <summary>Integrity check outcome of one model, as the management window shows it.</summary>
public class ValidationResult
{
    public string ModelName { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>Check time, formatted "yyyy-MM-dd HH:mm".</summary>
    public string ValidatedAt { get; set; } = string.Empty;
    /// <summary>Duration of the check, formatted like "1.2s".</summary>
    public string ValidationTime { get; set; } = string.Empty;
}
