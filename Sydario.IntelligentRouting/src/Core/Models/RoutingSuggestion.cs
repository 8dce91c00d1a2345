namespace Sydario.IntelligentRouting.Core.Models;

/// <summary>
/// 路由建议（建议功能已并入 RouterBrain，当前不带字段）。
/// </summary>
public class RoutingSuggestion
{
}
