/*
 * Answers current-time requests by reading the injected clock and returning one captured snapshot,
 * both as structured data and as ready-made reply text. ExecuteAsync runs validation, which
 * accepts everything, then reads the optional time_zone value. It passes the clock and that zone
 * to SystemDateTimeFormatter.Capture and builds the user reply from the input text and the
 * snapshot. A TimeZoneNotFoundException becomes a failed result prefixed "unknown_time_zone: ",
 * and any other exception becomes a failed result carrying its message. The only mutable state is
 * IsAvailable.
 */
using System.Diagnostics;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Intent;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 返回宿主权威系统时间（本地/UTC），供 Ollama function calling 的 call_tool 使用。
/// </summary>
public sealed class SystemDateTimeTool : ITool
{
    private readonly ISystemClock _clock;
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// InitializeAsync sets this to true, and nothing in this class sets it to false.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    public SystemDateTimeTool(ISystemClock clock, IWslContainerdLogger logger)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Name returns the same literal instead of this constant, so the two must be kept identical
    /// when either changes.
    /// </summary>
    public const string ToolName = "system_datetime";

    public string Name => "system_datetime";

    public string Description =>
        "Returns the authoritative current system date/time (local and UTC). Use for questions about now / current time / today's date. Do NOT use memory tools for current clock time.";

    public string Version => "1.0.0";

    public ToolCategory Category => ToolCategory.SystemManagement;

    public int Priority => 2;

    public ToolParameter[] SupportedParameters =>
    [
        new ToolParameter
        {
            // time_zone is the only key ExecuteAsync reads, and any other keys in the dictionary
            // are ignored.
            Name = "time_zone",
            Type = typeof(string),
            Description = "Optional IANA/Windows time zone id; empty = host local time zone",
            IsRequired = false
        }
    ];

    public IntentType[] SupportedIntents => new[]
    {
        IntentType.Question,
        IntentType.Information
    };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Yielding makes the method return to the caller before the synchronous clock and format
        // work runs.
        await Task.Yield();

        try
        {
            var validation = ValidateParameters(parameters);
            if (!validation.IsValid)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = string.Join("; ", validation.ErrorMessages),
                    ExecutionTime = sw.Elapsed
                };
            }

            string? timeZoneId = null;
            // A missing or null time_zone leaves the id null, which the formatter receives to mean
            // the host's local zone. An empty string is passed through unchanged.
            if (parameters.TryGetValue("time_zone", out var tzRaw) && tzRaw != null)
            {
                // ToString lets a non-string value, such as a number, reach the formatter as its
                // text form.
                timeZoneId = tzRaw.ToString();
            }

            var snapshot = SystemDateTimeFormatter.Capture(_clock, timeZoneId, "system_datetime_tool");
            // A null input is tolerated, and the reply text is built from an empty question.
            var reply = SystemDateTimeFormatter.BuildUserReply(input?.Content ?? string.Empty, snapshot);

            // Only the time source and zone id are logged here, not the captured time or the reply
            // text.
            _logger.LogInformation(
                "system_datetime 执行完成 TimeSource={TimeSource} TimeZone={TimeZone}",
                snapshot.TimeSource,
                snapshot.TimeZoneId);

            // Data carries the snapshot's dictionary form for structured use. Metadata carries the
            // reply under "message" along with both formatted strings. IsCacheable is false
            // because each call reads the clock again.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = snapshot.ToDictionary(),
                ExecutionTime = sw.Elapsed,
                IsCacheable = false,
                Metadata = new Dictionary<string, object?>
                {
                    ["message"] = reply,
                    ["formatted_zh"] = snapshot.FormattedZh,
                    ["formatted_en"] = snapshot.FormattedEn,
                    ["timeSource"] = snapshot.TimeSource,
                    ["timeZoneId"] = snapshot.TimeZoneId
                }
            };
        }
        catch (TimeZoneNotFoundException ex)
        {
            // This catch must stay above the general one, or a bad zone would be reported without
            // its prefix. The "unknown_time_zone: " prefix lets callers tell a bad zone apart from
            // other failures, and it is logged as a warning rather than an error.
            _logger.LogWarning("system_datetime 时区无效: {Error}", ex.Message);
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "unknown_time_zone: " + ex.Message,
                ExecutionTime = sw.Elapsed
            };
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception, and the raw message is returned as
            // the error text.
            _logger.LogError(ex, "system_datetime 执行失败");
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    /// <summary>
    /// Every parameter set is accepted. A bad zone surfaces later as TimeZoneNotFoundException
    /// rather than as a validation error.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object?> parameters)
    {
        // A null dictionary is reported back as an empty one in ValidatedParameters.
        return new ToolValidationResult
        {
            IsValid = true,
            ValidatedParameters = parameters ?? new Dictionary<string, object?>()
        };
    }

    public ToolHelpInfo GetHelpInfo()
    {
        // The third example shows the argument form, using a Windows zone id as the time_zone
        // value.
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "现在几点了 → call_tool system_datetime",
                "汇报当前时间及日期 → call_tool system_datetime",
                "{\"time_zone\":\"China Standard Time\"}"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["time_zone"] = "Optional Windows/IANA time zone id"
            },
            Notes = new[]
            {
                "Never invent clock values; always call this tool or use host system clock.",
                "Do not use memory_retrieval for current date/time."
            }
        };
    }

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsAvailable = true;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Cleanup does nothing, leaves IsAvailable unchanged and always reports success.
    /// </summary>
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }
}
