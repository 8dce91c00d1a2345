/*
 * Plain data record holding a user input, the decision taken, a flag, a timestamp and an optional
 * error reason.
 */
namespace Sydario.IntelligentRouting.Brain;

/// <summary>
/// 决策模式
/// </summary>
public class DecisionPattern
{
    public string UserInput { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public bool Context { get; set; }
    public DateTime Timestamp { get; set; }
    public string? ErrorReason { get; set; }
}
