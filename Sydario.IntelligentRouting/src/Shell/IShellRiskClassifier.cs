namespace Sydario.IntelligentRouting.Shell;

/// <summary>Classes shell commands by risk.</summary>
public interface IShellRiskClassifier
{
    ShellRiskLevel Classify(string command, string cwd);

    /// <summary>Text shown to the user when asking for consent.</summary>
    string BuildRiskWarning(ShellRiskLevel risk, string command, string cwd);

    /// <summary>A warning when the directory is a system location, else null.</summary>
    string? GetSensitivePathWarning(string cwd);
}
