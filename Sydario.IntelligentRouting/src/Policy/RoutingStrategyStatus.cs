/*
 * Identity of the effective strategy pack; PackKey joins the id and version, e.g.
 * "factory-default@1".
 */
namespace Sydario.IntelligentRouting.Policy;

/// <summary>当前路由策略包状态（对话轨 status context / goal）</summary>
public sealed class RoutingStrategyStatus
{
    public string PackId { get; set; } = string.Empty;

    public int Version { get; set; }

    public string PersonaTone { get; set; } = string.Empty;

    public string PackKey => $"{PackId}@{Version}";
}
