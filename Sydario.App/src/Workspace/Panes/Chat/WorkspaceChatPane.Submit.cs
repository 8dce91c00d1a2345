/*
 * Turns a submitted chat message into a UserInput for the dialogue orchestrator, saves it, and
 * starts routing it. It fills the input's Context dictionary with keys for the submit flags,
 * attachments, audio parts, citations and image-generation readiness. It then resets the thinking
 * UI and stores the user message before looking at any intent already running for the session.
 * Depending on the orchestrator's ruling, the message is merged into that intent, the intent is
 * cancelled, or a new intent is started and passed to RouteAndRespondAsync. Any exception ends in
 * an error bubble in the chat.
 */
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Sydario.App.Services;
using Sydario.App.Workspace;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using InputType = Sydario.IntelligentRouting.Core.Models.InputType;
using Sydario.IntelligentRouting.Orchestration;
using Microsoft.Extensions.Options;
using Sydario.IntelligentRouting.Context;
using Sydario.IntelligentRouting.Feedback;
using System.Windows.Controls;
using System.Windows.Input;
using Sydario.Memory;
using Sydario.Memory.Storage;
using System.Windows;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Sydario.App.Utils;
using Sydario.App.ImageGen;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sydario.Logging;
using NAudio.Wave;

namespace Sydario.App.Workspace.Panes.Chat;

public partial class WorkspaceChatPane : UserControl
{

