/*
 * Coordinates concurrent intents within each session. BeginIntent registers an intent with a
 * per-session sequence number and queues it for presentation, and a new topic cancels running
 * follow-up intents. Heavy work is serialized across all sessions through one semaphore lease, and
 * new messages can be queued into the oldest active intent's mailbox. WaitForPresentationTurnAsync
 * polls until earlier queued intents have ended. CompleteIntent, CancelActive and superseding each
 * remove an intent from the active set and settle its presentation gate once; all session state is
 * read and changed under the single _gate lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.IntelligentRouting.Core.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Orchestration
{
    /// <summary>
    /// 对话编排器 - 管理会话内并发意图、插话裁决与展示顺序
    /// </summary>
    public sealed class DialogueOrchestrator
    {
        private readonly IWslContainerdLogger _logger;
        private readonly object _gate = new();
        /// <summary>
        /// Read and changed only while holding _gate; SessionState has no locking of its own.
        /// </summary>
        private readonly Dictionary<string, SessionState> _sessions = new();
        /// <summary>
        /// Shared by every session, so at most one heavy intent per orchestrator holds a compute
        /// lease at a time.
        /// </summary>
        private readonly SemaphoreSlim _heavyGate = new(1, 1);

        /// <summary>轻量任务最大并行数</summary>
        public int MaxLightParallel { get; set; } = 2;

        public DialogueOrchestrator(IWslContainerdLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 会话是否存在活动意图
        /// </summary>
        public bool HasActiveIntent(string sessionKey)
        {
            lock (_gate)
            {
                return _sessions.TryGetValue(sessionKey, out var state) && state.Active.Count > 0;
            }
        }

        /// <summary>
        /// 获取最早开始的活动意图
        /// </summary>
        public DialogueIntent? GetPrimaryActiveIntent(string sessionKey)
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionKey, out var state))
                    return null;

                // The lowest Sequence is the earliest-begun intent still active. Returns null for
                // an unknown session or when no intent is active.
                return state.Active.Values.OrderBy(i => i.Sequence).FirstOrDefault();
            }
        }

        /// <summary>
        /// 取消会话内所有活动意图
        /// </summary>
        public void CancelActive(string sessionKey, string reason = "user_stop")
        {
            List<DialogueIntent> cancelled;
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionKey, out var state))
                    return;

                // Copied to a list first, because the loop removes entries from Active while it
                // iterates.
                cancelled = state.Active.Values.ToList();
                foreach (var intent in cancelled)
                {
                    intent.SupersededBy = reason;
                    // Cancel can throw, for example when a registered callback fails. The
                    // exception is swallowed so the remaining intents are still removed and
                    // released.
                    try
                    {
                        intent.Cts.Cancel();
                    }
                    catch
                    {
                    }

                    state.Active.Remove(intent.IntentId);

                    // PresentationReleased settles each gate at most once; a cancelled intent gets
                    // false.
                    if (!intent.PresentationReleased)
                    {
                        intent.PresentationReleased = true;
                        intent.PresentationGate.TrySetResult(false);
                    }
                }

                // Removes ended intents from the head of the presentation queue so that a waiting
                // later intent can take its turn.
                DrainPresentationOrder(state);
            }

            // Logged after leaving the lock. The count is 0 when the session exists but has no
            // active intent.
            _logger.LogInformation("DialogueOrchestrator 取消会话意图: {0}, count={1}, reason={2}",
                sessionKey, cancelled.Count, reason);
        }

        /// <summary>
        /// 尝试将新消息注入到当前活动意图的信箱
        /// </summary>
        public bool TryInject(string sessionKey, string content, Guid messageId, IReadOnlyList<Guid> referencedIds, out DialogueIntent? target)
        {
            lock (_gate)
            {
                // The helper that takes no lock is used because _gate is already held here.
                target = GetPrimaryActiveIntentUnsafe(sessionKey);
                if (target == null)
                    return false;

                // Messages go to the earliest active intent. A null referencedIds becomes an empty
                // array.
                target.Mailbox.Enqueue(new MailboxItem
                {
                    MessageId = messageId,
                    Content = content,
                    ReferencedMessageIds = referencedIds ?? Array.Empty<Guid>()
                });
                target.InjectedMessageIds.Add(messageId);
                return true;
            }
        }

        /// <summary>
        /// 对插话进行裁决
        /// </summary>
        public BargeInDecision Adjudicate(string sessionKey, string newText, bool forceStop = false)
        {
            // Reads the active intent under the lock, then decides outside it. With no active
            // intent, the adjudicator receives null content and kind.
            var active = GetPrimaryActiveIntent(sessionKey);
            return BargeInAdjudicator.Decide(active?.Input.Content, newText, forceStop, active?.Kind);
        }

        /// <summary>
        /// 开始新的意图
        /// </summary>
        public DialogueIntent BeginIntent(
            string sessionKey,
            UserInput input,
            DialogueIntentKind kind,
            Guid? userMessageId = null,
            IReadOnlyList<Guid>? referencedIds = null,
            bool isHeavy = false)
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionKey, out var state))
                {
                    state = new SessionState();
                    _sessions[sessionKey] = state;
                }

                // CorrelationId reuses the input's TurnId when it parses as a Guid, otherwise a
                // new Guid. Sequence is pre-incremented, so the first intent in a session gets 1.
                var intent = new DialogueIntent
                {
                    Kind = kind,
                    Input = input,
                    UserMessageId = userMessageId,
                    CorrelationId = Guid.TryParse(input.TurnId, out var turnId) ? turnId : Guid.NewGuid(),
                    ReferencedMessageIds = referencedIds?.ToList() ?? new List<Guid>(),
                    IsHeavy = isHeavy,
                    Sequence = ++state.NextSequence
                };

                // 新话题会取代正在进行的后续类意图
                if (kind == DialogueIntentKind.NewTopic)
                {
                    // Only Continuation and Clarification intents are superseded; other kinds,
                    // including earlier NewTopic intents, keep running. The new intent is not yet
                    // in Active, so it cannot supersede itself.
                    var superseded = state.Active.Values
                        .Where(i => i.Kind is DialogueIntentKind.Continuation or DialogueIntentKind.Clarification)
                        .ToList();

                    foreach (var old in superseded)
                    {
                        old.SupersededBy = intent.IntentId.ToString();
                        try
                        {
                            old.Cts.Cancel();
                        }
                        catch
                        {
                        }

                        state.Active.Remove(old.IntentId);

                        if (!old.PresentationReleased)
                        {
                            old.PresentationReleased = true;
                            old.PresentationGate.TrySetResult(false);
                        }
                    }
                }

                // Registered and queued together, so presentation order follows BeginIntent order.
                state.Active[intent.IntentId] = intent;
                state.PresentationOrder.Enqueue(intent.IntentId);
                return intent;
            }
        }

        /// <summary>
        /// 获取计算资源租约（重任务串行执行）
        /// </summary>
        public async Task<IDisposable> AcquireComputeAsync(DialogueIntent intent, CancellationToken ct)
        {
            // Light intents get a lease whose Dispose does nothing, so callers can dispose every
            // lease the same way.
            if (!intent.IsHeavy)
                return new NopLease();

            // If ct is cancelled during the wait, WaitAsync throws OperationCanceledException and
            // no lease is returned, so nothing needs releasing.
            await _heavyGate.WaitAsync(ct).ConfigureAwait(false);
            return new SemaphoreLease(_heavyGate);
        }

        /// <summary>
        /// 完成意图
        /// </summary>
        public void CompleteIntent(string sessionKey, Guid intentId, bool success)
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionKey, out var state))
                    return;

                // An intent already removed by cancellation or superseding is skipped, so its gate
                // keeps the false it was given.
                if (state.Active.TryGetValue(intentId, out var intent))
                {
                    state.Active.Remove(intentId);
                    if (!intent.PresentationReleased)
                    {
                        intent.PresentationReleased = true;
                        intent.PresentationGate.TrySetResult(success);
                    }
                }

                DrainPresentationOrder(state);
            }
        }

        /// <summary>
        /// 等待轮到该意图展示结果
        /// </summary>
        public async Task WaitForPresentationTurnAsync(DialogueIntent intent, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                lock (_gate)
                {
                    // The key is rebuilt from the input as UserId:SessionId, so the other methods
                    // must get keys in that same form for this wait to find the session. An
                    // unknown key ends the wait at once.
                    var sessionKey = intent.Input.UserId + ":" + intent.Input.SessionId;
                    if (!_sessions.TryGetValue(sessionKey, out var state))
                        break;

                    // 跳过已结束的意图
                    while (state.PresentationOrder.Count > 0
                           && state.PresentationOrder.Peek() != intent.IntentId
                           && !state.Active.ContainsKey(state.PresentationOrder.Peek()))
                    {
                        // Dequeues ended intents ahead of this one, stopping at this intent or at
                        // the first one still active.
                        state.PresentationOrder.Dequeue();
                    }

                    // The wait ends when this intent reaches the head, or when the queue is empty,
                    // for example because this intent was already dequeued.
                    if (state.PresentationOrder.Count == 0 || state.PresentationOrder.Peek() == intent.IntentId)
                        break;
                }

                // Polls every 40 ms. Cancellation during the delay throws
                // OperationCanceledException, while a token cancelled before the loop check just
                // ends the loop.
                await Task.Delay(40, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 标记意图已展示
        /// </summary>
        public void MarkPresented(string sessionKey, Guid intentId)
        {
            lock (_gate)
            {
                if (!_sessions.TryGetValue(sessionKey, out var state))
                    return;

                // Dequeues only when this intent is at the head. For any other intent, the call
                // only drains ended intents.
                if (state.PresentationOrder.Count > 0 && state.PresentationOrder.Peek() == intentId)
                    state.PresentationOrder.Dequeue();

                DrainPresentationOrder(state);
            }
        }

        /// <summary>
        /// 取出信箱中的所有消息
        /// </summary>
        public IReadOnlyList<MailboxItem> DrainMailbox(DialogueIntent intent)
        {
            var items = new List<MailboxItem>();
            // Runs without _gate and empties whatever is queued at this moment; messages injected
            // later wait for the next call.
            while (intent.Mailbox.TryDequeue(out var item))
            {
                items.Add(item);
            }
            return items;
        }

        private DialogueIntent? GetPrimaryActiveIntentUnsafe(string sessionKey)
        {
            if (!_sessions.TryGetValue(sessionKey, out var state))
                return null;

            return state.Active.Values.OrderBy(i => i.Sequence).FirstOrDefault();
        }

        private static void DrainPresentationOrder(SessionState state)
        {
            // Only the head is examined, so ended intents behind an active one stay queued until
            // they reach the head.
            while (state.PresentationOrder.Count > 0 && !state.Active.ContainsKey(state.PresentationOrder.Peek()))
            {
                state.PresentationOrder.Dequeue();
            }
        }

        private sealed class SessionState
        {
            public int NextSequence { get; set; }
            public Dictionary<Guid, DialogueIntent> Active { get; } = new();
            public Queue<Guid> PresentationOrder { get; } = new();
        }

        private sealed class NopLease : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private sealed class SemaphoreLease : IDisposable
        {
            private readonly SemaphoreSlim _sem;
            private int _disposed;

            public SemaphoreLease(SemaphoreSlim sem)
            {
                _sem = sem;
            }

            public void Dispose()
            {
                // Exchange lets only the first Dispose release. A second Release would push the
                // semaphore past its maximum of 1 and throw SemaphoreFullException.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    _sem.Release();
                }
            }
        }
    }
}
