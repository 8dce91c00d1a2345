using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using Sydario.App.Audio;
using Sydario.App.Configuration;
using Sydario.App.Services;
using Sydario.App.Services.Voice;
using Sydario.App.Utils;
using Sydario.App.Workspace.Host;
using Sydario.App.Workspace.Panes.Chat.Controls;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.Workspace.Panes.Chat;

/// <summary>
/// The chat pane's state, its construction and the members the workspace window calls
/// (host attach/detach, session start, required-models gate).
/// </summary>
public partial class WorkspaceChatPane : UserControl
{
    /// <summary>Text of the transient "thinking" bubble (AddAIMessage treats it as transient).</summary>
    private const string ThinkingPlaceholderText = "正在思考…";
    /// <summary>Room kept beside a bubble for the input's attachment thumbnails (px).</summary>
    private const double InputAttachmentThumbEdge = 96;

    private IWorkspaceHost? _host;
    private string _sessionId = Guid.NewGuid().ToString();
    private bool _aiFeaturesEnabled = true;
    private string _displayAgentName = "AI";
    private string _displayUserAddress = "你";

    // History paging
    private Guid? _conversationIdCache;
    private Guid? _oldestMessageId;
    private DateTime? _oldestMessageCreatedAt;
    private bool _hasMoreHistory;
    private bool _isHistoryLoading;
    private int _historyInitialLoadCount = 50;
    private int _historyPageSize = 50;
    private int _historyLoadTimeoutSeconds = 10;
    private DateTime? _lastRenderedMessageTime;

    // Composer
    private readonly List<PendingReference> _pendingReferences = new();
    private readonly List<(string FilePath, string FileName)> _pendingAttachments = new();
    private readonly List<(Guid DocumentId, string FileName)> _pendingKbDocuments = new();
    private readonly List<PendingAudioClip> _pendingAudioClips = new();

    // Thinking cluster
    private UIElement? _thinkingPlaceholderRow;
    private TextBlock? _thinkingPhaseText;
    private Border? _thinkingToolChainBorder;
    private StackPanel? _thinkingToolLinesPanel;
    private readonly List<string> _thinkingToolHints = new();
    private bool _progressBubbleShown;

    // Image jobs
    private readonly Dictionary<Guid, ChatImageJobCard> _imageJobCards = new();
    private Guid? _activeChatImageJobId;

    // Voice
    private LocalTtsService? _ttsService;
    private ISpeechTranscriptionService? _transcriptionService;
    private VoiceCapture? _voiceCapture;
    private VoiceRecordingState _voiceRecordingState = VoiceRecordingState.Idle;
    private TaskCompletionSource<bool>? _recordingStopForSendTcs;
    private TextBlock? _recordingDurationLabel;

    // Audio preview
    private WaveOutEvent? _audioPreviewPlayer;
    private WaveFileReader? _audioPreviewReader;
    private ISampleProvider? _audioPreviewSampleChain;
    private MemoryStream? _audioPreviewSourceStream;
    private string? _audioPreviewTempPath;
    private SoundPlayer? _soundPlayer;
    private Guid? _playingAudioClipId;