    /// <summary>
    /// 提交用户消息：构建 UserInput 上下文、保存用户消息、处理插话裁决后进入路由应答。
    /// </summary>
    private async Task SubmitUserMessageAsync(
        string message,
        InputType inputType,
        bool fullChainReasoning,
        bool deepThink,
        IReadOnlyList<Guid> referencedIds,
        int attachedFilesCount,
        string? attachedFilesJson,
        IReadOnlyList<MessagePartDto>? messageParts,
        bool forceKbSearch,
        bool forceImageGen,
        IReadOnlyList<(Guid, string)>? citedKbDocuments,
        Guid userMessageId,
        IReadOnlyList<MessageReferenceItem>? referencedItems)
    {
        try
        {
            // Everything below resolves through this provider, so the cast assumes the running
            // application is App.
            var services = ((App)System.Windows.Application.Current).Services;
            var orchestrator = services.GetRequiredService<DialogueOrchestrator>();
            var sessionKey = GetSessionKey();
            // One turn id is shared by the stored user message and by routing, so both carry the
            // same id.
            var turnId = Guid.NewGuid();
            var userInput = new UserInput
            {
                UserId = GetCurrentUserId(),
                SessionId = _sessionId,
                Content = message,
                Type = inputType,
                Timestamp = DateTime.UtcNow,
                TurnId = turnId.ToString(),
                SkipHabit = fullChainReasoning || deepThink
            };

            if (referencedIds.Count > 0)
                userInput.Context["referenced_message_ids"] = referencedIds.Select(id => id.ToString("N")).ToList();

            // Both keys are written together, and only when the count is positive and the JSON is
            // not blank.
            if (attachedFilesCount > 0 && !string.IsNullOrWhiteSpace(attachedFilesJson))
            {
                userInput.Context["attached_files_count"] = attachedFilesCount;
                userInput.Context["attached_files_json"] = attachedFilesJson;
            }

            if (messageParts != null && messageParts.Count > 0)
            {
                userInput.Context["message_parts_json"] = MessagePartsSerializer.Serialize(messageParts);
                // Only audio parts with a non-blank path are collected, so audio parts without a
                // path are left out of this list.
                var audioPaths = messageParts
                    .Where(p => p.Kind == MessagePartKind.Audio && !string.IsNullOrWhiteSpace(p.AudioPath))
                    .Select(p => p.AudioPath)
                    .ToList();
                if (audioPaths.Count > 0)
                    userInput.Context["audio_paths"] = audioPaths;
            }

            // 语音输入且包含中文时，标记识别语言
            var isVoiceInput = inputType is InputType.Voice or InputType.VoiceNote;
            // The locale is set only for voice input whose text contains CJK characters; other
            // input leaves the key absent.
            if (isVoiceInput && ContainsCjk(message))
                userInput.Context["asr_locale"] = "zh";

            if (forceKbSearch)
                userInput.Context["force_kb_search"] = true;
            if (deepThink)
                userInput.Context["force_deep_reasoning"] = true;
            if (forceImageGen)
                userInput.Context["force_image_gen"] = true;

            // A failed readiness check is swallowed, so the three readiness keys are simply
            // missing and submission still goes on.
            try
            {
                var imageGen = services.GetService<IImageGenerationService>();
                if (imageGen != null)
                {
                    // ConfigureAwait(true) resumes on the captured context, so the lines after
                    // this await run there too.
                    var readiness = await imageGen.GetReadinessAsync(default).ConfigureAwait(true);
                    userInput.Context["image_gen_ready"] = readiness.ImageGenModelReady;
                    userInput.Context["image_edit_ready"] = readiness.ImageEditModelReady;
                    userInput.Context["image_runtime_ready"] = readiness.RuntimeReady;
                }
            }
            catch
            {
            }

            if (citedKbDocuments != null && citedKbDocuments.Count > 0)
            {
                // These two lists are built from the same sequence, so index i in both refers to
                // the same cited document.
                userInput.Context["cited_kb_document_ids"] = citedKbDocuments.Select(d => d.Item1.ToString("N")).ToList();
                userInput.Context["cited_kb_filenames"] = citedKbDocuments.Select(d => d.Item2).ToList();
            }

            await Dispatcher.InvokeAsync(() =>
            {
                ClearThinkingUi();
                // The progress flag is cleared before the placeholder is shown, so this turn
                // starts from an empty thinking state.
                _progressBubbleShown = false;
                ShowThinkingPlaceholder();
                SetRoutingUiActive(true, false);
            });

            // The message is stored before adjudication, so it is saved even when it is merged
            // into an active intent.
            await StoreUserMessageAsync(userInput, turnId, userMessageId, referencedIds, referencedItems, attachedFilesJson, messageParts);

            // 已有进行中的意图：裁决并入或打断
            if (orchestrator.HasActiveIntent(sessionKey))
            {
                var decision = orchestrator.Adjudicate(sessionKey, message, false);
                if (decision.Action == BargeInAction.Inject)
                {
                    // If injection fails, the code falls through and starts a new intent instead.
                    if (orchestrator.TryInject(sessionKey, message, userMessageId, referencedIds, out _))
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            ClearThinkingUi();
                            SetRoutingUiActive(false, false);
                            ShowActionToast("已并入当前思考", false);
                        });
                        // Returning here means no new intent or routing happens for this message.
                        return;
                    }
                }
                else if (decision.Action == BargeInAction.CancelActive)
                {
                    // After the cancel, control goes on to start a new intent. Any ruling other
                    // than Inject or CancelActive goes straight there too.
                    orchestrator.CancelActive(sessionKey, decision.Reason);
                    await Dispatcher.InvokeAsync(() => ClearThinkingUi());
                }
            }

            var intent = orchestrator.BeginIntent(sessionKey, userInput, DialogueIntentKind.UserMessage, userMessageId, referencedIds, true);
            try
            {
                await RouteAndRespondAsync(
                    message,
                    userMessageId,
                    turnId,
                    userInput,
                    intent,
                    orchestrator,
                    sessionKey,
                    referencedIds,
                    referencedItems,
                    false,
                    null);
            }
            finally
            {
                // The routing UI is reset even when routing throws; the exception then reaches the
                // outer catch.
                await Dispatcher.InvokeAsync(() => SetRoutingUiActive(false, false));
            }
        }
        catch (Exception ex)
        {
            // This catch covers every step above, including storing the message, and shows the
            // exception text to the user in the chat.
            await Dispatcher.InvokeAsync(() =>
            {
                ClearThinkingUi();
                SetRoutingUiActive(false, true);
                AddAIMessage($"抱歉，处理您的请求时出现错误：{ex.Message}", null, null, null, null, Guid.NewGuid());
                ScrollToBottom();
            });
        }
    }
}
