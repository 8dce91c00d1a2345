using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Orchestration;

/// <summary>
/// In.Reply / In.Stream 呈现项。
/// Payload：Reply 的 RoutingResult 或 Stream 的 OnToken 回调；由 ApplicationFacade 转为 OnMessage。
/// </summary>
public sealed class PresentationItem
{
    public Guid IntentId { get; init; }

    /// <summary>
    /// Matches the owning intent's Sequence, so items can be shown in order.
    /// </summary>
    public int Sequence { get; init; }

    public DialogueMessageKind Kind { get; init; }

    public string Content { get; init; } = string.Empty;

    public Guid? MessageId { get; init; }

    public Guid CorrelationId { get; init; }

    public string? RoutingOutputJson { get; init; }

    /// <summary>
    /// Typed as object: a RoutingResult for a reply or a token callback for a stream; consumers
    /// must check which.
    /// </summary>
    public object? Payload { get; init; }
}
