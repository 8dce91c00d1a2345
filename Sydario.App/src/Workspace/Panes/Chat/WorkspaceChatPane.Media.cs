/*
 * Manages voice clips and media in the chat pane: the live recording strip, the list of recorded
 * clips waiting to be sent, WAV preview playback, and the audio bars, inline images and save-as
 * menus shown inside message bubbles. A finished recording is written to a per-session pending
 * folder and added to _pendingAudioClips. UpdatePendingMediaStripUi then rebuilds the strip from
 * that list and _voiceRecordingState. All previews share one set of player fields, so only one
 * preview plays at a time. Every playback entry point calls StopAudioPreview before starting a new
 * preview, and the rows are redrawn so their Play/Stop labels follow _playingAudioClipId.
 */
using System.IO;
using Sydario.App.Services;
using Sydario.App.Services.Voice;
using Sydario.App.Utils;
using Microsoft.Win32;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane
{
    /// <summary>
    /// Replaces whatever the strip shows with a duration label and Cancel/Done buttons. It returns
    /// early when the host controls are not available. The buttons only ask _voiceCapture to cancel
    /// or stop and do not tear the strip down themselves. The method does nothing if no capture
    /// object exists.
    /// </summary>
    private void ShowRecordingStrip()
    {
        if (PendingMediaStripHost is null || PendingMediaStripPanel is null)
            return;

        PendingMediaStripPanel.Children.Clear();

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The label is kept in a field so it can be updated while recording. ResetRecordingUi
        // drops the reference once recording ends.
        _recordingDurationLabel = new TextBlock
        {
            Text = "0:00",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x66, 0x99))
        };
        AutomationProperties.SetName(_recordingDurationLabel, "录音时长");
        Grid.SetColumn(_recordingDurationLabel, 0);
        grid.Children.Add(_recordingDurationLabel);

        var cancelBtn = new Button
        {
            Content = "取消",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 4, 10, 4)
        };
        cancelBtn.Click += async (_, _) =>
        {
            if (_voiceCapture != null)
                await _voiceCapture.CancelAsync();
        };
        Grid.SetColumn(cancelBtn, 1);
        grid.Children.Add(cancelBtn);

        var stopBtn = new Button
        {
            Content = "完成",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 4, 10, 4)
        };
        stopBtn.Click += async (_, _) =>
        {
            if (_voiceCapture != null)
                await _voiceCapture.StopAsync();
        };
        Grid.SetColumn(stopBtn, 2);
        grid.Children.Add(stopBtn);

        PendingMediaStripPanel.Children.Add(grid);
        PendingMediaStripHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Handles a finished recording. It persists the WAV bytes, appends a pending clip and redraws
    /// the strip. If a stop-before-send is waiting on _recordingStopForSendTcs, it completes that
    /// task with true on success and false on empty input or any failure, so the waiter is never
    /// left hanging.
    /// </summary>
    private void OnVoiceCaptureCompleted(byte[] wavBytes, int durationMs)
    {
        // Captured before any work so the "clip added" toast can be skipped when the stop was
        // triggered by a send, not by the user pressing Done.
        var wasSendingAfterStop = _recordingStopForSendTcs is not null;
        try
        {
            ResetRecordingUi();

            // Empty or null audio is treated as too short. No file is written and the waiting send
            // receives false.
            if (wavBytes is null || wavBytes.Length == 0)
            {
                ShowActionToast("录音太短，请重录", true);
                _recordingStopForSendTcs?.TrySetResult(false);
                return;
            }

            var clipId = Guid.NewGuid();
            // Clips are stored as seal root/.pending/<session id>/<guid>.wav. CreateDirectory is a
            // no-op when the folder exists, and the "N" format gives 32 hex digits with no
            // hyphens.
            var pendingDir = Path.Combine(ReferencedFileSealHelper.GetSealRoot(), ".pending", _sessionId);
            Directory.CreateDirectory(pendingDir);
            var wavPath = Path.Combine(pendingDir, $"{clipId:N}.wav");
            File.WriteAllBytes(wavPath, wavBytes);

            // The clip keeps both the file path and the bytes in memory, so preview can play
            // directly from WavBytes without reading the file again.
            var clip = new PendingAudioClip
            {
                Id = clipId,
                FilePath = wavPath,
                WavBytes = wavBytes,
                DurationMs = durationMs
            };
            _pendingAudioClips.Add(clip);
            _voiceRecordingState = _pendingAudioClips.Count > 0
                ? VoiceRecordingState.Reviewing
                : VoiceRecordingState.Idle;
            UpdatePendingMediaStripUi();
            if (!wasSendingAfterStop)
                ShowActionToast("录音已添加，可预览或发送", false);
            _recordingStopForSendTcs?.TrySetResult(true);
        }
        catch (Exception ex)
        {
            ResetRecordingUi();
            ShowActionToast("录音处理失败：" + ex.Message, true);
            _recordingStopForSendTcs?.TrySetResult(false);
        }
    }

    /// <summary>
    /// Fails any pending send-after-stop and restores the input controls. The strip is then redrawn
    /// from the remaining clips, which are shown in review mode or hidden when none are left.
    /// </summary>
    private void OnVoiceCaptureCancelled()
    {
        _recordingStopForSendTcs?.TrySetResult(false);
        ResetRecordingUi();
        if (_pendingAudioClips.Count > 0)
        {
            _voiceRecordingState = VoiceRecordingState.Reviewing;
            UpdatePendingMediaStripUi();
        }
        else
        {
            UpdatePendingMediaStripUi();
        }
    }

    /// <summary>
    /// Leaves recording mode. The state becomes Reviewing when clips remain and Idle otherwise. The
    /// message box is re-enabled only when AI features are on, and the mic button returns to its
    /// idle icon and tooltip.
    /// </summary>
    private void ResetRecordingUi()
    {
        _voiceRecordingState = _pendingAudioClips.Count > 0
            ? VoiceRecordingState.Reviewing
            : VoiceRecordingState.Idle;
        MessageInput.IsEnabled = _aiFeaturesEnabled;
        if (MicButton != null)
        {
            MicButton.Content = "🎤";
            MicButton.ToolTip = "语音输入";
        }
        _recordingDurationLabel = null;
    }

    /// <summary>
    /// Single redraw point for the strip. While recording it delegates to ShowRecordingStrip.
    /// Otherwise it shows one row per pending clip in list order and collapses the host when the
    /// list is empty.
    /// </summary>
    private void UpdatePendingMediaStripUi()
    {
        if (PendingMediaStripHost is null || PendingMediaStripPanel is null)
            return;

        PendingMediaStripPanel.Children.Clear();
        if (_voiceRecordingState == VoiceRecordingState.Recording)
        {
            ShowRecordingStrip();
            return;
        }

        foreach (var clip in _pendingAudioClips)
            PendingMediaStripPanel.Children.Add(CreatePendingAudioStripRow(clip));

        PendingMediaStripHost.Visibility = _pendingAudioClips.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one pending-clip row: play toggle, flat bar, duration, delete. The Play/Stop label is
    /// fixed when the row is built, which is why every playback change is followed by a full
    /// redraw.
    /// </summary>
    private FrameworkElement CreatePendingAudioStripRow(PendingAudioClip clip)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var playBtn = new Button
        {
            Content = _playingAudioClipId == clip.Id ? "Stop" : "Play",
            Width = 32,
            Height = 28,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(0)
        };
        playBtn.Click += (_, _) => TogglePlayPendingAudio(clip);
        Grid.SetColumn(playBtn, 0);
        grid.Children.Add(playBtn);

        var waveform = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xBB, 0xD7, 0xF0)),
            Height = 8,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(waveform, 1);
        grid.Children.Add(waveform);

        var durationText = new TextBlock
        {
            Text = FormatDurationMs(clip.DurationMs),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        AutomationProperties.SetName(durationText, "语音 " + FormatDurationMs(clip.DurationMs));
        Grid.SetColumn(durationText, 2);
        grid.Children.Add(durationText);

        var deleteBtn = new Button
        {
            Content = "✕",
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            ToolTip = "删除"
        };
        deleteBtn.Click += (_, _) =>
        {
            // Removes the clip by id and stops the preview if it belonged to this clip. The state
            // is recomputed before redrawing so the strip collapses when the last clip goes. The
            // WAV file in the pending folder is not removed here.
            _pendingAudioClips.RemoveAll(c => c.Id == clip.Id);
            if (_playingAudioClipId == clip.Id)
                StopAudioPreview();
            _voiceRecordingState = _pendingAudioClips.Count > 0
                ? VoiceRecordingState.Reviewing
                : VoiceRecordingState.Idle;
            UpdatePendingMediaStripUi();
        };
        Grid.SetColumn(deleteBtn, 3);
        grid.Children.Add(deleteBtn);

        return grid;
    }

    /// <summary>
    /// Pressing the button of the clip that is playing stops it. Pressing any other row stops the
    /// current preview first and then plays that clip. Any failure shows a toast, forces a stop and
    /// redraws, so no row is left showing Stop.
    /// </summary>
    private void TogglePlayPendingAudio(PendingAudioClip clip)
    {
        try
        {
            if (_playingAudioClipId == clip.Id)
            {
                StopAudioPreview();
                UpdatePendingMediaStripUi();
                return;
            }

            StopAudioPreview();
            StartAudioPreviewFromBytes(clip.WavBytes, clip.Id);
            UpdatePendingMediaStripUi();
        }
        catch (Exception ex)
        {
            ShowActionToast("无法播放：" + ex.Message, true);
            try { StopAudioPreview(); } catch { }
            UpdatePendingMediaStripUi();
        }
    }

    /// <summary>
    /// Tears down every kind of preview (SoundPlayer, WaveOutEvent, reader and stream) and clears
    /// all shared fields and the playing id. Errors during disposal are swallowed. Calling it when
    /// nothing is playing only resets fields that are already null.
    /// </summary>
    private void StopAudioPreview()
    {
        try { _soundPlayer?.Stop(); _soundPlayer?.Dispose(); } catch { }
        try { _audioPreviewPlayer?.Stop(); _audioPreviewPlayer?.Dispose(); _audioPreviewReader?.Dispose(); _audioPreviewSourceStream?.Dispose(); } catch { }
        _soundPlayer = null;
        _audioPreviewPlayer = null;
        _audioPreviewSampleChain = null;
        _audioPreviewReader = null;
        _audioPreviewSourceStream = null;
        _playingAudioClipId = null;
        // The temp file exists only for the SoundPlayer fallback. It is deleted here once that
        // player has been stopped and disposed.
        if (!string.IsNullOrWhiteSpace(_audioPreviewTempPath))
        {
            try { File.Delete(_audioPreviewTempPath); } catch { }
            _audioPreviewTempPath = null;
        }
    }

    /// <summary>
    /// Forty-four bytes is the size of a canonical RIFF/WAV header, so anything shorter cannot be a
    /// playable WAV and is rejected before any device is opened.
    /// </summary>
    private void StartAudioPreviewFromBytes(byte[] wavBytes, Guid? clipId = null)
    {
        if (wavBytes is null || wavBytes.Length < 44)
            throw new InvalidOperationException("音频数据无效");
        StartSafeWavPlayback(wavBytes, clipId);
    }

    /// <summary>
    /// Reads the whole file into memory and applies the same header-size check, so bubble playback
    /// goes through the same fallback chain as pending clips. No clip id is passed, so no pending
    /// row changes to Stop.
    /// </summary>
    private void StartAudioPreviewFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("音频文件不存在", path);

        var wav = File.ReadAllBytes(path);
        if (wav.Length < 44)
            throw new InvalidOperationException("音频文件过小或损坏");

        StartSafeWavPlayback(wav, null);
    }

    /// <summary>
    /// Tries three players in turn and returns on the first one that starts. First, an NAudio chain
    /// converted to 16-bit stereo at 44.1 kHz. Second, the raw reader on WaveOutEvent with higher
    /// latency. Third, a temp file played by SoundPlayer. Each failure runs StopAudioPreview before
    /// the next attempt, and the error from the last attempt is rethrown.
    /// </summary>
    private void StartSafeWavPlayback(byte[] wavBytes, Guid? clipId)
    {
        Exception? firstError = null;

        try
        {
            var ms = new MemoryStream(wavBytes, writable: false);
            var reader = new WaveFileReader(ms);
            ISampleProvider sample = reader.ToSampleProvider();
            // Mono input is duplicated to two channels and any other sample rate is resampled. For
            // example, a 16 kHz mono clip reaches the device as 44.1 kHz stereo.
            if (reader.WaveFormat.Channels == 1)
                sample = new MonoToStereoSampleProvider(sample);
            if (reader.WaveFormat.SampleRate != 44100)
                sample = new WdlResamplingSampleProvider(sample, 44100);

            var wave16 = new SampleToWaveProvider16(sample);
            var player = new WaveOutEvent
            {
                DesiredLatency = 200,
                NumberOfBuffers = 3
            };
            player.Volume = 1.0f;
            // PlaybackStopped can arrive off the UI thread, so the handler is marshalled through
            // the Dispatcher. The ReferenceEquals check ignores events from a player that has
            // already been replaced, so an old player finishing cannot tear down a newer preview.
            player.PlaybackStopped += (_, e) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(_audioPreviewPlayer, player))
                        return;
                    if (e.Exception != null)
                        ShowActionToast("播放中断：" + e.Exception.Message, true);
                    StopAudioPreview();
                    UpdatePendingMediaStripUi();
                });
            };
            player.Init(wave16);
            player.Play();

            // The shared fields are assigned only after Init and Play succeed. A failed attempt
            // therefore never leaves half-initialised state that looks like an active preview.
            _audioPreviewSourceStream = ms;
            _audioPreviewReader = reader;
            _audioPreviewSampleChain = sample;
            _audioPreviewPlayer = player;
            _playingAudioClipId = clipId;
            return;
        }
        catch (Exception ex)
        {
            firstError = ex;
            StopAudioPreview();
        }

        try
        {
            var ms = new MemoryStream(wavBytes, writable: false);
            var reader = new WaveFileReader(ms);
            var player = new WaveOutEvent
            {
                DesiredLatency = 300,
                NumberOfBuffers = 3
            };
            player.Volume = 1.0f;
            // Same stale-player guard as the first attempt. This path feeds the reader directly
            // without format conversion, so it depends on the device accepting the file's native
            // format.
            player.PlaybackStopped += (_, e) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(_audioPreviewPlayer, player))
                        return;
                    if (e.Exception != null)
                        ShowActionToast("播放中断：" + e.Exception.Message, true);
                    StopAudioPreview();
                    UpdatePendingMediaStripUi();
                });
            };
            player.Init(reader);
            player.Play();

            _audioPreviewSourceStream = ms;
            _audioPreviewReader = reader;
            _audioPreviewPlayer = player;
            _playingAudioClipId = clipId;
            return;
        }
        catch (Exception ex)
        {
            firstError = ex;
            StopAudioPreview();
        }

        try
        {
            // SoundPlayer needs a file path, so the bytes are copied to a uniquely named temp
            // file. The file is removed by StopAudioPreview. No stop event is hooked here, so the
            // clip stays marked as playing until StopAudioPreview runs.
            _audioPreviewTempPath = Path.Combine(
                Path.GetTempPath(),
                $"sydario-voice-{Guid.NewGuid():N}.wav");
            File.WriteAllBytes(_audioPreviewTempPath, wavBytes);
            _soundPlayer = new SoundPlayer(_audioPreviewTempPath);
            _soundPlayer.Load();
            _soundPlayer.Play();
            _playingAudioClipId = clipId;
            return;
        }
        catch (Exception ex)
        {
            firstError = ex;
            StopAudioPreview();
        }

        throw firstError ?? new InvalidOperationException("无法初始化音频设备");
    }

    /// <summary>
    /// Scans chat children from the newest backwards for the user bubble whose metadata matches
    /// messageId. It updates that metadata, then swaps the primary bubble element for a freshly
    /// built one at the same index in its parent panel. Only the first match is handled. The method
    /// returns quietly if the bubble or its panel parent cannot be found.
    /// </summary>
    private void RefreshUserBubbleParts(Guid messageId, string displayText,
        IReadOnlyList<MessagePartDto> parts)
    {
        for (var i = ChatMessages.Children.Count - 1; i >= 0; i--)
        {
            if (ChatMessages.Children[i] is not FrameworkElement fe)
                continue;

            var meta = TryGetBubbleMeta(fe);
            if (meta is null || !meta.IsUser || meta.MessageId != messageId)
                continue;

            meta.Content = displayText;
            meta.Parts = parts.ToList();

            var bubble = FindPrimaryMessageBubble(fe);
            if (bubble is null)
                return;

            var updated = CreateUserMessageElement(displayText, parts);
            if (VisualTreeHelper.GetParent(bubble) is not Panel parent)
                return;

            var index = parent.Children.IndexOf(bubble);
            if (index < 0)
                return;

            parent.Children.RemoveAt(index);
            parent.Children.Insert(index, updated);
            // The new element has no width limit of its own, so the bubble max width is applied
            // again relative to the outer container fe.
            ApplyChatBubbleMaxWidth(updated, fe);
            return;
        }
    }

    /// <summary>
    /// Truncates to whole seconds and clamps negative values to zero. For example, 65400 ms becomes
    /// 65 s, which is "1:05"; 999 ms becomes "0:00".
    /// </summary>
    private static string FormatDurationMs(int ms)
    {
        var totalSec = Math.Max(0, ms / 1000);
        var m = totalSec / 60;
        var s = totalSec % 60;
        return $"{m}:{s:D2}";
    }

    /// <summary>
    /// Builds the audio bar shown inside a message bubble, with an optional transcript underneath.
    /// Colours switch for user bubbles so the text stays readable on their background.
    /// </summary>
    private FrameworkElement CreateBubbleAudioBar(MessagePartDto part, bool isUserBubble)
    {
        var fg = isUserBubble ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        var wave = isUserBubble
            ? new SolidColorBrush(Color.FromArgb((byte)0x66, 0, 0, 0))
            : new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8));

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var playBtn = new Button
        {
            Content = "Play",
            Width = 40,
            Height = 24,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "播放"
        };
        var audioPath = part.AudioPath ?? string.Empty;
        // The file's existence is checked at click time, not when the bar is built, because the
        // file may have been moved since the bubble was rendered.
        playBtn.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            {
                ShowActionToast("音频文件不存在", true);
                return;
            }
            try
            {
                StopAudioPreview();
                StartAudioPreviewFromFile(audioPath);
            }
            catch (Exception ex)
            {
                ShowActionToast("无法播放：" + ex.Message, true);
                try { StopAudioPreview(); } catch { }
            }
        };
        Grid.SetColumn(playBtn, 0);
        grid.Children.Add(playBtn);

        var waveform = new Border
        {
            Background = wave,
            Height = 6,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(waveform, 1);
        grid.Children.Add(waveform);

        var durationText = new TextBlock
        {
            Text = FormatDurationMs(part.DurationMs ?? 0),
            Foreground = fg,
            FontSize = 11,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(durationText, 2);
        grid.Children.Add(durationText);

        var panel = new StackPanel();
        panel.Children.Add(grid);

        var transcriptBlock = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(part.Transcript) ? "" : part.Transcript,
            Foreground = fg,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = string.IsNullOrWhiteSpace(part.Transcript) ? Visibility.Collapsed : Visibility.Visible
        };
        panel.Children.Add(transcriptBlock);

        var menu = new ContextMenu();
        var playItem = new MenuItem { Header = "播放" };
        // Raising Click on the button reuses the button's own handler, so the menu item gets the
        // same existence check and error handling.
        playItem.Click += (_, _) => playBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        menu.Items.Add(playItem);

        var showTranscript = new MenuItem { Header = string.IsNullOrWhiteSpace(part.Transcript) ? "转文字" : "显示/隐藏文字" };
        showTranscript.Click += (_, _) =>
        {
            transcriptBlock.Visibility = transcriptBlock.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        };
        menu.Items.Add(showTranscript);

        // The save-as item is added only when the file exists at build time. A file that appears
        // later does not add the item.
        if (!string.IsNullOrWhiteSpace(audioPath) && File.Exists(audioPath))
        {
            var saveAs = new MenuItem { Header = "另存为…" };
            saveAs.Click += (_, _) => SaveFileAsCopy(audioPath, Path.GetFileName(audioPath));
            menu.Items.Add(saveAs);
        }

        // The same menu is attached to both the panel and the inner grid so a right-click anywhere
        // on the bar opens it.
        panel.ContextMenu = menu;
        grid.ContextMenu = menu;

        AutomationProperties.SetName(panel, "语音 " + FormatDurationMs(part.DurationMs ?? 0));
        return panel;
    }

    /// <summary>
    /// Shows an image file capped at 220×220 and scaled uniformly. A missing or undecodable file
    /// leaves the image empty but still attaches the save-as menu and the click-to-open handler.
    /// </summary>
    private FrameworkElement CreateBubbleInlineImage(string imagePath)
    {
        var img = new Image
        {
            MaxWidth = 220,
            MaxHeight = 220,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand
        };
        try
        {
            if (File.Exists(imagePath))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open. Freeze
                // makes the bitmap immutable and usable from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
                img.Source = bmp;
            }
        }
        catch
        {
            // ignore
        }

        img.ContextMenu = CreateSaveAsContextMenu(imagePath, Path.GetFileName(imagePath));
        img.MouseLeftButtonUp += (_, _) => TryOpenAttachmentFile(imagePath);
        return img;
    }

    private ContextMenu CreateSaveAsContextMenu(string sourcePath, string defaultFileName)
    {
        var menu = new ContextMenu();
        var saveAs = new MenuItem { Header = "另存为…" };
        saveAs.Click += (_, _) => SaveFileAsCopy(sourcePath, defaultFileName);
        menu.Items.Add(saveAs);
        return menu;
    }

    /// <summary>
    /// Copies a file to a location the user picks. If no default name is given, it suggests a
    /// timestamped name with the source extension, and the image filter is offered only for image
    /// extensions.
    /// </summary>
    private void SaveFileAsCopy(string sourcePath, string defaultFileName)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            ShowActionToast("文件不存在或已移动", true);
            return;
        }

        var ext = Path.GetExtension(sourcePath);
        var dialog = new SaveFileDialog
        {
            FileName = string.IsNullOrWhiteSpace(defaultFileName)
                ? $"sydario-{DateTime.Now:yyyyMMdd-HHmmss}{ext}"
                : defaultFileName,
            Filter = ChatAttachmentThumbnailBuilder.IsImageExtension(ext)
                ? "图片|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp|所有文件|*.*"
                : "所有文件|*.*"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Overwriting is allowed because the user chose the target in the dialog. Copy errors
            // are shown as a toast, not thrown.
            File.Copy(sourcePath, dialog.FileName, overwrite: true);
            ShowActionToast("已保存", false);
        }
        catch (Exception ex)
        {
            ShowActionToast("保存失败：" + ex.Message, true);
        }
    }

    /// <summary>
    /// Standalone entry point for playing an audio file by path. It stops any current preview first
    /// and reports a missing file or playback failure as a toast.
    /// </summary>
    private void TryPlayAudioFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ShowActionToast("音频文件不存在", true);
            return;
        }

        try
        {
            StopAudioPreview();
            StartAudioPreviewFromFile(path);
        }
        catch (Exception ex)
        {
            ShowActionToast("无法播放：" + ex.Message, true);
            try { StopAudioPreview(); } catch { }
        }
    }
}
