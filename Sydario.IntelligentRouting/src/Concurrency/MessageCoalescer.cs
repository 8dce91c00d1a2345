/*
 * Groups messages that arrive for the same session key within a fixed time window into one merged
 * input. The first message for a key opens a window and starts a background delay. Later messages
 * that fall inside the window are appended, and each of these calls returns null. The window ends
 * when the delay expires and CloseWindow runs, or when a message arrives after the window's age
 * reaches the limit, in which case that call returns the merged result. All window state lives in
 * one dictionary guarded by a single lock.
 */
using WslContainerd.Logging.Abstractions;
using Sydario.IntelligentRouting.Core.Models;

namespace Sydario.IntelligentRouting.Concurrency;

/// <summary>
/// 消息合并器
/// </summary>
public class MessageCoalescer
{
    private readonly IWslContainerdLogger _logger;
    private readonly int _windowMs;
    /// <summary>
    /// Holds the open windows, keyed by session key. An entry is removed as soon as its window
    /// closes, so the next message for that key opens a fresh window.
    /// </summary>
    private readonly Dictionary<string, MessageWindow> _windows = new();
    /// <summary>
    /// Guards _windows. CloseWindow takes this lock again from inside TryCoalesce, which works
    /// because a C# lock is re-entrant on the same thread.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// 构造函数
    /// </summary>
    public MessageCoalescer(IWslContainerdLogger logger, int windowMs = 2000)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Window length in milliseconds, measured from the first message of a window. No lower
        // bound is checked.
        _windowMs = windowMs;
    }

    /// <summary>
    /// 尝试合并消息
    /// </summary>
    public CoalesceResult? TryCoalesce(UserInput input, string sessionKey)
    {
        lock (_lock)
        {
            if (!_windows.TryGetValue(sessionKey, out var window))
            {
                // 创建新窗口
                window = new MessageWindow
                {
                    SessionKey = sessionKey,
                    FirstMessageTime = DateTime.UtcNow,
                    Messages = new List<UserInput> { input }
                };
                _windows[sessionKey] = window;

                // 启动定时器关闭窗口
                Task.Run(async () =>
                {
                    // Runs outside the lock, and CloseWindow takes the lock itself. If TryCoalesce
                    // has already closed this window, the lookup fails and this call returns null.
                    await Task.Delay(_windowMs);
                    CloseWindow(sessionKey);
                });

                _logger.LogDebug("新消息窗口已创建: {0}, 窗口时长: {1}ms", sessionKey, _windowMs);
                return null; // 窗口刚创建，暂不返回合并结果
            }

            // 检查窗口是否还开放
            var elapsed = (DateTime.UtcNow - window.FirstMessageTime).TotalMilliseconds;
            // Example with the default 2000 ms: a message 500 ms after the first one is appended
            // here. A message at 2100 ms closes the window below instead, provided the timer has
            // not yet removed it.
            if (elapsed < _windowMs && !window.IsClosed)
            {
                // 追加到窗口
                window.Messages.Add(input);
                _logger.LogDebug("消息追加到窗口: {0}, 当前消息数: {1}, 已过时间: {2}ms",
                    sessionKey, window.Messages.Count, elapsed);
                return null;
            }

            // 窗口已关闭，返回合并结果
            return CloseWindow(sessionKey);
        }
    }

    /// <summary>
    /// 关闭窗口并返回合并结果
    /// </summary>
    public CoalesceResult? CloseWindow(string sessionKey)
    {
        lock (_lock)
        {
            // A missing entry means the other path (timer or TryCoalesce) has already closed the
            // window, so whichever runs second gets null.
            if (!_windows.TryGetValue(sessionKey, out var window) || window.IsClosed)
                return null;

            window.IsClosed = true;
            _windows.Remove(sessionKey);

            if (window.Messages.Count == 0)
                return null;

            // OriginalMessages is a separate array copy, so the result does not share its list
            // with the discarded window.
            var result = new CoalesceResult
            {
                SessionKey = sessionKey,
                MessageCount = window.Messages.Count,
                MergedInput = MergeMessages(window.Messages),
                OriginalMessages = window.Messages.ToArray()
            };

            _logger.LogInformation("窗口已关闭: {0}, 合并消息数: {1}", sessionKey, result.MessageCount);

            return result;
        }
    }

    /// <summary>
    /// 合并多条消息
    /// </summary>
    private UserInput MergeMessages(List<UserInput> messages)
    {
        // A single message is returned as the same instance, without the numbered prefix.
        if (messages.Count == 1)
            return messages[0];

        // 合并消息内容
        var mergedContent = string.Join("\n",
            messages.Select((m, i) => $"[消息{i + 1}] {m.Content}"));

        // Example: contents "a" and "b" become "[消息1] a\n[消息2] b". User, session, type and
        // timestamp are all taken from the first message.
        return new UserInput
        {
            UserId = messages[0].UserId,
            SessionId = messages[0].SessionId,
            Type = messages[0].Type,
            Content = mergedContent,
            Timestamp = messages[0].Timestamp
        };
    }

}

/// <summary>
/// 消息窗口 (内部类)
/// </summary>
internal class MessageWindow
{
    /// <summary>
    /// 会话键
    /// </summary>
    public string SessionKey { get; set; } = string.Empty;

    /// <summary>
    /// 第一条消息时间
    /// </summary>
    public DateTime FirstMessageTime { get; set; }

    /// <summary>
    /// 消息列表
    /// </summary>
    public List<UserInput> Messages { get; set; } = new();

    /// <summary>
    /// 是否已关闭
    /// </summary>
    public bool IsClosed { get; set; }
}

/// <summary>
/// 合并结果
/// </summary>
public class CoalesceResult
{
    /// <summary>
    /// 会话键
    /// </summary>
    public string SessionKey { get; set; } = string.Empty;

    /// <summary>
    /// 消息数量
    /// </summary>
    public int MessageCount { get; set; }

    /// <summary>
    /// 合并后的输入
    /// </summary>
    public UserInput? MergedInput { get; set; }

    /// <summary>
    /// 原始消息列表
    /// </summary>
    public UserInput[] OriginalMessages { get; set; } = Array.Empty<UserInput>();
}
