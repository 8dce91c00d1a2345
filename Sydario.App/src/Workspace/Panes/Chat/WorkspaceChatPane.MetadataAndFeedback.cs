/*
 * Persists chat user messages and thumbs-up/down feedback for this pane, and reads stored metadata
 * back for display. StoreUserMessageAsync writes a user message to PostgreSQL when that service is
 * registered; otherwise it writes to the memory storage tool. The metadata keys written there by
 * SerializeReferencedMessagesForMetadata and AppendTurnFlagsToMetadata are the same keys that
 * TryParseReferencesFromMetadata and TryParseKnowledgeCitationsFromMetadata later parse from JSON.
 * HandleFeedbackAsync saves a training sample enriched with persona and prior-turn context scraped
 * from the ChatMessages bubble tree, then starts RunFeedbackSideEffectsAsync without awaiting it.
 * The remaining helpers pull explanatory fields and chunk ids out of the routing JSON and trim
 * attachment-style citation footers from reply text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sydario.Logging;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.Memory.Tools;
using Sydario.PostgreSQL;
using System.Windows.Media.Animation;
using System.Diagnostics;
using Sydario.Knowledge;
using Sydario.Knowledge.Models;
using Sydario.IntelligentRouting.Core;
using System.Threading;
using System.Threading.Tasks;
using Sydario.ModelTraining.Services;
using System.Text;
using System.Text.Json;
using Sydario.App.Utils;

namespace Sydario.App.Workspace.Panes.Chat
{
    public partial class WorkspaceChatPane : UserControl
    {
/// <summary>PostgreSQL 优先写入 conversation_messages；回退 Memory 时写入 turn_id 方便配对。</summary>
private async Task StoreUserMessageAsync(UserInput input, Guid turnId, Guid messageId, IReadOnlyList<Guid>? referencedIds = null, IReadOnlyList<MessageReferenceItem>? referencedItems = null, string? attachedFilesJson = null, IReadOnlyList<MessagePartDto>? messageParts = null)
{
    // Every exception from either store is caught and discarded, so callers get no signal that the
    // write did not happen.
    try
    {
        // Services are resolved on each call from the running App, so whether PostgreSQL or memory
        // is used depends on what is registered at that moment.
        var svc = ((App)Application.Current).Services;
        var pg = svc.GetService<IPostgreSQLService>();
        // The PostgreSQL branch is taken whenever IPostgreSQLService is registered; the memory
        // tool is used only when it is absent.
        if (pg is not null)
        {
            // A session id that is not a GUID gets a new random conversation id on every call, so
            // such messages do not share one conversation row.
            if (!Guid.TryParse(input.SessionId, out var conversationId))
                conversationId = Guid.NewGuid();
            // The title takes at most the first 8 characters of the session id; for example
            // "3f2a9c1e-77..." gives the suffix "3f2a9c1e", and "abc" gives "abc".
            await pg.UpsertConversationAsync(conversationId, input.UserId, $"对话-{input.SessionId[..Math.Min(8, input.SessionId.Length)]}", null);

            // 引用/附件写入 metadata，便于重启后从 PG 恢复显示
            var metaForDb = new Dictionary<string, object?>
            {
                ["user_id"] = input.UserId,
                ["session_id"] = input.SessionId,
            };

            // Empty or null reference lists add no key, so readers must treat a missing key as "no
            // references".
            if (referencedIds is not null && referencedIds.Count > 0)
            {
                // 归一化为 32 位紧凑 GUID（小写、无连字符），避免 DB 里混入带连字符的格式
                metaForDb["referenced_message_ids"] = referencedIds.Select(id => id.ToString("N")).ToList();
            }
            if (referencedItems is not null && referencedItems.Count > 0)
            {
                // Stored as a list of small dictionaries whose keys (id, content, is_user, source)
                // are exactly those TryParseReferencesFromMetadata reads back.
                metaForDb["referenced_messages"] = SerializeReferencedMessagesForMetadata(referencedItems);
            }
            if (!string.IsNullOrWhiteSpace(attachedFilesJson))
            {
                // The attachment JSON is kept as a raw string value, not parsed into objects.
                metaForDb["referenced_files"] = attachedFilesJson;
            }
            if (messageParts is not null && messageParts.Count > 0)
            {
                // 富格式消息片段写入 metadata
                MessagePartsSerializer.WriteToMetadata(metaForDb, messageParts);
            }

            // Turn flags go in after the reference keys; they use different key names, so nothing
            // above is overwritten.
            AppendTurnFlagsToMetadata(metaForDb, input);
            // The user message is written with role 0, under the same turnId the assistant reply
            // is paired with.
            await pg.AddConversationMessageAsync(
                messageId,
                conversationId,
                turnId,
                role: 0,
                content: input.Content,
                createdAt: input.Timestamp,
                metadata: metaForDb);
        }
        else
        {
            // If the memory tool is not registered either, the message is silently not stored.
            var store = svc.GetService<Sydario.Memory.Tools.MemoryStorageTool>();
            if (store is null) return;

            // Memory 回退分支：写入 turn_id 以便和助手回复配对。
            var memoryMeta = new Dictionary<string, object?>
            {
                ["turn_id"] = turnId.ToString(),
            };
            if (!string.IsNullOrWhiteSpace(attachedFilesJson))
            {
                memoryMeta["referenced_files"] = attachedFilesJson;
            }
            if (messageParts is not null && messageParts.Count > 0)
            {
                MessagePartsSerializer.WriteToMetadata(memoryMeta, messageParts);
            }
            AppendTurnFlagsToMetadata(memoryMeta, input);
            // The fallback record nests memoryMeta under "metadata", and it carries only files,
            // message parts and turn flags; referenced message ids and summaries are not written
            // on this path.
            var meta = new Dictionary<string, object?>
            {
                ["user_id"] = input.UserId,
                ["session_id"] = input.SessionId,
                ["content"] = input.Content,
                ["type"] = "user_input",
                ["importance"] = "medium",
                ["metadata"] = memoryMeta,
            };
            // The original input is passed along with the wrapper dictionary; how the tool uses
            // them is up to ExecuteAsync.
            await store.ExecuteAsync(input, meta);
        }
    }
    catch (Exception)
    {
    }
}

        /// <summary>序列化引用消息用于写入 metadata（截断过长内容避免 metadata 膨胀）。</summary>
        private static List<Dictionary<string, object?>> SerializeReferencedMessagesForMetadata(
            IReadOnlyList<MessageReferenceItem> items)
        {
            // Each reference becomes one dictionary. The id is in compact "N" form, and the source
            // is the enum name, which the reader parses case-insensitively.
            return items.Select(r =>
            {
                // Null content is stored as an empty string, so the reader never sees a missing
                // content value from this writer.
                var content = r.Content ?? string.Empty;
                // Content over 500 characters keeps its first 500 plus an ellipsis; an
                // 800-character reference is stored as 501 characters.
                if (content.Length > 500) content = content[..500] + "…";
                return new Dictionary<string, object?>
                {
                    ["id"] = r.MessageId.ToString("N"),
                    ["content"] = content,
                    ["is_user"] = r.IsUser,
                    ["source"] = r.SourceKind.ToString(),
                };
            }).ToList();
        }

        /// <summary>将本回合的开关与知识库引用写入 conversation_messages.metadata，供重启后回放与训练使用。</summary>
        private static void AppendTurnFlagsToMetadata(Dictionary<string, object?> metadata, UserInput input)
        {
            // Only true flags are written, and false ones are omitted, so consumers must read a
            // missing key as false.
            if (input.SkipHabit)
                metadata["skip_habit"] = true;
            if (ChatTurnContextKeys.IsTruthy(input.Context, "force_kb_search"))
                metadata["force_kb_search"] = true;
            if (ChatTurnContextKeys.IsTruthy(input.Context, "force_deep_reasoning"))
                metadata["force_deep_reasoning"] = true;
            // Document ids and file names go in as two parallel lists.
            // TryParseKnowledgeCitationsFromMetadata pairs them back by index, so their order must
            // match.
            var ids = ChatTurnContextKeys.GetStringList(input.Context, "cited_kb_document_ids");
            if (ids.Count > 0)
                metadata["cited_kb_document_ids"] = ids.ToList();
            var names = ChatTurnContextKeys.GetStringList(input.Context, "cited_kb_filenames");
            if (names.Count > 0)
                metadata["cited_kb_filenames"] = names.ToList();
        }

        /// <summary>从历史消息 metadata 解析固定的知识库文档引用（DocumentId + 文件名标签）。</summary>
        private static IReadOnlyList<(Guid DocumentId, string Label)> TryParseKnowledgeCitationsFromMetadata(
            string? metadataJson)
        {
            // Blank metadata yields an empty list instead of throwing, so callers can pass any
            // stored value directly.
            if (string.IsNullOrWhiteSpace(metadataJson))
                return Array.Empty<(Guid, string)>();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(metadataJson);
                // The id array is required; the filename array is optional and only supplies
                // labels.
                if (!doc.RootElement.TryGetProperty("cited_kb_document_ids", out var idsEl)
                    || idsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    return Array.Empty<(Guid, string)>();
                }
                var names = new List<string>();
                if (doc.RootElement.TryGetProperty("cited_kb_filenames", out var namesEl)
                    && namesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // A null filename becomes an empty string, so it still takes up its slot. A
                    // non-string element throws, and the catch below then returns an empty result.
                    foreach (var n in namesEl.EnumerateArray())
                        names.Add(n.GetString() ?? string.Empty);
                }
                var list = new List<(Guid, string)>();
                var i = 0;
                foreach (var idEl in idsEl.EnumerateArray())
                {
                    // An unparsable id is skipped but still advances i, keeping labels aligned by
                    // original position. With ids ["bad", g1] and names ["a", "b"], g1 is labelled
                    // "b".
                    if (!Guid.TryParse(idEl.GetString(), out var id))
                    {
                        i++;
                        continue;
                    }
                    // A blank or missing name falls back to the first 8 hex digits of the id in
                    // "N" form.
                    var label = (i < names.Count && !string.IsNullOrWhiteSpace(names[i]))
                        ? names[i]
                        : id.ToString("N")[..8];
                    list.Add((id, label));
                    i++;
                }
                return list;
            }
            catch
            {
                // Any JSON or type error discards the whole list instead of returning a partial
                // one.
                return Array.Empty<(Guid, string)>();
            }
        }

        /// <summary>从历史消息 metadata 解析 @ 引用（UUID + 摘要）。</summary>
        private static IReadOnlyList<MessageReferenceItem> TryParseReferencesFromMetadata(string? metadataJson)
        {
            if (string.IsNullOrWhiteSpace(metadataJson))
                return Array.Empty<MessageReferenceItem>();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(metadataJson);
                // Only the "referenced_messages" array is read; the flat "referenced_message_ids"
                // list also written by StoreUserMessageAsync is not used here.
                if (!doc.RootElement.TryGetProperty("referenced_messages", out var listEl)
                    || listEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    return Array.Empty<MessageReferenceItem>();
                }
                var list = new List<MessageReferenceItem>();
                foreach (var item in listEl.EnumerateArray())
                {
                    // Entries without a parsable id are dropped. A non-string id throws, and the
                    // catch then empties the whole result.
                    if (!item.TryGetProperty("id", out var idEl) ||
                        !Guid.TryParse(idEl.GetString(), out var id))
                        continue;
                    var content = item.TryGetProperty("content", out var cEl)
                        ? (cEl.GetString() ?? string.Empty)
                        : string.Empty;
                    // Only the JSON literal true counts as a user message; a string "true" or a
                    // missing key gives false.
                    var isUser = item.TryGetProperty("is_user", out var uEl)
                                 && uEl.ValueKind == System.Text.Json.JsonValueKind.True;
                    // A missing or unrecognised source defaults to UserAttached.
                    var source = MessageReferenceSourceKind.UserAttached;
                    if (item.TryGetProperty("source", out var srcEl) &&
                        Enum.TryParse<MessageReferenceSourceKind>(srcEl.GetString(), ignoreCase: true, out var parsedSrc))
                    {
                        source = parsedSrc;
                    }
                    list.Add(new MessageReferenceItem
                    {
                        MessageId = id,
                        Content = content,
                        IsUser = isUser,
                        SourceKind = source,
                    });
                }
                return list;
            }
            catch
            {
                return Array.Empty<MessageReferenceItem>();
            }
        }

        /// <summary>
        /// Returns true once the feedback sample is saved, even if side effects later fail. It
        /// returns false and shows an error toast when the persistence service is missing or any
        /// step up to the save throws.
        /// </summary>
        private async Task<bool> HandleFeedbackAsync(
            Guid turnId,
            string routingOutputJson,
            string userInput,
            string systemResponse,
            bool isCorrect,
            UIElement? anchorMessage = null,
            Dictionary<string, object?>? extraMetadata = null,
            bool runSideEffects = true)
        {
            try
            {
                var app = (App)Application.Current;
                var sp = app.Services;
                var persistence = sp.GetService<TrainingPersistenceService>();
                if (persistence is null)
                {
                    ShowFeedbackToast("反馈服务未就绪，无法保存", isError: true, anchorMessage: anchorMessage);
                    return false;
                }

                // User and session are captured once, here on the calling thread, and the same
                // values go to the background save and the side effects.
                var userId = GetCurrentUserId();
                var sessionId = _sessionId;

                // 基础信号：来源 + 时间戳 + 能力拒绝标记；
                // extraMetadata 可再加（例如 feedback_chips=["反应慢","答非所问"]）。
                var capabilityRefuse = IsCapabilityRefuseFeedback(routingOutputJson);
                // Entries from extraMetadata are copied over these base keys afterwards, so a
                // caller can override feedback_source, timestamp or capability_refuse.
                var metadata = new Dictionary<string, object?>
                {
                    ["feedback_source"] = "ui_button",
                    ["timestamp"] = DateTime.UtcNow.ToString("O"),
                    ["capability_refuse"] = capabilityRefuse,
                };
                if (extraMetadata is not null)
                {
                    foreach (var kvp in extraMetadata)
                        metadata[kvp.Key] = kvp.Value;
                }

                // 补充对话轮次上下文（仅在未被 extraMetadata 覆盖时生成）。
                if (!metadata.ContainsKey("prior_context"))
                {
                    // Prior context is built only when the caller did not supply one. It reads the
                    // live chat bubbles, so it must run on the UI thread before any off-thread
                    // work.
                    var textPrior = CollectPriorContextForTraining(userInput, systemResponse, maxTurns: 4);
                    if (!string.IsNullOrWhiteSpace(textPrior))
                        metadata["prior_context"] = textPrior;
                }

                // 附带当前 persona 快照，让训练样本带上"当时偏好的是什么语气/详细度"。
                if (!metadata.ContainsKey("persona_snapshot"))
                {
                    try
                    {
                        var personaBuilder = sp.GetService<Sydario.IntelligentRouting.Prompt.IPersonaContextBuilder>();
                        if (personaBuilder is not null)
                        {
                            // ConfigureAwait(true) resumes on the captured context, which keeps
                            // the later toast and UI-interaction calls on the UI thread.
                            var personaCtx = await personaBuilder
                                .BuildAsync(userId, CancellationToken.None)
                                .ConfigureAwait(true);
                            // Null persona fields are replaced with fixed defaults, so the
                            // snapshot always has all four keys.
                            metadata["persona_snapshot"] = new Dictionary<string, object>
                            {
                                ["tone"] = personaCtx.Tone ?? "helpful_concise",
                                ["detail"] = personaCtx.Detail ?? "medium",
                                ["strategy_version"] = personaCtx.StrategyVersion ?? string.Empty,
                                ["agent_name"] = personaCtx.AgentName ?? string.Empty,
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // A persona failure is only logged, and the feedback is still saved
                        // without a snapshot.
                        Debug.WriteLine($"Persona snapshot skipped: {ex.Message}");
                    }
                }

                // For thumbs-down, the reason prefers trimmed complaint text, then chips, then the
                // plain button text. Chips ["反应慢","答非所问"] give "chips:反应慢,答非所问". Chips are used
                // only when the value is an IEnumerable<string> with at least one item.
                var reason = isCorrect ? "用户点击👍" : "用户点击👎";
                if (!isCorrect && extraMetadata is not null
                    && extraMetadata.TryGetValue("user_complaint_text", out var cv)
                    && cv is string cs && !string.IsNullOrWhiteSpace(cs))
                {
                    reason = cs.Trim();
                }
                else if (!isCorrect && extraMetadata is not null
                    && extraMetadata.TryGetValue("feedback_chips", out var chips)
                    && chips is IEnumerable<string> chipSet && chipSet.Any())
                {
                    reason = "chips:" + string.Join(",", chipSet);
                }
                // 反馈落训练集：训练流水忙时 DB 写入可能较慢，放后台线程，避免点赞/差评弹层卡住主线程。
                await Task.Run(async () =>
                {
                    // The save runs on a thread-pool thread, and the outer ConfigureAwait(true)
                    // brings execution back to the UI context afterwards.
                    await persistence.SaveRoutingFeedbackAsync(
                        userId,
                        userInput,
                        systemResponse,
                        routingOutputJson,
                        isCorrect,
                        feedbackReason: reason,
                        sessionId: sessionId,
                        turnId: turnId,
                        metadata: metadata).ConfigureAwait(false);
                }).ConfigureAwait(true);

                // The interaction is recorded only after a successful save, tagged up or down
                // together with the refusal marker.
                RecordUiInteraction(isCorrect ? "feedback.up" : "feedback.down", new
                {
                    turnId,
                    capabilityRefuse
                });

                // With runSideEffects false, the sample is saved but no style learning, evolution
                // or training checks run.
                if (!runSideEffects)
                {
                    return true;
                }

                // The side-effect task is discarded, not awaited, so this method returns true
                // before learning finishes. That method catches its own exceptions.
                _ = RunFeedbackSideEffectsAsync(
                    sp,
                    userId,
                    turnId,
                    userInput,
                    routingOutputJson,
                    sessionId,
                    isCorrect,
                    capabilityRefuse,
                    anchorMessage);

                return true;
            }
            catch (Exception ex)
            {
                ShowFeedbackToast($"反馈保存失败: {ex.Message}", isError: true, anchorMessage: anchorMessage);
                return false;
            }
        }

        /// <summary>
        /// Positive feedback feeds style learning. Negative feedback that is not a capability
        /// refusal records an evolution signal and may create, sandbox and publish a proposal. Both
        /// cases then show training progress and check auto-training.
        /// </summary>
        private async Task RunFeedbackSideEffectsAsync(
            IServiceProvider sp,
            string userId,
            Guid turnId,
            string userInput,
            string routingOutputJson,
            string sessionId,
            bool isCorrect,
            bool capabilityRefuse,
            UIElement? anchorMessage)
        {
            try
            {
                // 好评 → 风格学习；差评 → 进化信号 + 可选提案。
                if (isCorrect)
                {
                    var styleService = sp.GetService<Sydario.IntelligentRouting.Prompt.IStyleLearningService>();
                    if (styleService is not null)
                    {
                        // The positive flag and the metadata JSON are fixed values here; the
                        // caller's reason and metadata are not forwarded to style learning.
                        await styleService.TryLearnFromPositiveFeedbackAsync(
                            userId,
                            isPositive: true,
                            reason: "用户点击👍",
                            metadataJson: "{\"feedback_source\":\"ui_button\"}").ConfigureAwait(false);
                    }
                }

                // 差评走进化路径（capabilityRefuse 的话语义不同，不应喂进化）
                if (!isCorrect && !capabilityRefuse)
                {
                    var evolutionService = sp.GetService<Sydario.IntelligentRouting.Evolution.IRoutingEvolutionService>();
                    if (evolutionService is not null)
                    {
                        await evolutionService.RecordSignalAsync(
                            userId,
                            "routing_feedback_incorrect",
                            new
                            {
                                turnId,
                                userInput,
                                routingOutputJson,
                                sessionId
                            }).ConfigureAwait(false);

                        try
                        {
                            // Without registered options, a default EvolutionOptions instance
                            // decides whether proposals are auto-created.
                            var evoOptions = sp.GetService<Sydario.IntelligentRouting.Evolution.EvolutionOptions>()
                                             ?? new Sydario.IntelligentRouting.Evolution.EvolutionOptions();
                            if (evoOptions.AutoCreateProposalOnNegativeFeedback)
                            {
                                var proposalId = await evolutionService.CreateProposalAsync(
                                    userId,
                                    null).ConfigureAwait(false);
                                // Guid.Empty means no proposal was created, so the sandbox and
                                // publish steps are skipped.
                                if (proposalId != Guid.Empty)
                                {
                                    var sandbox = await evolutionService.RunSandboxAsync(proposalId)
                                        .ConfigureAwait(false);

                                    // 低风险提案在沙箱通过时自动发布，免去人工盯提案
                                    if (sandbox.Passed
                                        && evoOptions.AutoPublishLowRiskAfterSandbox
                                        && !evoOptions.RequireManualPublish)
                                    {
                                        await evolutionService.PublishAsync(proposalId)
                                            .ConfigureAwait(false);
                                        // After ConfigureAwait(false) this code may run off the UI
                                        // thread, so toasts are marshalled through
                                        // Dispatcher.InvokeAsync.
                                        await Dispatcher.InvokeAsync(() =>
                                            ShowFeedbackToast(
                                                "习惯已更新（已自动发布低风险改进）",
                                                isError: false,
                                                anchorMessage: anchorMessage));
                                    }
                                    else
                                    {
                                        // The toast is an error only when the sandbox failed; a
                                        // passed but unpublished proposal points the user to the
                                        // debug window.
                                        await Dispatcher.InvokeAsync(() =>
                                            ShowFeedbackToast(
                                                sandbox.Passed
                                                    ? "已生成习惯改进提案（沙箱通过）；可在调试窗发布/回滚"
                                                    : "已生成提案但沙箱未通过，未发布",
                                                isError: !sandbox.Passed,
                                                anchorMessage: anchorMessage));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Proposal errors are only logged. The signal has already been
                            // recorded, and the progress and auto-training steps below still run.
                            Debug.WriteLine($"Feedback proposal hook skipped: {ex.Message}");
                        }
                    }
                }

                // 训练进度提示。
                await ShowFeedbackTrainingProgressAsync(userId, isCorrect, anchorMessage).ConfigureAwait(false);

                // 检查是否满足自动训练条件。
                await CheckAndTriggerAutoTrainingAsync(userId, anchorMessage).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures in learning or training checks are only logged, because the feedback
                // was already saved and HandleFeedbackAsync has already returned.
                Debug.WriteLine($"Feedback learning trigger failed: {ex.Message}");
            }
        }

        /// <summary>从 routing JSON 里挑出反馈要用的解释性字段并合并到 metadata。
        /// 包括：
        /// <list type="bullet">
        /// <item><description>本次 turn 采用的行为轨迹（behavior_trajectory）；</description></item>
        /// <item><description>本次 turn 的 tool_plan（工具编排）；</description></item>
        /// <item><description>引用上下文（前置轮次 message_id 列表）；</description></item>
        /// <item><description>路径层级（path_tier）；</description></item>
        /// <item><description>决策层级（decision_tier）与端到端延迟（latency_ms）。</description></item>
        /// </list>
        /// 另写入 <c>feedback_kind</c>（thumbs_up / thumbs_down）与知识库 chunk_id。</summary>
        private static Dictionary<string, object?> BuildFeedbackMetadataExtras(string routingOutputJson, bool isDown)
        {
            // Blank routing JSON returns an empty dictionary right away, so in that case
            // feedback_kind and kb_chunk_ids are not added either.
            var metadata = new Dictionary<string, object?>();
            if (string.IsNullOrWhiteSpace(routingOutputJson))
                return metadata;

            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(routingOutputJson);
                var root = doc.RootElement;
                // Clone is needed because the JsonDocument is disposed at the end of the using
                // scope; the cloned elements stay valid after that.
                if (root.TryGetProperty("behavior_trajectory", out var traj))
                    metadata["behavior_trajectory"] = traj.Clone();
                if (root.TryGetProperty("tool_plan", out var plan))
                    metadata["tool_plan"] = plan.Clone();
                if (root.TryGetProperty("referenced_message_ids", out var refs))
                    metadata["referenced_message_ids"] = refs.Clone();
                if (root.TryGetProperty("path_tier", out var tier))
                    metadata["path_tier"] = tier.GetString() ?? string.Empty;
                if (root.TryGetProperty("decision_tier", out var dt))
                    metadata["decision_tier"] = dt.GetString() ?? string.Empty;
                // Latency is stored only when it is an integer that fits in Int64; fractional or
                // string values are left out.
                if (root.TryGetProperty("latency_ms", out var lat) && lat.TryGetInt64(out var latMs))
                    metadata["latency_ms"] = latMs;
            }
            catch
            {
                // 解析失败就只用最小 meta，反馈样本仍能保存
            }

            // feedback_kind is set even when parsing above failed, so any non-blank routing JSON
            // yields at least this key.
            if (isDown)
                metadata["feedback_kind"] = "thumbs_down";
            else
                metadata["feedback_kind"] = "thumbs_up";

            // Chunk ids come from a separate full-tree parse. kb_chunk_id holds the first of the
            // deduplicated list for single-value consumers.
            var kbIds = ExtractKnowledgeChunkIds(routingOutputJson);
            if (kbIds.Count > 0)
            {
                metadata["kb_chunk_ids"] = kbIds;
                metadata["kb_chunk_id"] = kbIds[0];
            }

            return metadata;
        }

        /// <summary>从当前聊天区提取「当前轮之前」的最近几轮对话作为训练上下文。
        /// 典型学习场景：基于本轮反馈理解用户偏好/意图，但不应该把「当前轮」再当作历史重复学习。
        /// 选不到可用历史就返回空串，保持元信息简洁。</summary>
        private string CollectPriorContextForTraining(string currentUserInput, string currentAssistant, int maxTurns = 4)
        {
            try
            {
                // Bubbles are collected in display order from the ChatMessages panel. Only
                // elements that TryExtractChatBubbleText recognises are kept.
                var bubbles = new List<(string Role, string Text)>();
                foreach (var child in ChatMessages.Children.OfType<UIElement>())
                {
                    if (!TryExtractChatBubbleText(child, out var role, out var text)) continue;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Thinking placeholders and waiting phrases are skipped so they never appear
                    // as conversation history.
                    if (text.Contains("正在思考", StringComparison.Ordinal) ||
                        text.StartsWith("深度思考", StringComparison.Ordinal) ||
                        text == "稍等，我仔细想一下。" ||
                        text == "让我先仔细想一下。")
                    {
                        continue;
                    }
                    bubbles.Add((role, text.Trim()));
                }

                // 气泡列表末尾通常包含「当前用户输入 + 当前助手回复」，需要先剥离出去
                // 才能拿到"当前轮之前"的真正历史上下文。
                while (bubbles.Count > 0)
                {
                    // Trailing bubbles matching the current reply or input are removed repeatedly.
                    // For [U1, A1, U2, A2], with U2/A2 current, [U1, A1] remains; a matching
                    // bubble earlier in the list is kept.
                    var last = bubbles[^1];
                    if (string.Equals(last.Text, currentAssistant?.Trim(), StringComparison.Ordinal) ||
                        string.Equals(last.Text, currentUserInput?.Trim(), StringComparison.Ordinal))
                    {
                        bubbles.RemoveAt(bubbles.Count - 1);
                        continue;
                    }
                    break;
                }

                if (bubbles.Count == 0) return string.Empty;
                // The window holds up to maxTurns*2 bubbles from the end. With maxTurns 4 and 11
                // bubbles the last 8 are kept; with 5 bubbles all 5 are kept.
                var windowSize = Math.Min(bubbles.Count, maxTurns * 2);
                var window = bubbles.Skip(Math.Max(0, bubbles.Count - windowSize)).ToList();

                var sb = new StringBuilder();
                foreach (var (role, text) in window)
                {
                    // Each bubble is cut to 400 characters plus an ellipsis and written as one
                    // "Role: text" line; the final newline is trimmed.
                    var clipped = text.Length > 400 ? text[..400] + "…" : text;
                    sb.Append(role).Append(": ").Append(clipped).AppendLine();
                }
                return sb.ToString().TrimEnd();
            }
            catch
            {
                // Any failure while walking the UI yields an empty string, so the feedback is
                // stored without prior context.
                return string.Empty;
            }
        }

        /// <summary>聊天气泡内部结构为 Border → StackPanel[身份标签行, Border(正文)]；扫描后代取首个非空 TextBlock。</summary>
        private static bool TryExtractChatBubbleText(UIElement child, out string role, out string text)
        {
            // Role defaults to User, and text stays empty whenever the method returns false.
            role = "User";
            text = string.Empty;
            // The element is either the bubble Border itself or a Panel whose first Border child
            // is the bubble.
            var border = child as Border;
            if (child is Panel panel)
            {
                foreach (var c in panel.Children)
                {
                    if (c is Border b)
                    {
                        border = b;
                        break;
                    }
                }
            }
            // The bubble's child must be a Panel holding the label row and body; anything else is
            // not treated as a message.
            if (border?.Child is not Panel container) return false;

            string? label = null;
            string? body = null;
            foreach (var child2 in container.Children)
            {
                // Among direct TextBlocks, identity-tagged ones give the label. The body is the
                // first non-blank TextBlock with no string Tag, so other tagged blocks are
                // ignored.
                if (child2 is TextBlock tbDirect)
                {
                    if (tbDirect.Tag is string tg)
                    {
                        if (tg == "identityUserLabel" || tg == "identityAgentLabel")
                        {
                            label = tbDirect.Text;
                            continue;
                        }
                    }
                    if (body == null && !string.IsNullOrWhiteSpace(tbDirect.Text) && tbDirect.Tag is not string)
                        body = tbDirect.Text;
                }
            }
            // When no direct TextBlock qualifies, the body comes from a depth-first search of each
            // child's visual tree.
            if (body == null)
            {
                foreach (var child2 in container.Children)
                {
                    if (child2 is not FrameworkElement fe) continue;
                    var found = FindFirstMessageTextBlock(fe);
                    if (found != null)
                    {
                        body = found.Text;
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(body)) return false;

            // A label containing "您" means User and any other label means Assistant; with no label
            // the alignment decides.
            role = label != null && (label.Contains("您", StringComparison.Ordinal) || label == "您")
                ? "User"
                : label != null
                    ? "Assistant"
                    : border.HorizontalAlignment == HorizontalAlignment.Right ? "User"
                    : "Assistant";
            // Left or Right alignment overrides the label-based role, so the label only matters
            // for Stretch or Center bubbles.
            if (border.HorizontalAlignment == HorizontalAlignment.Right) role = "User";
            else if (border.HorizontalAlignment == HorizontalAlignment.Left) role = "Assistant";
            text = body;
            return true;
        }

        private static TextBlock? FindFirstMessageTextBlock(DependencyObject root)
        {
            // Depth-first pre-order search. TextBlocks with a string Tag are skipped, but their
            // visual children are still searched.
            if (root is TextBlock tb && tb.Tag is not string && !string.IsNullOrWhiteSpace(tb.Text) && tb.Text.Length > 0)
                return tb;
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var r = FindFirstMessageTextBlock(VisualTreeHelper.GetChild(root, i));
                if (r != null) return r;
            }

            return null;
        }

        /// <summary>从 routing JSON 里汲取这回合"用了本文"留下的 chunk_id 列表，
        /// 喂给反馈元数据，让训练/计分可以精确知道哪篇文章被点了赞/踩。</summary>
        private static List<string> ExtractKnowledgeChunkIds(string routingOutputJson)
        {
            var ids = new List<string>();
            if (string.IsNullOrWhiteSpace(routingOutputJson)) return ids;

            try
            {
                using var doc = JsonDocument.Parse(routingOutputJson);
                CollectChunkIds(doc.RootElement, ids);
            }
            catch
            {
                // routingOutputJson 解析失败就只用空列表，不要阻断反馈保存。
            }

            // Duplicates are removed case-insensitively, keeping first-seen order, and at most 20
            // ids are returned. For ["A1", "a1", "B2"] the result is ["A1", "B2"].
            return ids.Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();
        }

        private static void CollectChunkIds(JsonElement el, List<string> sink)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var prop in el.EnumerateObject())
                    {
                        // Key matching is exact and case-sensitive. Values under a matched key are
                        // not searched further, and only non-blank strings are collected.
                        if (prop.NameEquals("chunk_id") || prop.NameEquals("kb_chunk_id"))
                        {
                            if (prop.Value.ValueKind == JsonValueKind.String)
                            {
                                var v = prop.Value.GetString();
                                if (!string.IsNullOrWhiteSpace(v)) sink.Add(v!);
                            }
                        }
                        else
                        {
                            // Every other property is searched recursively, so chunk ids nested at
                            // any depth in objects or arrays are found.
                            CollectChunkIds(prop.Value, sink);
                        }
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in el.EnumerateArray()) CollectChunkIds(item, sink);
                    break;
            }
        }

        /// <summary>本回合仅有附件引用，或没有知识库引用而正文带附件式「【引用】」页脚时，剥掉该段。</summary>
        private static string StripNonKnowledgeBaseCitationFooter(string message, string routingOutputJson)
        {
            // Text with no 【引用】 marker is returned unchanged without looking at the routing JSON.
            if (string.IsNullOrWhiteSpace(message) || !message.Contains("【引用】", StringComparison.Ordinal))
                return message;
            // When routing marks the citations as attachment-only, the footer is removed whatever
            // its shape.
            if (RoutingIndicatesAttachedFileCitationsOnly(routingOutputJson))
                return StripCitationSection(message);
            // Without knowledge-base citations, the footer is removed only if its text matches the
            // attachment footer shape; otherwise it is kept.
            if (!RoutingHasKnowledgeBaseCitations(routingOutputJson)
                && !RoutingIndicatesAttachedFileCitationsOnly(routingOutputJson))
            {
                if (LooksLikeAttachedFileCitationFooter(message))
                    return StripCitationSection(message);
            }
            return message;
        }

        /// <summary>附件/工作区向量引用的页脚形态（「· 标题 page= chunk_id= 」或旧式「document_id=」无分隔键），非知识库标准「· chunk_id= distance=」。</summary>
        private static bool LooksLikeAttachedFileCitationFooter(string message)
        {
            // Only the text from the last 【引用】 marker onward is inspected.
            var lead = message.LastIndexOf("【引用】", StringComparison.Ordinal);
            if (lead < 0) return false;
            var tail = message[lead..];
            // The page= and chunk_id= pair marks the attachment footer shape.
            if (tail.Contains("page=", StringComparison.Ordinal) && tail.Contains("chunk_id=", StringComparison.Ordinal))
                return true;
            // A "· " separator with a bare document_id= also counts, but the full-width
            // parenthesised （document_id= form does not.
            if (tail.Contains("· ", StringComparison.Ordinal) && tail.Contains("document_id=", StringComparison.Ordinal)
                && !tail.Contains("（document_id=", StringComparison.Ordinal))
                return true;
            return false;
        }

        private static string StripCitationSection(string message)
        {
            // Everything from the last marker onward is cut, along with trailing whitespace;
            // earlier markers in the text are left in place.
            var idx = message.LastIndexOf("【引用】", StringComparison.Ordinal);
            if (idx < 0) return message;
            return message[..idx].TrimEnd();
        }
    }
}
