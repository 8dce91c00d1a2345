/*
 * Barge-in check result: chosen action, whether the user forced a stop, and the reason.
 */
namespace Sydario.IntelligentRouting.Orchestration;

public sealed class BargeInDecision
{
    public BargeInAction Action { get; set; }

    public bool UserForceStop { get; set; }

    public string Reason { get; set; } = string.Empty;

    public bool RelatedToActiveIntent { get; set; } = true;
}
