/*
 * Keeps one process per user session using a named mutex and a named auto-reset event. TryAcquire
 * either claims the mutex, creates the event and hands back a starter for a background listener
 * that turns each signal into ShowOrActivatePrimaryWindow on the UI thread, or signals the running
 * instance and returns false. Release disposes both handles, which stops the listener.
 */
namespace Sydario.App.Shell;

/// <summary>
/// 单实例保护：同一用户会话内只保留一个 Sydario 进程。
/// </summary>
internal static class SingleInstanceGuard
{
    private const string MutexName = @"Local\Sydario.App.SingleInstance";
    private const string ActivateEventName = @"Local\Sydario.App.Activate";

    private static Mutex? _mutex;
    private static EventWaitHandle? _activateEvent;
    private static Thread? _activateListener;

    /// <summary>
    /// 尝试成为主实例；若已有实例在运行，通知其激活并返回 false。
    /// </summary>
    public static bool TryAcquire(out Action? startActivateListener)
    {
        startActivateListener = null;
        // isNew is false when another process already created this name in the Local namespace;
        // only then is the event opened and signalled.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var isNew);

        if (!isNew)
        {
            try
            {
                // 唤醒已运行的主实例，使其显示托盘/主窗口
                using var signal = EventWaitHandle.OpenExisting(ActivateEventName);
                signal.Set();
            }
            catch
            {
                // 信号事件可能尚未创建（极短竞态），忽略
            }

            return false;
        }

        // AutoReset means each Set from a second instance wakes the listener exactly once.
        _activateEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ActivateEventName);
        startActivateListener = StartActivateListener;
        return true;
    }

    private static void StartActivateListener()
    {
        if (_activateEvent is null)
        {
            return;
        }

        _activateListener = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // WaitOne on a disposed event throws ObjectDisposedException, which is how
                    // Release ends this loop; other errors just restart the wait.
                    _activateEvent.WaitOne();
                    var app = System.Windows.Application.Current;
                    app?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        (app as App)?.Shell?.ShowOrActivatePrimaryWindow();
                    }));
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    // 后台监听失败不影响主进程
                }
            }
        })
        {
            // A background thread does not keep the process alive after shutdown.
            IsBackground = true,
            Name = "Sydario.ActivateListener"
        };

        _activateListener.Start();
    }

    public static void Release()
    {
        try
        {
            _activateEvent?.Dispose();
            _activateEvent = null;
        }
        catch
        {
            // 忽略
        }

        try
        {
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            _mutex = null;
        }
        catch
        {
            // 忽略
        }
    }
}
