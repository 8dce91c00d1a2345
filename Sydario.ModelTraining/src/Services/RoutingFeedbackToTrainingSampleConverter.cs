/*
 * Converts routing feedback records into weighted training samples for a routing model. The
 * feedback records' Metadata dictionary is the shared state: CleanFeedbackData drops unusable
 * records and writes dynamic-fact flags into it, and CalculateSampleWeight and
 * ConvertToTrainingSamples later read those flags. Cleaning must therefore run before conversion
 * for the dynamic-fact direct-answer discount to apply. DeduplicateForTraining keeps the newest
 * record per session-and-input key, and SelectPositiveForTraining keeps correct, non-refusal
 * records. ConvertToTrainingSamples then builds each sample's input, label, weight and
 * carried-over metadata.
 */
using System.Text.Json;
using Sydario.ModelTraining.API;
using WslContainerd.Logging.Abstractions;

namespace Sydario.ModelTraining.Services;

public class RoutingFeedbackToTrainingSampleConverter
{
    private readonly IWslContainerdLogger _logger;

    public RoutingFeedbackToTrainingSampleConverter(IWslContainerdLogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 将路由反馈数据转换为训练样本
    /// </summary>
    public TrainingSample[] ConvertToTrainingSamples(RoutingFeedbackData[] feedbackData, bool onlyCorrect = true)
    {
        // Any exception, including one from a null feedbackData array, is caught below and returns
        // an empty array, so one failing record discards the whole batch.
        try
        {
            _logger.LogInformation("开始转换路由反馈数据为训练样本: 反馈数量={Count}, 仅正确={OnlyCorrect}",
                feedbackData.Length,
                onlyCorrect);

            var samples = new List<TrainingSample>();

            foreach (var feedback in feedbackData)
            {
                // Capability-refusal records are skipped even when onlyCorrect is false;
                // CleanFeedbackData and SelectPositiveForTraining apply the same check.
                if (IsCapabilityRefuseMetadata(feedback.Metadata))
                    continue;

                if (onlyCorrect && !feedback.IsCorrect)
                    continue;

                if (string.IsNullOrWhiteSpace(feedback.RoutingOutputJson))
                {
                    _logger.LogWarning("跳过反馈数据（缺少路由输出JSON）: 反馈ID={FeedbackId}", feedback.Id);
                    continue;
                }

                // The label is either a compact behaviour JSON or the raw routing output, as
                // decided in BuildBehaviorPrimaryLabel.
                var primaryLabel = BuildBehaviorPrimaryLabel(feedback.RoutingOutputJson, feedback.Metadata);
                var weight = CalculateSampleWeight(feedback);
                // The digest multiplier applies only when the stored value is a string-keyed
                // object dictionary; any other type, such as a JsonElement, leaves the weight
                // unchanged.
                if (feedback.Metadata?.TryGetValue("interaction_digest", out var digestObj) == true
                    && digestObj != null)
                {
                    if (digestObj is IReadOnlyDictionary<string, object> digest)
                    {
                        weight *= InteractionDigestBuilder.WeightMultiplier(digest, feedback.IsCorrect);
                    }
                    else if (digestObj is Dictionary<string, object> dict)
                    {
                        weight *= InteractionDigestBuilder.WeightMultiplier(dict, feedback.IsCorrect);
                    }
                }

                // The weight is clamped again because the digest multiplier can push the already
                // clamped base weight outside 0.1 to 3.0.
                var sample = new TrainingSample
                {
                    Input = BuildTrainingInput(feedback),
                    Label = primaryLabel,
                    Weight = Math.Max(0.1f, Math.Min(3.0f, weight)),
                    Metadata = new Dictionary<string, object>
                    {
                        ["feedback_id"] = feedback.Id,
                        ["is_correct"] = feedback.IsCorrect,
                        ["feedback_timestamp"] = feedback.FeedbackTimestamp.ToString("O"),
                        ["session_id"] = feedback.SessionId ?? string.Empty,
                        ["turn_id"] = feedback.TurnId?.ToString() ?? string.Empty,
                        ["feedback_reason"] = feedback.FeedbackReason ?? string.Empty,
                        ["routing_output_full"] = feedback.RoutingOutputJson,
                        ["training_layer"] = "behavior"
                    },
                    CreatedAt = feedback.FeedbackTimestamp
                };

                // prior_context is stored in its string form, and has_prior_context is set only
                // together with it.
                if (feedback.Metadata != null
                    && feedback.Metadata.TryGetValue("prior_context", out var priorObj)
                    && priorObj != null
                    && !string.IsNullOrWhiteSpace(priorObj.ToString()))
                {
                    sample.Metadata["prior_context"] = priorObj.ToString()!;
                    sample.Metadata["has_prior_context"] = true;
                }
                if (feedback.Metadata != null
                    && feedback.Metadata.TryGetValue("persona_snapshot", out var personaObj)
                    && personaObj != null)
                {
                    sample.Metadata["persona_snapshot"] = personaObj;
                }

                if (feedback.Metadata != null
                    && feedback.Metadata.TryGetValue("interaction_digest", out var digestMetaObj)
                    && digestMetaObj != null)
                {
                    sample.Metadata["interaction_digest"] = digestMetaObj;
                }

                // Only correct feedback with a non-blank response gets the secondary expression
                // layer, so rejected responses never become expression examples.
                if (feedback.IsCorrect && !string.IsNullOrWhiteSpace(feedback.SystemResponse))
                {
                    sample.Metadata["expression_text"] = feedback.SystemResponse;
                    sample.Metadata["training_layer_secondary"] = "expression";
                }

                // These values are copied unchanged; they are not parsed or validated as JSON
                // arrays.
                MergeJsonArrayMeta(feedback.Metadata, sample.Metadata, "referenced_message_ids");
                MergeJsonArrayMeta(feedback.Metadata, sample.Metadata, "reason_tags");
                if (feedback.Metadata != null
                    && feedback.Metadata.TryGetValue("user_complaint_text", out var complaintObj)
                    && complaintObj != null)
                {
                    sample.Metadata["user_complaint_text"] = complaintObj.ToString() ?? string.Empty;
                }

                samples.Add(sample);
            }

            _logger.LogInformation("路由反馈数据转换完成: 输入={InputCount}, 输出={OutputCount}",
                feedbackData.Length,
                samples.Count);

            return samples.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "转换路由反馈数据为训练样本失败");
            return Array.Empty<TrainingSample>();
        }
    }

