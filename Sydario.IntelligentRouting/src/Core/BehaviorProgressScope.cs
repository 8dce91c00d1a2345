namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// Where a routed turn shows its user-visible progress and which trigger its behaviour
/// trajectory carries.
/// </summary>
public enum BehaviorProgressScope
{
    /// <summary>The main chat pane: progress appears as chat bubbles; trajectory trigger "chat".</summary>
    MainChat,
}
