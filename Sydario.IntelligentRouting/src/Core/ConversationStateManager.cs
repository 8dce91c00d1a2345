/*
 * Keeps one session per conversation id so the code running the AI can pause until someone else
 * supplies user input. StartConversation creates the session. WaitForUserInputAsync marks it as
 * waiting, stores the question and awaits the session's semaphore. ProvideUserInput stores the
 * reply and releases that semaphore, so the waiting call can read the reply, clear it and return
 * it. EndConversation removes the session and wakes any waiting call before disposing of it. The
 * two sides share state only through the session's plain properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WslContainerd.Logging.Abstractions;
using System.Collections.Concurrent;

namespace Sydario.IntelligentRouting.Core
{
    /// <summary>
    /// 对话状态管理器
    /// 管理每个对话会话的状态，支持AI暂停等待用户输入
    /// </summary>
    public class ConversationStateManager
    {
        private readonly IWslContainerdLogger _logger;
        /// <summary>
        /// Keyed by conversation id, so different callers can start, look up and end sessions at
        /// the same time.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConversationSession> _sessions;

        public ConversationStateManager(IWslContainerdLogger logger)
        {
            _logger = logger;
            _sessions = new ConcurrentDictionary<string, ConversationSession>();
        }

        /// <summary>
        /// 开始新会话
        /// </summary>
        public void StartConversation(string conversationId)
        {
            var session = new ConversationSession(conversationId);
            // A session that already exists under the same id is replaced by the new one.
            _sessions.AddOrUpdate(conversationId, session, (key, existing) => session);
            _logger.LogInformation("开始新对话会话: {0}", conversationId);
        }

        /// <summary>
        /// AI执行ask_user工具时，等待用户输入
        /// 这个方法会阻塞AI继续执行，直到用户提供输入
        /// </summary>
        public async Task<string> WaitForUserInputAsync(string conversationId, string askUserContent, CancellationToken ct = default)
        {
            if (!_sessions.TryGetValue(conversationId, out var session))
            {
                _logger.LogWarning("会话不存在: {0}", conversationId);
                // An unknown id returns at once without waiting. The empty string here is the same
                // value a caller gets when no reply was stored.
                return string.Empty;
            }

            // 标记为等待状态
            session.IsWaitingForUserInput = true;
            session.AskUserContent = askUserContent;

            _logger.LogDebug("AI暂停思考，等待用户输入: {0}", askUserContent);

            // 使用信号量阻塞，直到用户提供输入
            try
            {
                // The semaphore starts at a count of 0, so this blocks until a Release. Cancelling
                // ct throws OperationCanceledException instead.
                await session.UserInputSemaphore.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Clearing the flag makes later ProvideUserInput calls be ignored rather than
                // release a semaphore that nobody is waiting on.
                session.IsWaitingForUserInput = false;
                throw;
            }

            // 收到输入后，恢复运行
            session.IsWaitingForUserInput = false;
            // ProvideUserInput sets the reply before calling Release. Clearing it afterwards stops
            // a later wait from reading a stale reply.
            var userInput = session.PendingUserInput ?? string.Empty;
            session.PendingUserInput = null;

            _logger.LogDebug("收到用户输入，恢复思考: {0}", userInput);

            return userInput;
        }

        /// <summary>
        /// 用户提供输入，让等待中的AI继续执行
        /// </summary>
        public void ProvideUserInput(string conversationId, string userInput)
        {
            if (!_sessions.TryGetValue(conversationId, out var session))
            {
                _logger.LogWarning("会话不存在: {0}", conversationId);
                return;
            }

            // Input that arrives when no wait is in progress is dropped, not queued.
            if (!session.IsWaitingForUserInput)
            {
                _logger.LogWarning("AI未在等待用户输入，忽略输入: {0}", userInput);
                return;
            }

            // 设置用户输入，释放信号量
            session.PendingUserInput = userInput;
            session.UserInputSemaphore.Release();

            _logger.LogInformation($"用户输入已提供，AI将恢复思考");
        }

        /// <summary>
        /// 检查是否正在等待用户输入
        /// </summary>
        public bool IsWaitingForUserInput(string conversationId)
        {
            // Returns false both for an unknown id and for a session that isn't waiting.
            return _sessions.TryGetValue(conversationId, out var session) && session.IsWaitingForUserInput;
        }

        /// <summary>
        /// 获取AI提出的问题内容
        /// </summary>
        public string? GetAskUserContent(string conversationId)
        {
            if (!_sessions.TryGetValue(conversationId, out var session))
            {
                return null;
            }

            // AskUserContent is never cleared, so this returns the last question asked, or null if
            // none was asked.
            return session.AskUserContent;
        }

        /// <summary>
        /// 结束会话
        /// </summary>
        public void EndConversation(string conversationId)
        {
            if (_sessions.TryRemove(conversationId, out var session))
            {
                // With a maximum count of 1, Release happens only while the count is 0. The woken
                // waiter finds PendingUserInput null and returns an empty string.
                if (session.IsWaitingForUserInput && session.UserInputSemaphore.CurrentCount == 0)
                {
                    session.UserInputSemaphore.Release();
                }
                session.Dispose();
                _logger.LogInformation("对话会话已结束: {0}", conversationId);
            }
        }

        /// <summary>
        /// 清理所有会话
        /// </summary>
        public void Dispose()
        {
            // The class doesn't implement IDisposable, so this runs only when it is called
            // directly.
            foreach (var session in _sessions.Values)
            {
                session.Dispose();
            }
            _sessions.Clear();
        }
    }

    /// <summary>
    /// 单个对话会话的状态管理
    /// </summary>
    internal class ConversationSession : IDisposable
    {
        public string ConversationId { get; }
        public SemaphoreSlim UserInputSemaphore { get; }
        /// <summary>
        /// Set by WaitForUserInputAsync. ProvideUserInput and EndConversation read it to decide
        /// whether to release.
        /// </summary>
        public bool IsWaitingForUserInput { get; set; }
        public string? PendingUserInput { get; set; }
        public string? AskUserContent { get; set; }

        public ConversationSession(string conversationId)
        {
            ConversationId = conversationId;
            // An initial count of 0 with a maximum of 1 makes the first WaitAsync block, and lets
            // only one release be outstanding at a time.
            UserInputSemaphore = new SemaphoreSlim(0, 1);
            IsWaitingForUserInput = false;
        }

        public void Dispose()
        {
            UserInputSemaphore?.Dispose();
        }
    }
}