    /// <summary>
    /// 计算样本权重（基于反馈的特征）
    /// </summary>
    private float CalculateSampleWeight(RoutingFeedbackData feedback)
    {
        // The base weight is multiplied by an outcome factor, an age decay and a reason bonus,
        // then clamped. For example, correct feedback given today with a reason gives 1.0 × 1.5 ×
        // 1.0 × 1.2 = 1.8.
        float weight = 1.0f;

        // The dynamic-fact flag is checked first, so it overrides the 1.5 correctness bonus.
        // CleanFeedbackData sets the flag only on correct records.
        if (IsMetadataTrue(feedback.Metadata, "dynamic_fact_direct_answer"))
        {
            weight *= 0.15f;
        }
        else if (feedback.IsCorrect)
        {
            weight *= 1.5f;
        }
        else
        {
            weight *= 0.85f;
        }

        // The decay falls linearly by age. At 73 days, 1 − 73/365 = 0.8. It bottoms out at 0.5
        // from about 182.5 days onward.
        var ageDays = (DateTime.UtcNow - feedback.FeedbackTimestamp).TotalDays;
        var timeDecay = Math.Max(0.5f, 1.0f - (float)(ageDays / 365.0));
        weight *= timeDecay;

        if (!string.IsNullOrWhiteSpace(feedback.FeedbackReason))
        {
            weight *= 1.2f;
        }

        // The lowest reachable value is 0.15 × 0.5 = 0.075, which this clamp raises to 0.1.
        return Math.Max(0.1f, Math.Min(3.0f, weight));
    }

