/*
 * Handles the chat composer's send action. A voice recording still in progress is stopped first,
 * and sending waits for a completion signal on _recordingStopForSendTcs. Pending text, references,
 * attachments, knowledge-base documents and audio clips are then snapshotted and cleared from the
 * UI. Attachments and audio are sealed into copies, and ordered message parts are built from them.
 * Next the user bubble is shown, audio lacking a transcript is transcribed clip by clip, and the
 * bubble is refreshed. Finally, a routing message is built from transcripts and text, a telemetry
 * event is logged, and SubmitUserMessageAsync is started without being awaited.
 */
using Sydario.App.Services;
using Sydario.App.Utils;
using Sydario.App.Workspace.Panes.Chat.Controls;
using Sydario.IntelligentRouting.Core.Models;
using InputType = Sydario.IntelligentRouting.Core.Models.InputType;
using Sydario.ModelManagement.Services;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using WslContainerd.Logging.Abstractions;
using WpfButton = System.Windows.Controls.Button;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WorkspaceChatThemeHost = Sydario.App.Workspace.Panes.Chat.WorkspaceChatPane;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane
{
    private enum VoiceRecordingState
    {
        Idle = 0,
        Recording = 1,
        Reviewing = 2
    }

    /// <summary>
    /// 发送消息。
    /// 系统停止录音并把音频片段、文本和附件打包为一次 composer payload。
    /// </summary>
    private async Task SendMessageAsync()
    {
        // This check runs before any pending state is touched, so the composer contents survive a
        // refused send.
        if (!_aiFeaturesEnabled)
        {
            MessageBox.Show(
                "智能路由模型或深度思考模型未就绪。\n请前往「设置 → 模型管理」完成配置后再发送消息。",
                "必需模型未就绪",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // 语音录制中发送 → 系统先停止录音并读取真实 WAV 音频时长，再发送。
        if (_voiceRecordingState == VoiceRecordingState.Recording)
        {
            if (_voiceCapture == null) return;

            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside whatever code completes the source.
            var stopTcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // The source is stored before StopAsync, so a completion raised during the stop can
            // already find it.
            _recordingStopForSendTcs = stopTcs;
            try
            {
                await _voiceCapture.StopAsync().ConfigureAwait(true);
                // False aborts the send with the pending input left intact.
                var readyToSend = await stopTcs.Task.ConfigureAwait(true);
                if (!readyToSend)
                {
                    // 音频过短 / 录音失败，不发送（提示已在完成处理器中给出）
                    return;
                }
            }
            finally
            {
                // The field is cleared only if it still holds this call's source, so a newer one
                // stored meanwhile is not dropped.
                if (ReferenceEquals(_recordingStopForSendTcs, stopTcs)) _recordingStopForSendTcs = null;
            }
        }

        var rawText = MessageInput.Text?.Trim() ?? string.Empty;
        // The placeholder prompt text counts as no text.
        if (rawText == "在这里输入您的消息...") rawText = string.Empty;
        var hasText = !string.IsNullOrWhiteSpace(rawText);
        var hasAttachments = _pendingAttachments.Count > 0;
        var hasKbRefs = _pendingKbDocuments.Count > 0;
        var hasAudio = _pendingAudioClips.Count > 0;

        if (!hasText && !hasAttachments && !hasKbRefs && !hasAudio) return;

        try
        {
            var deepThink = DeepThinkToggle?.IsChecked == true;
            var imageGeneration = ImageGenToggle?.IsChecked == true;
            var useKb = KbSearchToggle?.IsChecked == true;
            var useKnowledgeTree = FullChainToggle?.IsChecked == true;
            // Deep thinking always turns on the knowledge tree as well.
            if (deepThink) useKnowledgeTree = true;
            var kbDocRefs = _pendingKbDocuments.ToList();
            var selectedAudioClips = _pendingAudioClips.ToList();
            var messageId = Guid.NewGuid();
            var selectedReferences = _pendingReferences
                .Select(r => new MessageReferenceItem
                {
                    MessageId = r.MessageId,
                    Content = r.Content,
                    IsUser = r.IsUser,
                    SourceKind = MessageReferenceSourceKind.UserAttached
                })
                .ToList();
            var referencedMessageIds = selectedReferences.Select(r => r.MessageId).ToList();
            var referencedAttachments = _pendingAttachments
                .Select(a => (a.FilePath, a.FileName))
                .ToList();
            // The snapshots above are taken first, then every pending collection and toggle is
            // reset before any await. A second send during transcription therefore finds an empty
            // composer.
            _pendingReferences.Clear();
            UpdateReferencedHintUi();
            _pendingAttachments.Clear();
            _pendingKbDocuments.Clear();
            _pendingAudioClips.Clear();
            UpdateAttachmentStripUi();
            UpdatePendingMediaStripUi();
            ResetInputOptionToggles();
            MessageInput.Text = string.Empty;

            // 引用文件：在发送瞬间冻结进用户投影（初始化清单 + 封印副本）；失败只降级，绝不吞掉消息。
            IReadOnlyList<SealedAttachmentInfo> sealedAttachments = System.Array.Empty<SealedAttachmentInfo>();
            string? filesJson = null;
            if (referencedAttachments.Count > 0)
            {
                try
                {
                    // If sealing throws, sealedAttachments stays empty and filesJson stays null.
                    // Only a toast is shown and sending continues.
                    sealedAttachments = ReferencedFileSealHelper.SealFiles(
                        GetCurrentUserId(), _sessionId, referencedAttachments);
                    filesJson = ReferencedFileSealHelper.ToFilesJson(sealedAttachments);
                }
                catch (Exception sealEx)
                {
                    ShowActionToast($"引用文件准备失败：{sealEx.Message}", isError: true);
                }
            }

            var composerParts = new List<MessagePartDto>();
            var partOrder = 0;
            var audioBytesByPartId = new Dictionary<Guid, byte[]>();
            foreach (var clip in selectedAudioClips)
            {
                var partId = clip.Id;
                string audioPath;
                try
                {
                    // If sealing fails, the part points at the clip's original file path instead.
                    audioPath = ReferencedFileSealHelper.SealAudioWav(
                        GetCurrentUserId(), _sessionId, partId, clip.WavBytes, "voice.wav").SealedPath;
                }
                catch
                {
                    audioPath = clip.FilePath;
                }

                // The raw WAV bytes are kept by part id so the transcription step below can find
                // them.
                audioBytesByPartId[partId] = clip.WavBytes;
                composerParts.Add(new MessagePartDto
                {
                    PartId = partId,
                    Kind = MessagePartKind.Audio,
                    Order = partOrder++,
                    AudioPath = audioPath,
                    DurationMs = clip.DurationMs,
                    Transcript = clip.Transcript,
                    TranscriptStatus = clip.Transcript != null ? "ready" : "pending"
                });
            }

            // Audio parts take orders 0..n-1 and the text part comes last; two clips plus text
            // give orders 0, 1 and 2.
            if (hasText)
            {
                composerParts.Add(new MessagePartDto
                {
                    PartId = Guid.NewGuid(),
                    Kind = MessagePartKind.Text,
                    Order = partOrder++,
                    Text = rawText
                });
            }

            // Without sealed copies the bubble lists the original paths, each with a fresh id.
            var pendingAttachmentList = sealedAttachments.Count > 0
                ? sealedAttachments.Select(s => new ChatAttachmentItem
                {
                    Id = s.AttachmentId,
                    FilePath = s.SealedPath,
                    FileName = s.FileName,
                    Extension = Path.GetExtension(s.FileName)
                }).ToList()
                : referencedAttachments.Select(a => new ChatAttachmentItem
                {
                    Id = Guid.NewGuid(),
                    FilePath = a.FilePath,
                    FileName = a.FileName,
                    Extension = Path.GetExtension(a.FileName)
                }).ToList();
            // Typed text is shown if present, otherwise an empty caption for audio. Without audio,
            // the attachment label is used when any files were pending, else the knowledge-base
            // label.
            var userDisplayText = hasText ? rawText :
                (hasAudio ? "" : (hasAttachments ? "（已附带文件）" : "（已引用知识库文档）"));
            AddUserMessage(
                userDisplayText,
                messageId,
                references: selectedReferences,
                attachments: pendingAttachmentList,
                knowledgeCitations: kbDocRefs,
                parts: composerParts);
            ScrollToBottom();

            // 语音 Part 绑定整段语音转写。
            if (hasAudio && _transcriptionService != null)
            {
                var transcribed = new List<MessagePartDto>();
                foreach (var part in composerParts)
                {
                    // Non-audio parts, parts that already have a transcript and parts without
                    // stored bytes are passed through unchanged.
                    if (part.Kind != MessagePartKind.Audio || !string.IsNullOrWhiteSpace(part.Transcript)
                        || !audioBytesByPartId.TryGetValue(part.PartId, out var wavBytes)) { transcribed.Add(part); continue; }
                    string? partTranscript = null;
                    var status = "failed";
                    try
                    {
                        // Clips are transcribed one after another on the UI context; a blank
                        // result or an exception both give status "failed".
                        partTranscript = await _transcriptionService.TranscribeAsync(wavBytes).ConfigureAwait(true);
                        status = string.IsNullOrWhiteSpace(partTranscript) ? "failed" : "ready";
                    }
                    catch
                    {
                        status = "failed";
                    }

                    transcribed.Add(new MessagePartDto
                    {
                        PartId = part.PartId,
                        Kind = part.Kind,
                        Order = part.Order,
                        AudioPath = part.AudioPath,
                        DurationMs = part.DurationMs,
                        Transcript = partTranscript,
                        TranscriptStatus = status,
                        Text = part.Text,
                        FilePath = part.FilePath,
                        Mime = part.Mime,
                        KbDocId = part.KbDocId,
                        KbFilename = part.KbFilename
                    });
                }

                composerParts = transcribed;
                // The bubble added above is updated in place with the transcribed parts.
                RefreshUserBubbleParts(messageId, hasText ? rawText : "", composerParts);
            }

            var transcriptParts = composerParts
                .Where(p => p.Kind == MessagePartKind.Audio && !string.IsNullOrWhiteSpace(p.Transcript))
                .Select(p => p.Transcript!)
                .ToList();
            // One transcript gets a single voice label. Several are numbered from 1 and joined by
            // newlines, so two clips give a two-line block labelled 1 and 2.
            var transcript = transcriptParts.Count > 0
                ? string.Join("\n", transcriptParts.Select((t, i) =>
                    transcriptParts.Count == 1 ? $"用户语音：{t}" : $"用户语音 {i + 1}：{t}"))
                : null;

            // With transcripts and text, the transcripts come first, followed by the text marked
            // as a supplement. Otherwise the transcripts alone are used, or the text alone.
            // Failing both, a fixed prompt is chosen: a voice marker if there was audio, else a
            // knowledge-base or file instruction.
            var effectiveMessage = transcript != null && hasText
                ? $"{transcript}\n\n用户补充：{rawText}"
                : (transcript ?? (hasText ? rawText :
                    (hasAudio ? "[语音]" : (kbDocRefs.Count > 0 ? "请基于我引用的知识库文档回答。" : "请基于我引用的文件回答。"))));

            // This fires only for audio-only messages where every transcription came back blank or
            // failed.
            if (hasAudio && !hasText && transcriptParts.Count == 0)
                ShowActionToast("未能识别语音，已按语音消息发送", isError: false);

            if (sealedAttachments.Count > 0)
            {
                ShowActionToast($"已附带 {sealedAttachments.Count} 个文件，正在解析理解…");
            }
            else if (referencedAttachments.Count > 0)
            {
                // Files were pending but none were sealed, so they are not passed to submission.
                ShowActionToast("引用文件未能复制到安全目录", isError: true);
            }

            var hasCjk = ContainsCjk(effectiveMessage);
            // Only lengths, counts, a rough language tag and toggle states are logged, not the
            // message content.
            RecordUiInteraction(
                "chat.send",
                new
                {
                    messageLength = effectiveMessage.Length,
                    language = hasCjk ? "zh" : "other",
                    referencedMessageCount = referencedMessageIds.Count,
                    attachmentCount = sealedAttachments.Count,
                    audioClipCount = selectedAudioClips.Count,
                    kbRefCount = kbDocRefs.Count,
                    useKb,
                    useKnowledgeTree,
                    deepThink
                });

            // 路由输入类型（文本 / 音频 / 混合）
            var inputType = hasText && hasAudio
                ? InputType.Mixed
                : (hasAudio ? InputType.Audio : InputType.Text);

            // When the only content was attachments and sealing failed, no submission is made,
            // even though the bubble was already added.
            if ((hasText || sealedAttachments.Count > 0 || kbDocRefs.Count > 0) || hasAudio)
            {
                // Discarding the task means exceptions raised inside SubmitUserMessageAsync after
                // its first await are not caught by the handler below.
                _ = SubmitUserMessageAsync(
                    effectiveMessage,
                    inputType,
                    useKnowledgeTree,
                    deepThink,
                    referencedMessageIds,
                    sealedAttachments.Count,
                    filesJson,
                    composerParts,
                    useKb,
                    imageGeneration,
                    kbDocRefs,
                    messageId,
                    selectedReferences);
            }

            ScrollToBottom();
        }
        catch (Exception ex)
        {
            // Input has already been cleared if the failure came after the reset step, so the
            // composer is not restored.
            MessageBox.Show($"发送消息时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
