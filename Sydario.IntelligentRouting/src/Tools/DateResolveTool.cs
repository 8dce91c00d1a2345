/*
 * Turns a tool call into calendar math and returns the resolved day in several formats.
 * ExecuteAsync fixes an anchor date, then tries three resolutions in order: a range from
 * expression, range_kind or the raw user text; a structured offset and unit; a free-form
 * expression through DateExpressionResolver. Every success goes through BuildSuccessResult, which
 * writes the same date as ISO text, Chinese and English forms, and a half-open range. If nothing
 * resolves, a soft cannot_resolve result is returned instead. The clock supplies both "today" and
 * the UTC offset label. ValidateParameters runs the same parameter helpers, but ExecuteAsync does
 * not call it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.SystemClock;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// 日期推算工具（信息 / QA）。
/// 所有相对日期必须经本工具解析，禁止模型心算日历。
/// </summary>
public sealed class DateResolveTool : ITool
{
    /// <summary>
    /// Read for the "today"/"now" anchor, for the anchor used when none parses, and for the
    /// timezone label; no other date source is used.
    /// </summary>
    private readonly ISystemClock _clock;
    private readonly IWslContainerdLogger _logger;

    /// <summary>
    /// Appears in ErrorMessage and in both soft_result entries. Because that result still has
    /// Success = true, callers must check for this value to see that nothing was resolved.
    /// </summary>
    public const string SoftCannotResolve = "cannot_resolve";

    public string Name => "date_resolve";

    public string Description =>
        "Resolves a date by deterministic calendar math. PREFER structured params: offset (int, negative=past), unit (day|week|month), anchor (today|ISO date). Optional expression is a convenience only; if it fails, retry with structured params.";

    public string Version => "2.0.0";

    public ToolCategory Category => ToolCategory.SystemManagement;

    public int Priority => 3;

    /// <summary>
    /// All parameters are optional, so whether a call is usable is decided by ValidateParameters.
    /// ExecuteAsync does not read these DefaultValue entries; it applies its own defaults ("day"
    /// for unit, today for anchor).
    /// </summary>
    public ToolParameter[] SupportedParameters =>
    [
        new ToolParameter
        {
            Name = "offset",
            Type = typeof(int),
            Description = "Signed offset from anchor (e.g. -10 = 10 units in the past, 3 = 3 units ahead). PREFERRED.",
            IsRequired = false,
        },
        new ToolParameter
        {
            Name = "unit",
            Type = typeof(string),
            Description = "day | week | month (default day)",
            IsRequired = false,
            DefaultValue = "day",
        },
        new ToolParameter
        {
            Name = "anchor",
            Type = typeof(string),
            Description = "today | ISO-8601 date (default today / local system date)",
            IsRequired = false,
            DefaultValue = "today",
        },
        new ToolParameter
        {
            Name = "expression",
            Type = typeof(string),
            Description = "Optional free-form expression; prefer offset/unit when possible",
            IsRequired = false,
        },
        new ToolParameter
        {
            Name = "anchor_iso",
            Type = typeof(string),
            Description = "Alias for structured anchor ISO date",
            IsRequired = false,
        },
        new ToolParameter
        {
            Name = "anchor_date",
            Type = typeof(string),
            Description = "Alias for anchor_iso",
            IsRequired = false,
        },
        new ToolParameter
        {
            Name = "range_kind",
            Type = typeof(string),
            Description = "Optional range: this_week | last_week | next_week | today | from_expression",
            IsRequired = false,
        },
        new ToolParameter
        {
            Name = "emit_day_range",
            Type = typeof(bool),
            Description = "When true (default), single-day resolve also emits range_start/range_end as [day, day+1)",
            IsRequired = false,
            DefaultValue = true,
        },
    ];

    public IntentType[] SupportedIntents =>
    [
        IntentType.Question,
        IntentType.Information,
    ];

    /// <summary>
    /// Both dependencies are required; a null argument throws at construction.
    /// </summary>
    public DateResolveTool(ISystemClock clock, IWslContainerdLogger logger)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The only assignment in this class, in InitializeAsync, sets it to true again.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    public async Task<ToolResult> ExecuteAsync(
        UserInput input,
        Dictionary<string, object>? parameters,
        CancellationToken cancellationToken = default)
    {
        // Started before the yield, so every result, the failure result included, reports time
        // that covers the yield.
        var stopwatch = Stopwatch.StartNew();
        // Yields so the synchronous work runs as a continuation, not inline on the caller's
        // thread.
        await Task.Yield();

        // Overflowing arithmetic such as AddDays with a huge offset, a non-integral JSON number
        // and missing zh-CN culture data all throw inside this block. They become Success = false
        // carrying the exception message, not a soft result.
        try
        {
            // Replacing null with an empty dictionary lets every helper below assume a non-null
            // map.
            parameters ??= [];
            // Resolved before any branch because the range, offset and expression paths all
            // measure from it; it is always a date with a midnight time.
            var anchor = ResolveAnchor(parameters);
            // GetString trims, so an expression of only spaces arrives as an empty string, not
            // null. In the range call below, that empty string wins over input.Content in the ??
            // fallback, so the user text is not consulted.
            var expression = GetString(parameters, "expression");
            var rangeKind = GetString(parameters, "range_kind");

            // The label is taken from the clock's current offset, not the anchor's date. With a
            // negative half-hour offset, Minutes is negative, hence Abs; Hours keeps the sign,
            // e.g. -03:30 gives "UTC-03:30".
            var offset = _clock.LocalNow.Offset;
            var timezoneLabel = $"UTC{(offset >= TimeSpan.Zero ? "+" : "")}{offset.Hours:00}:{Math.Abs(offset.Minutes):00}";

            // Range resolution runs first and falls back to the raw user content when no
            // expression is given. The raw content is not consulted when an explicit offset is
            // supplied without an expression or range_kind.
            if ((!string.IsNullOrWhiteSpace(expression)
                    || !string.IsNullOrWhiteSpace(rangeKind)
                    || !TryGetOffset(parameters, out _))
                && TemporalRangeResolver.TryResolve(
                    expression ?? input?.Content,
                    anchor,
                    rangeKind,
                    out var rangeStart,
                    out var rangeEnd,
                    out var rangeLabel,
                    out var rangeResolved))
            {
                // Range results carry mode "range" and no offset or unit entries. If an offset
                // comes with an expression or range_kind and the range resolves, the offset is
                // ignored.
                return BuildSuccessResult(
                    resolved: rangeResolved,
                    rangeStart: rangeStart,
                    rangeEnd: rangeEnd,
                    label: rangeLabel,
                    expression: expression,
                    anchor: anchor,
                    mode: "range",
                    usedOffset: null,
                    usedUnit: null,
                    preferZh: PreferZh(expression, input?.Content),
                    timezone: timezoneLabel,
                    stopwatch: stopwatch);
            }

            DateTime resolved;
            string mode;
            // Left null except on the structured path; BuildSuccessResult adds offset and unit to
            // the data only when it has a value.
            int? usedOffset = null;
            string? usedUnit = null;

            // A structured offset takes precedence over the expression. An unknown unit string is
            // not applied; the call falls through to the expression or the soft failure.
            var unit = NormalizeUnit(GetString(parameters, "unit") ?? "day");
            // Example: offset -2 with unit "weeks" normalizes to "week" and moves the anchor back
            // 14 days. Unit "year" stays "year", fails the pattern and skips this branch.
            if (TryGetOffset(parameters, out var structuredOffset) && unit is "day" or "week" or "month")
            {
                resolved = ApplyOffset(anchor, structuredOffset, unit);
                mode = "structured";
                usedOffset = structuredOffset;
                usedUnit = unit;
            }
            else if (!string.IsNullOrWhiteSpace(expression)
                     && DateExpressionResolver.TryResolve(expression!, anchor, out resolved))
            {
                // On this path DateExpressionResolver has already assigned resolved through its
                // out parameter; no offset or unit is reported.
                mode = "expression";
            }
            else
            {
                // A soft failure reports Success = true with the cannot_resolve marker, so the
                // caller retries with structured params rather than treating it as a tool error.
                const string hint = "cannot_resolve: use structured params {\"offset\":-10,\"unit\":\"day\",\"anchor\":\"today\"} or range_kind this_week|last_week. Do NOT invent the calendar date yourself.";
                _logger.LogWarning("date_resolve 软失败: {Hint} expression={Expression}", hint, expression ?? "(none)");
                // The hint is put in both Data and Metadata. Data has no resolved_date or range
                // keys, so consumers must branch on soft_result before reading them.
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    ErrorMessage = SoftCannotResolve,
                    Data = new Dictionary<string, object>
                    {
                        ["soft_result"] = SoftCannotResolve,
                        ["hint"] = hint,
                        ["expression"] = expression ?? string.Empty,
                    },
                    ExecutionTime = stopwatch.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        ["soft_result"] = SoftCannotResolve,
                        ["message"] = hint,
                        ["hint"] = hint,
                    },
                };
            }

            // Single-day results carry a half-open range [day, day+1), matching range_kind output.
            // The emit_day_range parameter is not read here.
            var dayStart = resolved.Date;
            // For a resolved day D this yields [D 00:00, D+1 00:00), the same shape a range_kind
            // result reports.
            var rangeEnd2 = dayStart.AddDays(1);

            return BuildSuccessResult(
                resolved: resolved,
                rangeStart: dayStart,
                rangeEnd: rangeEnd2,
                label: "day",
                expression: expression,
                anchor: anchor,
                mode: mode,
                usedOffset: usedOffset,
                usedUnit: usedUnit,
                preferZh: PreferZh(expression, input?.Content),
                timezone: timezoneLabel,
                stopwatch: stopwatch);
        }
        catch (Exception ex)
        {
            // The exception is logged with its stack; the returned result carries no Data, only
            // the message and elapsed time.
            _logger.LogError(ex, "date_resolve 执行失败");
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = stopwatch.Elapsed,
            };
        }
    }

    /// <summary>
    /// Shared by the range path and the single-day path, so both emit the same keys; only mode,
    /// label and the optional offset/unit differ.
    /// </summary>
    private ToolResult BuildSuccessResult(
        DateTime resolved,
        DateTime rangeStart,
        DateTime rangeEnd,
        string label,
        string? expression,
        DateTime anchor,
        string mode,
        int? usedOffset,
        string? usedUnit,
        bool preferZh,
        string timezone,
        System.Diagnostics.Stopwatch stopwatch)
    {
        var resolvedDate = resolved.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Round-trip format: the suffix follows the DateTime Kind, with none for Unspecified and Z
        // for Utc.
        var resolvedIso = resolved.ToString("O", CultureInfo.InvariantCulture);
        // Creating the zh-CN culture requires culture data to be available on the host. If it is
        // missing, the constructor throws and the outer catch reports a failure.
        var zhCulture = new CultureInfo("zh-CN");
        // dddd under zh-CN gives the Chinese weekday name; the English form below gets English
        // names from the invariant culture.
        var formattedZh = resolved.ToString("yyyy年M月d日 dddd", zhCulture);
        var formattedEn = resolved.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture);

        // range_start and range_end carry no offset. Their zone is given only by the separate
        // timezone entry, which reflects the clock and not the anchor.
        var data = new Dictionary<string, object>
        {
            ["resolved_date"] = resolvedDate,
            ["resolved_iso"] = resolvedIso,
            ["formatted_zh"] = formattedZh,
            ["formatted_en"] = formattedEn,
            ["expression"] = expression ?? string.Empty,
            ["anchor_iso"] = anchor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["mode"] = mode,
            ["range_start"] = rangeStart.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            ["range_end"] = rangeEnd.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            ["range_start_date"] = rangeStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["range_end_date"] = rangeEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["label"] = label,
            ["timezone"] = timezone,
        };

        // Present only for structured results; usedUnit is set together with usedOffset there, so
        // the "day" fallback is only a guard.
        if (usedOffset != null)
        {
            data["offset"] = usedOffset.Value;
            data["unit"] = usedUnit ?? "day";
        }

        // The closing ")" marks range_end as exclusive, matching the half-open range in the data.
        var messageText = preferZh
            ? $"解析结果：{data["formatted_zh"]}；区间 [{data["range_start_date"]}, {data["range_end_date"]})"
            : $"Resolved date: {data["formatted_en"]}; range [{data["range_start_date"]}, {data["range_end_date"]})";

        _logger.LogInformation(
            "date_resolve 完成 mode={Mode} resolved={Date} range=[{Start},{End})",
            mode,
            data["resolved_date"],
            data["range_start_date"],
            data["range_end_date"]);

        return new ToolResult
        {
            ToolName = Name,
            Success = true,
            Data = data,
            ExecutionTime = stopwatch.Elapsed,
            Metadata = new Dictionary<string, object>
            {
                ["message"] = messageText,
            },
        };
    }

    private static bool PreferZh(string? expression, string? content)
    {
        // An expression that was only whitespace is empty, not null, so it hides Chinese user
        // content and the reply falls back to English.
        var text = expression ?? content ?? string.Empty;
        // Any CJK Unified Ideograph makes the reply Chinese. The expression alone decides when
        // present, even if the user content is Chinese.
        return text.Any(c => c >= '\u4E00' && c <= '\u9FFF');
    }

    /// <summary>
    /// Uses the same TryGetOffset as ExecuteAsync, so an offset that fails to parse counts as
    /// absent. An unknown unit still passes here, although ExecuteAsync then skips the structured
    /// path.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object>? parameters)
    {
        parameters ??= [];

        var hasExpression = !string.IsNullOrWhiteSpace(GetString(parameters, "expression"));
        var hasStructured = TryGetOffset(parameters, out _);
        var hasRangeKind = !string.IsNullOrWhiteSpace(GetString(parameters, "range_kind"));

        // Passes when any one of the three inputs is present. Anchor-only calls fail validation
        // even though ExecuteAsync would return the anchor day as a range.
        var isValid = hasExpression || hasStructured || hasRangeKind;

        // ValidatedParameters is the dictionary that was checked, or a new empty one when null was
        // passed.
        return new ToolValidationResult
        {
            IsValid = isValid,
            ErrorMessages = isValid
                ? Array.Empty<string>()
                : new[] { "Provide offset+unit, range_kind, or expression" },
            ValidatedParameters = parameters,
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
                "PREFERRED past 10 days: {\"offset\":-10,\"unit\":\"day\",\"anchor\":\"today\"}",
                "三天后: {\"offset\":3,\"unit\":\"day\"} or {\"expression\":\"三天后\"}",
                "过两个月 from May 10: {\"offset\":2,\"unit\":\"month\",\"anchor\":\"2026-05-10\"}",
            },
            Notes = new[]
            {
                "Never invent calendar dates in direct_answer; always call this tool.",
                "If cannot_resolve soft result is returned, retry with structured offset/unit/anchor.",
            },
        };
    }

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsAvailable = true;
        return Task.FromResult(true);
    }

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    private DateTime ResolveAnchor(Dictionary<string, object> parameters)
    {
        // The first key holding a usable value wins, in this order. A value that does not parse is
        // skipped for the next alias, and finally for today.
        foreach (var key in new[] { "anchor", "anchor_iso", "anchor_date" })
        {
            var raw = GetString(parameters, key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (string.Equals(raw, "today", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "now", StringComparison.OrdinalIgnoreCase))
            {
                // DateTimeOffset.DateTime gives the clock's local wall time with Kind Unspecified;
                // .Date keeps only the day.
                return _clock.LocalNow.DateTime.Date;
            }

            // The time part is dropped, so an ISO timestamp anchors to its calendar date as
            // written, not converted to local time.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.Date;
            }
        }

        // Reached when no anchor key is present, and also when every present key held text that
        // did not parse.
        return _clock.LocalNow.DateTime.Date;
    }

    /// <summary>
    /// Returns false, leaving offset 0, when the key is missing, null or unparsable; callers treat
    /// that as "no structured offset".
    /// </summary>
    private static bool TryGetOffset(Dictionary<string, object> parameters, out int offset)
    {
        offset = 0;
        if (!parameters.TryGetValue("offset", out var raw) || raw == null)
        {
            return false;
        }

        switch (raw)
        {
            case int i:
                offset = i;
                return true;
            case long l:
                // Casts truncate toward zero; -2.7 gives -2. Values outside the int range are not
                // checked. JsonElement.GetInt32 throws for non-integral or oversized numbers, and
                // that reaches the outer catch.
                offset = (int)l;
                return true;
            case double d:
                offset = (int)d;
                return true;
            case float f:
                offset = (int)f;
                return true;
            // A JsonElement of kind String does not match here and goes to the default branch. Its
            // ToString gives the text, so "-3" still parses.
            case JsonElement json when json.ValueKind == JsonValueKind.Number:
                offset = json.GetInt32();
                return true;
            default:
                // Covers strings and any other type, through ToString. Text such as "2.5", "abc"
                // or a boolean fails the integer parse and reports no offset.
                return int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out offset);
        }
    }

    private static string NormalizeUnit(string unit)
    {
        // "m" maps to month, not minute. Anything not listed is returned lowercased and trimmed,
        // and ExecuteAsync then rejects it.
        var u = (unit ?? "day").Trim().ToLowerInvariant();
        return u switch
        {
            "" or "days" or "d" => "day",
            "weeks" or "w" => "week",
            "months" or "mo" or "m" => "month",
            _ => u,
        };
    }

    /// <summary>
    /// Month steps use AddMonths, which clamps to the last day of the target month, so the 31st
    /// plus one month in a 30-day month gives the 30th. Any unit other than week or month counts as
    /// days.
    /// </summary>
    private static DateTime ApplyOffset(DateTime anchor, int offset, string unit)
    {
        return unit switch
        {
            "week" => anchor.AddDays(offset * 7),
            "month" => anchor.AddMonths(offset),
            _ => anchor.AddDays(offset),
        };
    }

    private static string? GetString(Dictionary<string, object> parameters, string key)
    {
        if (!parameters.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        // Any value type is accepted through ToString. A JsonElement string yields its text and a
        // boolean yields "True", which is trimmed but not lowercased.
        return raw.ToString()?.Trim();
    }
}
