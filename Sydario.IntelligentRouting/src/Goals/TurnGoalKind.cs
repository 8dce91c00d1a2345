/*
 * Lists the kinds of sub-goal a single turn may carry, such as clock, shell or knowledge requests.
 */
namespace Sydario.IntelligentRouting.Goals;

/// <summary>
/// 单回合子目标的种类
/// </summary>
public enum TurnGoalKind
{
    SystemClock,
    RelativeDate,
    ImageGen,
    ShellCommand,
    ShellNeedsClarify,
    KnowledgeRetrieve,
    KnowledgeStats,
    MemoryStats,
    Greeting,
    CapabilityIntro
}
