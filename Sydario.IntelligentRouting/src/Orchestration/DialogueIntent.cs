/*
 * Holds the state of one user input while it is handled: identity and correlation IDs, the input,
 * a cancellation source, a concurrent mailbox for follow-up messages, and a presentation gate. The
 * gate's TaskCompletionSource runs continuations asynchronously, so completing it doesn't run
 * awaiting code inline on the completing thread.
 */
using System.Collections.Concurrent;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Orchestration;

/// <summary>对话意图（用户输入的处理轨）</summary>
public sealed class DialogueIntent
{
    /// <summary>
    /// IntentId is fixed for each instance, while CorrelationId can be set at creation to tie
    /// several intents together.
    /// </summary>
    public Guid IntentId { get; } = Guid.NewGuid();

    /// <summary>同一用户会话内跨轨相关性（全局 message_id 之外的对话线）</summary>
    public Guid CorrelationId { get; init; } = Guid.NewGuid();

    public Guid? UserMessageId { get; init; }

    public DialogueIntentKind Kind { get; init; }

    public UserInput Input { get; init; } = null!;

    public DateTime StartedAtUtc { get; } = DateTime.UtcNow;

    public CancellationTokenSource Cts { get; } = new();

    public ConcurrentQueue<MailboxItem> Mailbox { get; } = new();

    /// <summary>已注入本意图运行上下文的用户消息 ID（防止 Inject 路径同条 MessageId 重复追加）。</summary>
    public List<Guid> InjectedMessageIds { get; } = new();

    /// <summary>随本轮用户输入携带的显式引用（如引用回答）。</summary>
    public List<Guid> ReferencedMessageIds { get; init; } = new();

    /// <summary>本意图轮次内单调递增的序号（1=首条意图，2,3...=Inject/并轨）。由 Orchestrator 分配。</summary>
    public int Sequence { get; set; }

    public bool IsHeavy { get; set; }

    public string? SupersededBy { get; set; }

    /// <summary>呈现门：同一对话额度内须 FIFO 整轮放行（避免与并行/前置意图抢 UI 与回复顺序）。</summary>
    public TaskCompletionSource<bool> PresentationGate { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool PresentationReleased { get; set; }
}
