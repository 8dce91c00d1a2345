/*
 * Exposes command execution as a chat tool. ExecuteAsync validates the parameter dictionary and
 * builds a request tagged ai_chat with the caller's user id. It runs the request through the
 * executor, forwarding each progress message, or the phase when the message is blank, to the
 * progress bridge. The executor's result becomes a ToolResult whose metadata carries the run id,
 * status and a user-facing message. Validation errors and thrown exceptions become failed results
 * instead, and no result is ever marked cacheable.
 */
using System.Diagnostics;
using System.Globalization;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// The shell_command tool: runs a local command through <see cref="IShellCommandExecutor"/>
/// (risk classing and consent included) and streams progress through the progress bridge.
/// </summary>
public sealed class ShellCommandTool : ITool
{
    /// <summary>
    /// Upper bound for timeout_seconds; the lower bound of 1 is checked in TryGetTimeoutSeconds.
    /// </summary>
    public const int MaxTimeoutSeconds = 3600;

    private readonly IShellCommandExecutor _executor;
    private readonly IWslContainerdLogger _logger;
    private readonly IShellCommandProgressBridge _progressBridge;

    public ShellCommandTool(
        IShellCommandExecutor executor,
        IWslContainerdLogger logger,
        IShellCommandProgressBridge progressBridge)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _progressBridge = progressBridge ?? throw new ArgumentNullException(nameof(progressBridge));
    }

    public string Name => "shell_command";

    public string Description =>
        "Runs a command on the user's computer through the Windows shell (cmd.exe /c) and returns exit code, stdout and stderr. " +
        "Risky commands need the user's confirmation. Use only when the user gives or clearly asks for a concrete command.";

    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.SystemManagement;
    public int Priority => 4;
    /// <summary>
    /// Only InitializeAsync sets it here, and it sets it to true.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// A new array is built on each access.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "command",
            Type = typeof(string),
            Description = "The command line to run, e.g. dir or ipconfig",
            IsRequired = true
        },
        new ToolParameter
        {
            Name = "cwd",
            Type = typeof(string),
            Description = "Optional working directory; empty = the user's home folder",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "timeout_seconds",
            Type = typeof(int),
            Description = $"Optional timeout in seconds (1-{MaxTimeoutSeconds}); default 120",
            IsRequired = false
        }
    };

    public IntentType[] SupportedIntents => new[] { IntentType.Command };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Validation runs first, so a missing command or a bad timeout returns a failed result
        // without touching the executor.
        var validation = ValidateParameters(parameters);
        if (!validation.IsValid)
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = string.Join("; ", validation.ErrorMessages),
                ExecutionTime = sw.Elapsed,
                IsCacheable = false
            };
        }

        try
        {
            var request = new ShellCommandRequest
            {
                Command = GetString(parameters, "command")!.Trim(),
                WorkingDirectory = GetString(parameters, "cwd"),
                UserId = input?.UserId ?? string.Empty,
                TriggerSource = "ai_chat"
            };
            // A missing timeout keeps the request's 120-second default; an out-of-range one never
            // gets here because validation rejects it.
            if (TryGetTimeoutSeconds(parameters, out var seconds))
                request.Timeout = TimeSpan.FromSeconds(seconds);

            var result = await _executor.ExecuteAsync(
                request,
                p => _ = _progressBridge.ReportAsync(string.IsNullOrWhiteSpace(p.Message) ? p.Phase : p.Message),
                cancellationToken).ConfigureAwait(false);

            var message = result.BuildUserFacingMessage();
            // On failure the error is the executor's message or, when that is null, the exit code,
            // for example exit_code=1.
            return new ToolResult
            {
                ToolName = Name,
                Success = result.Success,
                Data = result.ToDataDictionary(),
                ErrorMessage = result.Success ? string.Empty : (result.ErrorMessage ?? $"exit_code={result.ExitCode}"),
                ExecutionTime = sw.Elapsed,
                IsCacheable = false,
                Metadata = new Dictionary<string, object?>
                {
                    ["message"] = message,
                    ["run_id"] = result.RunId.ToString(),
                    ["status"] = result.Status
                }
            };
        }
        catch (Exception ex)
        {
            // Exceptions from building the request or from the executor are logged and returned as
            // a failed result rather than rethrown.
            _logger.LogError(ex, "shell_command 执行失败");
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = sw.Elapsed,
                IsCacheable = false
            };
        }
    }

    /// <summary>
    /// Accepts a null dictionary and returns the same, possibly new, dictionary as the validated
    /// parameters.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        parameters ??= new Dictionary<string, object>();
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(GetString(parameters, "command")))
            errors.Add("command is required");
        // A present but null timeout passes. For example, 0.4 rounds to 0 and fails, 3600.4 rounds
        // to 3600 and passes, and text that is not a number fails.
        if (parameters.ContainsKey("timeout_seconds") && parameters["timeout_seconds"] != null
            && !TryGetTimeoutSeconds(parameters, out _))
            errors.Add($"timeout_seconds must be 1-{MaxTimeoutSeconds}");

        return new ToolValidationResult
        {
            IsValid = errors.Count == 0,
            ErrorMessages = errors.ToArray(),
            ValidatedParameters = parameters
        };
    }

    public ToolHelpInfo GetHelpInfo()
    {
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "执行 dir → call_tool shell_command {\"command\":\"dir\"}",
                "run `ipconfig` → call_tool shell_command {\"command\":\"ipconfig\"}"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["command"] = "Command line for cmd.exe /c",
                ["cwd"] = "Working directory",
                ["timeout_seconds"] = "Timeout in seconds"
            },
            Notes = new[]
            {
                "Read-only commands run at once; others wait for the user's confirmation.",
                "Every run is kept in the command history with its full log."
            }
        };
    }

    /// <summary>
    /// Initialization cannot fail; it only marks the tool available.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsAvailable = true;
        return Task.FromResult(true);
    }

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// Reads a JSON element, a boxed number or numeric text with the invariant culture, rounds to
    /// the nearest whole second and accepts 1 to MaxTimeoutSeconds. Default rounding goes to even,
    /// so 2.5 gives 2 and 90.6 gives 91.
    /// </summary>
    private static bool TryGetTimeoutSeconds(Dictionary<string, object> parameters, out int seconds)
    {
        seconds = 0;
        if (!parameters.TryGetValue("timeout_seconds", out var v) || v == null)
            return false;
        // A JsonElement's ToString gives the raw number text or the string value, so both 30 and
        // "30" parse.
        var text = v is JsonElement je ? je.ToString() : Convert.ToString(v, CultureInfo.InvariantCulture);
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return false;
        seconds = (int)Math.Round(d);
        return seconds >= 1 && seconds <= MaxTimeoutSeconds;
    }

    /// <summary>
    /// A JSON string yields its unquoted value; any other value, a JSON number included, goes
    /// through ToString, so a numeric command still reads as text.
    /// </summary>
    private static string? GetString(Dictionary<string, object> parameters, string key)
    {
        if (parameters == null || !parameters.TryGetValue(key, out var v) || v == null)
            return null;
        return v is JsonElement je && je.ValueKind == JsonValueKind.String ? je.GetString() : v.ToString();
    }
}