    public WorkspaceChatPane()
    {
        InitializeComponent();
        // Enter sends, Shift+Enter starts a new line.
        MessageInput.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                await SendMessageAsync();
            }
        };
        LoadMoreHistoryButton.Click += async (_, _) => await LoadOlderMessagesAsync();
        MicButton.Click += (_, _) => StartVoiceRecording();
        AttachFileButton.Click += (_, _) => AttachFiles();
        CaptureRegionButton.Click += (_, _) => CaptureRegion();
        CiteKbButton.Click += (_, _) => CiteKnowledgeDocuments();
    }

    /// <summary>Attach button: the chosen files wait in the strip until the next send.</summary>
    private void AttachFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "选择要附带的文件" };
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FileNames)
            _pendingAttachments.Add((path, Path.GetFileName(path)));
        UpdateAttachmentStripUi();
    }

    /// <summary>Capture button: the selected screen region, saved as a PNG, is attached like a file.</summary>
    private void CaptureRegion()
    {
        var overlay = new RegionCaptureOverlay();
        if (overlay.ShowDialog() != true || string.IsNullOrEmpty(overlay.SavedPngPath)) return;
        _pendingAttachments.Add((overlay.SavedPngPath, Path.GetFileName(overlay.SavedPngPath)));
        UpdateAttachmentStripUi();
    }

    /// <summary>Cite button: the ready knowledge documents picked in the dialog are cited by the next send.</summary>
    private void CiteKnowledgeDocuments()
    {
        var kb = (Application.Current as App)?.Services?.GetService<Sydario.Knowledge.IKnowledgeBaseService>();
        if (kb is null) return;
        var dialog = new KnowledgeCiteDialog(kb, GetCurrentUserId()) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        _pendingKbDocuments.AddRange(dialog.SelectedDocuments);
        UpdateAttachmentStripUi();
    }

    public void AttachHost(IWorkspaceHost host)
    {
        _host = host;
        if (!string.IsNullOrWhiteSpace(host.SessionId))
            _sessionId = host.SessionId!;
    }

    public void DetachHost()
    {
        _host = null;
        _voiceCapture?.Dispose();
        StopAudioPreview();
        _ttsService?.Stop();
    }

    /// <summary>Voice services, identity labels, routing-model status and the stored history of the session.</summary>
    public void InitializeChatSession()
    {
        var sp = (Application.Current as App)?.Services;
        if (sp is not null)
        {
            try
            {
                _ttsService = sp.GetService<LocalTtsService>() ?? new LocalTtsService(
                    sp.GetRequiredService<IWslContainerdLogger>(),
                    PiperTtsBootstrap.ResolveInstallDir(sp.GetRequiredService<ISydarioDataPaths>()));
                _transcriptionService = sp.GetService<ISpeechTranscriptionService>()
                    ?? ActivatorUtilities.CreateInstance<OllamaSpeechTranscriptionService>(sp);
            }
            catch (Exception ex)
            {
                StartupLogger.LogError(ex, "语音服务初始化失败");
            }
        }

        RefreshIdentityDisplayLabels();
        _ = RefreshActiveRoutingModelStatusAsync();
        _ = LoadHistoryThenOpenAsync();
    }

    private async Task LoadHistoryThenOpenAsync()
    {
        await LoadConversationHistoryAsync();
        await TryProactiveOpenAsync();
    }

    /// <summary>Asks the required-models gate; sending stays blocked until routing and reasoning models are ready.</summary>
    public async Task RefreshRequiredModelsUiAsync()
    {
        var gate = (Application.Current as App)?.Services?.GetService<IRequiredModelsGate>();
        if (gate is null) return;
        try
        {
            var status = await gate.EvaluateAsync().ConfigureAwait(true);
            _aiFeaturesEnabled = status.IsReady;
            _host?.SetRequiredModelsWarning(!status.IsReady, status.IsReady ? null : status.SummaryMessage);
        }
        catch (Exception ex)
        {
            _aiFeaturesEnabled = false;
            _host?.SetRequiredModelsWarning(true, "必需模型检查失败：" + ex.Message);
        }
        if (_voiceRecordingState != VoiceRecordingState.Recording)
            MessageInput.IsEnabled = _aiFeaturesEnabled;
    }

    /// <summary>Mic button: starts a recording; the strip's buttons stop or cancel it.</summary>
    private void StartVoiceRecording()
    {
        if (_voiceRecordingState == VoiceRecordingState.Recording) return;
        if (_voiceCapture is null)
        {
            _voiceCapture = new VoiceCapture();
            _voiceCapture.Completed += (wav, ms) => Dispatcher.Invoke(() => OnVoiceCaptureCompleted(wav, ms));
            _voiceCapture.Cancelled += () => Dispatcher.Invoke(OnVoiceCaptureCancelled);
            _voiceCapture.Progress += ms => Dispatcher.BeginInvoke(() =>
            {
                if (_recordingDurationLabel is not null)
                    _recordingDurationLabel.Text = FormatDurationMs(ms);
            });
        }
        try
        {
            StopAudioPreview();
            _voiceCapture.Start();
            _voiceRecordingState = VoiceRecordingState.Recording;
            MicButton.Content = "⏺";
            MicButton.ToolTip = "录音中";
            ShowRecordingStrip();
        }
        catch (Exception ex)
        {
            ResetRecordingUi();
            ShowActionToast("无法开始录音：" + ex.Message, true);
        }
    }
}