    /// <summary>
    /// The check requires parseable JSON whose root object has a next_action property. A non-object
    /// root makes TryGetProperty throw, which is caught and reported as invalid.
    /// </summary>
    public bool ValidateRoutingOutputJson(string routingOutputJson)
    {
        if (string.IsNullOrWhiteSpace(routingOutputJson))
            return false;

        try
        {
            var doc = JsonDocument.Parse(routingOutputJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("next_action", out _))
            {
                _logger.LogWarning("路由输出JSON缺少next_action字段");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("路由输出JSON格式验证失败: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks run in order: blank input, then invalid routing JSON, then capability refusal. Kept
    /// records are tagged in place, so the caller's objects get their Metadata created or changed.
    /// On any exception, the original array is returned unfiltered.
    /// </summary>
    public RoutingFeedbackData[] CleanFeedbackData(RoutingFeedbackData[] feedbackData)
    {
        try
        {
            _logger.LogInformation("开始清洗反馈数据: 输入数量={Count}", feedbackData.Length);

            var cleaned = new List<RoutingFeedbackData>();

            foreach (var feedback in feedbackData)
            {
                if (string.IsNullOrWhiteSpace(feedback.UserInput))
                {
                    _logger.LogDebug("跳过空输入的反馈: 反馈ID={FeedbackId}", feedback.Id);
                    continue;
                }

                if (!ValidateRoutingOutputJson(feedback.RoutingOutputJson))
                {
                    _logger.LogDebug("跳过无效JSON的反馈: 反馈ID={FeedbackId}", feedback.Id);
                    continue;
                }

                if (IsCapabilityRefuseMetadata(feedback.Metadata))
                {
                    _logger.LogDebug("跳过能力拒答反馈: 反馈ID={FeedbackId}", feedback.Id);
                    continue;
                }

                // Either signal marks the record as dynamic_fact. The direct-answer flag, which
                // cuts the weight to 0.15, is added only when the routing output itself looks like
                // a dynamic fact and the feedback is correct.
                if (DynamicFactSampleFilter.IsDynamicFactUserInput(feedback.UserInput)
                    || DynamicFactSampleFilter.DirectAnswerLooksLikeDynamicFact(feedback.RoutingOutputJson))
                {
                    feedback.Metadata ??= new Dictionary<string, object>();
                    feedback.Metadata["dynamic_fact"] = true;
                    if (DynamicFactSampleFilter.DirectAnswerLooksLikeDynamicFact(feedback.RoutingOutputJson)
                        && feedback.IsCorrect)
                    {
                        feedback.Metadata["dynamic_fact_direct_answer"] = true;
                    }
                }

                cleaned.Add(feedback);
            }

            _logger.LogInformation("反馈数据清洗完成: 输入={InputCount}, 输出={OutputCount}",
                feedbackData.Length,
                cleaned.Count);

            return cleaned.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "清洗反馈数据失败");
            return feedbackData;
        }
    }

    /// <summary>
    /// 按会话 + UserInput 去重；不同会话即使文案相同也保留。会话未知时回退为文案维度去重。
    /// </summary>
    public RoutingFeedbackData[] DeduplicateForTraining(RoutingFeedbackData[] cleanedData)
    {
        // Keys compare case-insensitively, so inputs "Hi" and "hi " in the same session collapse
        // into one key, s:sessionId|hi.
        var bestByKey = new Dictionary<string, RoutingFeedbackData>(StringComparer.OrdinalIgnoreCase);
        // Records are visited newest first and only the first record per key is stored, so the
        // newest feedback wins.
        foreach (var feedback in cleanedData.OrderByDescending(f => f.FeedbackTimestamp))
        {
            var input = feedback.UserInput?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(input))
                continue;

            var sessionKey = feedback.SessionId?.Trim() ?? string.Empty;
            // The "N" format gives 32 hex digits without hyphens.
            var turnKey = feedback.TurnId?.ToString("N") ?? string.Empty;
            // Session takes precedence over turn. The s: and t: prefixes keep these keys from
            // colliding with the bare-input key used when both are missing.
            var dedupeKey = !string.IsNullOrEmpty(sessionKey)
                ? $"s:{sessionKey}|{input}"
                : !string.IsNullOrEmpty(turnKey)
                    ? $"t:{turnKey}|{input}"
                    : input;

            if (!bestByKey.ContainsKey(dedupeKey))
                bestByKey[dedupeKey] = feedback;
        }

        var deduped = bestByKey.Values.OrderByDescending(f => f.FeedbackTimestamp).ToArray();
        // The count also shrinks when records with blank input are dropped, so this log covers
        // those too.
        if (cleanedData.Length > deduped.Length)
        {
            _logger.LogInformation(
                "训练样本去重: 清洗后={Before}, 按会话+输入去重后={After}",
                cleanedData.Length,
                deduped.Length);
        }

        return deduped;
    }

    internal static string BuildTrainingInput(RoutingFeedbackData feedback)
    {
        return ConditionedTrainingInputBuilder.BuildFromMetadata(
            feedback.UserInput ?? string.Empty,
            feedback.Metadata);
    }

    /// <summary>
    /// Unlike ConvertToTrainingSamples with onlyCorrect, this filter returns the feedback records
    /// themselves, not samples.
    /// </summary>
    public RoutingFeedbackData[] SelectPositiveForTraining(RoutingFeedbackData[] dedupedByInput)
    {
        return dedupedByInput
            .Where(f => f.IsCorrect && !IsCapabilityRefuseMetadata(f.Metadata))
            .ToArray();
    }

    private static bool IsCapabilityRefuseMetadata(Dictionary<string, object>? metadata)
        => IsMetadataTrue(metadata, "capability_refuse");

    /// <summary>
    /// A value counts as true if it is a bool true, a string that parses as true (bool.TryParse is
    /// case-insensitive), a JSON true, or a JSON string that parses as true. Numbers such as 1
    /// count as false.
    /// </summary>
    private static bool IsMetadataTrue(Dictionary<string, object>? metadata, string key)
    {
        if (metadata is null || metadata.Count == 0)
            return false;

        if (!metadata.TryGetValue(key, out var raw) || raw is null)
            return false;

        return raw switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            JsonElement element when element.ValueKind == JsonValueKind.True => true,
            JsonElement element when element.ValueKind == JsonValueKind.String
                                     && bool.TryParse(element.GetString(), out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// A compact behaviour label is built only when there is trajectory data: a tool_plan array, a
    /// behavior_trajectory metadata entry with a non-null value, or a behavior_trajectory property.
    /// Otherwise, or when parsing or property access throws (for example on a non-object root or
    /// trajectory), the raw routing JSON is returned.
    /// </summary>
    private static string BuildBehaviorPrimaryLabel(
        string routingOutputJson,
        Dictionary<string, object>? metadata)
    {
        if (string.IsNullOrWhiteSpace(routingOutputJson))
            return string.Empty;

        try
        {
            using var doc = JsonDocument.Parse(routingOutputJson);
            var root = doc.RootElement;
            var hasToolPlan = root.TryGetProperty("tool_plan", out var toolPlanProp)
                              && toolPlanProp.ValueKind == JsonValueKind.Array;
            object? metaTrajectory = null;
            if (metadata is not null
                && metadata.TryGetValue("behavior_trajectory", out var trajectoryMeta))
            {
                metaTrajectory = trajectoryMeta;
            }

            if (hasToolPlan
                || metaTrajectory is not null
                || root.TryGetProperty("behavior_trajectory", out _))
            {
                // Scalars are read with JsonElement.ToString, so rounds becomes a string such as
                // "3". Missing fields stay as explicit nulls in the serialized label.
                var behavior = new Dictionary<string, object?>
                {
                    ["next_action"] = root.TryGetProperty("next_action", out var na)
                        ? na.ToString()
                        : null,
                    ["tool_plan"] = hasToolPlan
                        ? JsonSerializer.Deserialize<object>(toolPlanProp.GetRawText())
                        : null,
                    ["path_tier"] = root.TryGetProperty("path_tier", out var pt) ? pt.ToString() : null,
                    ["decision_tier"] = root.TryGetProperty("decision_tier", out var dt) ? dt.ToString() : null,
                    ["rounds"] = root.TryGetProperty("rounds", out var rounds) ? rounds.ToString() : null,
                    ["source"] = root.TryGetProperty("source", out var src) ? src.ToString() : null
                };

                if (root.TryGetProperty("behavior_trajectory", out var traj)
                    && traj.TryGetProperty("next_action_sequence", out var seq))
                {
                    behavior["next_action_sequence"] = JsonSerializer.Deserialize<object>(seq.GetRawText());
                }

                if (root.TryGetProperty("referenced_message_ids", out var refs))
                {
                    behavior["referenced_message_ids"] = JsonSerializer.Deserialize<object>(refs.GetRawText());
                }

                return JsonSerializer.Serialize(behavior);
            }
        }
        catch
        {
            // Fall back to raw structured output for non-trajectory feedback.
        }

        return routingOutputJson;
    }

    /// <summary>
    /// The value is copied by reference as-is. Absent or null source values leave the target
    /// untouched.
    /// </summary>
    private static void MergeJsonArrayMeta(
        Dictionary<string, object>? source,
        Dictionary<string, object> target,
        string key)
    {
        if (source is null || !source.TryGetValue(key, out var raw) || raw is null)
            return;

        target[key] = raw;
    }
}
