/*
 * Answers current-time and pure relative-date questions directly from answer templates with slot
 * markers, which come from training exemplars loaded from the model's file path. TryExecuteAsync
 * checks the sentence's intent and resolves a template spec. It runs the spec's tools one by one,
 * fills a per-call slot dictionary from their results, and substitutes the slots into the answer
 * text. Each exit path without a finished answer returns null so the caller can use its normal
 * reply. These paths are an ineligible sentence, a missing spec or tool, a failed tool, an
 * unresolved marker and blank output. The helper methods are static and share no state; the
 * instance holds only the tool registry, logger and optional event store.
 */
using System.Diagnostics;
using System.Text.Json;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.SystemClock;
using Sydario.IntelligentRouting.Telemetry;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelTraining.Services;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Reflex;

/// <summary>
/// Carries the finished direct answer plus the model name and confidence copied unchanged from the
/// reflex response that selected it.
/// </summary>
public sealed class ReflexTemplateResult
{
    public required string UserText { get; init; }
    public required string ModelName { get; init; }
    public float Confidence { get; init; }
    /// <summary>
    /// Defaults to an empty array so readers never see null; TryExecuteAsync fills it with the
    /// names of the tools that succeeded, in execution order.
    /// </summary>
    public IReadOnlyList<string> ToolsUsed { get; init; } = Array.Empty<string>();
}

public sealed class ReflexTemplateExecutor
{
    private readonly IToolRegistry _toolRegistry;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// Optional; when it is null, tool calls run the same way but no completion events are
    /// recorded.
    /// </summary>
    private readonly IInteractionEventStore? _eventStore;

