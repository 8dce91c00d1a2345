/*
 * Describes one fact sub-goal within a turn; only Completed can change after construction, and
 * every other member is init-only.
 */
namespace Sydario.IntelligentRouting.Goals;

/// <summary>
/// 单回合内一个已识别的「事实型子问题」；完成后由主流程询问是否继续其余目标。
/// </summary>
public sealed class TurnGoal
{
    public required string Id { get; init; }
    public required TurnGoalKind Kind { get; init; }
    public required string Label { get; init; }

    /// <summary>工具类目标：该子问题应优先调用的工具名。</summary>
    public string? PreferredTool { get; init; }

    public bool Completed { get; set; }
    public bool NeedsUserClarification { get; init; }
}
