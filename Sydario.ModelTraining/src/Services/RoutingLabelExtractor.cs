/*
 * Reads the next_action string from a routing output JSON object and turns every failure path into
 * an empty string.
 */
using System.Text.Json;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 从路由输出 JSON 中提取 next_action 标签（与推理 device_id 约定一致）。
/// </summary>
public static class RoutingLabelExtractor
{
    public static string ExtractNextAction(string routingJson)
    {
        if (string.IsNullOrWhiteSpace(routingJson))
        {
            return string.Empty;
        }

        // Invalid JSON, a root that is not an object, or a next_action that is not a string all
        // throw here and fall through to the empty result.
        try
        {
            using var doc = JsonDocument.Parse(routingJson);
            if (doc.RootElement.TryGetProperty("next_action", out var action))
            {
                return action.GetString() ?? string.Empty;
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
