namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// Presentation depth for recall responses.
/// </summary>
public enum ConversationRecallPresentMode
{
    /// <summary>
    /// Numbers are explicit, so reordering members keeps each existing value's meaning.
    /// </summary>
    Overview = 0,
    Detail = 1,
    Summary = 2
}