    public ReflexTemplateExecutor(
        IToolRegistry toolRegistry,
        IWslContainerdLogger logger,
        IInteractionEventStore? eventStore = null)
    {
        _toolRegistry = toolRegistry ?? throw new ArgumentNullException(nameof(toolRegistry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _eventStore = eventStore;
    }

    /// <summary>
    /// Only current-time questions or pure relative-date calculations use templates; everything
    /// else returns null from TryExecuteAsync.
    /// </summary>
    public static bool IsTemplateEligible(string? userInput)
    {
        if (SystemClockIntent.IsCurrentDateTimeQuery(userInput))
        {
            return true;
        }

        return RelativeDateIntent.IsPureRelativeDateCalculation(userInput);
    }

    /// <summary>
    /// Clock wins when both intents match, since it is checked first.
    /// </summary>
    public static ReflexTemplateKind ResolveKind(string? userInput)
    {
        return SystemClockIntent.IsCurrentDateTimeQuery(userInput)
            ? ReflexTemplateKind.Clock
            : ReflexTemplateKind.RelativeDate;
    }

    /// <summary>
    /// 模板命中则工具编排 + 填槽直出；未命中返回 null。
    /// </summary>
    public async Task<ReflexTemplateResult?> TryExecuteAsync(
        UserInput input,
        ReflexResponse reflexResponse,
        CancellationToken cancellationToken = default)
    {
        // The input itself must not be null because Content is read directly; a null Content is
        // passed on to the intent checks, which take a nullable string.
        if (!IsTemplateEligible(input.Content))
        {
            return null;
        }

        var kind = ResolveKind(input.Content);
        // The spec is null when neither the labelled exemplar nor any exemplar of the resolved
        // kind carries slot markers; there is no built-in answer fallback at this point.
        var spec = ResolveTemplateSpec(input.Content, reflexResponse, kind);
        if (spec is null || spec.ToolCalls.Count == 0)
        {
            _logger.LogInformation("模板反射：无可用模板或工具清单为空");
            return null;
        }

        // Keys compare ordinally, and a later tool writing the same slot key replaces the earlier
        // value.
        var slotValues = new Dictionary<string, string>(StringComparer.Ordinal);
        var toolsUsed = new List<string>();

        // Tools run in order and any missing or failing tool stops the whole template, so the
        // reply is never built from a partial set of results.
        foreach (var call in spec.ToolCalls)
        {
            var toolName = call.Tool?.Trim();
            // Entries with a blank tool name are skipped silently and are not added to toolsUsed.
            if (string.IsNullOrEmpty(toolName))
            {
                continue;
            }

            var tool = _toolRegistry.GetTool(toolName);
            if (tool is null)
            {
                _logger.LogWarning("模板反射：工具不存在 {Tool}", toolName);
                return null;
            }

            var parameters = EnrichToolParameters(toolName, call.Params, input.Content);
            // The stopwatch covers only the tool's ExecuteAsync call, so parameter building and
            // event recording are not counted in DurationMs.
            var sw = Stopwatch.StartNew();
            // The event is recorded for every finished call, failed ones included, before the
            // success check.
            var result = await tool.ExecuteAsync(input, parameters, cancellationToken);
            sw.Stop();

            _eventStore?.RecordToolCompleted(new ToolCompletedEvent
            {
                UserId = input.UserId,
                SessionId = input.SessionId,
                ToolName = toolName,
                Success = result.Success,
                DurationMs = (int)sw.ElapsedMilliseconds
            });

            if (!result.Success)
            {
                _logger.LogWarning("模板反射：工具 {Tool} 执行失败: {Error}", toolName, result.ErrorMessage);
                return null;
            }

            toolsUsed.Add(toolName);
            // A tool can succeed and still add no slots, for example when its result cannot be
            // parsed; the missing values then surface as unresolved markers below.
            MergeToolSlots(toolName, result, slotValues);
        }

        // Slots with empty values stay as their markers, which HasUnresolvedSlots then catches and
        // the caller falls back.
        var filled = ReflexTemplateFiller.Fill(spec.DirectAnswerTemplate, slotValues);
        if (ReflexTemplateFiller.HasUnresolvedSlots(filled))
        {
            _logger.LogInformation("模板反射：填槽后仍有未替换占位符");
            return null;
        }

        // This catches a template that fills to blank or whitespace only, which would otherwise
        // return an empty reply.
        if (string.IsNullOrWhiteSpace(filled))
        {
            return null;
        }

        return new ReflexTemplateResult
        {
            UserText = filled.Trim(),
            ModelName = reflexResponse.ModelName,
            Confidence = reflexResponse.Confidence,
            ToolsUsed = toolsUsed
        };
    }

    private ReflexTemplateSpec? ResolveTemplateSpec(
        string userInput,
        ReflexResponse reflexResponse,
        ReflexTemplateKind kind)
    {
        // A template from the exemplar matching the model's label is preferred; otherwise the
        // first exemplar of the same kind with slot markers is used, whatever its label.
        var exemplars = RoutingLabelExemplarStore.LoadFromModelPath(reflexResponse.ModelFilePath);
        // The label is derived from the model's raw output and is only a lookup key here; it is
        // not checked against the resolved kind.
        var label = ExtractLabel(reflexResponse.Response);

        ReflexTemplateSpec? spec = null;
        if (!string.IsNullOrWhiteSpace(label))
        {
            // The choice among several exemplars for one label is left to SelectBestExemplarJson,
            // which is given the user sentence.
            var exemplarJson = RoutingLabelExemplarStore.SelectBestExemplarJson(label, userInput, exemplars);
            if (exemplarJson is not null
                && ReflexTemplateSpec.TryParseFromExemplarJson(exemplarJson, out spec)
                && spec!.UsesSlotMarkers)
            {
                // An exemplar that has slots but no tool list borrows the tool calls of the
                // built-in template of the same kind while keeping its own answer text.
                if (spec.ToolCalls.Count == 0)
                {
                    spec = WithDefaultTools(spec, userInput);
                }

                return spec;
            }
        }

        // The fallback scan walks all exemplar lists in dictionary value order and takes the first
        // match, so the choice depends on the order in which the store returns its lists.
        foreach (var json in EnumerateExemplarCandidates(exemplars))
        {
            if (ReflexTemplateSpec.TryParseFromExemplarJson(json, out spec) && spec!.UsesSlotMarkers && spec.Kind == kind)
            {
                if (spec.ToolCalls.Count == 0)
                {
                    spec = WithDefaultTools(spec, userInput);
                }

                return spec;
            }
        }

        // Returning null here sends the caller to its normal reply path; built-in templates are
        // used only to supply tool lists for exemplars that lack them.
        _logger.LogInformation("模板反射：无训练 exemplar（kind={Kind}），跳过内置模板", kind);
        return null;
    }

    private static IEnumerable<string> EnumerateExemplarCandidates(
        IReadOnlyDictionary<string, List<string>> exemplars)
    {
        foreach (var list in exemplars.Values)
        {
            foreach (var json in list)
            {
                yield return json;
            }
        }
    }

    /// <summary>
    /// For example, output {"next_action":"A"} gives A, plain text A gives A, and {"other":1} gives
    /// the whole trimmed JSON text as the label.
    /// </summary>
    private static string? ExtractLabel(string? inferenceOutput)
    {
        if (string.IsNullOrWhiteSpace(inferenceOutput))
        {
            return null;
        }

        var trimmed = inferenceOutput.Trim();
        // Non-JSON output is the label itself; JSON without a string next_action falls back to the
        // raw text as the key.
        if (!trimmed.StartsWith('{'))
        {
            return trimmed;
        }

        try
        {
            // Malformed JSON makes Parse throw; the catch below turns that into the raw-text
            // fallback.
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.TryGetProperty("next_action", out var action)
                && action.ValueKind == JsonValueKind.String)
            {
                return action.GetString();
            }
        }
        catch
        {
            // 忽略：保留原始 JSON 文本作为 label key
        }

        return trimmed;
    }

    /// <summary>
    /// Only Kind and the answer template are copied from the exemplar spec; the tool calls come
    /// from the built-in template, built for the current user sentence.
    /// </summary>
    private static ReflexTemplateSpec WithDefaultTools(ReflexTemplateSpec spec, string userInput)
    {
        var builtin = ReflexBuiltinTemplates.ForKind(spec.Kind, userInput);
        return new ReflexTemplateSpec
        {
            Kind = spec.Kind,
            DirectAnswerTemplate = spec.DirectAnswerTemplate,
            ToolCalls = builtin.ToolCalls
        };
    }

    /// <summary>
    /// date_resolve 模板工具槽：训练 exemplar 未写 offsetDays/keyword 时，从用户句推断偏移。
    /// </summary>
    private static Dictionary<string, object> EnrichToolParameters(
        string toolName,
        Dictionary<string, object>? existing,
        string? userInput)
    {
        // The tool name match ignores case, so "Date_Resolve" also gets inferred offsets.
        if (string.Equals(toolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
        {
            var inferred = RelativeDateOffsetParser.BuildToolParams(userInput);
            // The merged dictionary ignores key case, so an exemplar key and an inferred key that
            // differ only in case end up as one entry.
            var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (existing is not null)
            {
                foreach (var kv in existing)
                {
                    merged[kv.Key] = kv.Value;
                }
            }

            // Offsets inferred from the user sentence override the exemplar's parameters on key
            // collisions, ignoring case.
            foreach (var kv in inferred)
            {
                merged[kv.Key] = kv.Value;
            }

            return merged;
        }

        // Other tools get a fresh dictionary, so nothing a tool does to its parameters changes the
        // spec's own parameter dictionary.
        return existing is null
            ? new Dictionary<string, object>()
            : new Dictionary<string, object>(existing);
    }

    private static void MergeToolSlots(
        string toolName,
        ToolResult result,
        Dictionary<string, string> slotValues)
    {
        // Tools other than system_datetime and date_resolve add no slots, but still count as used.
        if (string.Equals(toolName, "system_datetime", StringComparison.OrdinalIgnoreCase))
        {
            // When no snapshot can be read, no clock slots are written; the markers then stay
            // unfilled and the template is rejected.
            var snapshot = ParseSystemDateTimeSnapshot(result);
            if (snapshot is null)
            {
                return;
            }

            foreach (var (k, v) in ReflexSlots.FromSystemDateTimeSnapshot(snapshot))
            {
                slotValues[k] = v;
            }

            return;
        }

        if (string.Equals(toolName, "date_resolve", StringComparison.OrdinalIgnoreCase))
        {
            // A date_resolve result without usable data adds no slots, so the same
            // unresolved-marker check applies.
            var payload = ParsePayloadDictionary(result);
            if (payload is null)
            {
                return;
            }

            foreach (var (k, v) in ReflexSlots.FromDateResolvePayload(payload))
            {
                slotValues[k] = v;
            }
        }
    }

    /// <summary>
    /// Three result shapes are tried in order: formatted text in Metadata with raw fields in a Data
    /// dictionary, a typed snapshot in Data, then a Data dictionary with a nested "formatted" map.
    /// </summary>
    private static SystemDateTimeSnapshot? ParseSystemDateTimeSnapshot(ToolResult result)
    {
        // The first branch handles results where formatted_zh sits in Metadata and raw values sit
        // in Data.
        if (result.Metadata is not null
            && result.Metadata.TryGetValue("formatted_zh", out var fz)
            && result.Data is Dictionary<string, object> dictMeta
            && dictMeta.TryGetValue("local", out var localObj)
            && localObj?.ToString() is { Length: > 0 } localMeta)
        {
            // Missing fields fall back: utc to the local string, time zone id to the machine's
            // local zone, display name to empty, an unparsable unix value to 0, and time source to
            // the tool's own name.
            return new SystemDateTimeSnapshot
            {
                LocalIso = localMeta,
                UtcIso = dictMeta.TryGetValue("utc", out var u) ? u?.ToString() ?? localMeta : localMeta,
                TimeZoneId = dictMeta.TryGetValue("timeZoneId", out var tz) ? tz?.ToString() ?? TimeZoneInfo.Local.Id : TimeZoneInfo.Local.Id,
                TimeZoneDisplayName = dictMeta.TryGetValue("timeZoneDisplayName", out var td) ? td?.ToString() ?? string.Empty : string.Empty,
                UnixSeconds = dictMeta.TryGetValue("unix", out var unixObj) && long.TryParse(unixObj?.ToString(), out var unixParsedMeta)
                    ? unixParsedMeta
                    : 0,
                FormattedZh = fz?.ToString() ?? string.Empty,
                FormattedEn = result.Metadata.TryGetValue("formatted_en", out var en) ? en?.ToString() ?? string.Empty : string.Empty,
                TimeSource = dictMeta.TryGetValue("timeSource", out var ts) ? ts?.ToString() ?? SystemDateTimeTool.ToolName : SystemDateTimeTool.ToolName
            };
        }

        if (result.Data is SystemDateTimeSnapshot typed)
        {
            return typed;
        }

        if (result.Data is not Dictionary<string, object> dict)
        {
            return null;
        }

        try
        {
            // A nested "formatted" value that is not a dictionary leaves the Chinese text empty,
            // so it is generated from the local timestamp further down.
            var local = dict.TryGetValue("local", out var l) ? l?.ToString() : null;
            var formattedObj = dict.TryGetValue("formatted", out var f) ? f : null;
            var formatted = string.Empty;
            if (formattedObj is Dictionary<string, object> formattedMap
                && formattedMap.TryGetValue("zh", out var z))
            {
                formatted = z?.ToString() ?? string.Empty;
            }

            // Without a local timestamp no snapshot can be built, so this shape is rejected.
            if (string.IsNullOrWhiteSpace(local))
            {
                return null;
            }

            // If formatted Chinese text is absent, DateTimeOffset.Parse runs on the local string;
            // a value it cannot parse throws, and the catch turns that into null.
            return new SystemDateTimeSnapshot
            {
                LocalIso = local,
                UtcIso = dict.TryGetValue("utc", out var u) ? u?.ToString() ?? local : local,
                TimeZoneId = dict.TryGetValue("timeZoneId", out var tz) ? tz?.ToString() ?? TimeZoneInfo.Local.Id : TimeZoneInfo.Local.Id,
                TimeZoneDisplayName = dict.TryGetValue("timeZoneDisplayName", out var td) ? td?.ToString() ?? string.Empty : string.Empty,
                UnixSeconds = dict.TryGetValue("unix", out var unixObj) && long.TryParse(unixObj?.ToString(), out var unixParsed)
                    ? unixParsed
                    : 0,
                FormattedZh = string.IsNullOrWhiteSpace(formatted)
                    ? SystemDateTimeFormatter.FormatZh(DateTimeOffset.Parse(local))
                    : formatted,
                FormattedEn = formattedObj is Dictionary<string, object> fm
                    && fm.TryGetValue("en", out var en)
                    ? en?.ToString() ?? string.Empty
                    : string.Empty,
                TimeSource = dict.TryGetValue("timeSource", out var ts) ? ts?.ToString() ?? SystemDateTimeTool.ToolName : SystemDateTimeTool.ToolName
            };
        }
        catch
        {
            return null;
        }
    }

    private static Dictionary<string, object>? ParsePayloadDictionary(ToolResult result)
    {
        // A dictionary result is returned as the same instance, not copied, so slot extraction
        // reads the tool's own object.
        if (result.Data is Dictionary<string, object> dict)
        {
            return dict;
        }

        if (result.Data is null)
        {
            return null;
        }

        try
        {
            // Other Data shapes are round-tripped through JSON to get a dictionary; values then
            // come back as JsonElement.
            var json = JsonSerializer.Serialize(result.Data);
            // Any Data that serializes to something other than a JSON object, such as an array or
            // a string, fails to deserialize and becomes null through the catch.
            return JsonSerializer.Deserialize<Dictionary<string, object>>(json);
        }
        catch
        {
            return null;
        }
    }
}
