/*
 * Shows one stored shell command run, read-only. LoadAsync looks the run up by id in the
 * IShellCommandRunStore from the app's services, and Bind fills the text boxes from it. A missing
 * service, an unknown id or an exception is reported in MetaText instead. The constructor
 * schedules LoadAsync on Loaded when given an id, and the history window calls LoadAsync directly
 * on an open window to show another run. "Run again" opens a single ShellCommandExecuteWindow
 * prefilled with the record's command and directory, and reuses it while it stays open.
 */
using System;
using System.Windows;
using Sydario.App.Utils;
using Sydario.IntelligentRouting.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App;

/// <summary>
/// 单条指令执行记录详情（只读查看）。
/// </summary>
public partial class ShellCommandDetailWindow : Window
{
    /// <summary>
    /// Set only by Bind, so RunAgain_Click does nothing until a record has loaded.
    /// </summary>
    private ShellCommandRunRecord? _record;
    /// <summary>
    /// Cleared by the window's Closed handler, so a closed execute window is never handed a new
    /// Prefill.
    /// </summary>
    private ShellCommandExecuteWindow? _executeWindow;

    /// <param name="runId">若非 null，窗口加载后会自动加载该条记录</param>
    public ShellCommandDetailWindow(Window? owner = null, Guid? runId = null)
    {
        InitializeComponent();
        Owner = owner;
        if (runId.HasValue)
        {
            // The async lambda is not awaited by anyone, but LoadAsync catches its own exceptions,
            // so failures end up in MetaText rather than escaping the event.
            Loaded += async (_, _) => await LoadAsync(runId.Value);
        }
    }

    public async System.Threading.Tasks.Task LoadAsync(Guid runId)
    {
        try
        {
            // Outside the App type this returns silently and leaves the boxes unchanged.
            if (System.Windows.Application.Current is not App app)
            {
                return;
            }
            var store = app.Services.GetService<IShellCommandRunStore>();
            if (store == null)
            {
                MetaText.Text = "运行历史服务未就绪。";
                return;
            }
            // A null result means the store has no run with this id.
            var r = await store.GetAsync(runId);
            if (r == null)
            {
                MetaText.Text = "未找到该记录。";
                return;
            }
            Bind(r);
        }
        catch (Exception ex)
        {
            StartupLogger.LogError(ex, "加载指令详情失败");
            MetaText.Text = "加载失败: " + ex.Message;
        }
    }

    private void Bind(ShellCommandRunRecord r)
    {
        _record = r;
        CommandBox.Text = r.Command ?? "";
        CwdBox.Text = r.Cwd ?? "";
        // Example: status "completed", ExitCode null, DurationMs null gives "completed  ·  退出码 —
        // ·  0 ms"; a missing duration shows as 0.
        StatusBox.Text = $"{r.Status}  ·  退出码 {r.ExitCode?.ToString() ?? "—"}  ·  {r.DurationMs.GetValueOrDefault()} ms";

        var created = ToLocal(r.CreatedAt);
        // Start and end show only the time of day; only the creation time carries the date.
        var started = r.StartedAt.HasValue ? ToLocal(r.StartedAt.Value).ToString("HH:mm:ss") : "—";
        var completed = r.CompletedAt.HasValue ? ToLocal(r.CompletedAt.Value).ToString("HH:mm:ss") : "—";
        MetaText.Text = $"创建 {created:yyyy-MM-dd HH:mm:ss}  ·  开始 {started}  ·  结束 {completed}  ·  风险 {r.RiskLevel}  ·  来源 {r.TriggerSource}"
                        + (string.IsNullOrWhiteSpace(r.ErrorMessage) ? "" : $"\n错误: {r.ErrorMessage}");

        // Null or empty output shows a placeholder, and the truncation marker is appended after
        // whichever text was set.
        StdoutBox.Text = string.IsNullOrEmpty(r.Stdout) ? "(空)" : r.Stdout;
        if (r.StdoutTruncated)
        {
            StdoutBox.Text += "\n[已截断]";
        }
        StderrBox.Text = string.IsNullOrEmpty(r.Stderr) ? "(空)" : r.Stderr;
        if (r.StderrTruncated)
        {
            StderrBox.Text += "\n[已截断]";
        }

        Title = "指令详情";
    }

    /// <summary>
    /// 仅 Kind == Utc 时转换为本地时间，其余情况保持原值显示。
    /// </summary>
    private static DateTime ToLocal(DateTime dt)
        => dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void RunAgain_Click(object sender, RoutedEventArgs e)
    {
        if (_record == null)
        {
            return;
        }
        try
        {
            // 已有执行窗口时复用而不是再开新窗口
            var owner = Owner ?? this;
            // A window still referenced but no longer loaded is replaced rather than reused.
            if (_executeWindow != null && _executeWindow.IsLoaded)
            {
                _executeWindow.Prefill(_record.Command, _record.Cwd);
                _executeWindow.Activate();
                return;
            }
            // The execute window takes this window's owner, or this window when it has none.
            _executeWindow = new ShellCommandExecuteWindow(owner, _record.Command, _record.Cwd);
            _executeWindow.Closed += (_, _) => _executeWindow = null;
            _executeWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开执行窗口失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override void OnClosed(EventArgs e) => base.OnClosed(e);
}
