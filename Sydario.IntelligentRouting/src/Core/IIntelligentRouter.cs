using Sydario.IntelligentRouting.Behavior;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Orchestration;

namespace Sydario.IntelligentRouting.Core;

/// <summary>
/// 智能路由器：一次用户输入走完一整轮（上下文、路由大脑、语言路由）。
/// </summary>
public interface IIntelligentRouter
{
    /// <summary>
    /// Runs one user turn. An empty input yields an error result rather than an exception;
    /// cancellation is rethrown.
    /// </summary>
    Task<RoutingResult> ProcessUserInputAsync(
        UserInput input,
        CancellationToken cancellationToken = default,
        Func<string, Task>? onIntermediateFeedback = null,
        Func<string, Task>? onUserVisibleProgress = null,
        IReadOnlyList<MailboxItem>? mailbox = null,
        IReadOnlyList<Guid>? referencedMessageIds = null,
        Guid? intentId = null,
        Func<IReadOnlyList<MailboxItem>>? mailboxPull = null);

    /// <summary>
    /// Chat-pane entry: routes the turn through <see cref="ProcessUserInputAsync"/>.
    /// <paramref name="onProgressBubble"/> receives the user-visible progress lines and
    /// <paramref name="onStage"/> the internal stage feedback; message ids the input cites under
    /// <c>referenced_message_ids</c> go along as referenced messages. The turn's behaviour trajectory,
    /// stamped with the trigger of <paramref name="progressScope"/>, is handed to
    /// <paramref name="outcomeReporter"/> once the turn has a result.
    /// </summary>
    async Task<RoutingResult> RouteAsync(
        UserInput input,
        IReadOnlyList<MailboxItem>? initialMailbox = null,
        Func<string, Task>? onProgressBubble = null,
        Func<string, Task>? onStage = null,
        Action<BehaviorTrajectory>? outcomeReporter = null,
        BehaviorProgressScope progressScope = BehaviorProgressScope.MainChat,
        CancellationToken cancellationToken = default)
    {
        var referencedIds = ChatTurnContextKeys.GetStringList(input.Context, ChatTurnContextKeys.ReferencedMessageIds)
            .Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();

        var result = await ProcessUserInputAsync(
            input,
            cancellationToken,
            onIntermediateFeedback: onStage,
            onUserVisibleProgress: onProgressBubble,
            mailbox: initialMailbox,
            referencedMessageIds: referencedIds.Count > 0 ? referencedIds : null).ConfigureAwait(false);

        if (result.BehaviorTrajectory != null)
        {
            result.BehaviorTrajectory.Trigger = progressScope switch
            {
                BehaviorProgressScope.MainChat => "chat",
                _ => result.BehaviorTrajectory.Trigger,
            };
            outcomeReporter?.Invoke(result.BehaviorTrajectory);
        }

        return result;
    }
}
