/*
 * Drives the chat pane's work through the app's own service setup. Each test gets a provider from
 * StartAsync (AddApplicationServices, tool registration and routing seed data, against the shared
 * PostgreSQL fixture and the Ollama stub). It then sends turns through SendAsync, which stores the
 * user message, opens a dialogue intent, routes the input, stores the reply and returns a
 * PaneTurn. The tests then check the results: the stored conversation rows, feedback rows turned
 * into a training package, a document prepared by the referenced-documents tool, and knowledge
 * retrieval shaped by the switch and by citations. RouterModel makes a fresh model both router and
 * text model so queued replies reach only that test's turns, and ImportAsync adds embedded
 * knowledge documents before a turn asks about them.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.IntelligentRouting.Bootstrap;
using Sydario.IntelligentRouting.Core;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Tools;
using Sydario.Knowledge;
using Sydario.Knowledge.Attached;
using Sydario.Knowledge.Models;
using Sydario.Knowledge.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelTraining.Services;
using Sydario.PostgreSQL;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using Sydario.Tests.Routing;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The chat pane's jobs (WorkspaceChatPane is WPF, so it is followed through its code): the
/// services it calls come from AddApplicationServices and are called as the pane calls them.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ChatPaneJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    /// <summary>
    /// Checks that one send leaves exactly the user row and the reply row under the session's
    /// conversation, linked by the ids SendAsync generated.
    /// </summary>
    [Fact]
    public async Task Send_routes_the_turn_stores_both_messages_and_the_history_reads_them_back()
    {
        await using var provider = await StartAsync();
        var sessionId = Guid.NewGuid().ToString();
        var turn = await SendAsync(provider, sessionId, "现在几点了？");

        var pg = provider.GetRequiredService<IPostgreSQLService>();
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;
        // SendAsync upserts the conversation with the session id parsed as its Guid, so the user's
        // recent list must hold that id.
        Assert.Contains(await pg.GetRecentConversationsAsync(user, 50), c => c.Id == Guid.Parse(sessionId));
        // As LoadConversationHistoryAsync: the session id is the conversation id, one extra row asked.
        var messages = (await pg.GetConversationMessagesAsync(Guid.Parse(sessionId), limit: 51)).ToList();
        // Role 0 is the user row and 1 the reply, in that order, because SendAsync stores the user
        // message before routing and the reply after it. Exactly two rows also shows that nothing
        // else was stored for the session.
        Assert.Equal(new short[] { 0, 1 }, messages.Select(m => m.Role));
        Assert.Equal("现在几点了？", messages[0].Content);
        // The user row keeps the id SendAsync chose, and both rows carry the same turn id.
        Assert.Equal(turn.UserMessageId, messages[0].Id);
        Assert.Equal(turn.Reply, messages[1].Content);
        Assert.All(messages, m => Assert.Equal(turn.TurnId, m.TurnId));
    }

    [Fact]
    public async Task Thumbs_up_becomes_a_training_sample_and_thumbs_down_with_chips_blocks_the_input()
    {
        await using var provider = await StartAsync();
        var sessionId = Guid.NewGuid().ToString();
        // Six hex characters of a fresh Guid make both inputs unique, so the Contains checks
        // against the shared database can match only this test's rows.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var up = await SendAsync(provider, sessionId, $"现在几点了？{tag}");
        // Both turns share the session, so both feedback entries go to the same session id.
        var down = await SendAsync(provider, sessionId, $"今天几号？{tag}");
        var persistence = provider.GetRequiredService<TrainingPersistenceService>();
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;

        // As HandleFeedbackAsync: 👍, then 👎 (default_down) and its chips_override with the chips.
        Task SaveAsync(PaneTurn turn, bool isCorrect, string reason, Dictionary<string, object?> extras)
        {
            // These base keys are written first, so an entry in extras with the same key replaces
            // them.
            var metadata = new Dictionary<string, object?> { ["feedback_source"] = "ui_button", ["timestamp"] = DateTime.UtcNow.ToString("O"), ["capability_refuse"] = false };
            foreach (var kv in extras) metadata[kv.Key] = kv.Value;
            return persistence.SaveRoutingFeedbackAsync(user, turn.Input, turn.Reply, turn.RoutingJson, isCorrect,
                feedbackReason: reason, sessionId: sessionId, turnId: turn.TurnId, metadata: metadata);
        }
        await SaveAsync(up, true, "用户点击👍", new());
        // The thumbs-down turn gets two rows, default_down and then chips_override, just as the
        // pane saves a 👎 followed by a chip choice.
        await SaveAsync(down, false, "用户点击👎", new() { ["feedback_stage"] = "default_down" });
        await SaveAsync(down, false, "chips:答非所问", new() { ["feedback_stage"] = "chips_override", ["feedback_chips"] = new List<string> { "答非所问" } });

        var rows = await persistence.GetRoutingFeedbackForTrainingAsync(user);
        // The chips row must be stored with its own reason and marked incorrect.
        Assert.Contains(rows, r => r.TurnId == down.TurnId && r.FeedbackReason == "chips:答非所问" && !r.IsCorrect);
        var package = await provider.GetRequiredService<RoutingTrainingDataService>().PrepareTrainingPackageFromFeedbackAsync(user);
        // Contains matches the message wherever it sits in a sample's Input. The thumbs-up input
        // must become a sample, while the thumbs-down input is left out of the samples and added
        // to the blocklist.
        Assert.Contains(package.TrainingData.Samples, s => s.Input.Contains(up.Input));
        Assert.DoesNotContain(package.TrainingData.Samples, s => s.Input.Contains(down.Input));
        Assert.Contains(package.NegativeInputBlocklist, i => i.Contains(down.Input));
    }

    [Fact]
    public async Task Attached_document_is_prepared_by_013_and_its_text_reaches_the_reply_prompt()
    {
        // The recorder is set inside the factory below, so it stays null until the provider first
        // resolves IOllamaInferenceManager.
        RecordingInference? recorder = null;
        await using var provider = await StartAsync(services =>
        {
            // The app's inference manager, kept but recorded.
            var app = services.Last(d => d.ServiceType == typeof(IOllamaInferenceManager));
            // This registration is added after the app's, so resolving a single
            // IOllamaInferenceManager gives the recording wrapper.
            services.AddSingleton<IOllamaInferenceManager>(p => recorder = new RecordingInference((IOllamaInferenceManager)app.ImplementationFactory!(p)));
        });
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;
        var sessionId = Guid.NewGuid().ToString();
        var file = Path.Combine(Directory.CreateTempSubdirectory("sydario-chat-").FullName, "launch.txt");
        File.WriteAllText(file, "Launch plan\n\nThe orbital launch is set for 14 May, window opens at 06:40.");
        // As the send handler: the file sealed, its files_json and the earlier message's id in the turn context.
        var sealedFiles = ReferencedFileSealHelper.SealFiles(user, sessionId, new[] { (file, "launch.txt") });
        var filesJson = ReferencedFileSealHelper.ToFilesJson(sealedFiles);
        // The earlier message that the turn references, stored as StoreUserMessageAsync stores it.
        var earlierId = Guid.NewGuid();
        var pg = provider.GetRequiredService<IPostgreSQLService>();
        // The conversation and the earlier user message (role 0) must exist before the turn, so
        // that the referenced id resolves to a stored row.
        await pg.UpsertConversationAsync(Guid.Parse(sessionId), user, $"对话-{sessionId[..8]}", null);
        await pg.AddConversationMessageAsync(earlierId, Guid.Parse(sessionId), Guid.NewGuid(), role: 0, content: "发射计划见附件",
            createdAt: DateTime.UtcNow, metadata: new Dictionary<string, object?> { ["user_id"] = user, ["session_id"] = sessionId });

        // await using puts the user's router and text model preferences back when the test ends.
        await using var router = await RouterModel.InstallAsync(provider);
        // With a referenced message the context router asks first whether more history is needed.
        await RoutingTestHost.QueueReplyAsync(router.Model, "{\"need_more_history\": false, \"turn_count\": 0, \"message_count\": 0, \"reason\": \"referenced\"}");
        await RoutingTestHost.QueueReplyAsync(router.Model, RoutingTestHost.Decision("call_tool", new
        {
            tool_calls = new[] { new { tool = ReferencedDocumentsPrepareTool.ToolName, @params = new { user_id = user, session_id = sessionId }, reason = "attached file" } }
        }));
        // 006's digester asks the chat model for the document's digest while the tool prepares it.
        await RoutingTestHost.QueueReplyAsync(router.Model, "{\"summary\": \"Launch plan: orbital launch on 14 May.\", \"toc\": [{\"title\": \"Launch plan\"}], \"key_points\": [\"14 May, 06:40\"]}");
        await RoutingTestHost.QueueReplyAsync(router.Model, RoutingTestHost.Decision("direct_answer", new { direct_answer = "The launch is on 14 May." }));
        var turn = await SendAsync(provider, sessionId, "When is the launch?", input =>
        {
            // Referenced ids are passed in the "N" format, 32 hex digits without hyphens.
            input.Context["referenced_message_ids"] = new List<string> { earlierId.ToString("N") };
            input.Context["attached_files_count"] = 1;
            input.Context["attached_files_json"] = filesJson;
        });

        // Single requires exactly one prepared document for this user and session: the one file
        // that was attached.
        var prepared = Assert.Single(provider.GetRequiredService<SessionAttachedDocumentStore>().List(user, sessionId));
        Assert.Equal("launch.txt", prepared.FileName);
        Assert.Equal("Launch plan: orbital launch on 14 May.", prepared.Digest?.Summary);
        Assert.Contains("The launch is on 14 May.", turn.Reply);
        // The round after the tool is asked with the prepared document (its digest and evidence).
        Assert.Contains(recorder!.Prompts, p => p.StartsWith("[路由大脑决策]") && p.Contains("orbital launch"));
    }

    [Fact]
    public async Task Knowledge_switch_runs_retrieval_on_the_message_before_the_answer()
    {
        await using var provider = await StartAsync();
        // The ten-character token appears only in this test's document and question, so retrieval
        // cannot answer from other documents in the shared knowledge base.
        var token = Guid.NewGuid().ToString("N")[..10];
        await ImportAsync(provider, $"ferry-{token}.txt", $"渡轮 {token} 每天 07:15 从港口出发。");

        // The 知识库 switch as SubmitUserMessageAsync puts it; the stand-in queues no decision.
        var turn = await SendAsync(provider, Guid.NewGuid().ToString(), $"渡轮 {token} 几点出发？",
            input => input.Context["force_kb_search"] = true);

        // The departure time exists only in the imported text, so finding it in the reply shows
        // retrieval ran on the message.
        Assert.Contains("07:15", turn.Reply);
    }

    [Fact]
    public async Task Message_with_a_file_a_captured_region_and_a_cited_document_keeps_retrieval_to_the_cited_one()
    {
        await using var provider = await StartAsync();
        var user = provider.GetRequiredService<ILocalUserIdentityService>().UserId;
        var token = Guid.NewGuid().ToString("N")[..10];
        // Both documents share the token and the question but give different budgets, so the
        // figure in the reply shows which one retrieval used.
        var cited = await ImportAsync(provider, $"plan-a-{token}.txt", $"计划 {token} 的预算是 4200 欧元。");
        await ImportAsync(provider, $"plan-b-{token}.txt", $"计划 {token} 的预算是 9900 欧元。");
        var dir = Directory.CreateTempSubdirectory("sydario-chat-").FullName;
        var file = Path.Combine(dir, "notes.txt");
        File.WriteAllText(file, "Notes for the meeting.");
        // As RegionCaptureOverlay saves a capture: a PNG under the temp folder's SydarioScreenshots.
        var region = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SydarioScreenshots")).FullName, $"shot_{token}.png");
        File.WriteAllBytes(region, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));

        // As the send handler: the pending files sealed into files_json, the cited document from KnowledgeCiteDialog.
        var sessionId = Guid.NewGuid().ToString();
        // Both pending files, the note and the captured PNG, are sealed into one files_json, which
        // goes into the turn context and into the stored user message's metadata.
        var filesJson = ReferencedFileSealHelper.ToFilesJson(
            ReferencedFileSealHelper.SealFiles(user, sessionId, new[] { (file, "notes.txt"), (region, Path.GetFileName(region)) }));
        // The same list, holding the cited id in "N" format, is passed both to the turn context
        // and to the stored metadata.
        var citedIds = new List<string> { cited.ToString("N") };
        var turn = await SendAsync(provider, sessionId, $"计划 {token} 的预算是多少？", input =>
        {
            input.Context["attached_files_count"] = 2;
            input.Context["attached_files_json"] = filesJson;
            input.Context["cited_kb_document_ids"] = citedIds;
            input.Context["cited_kb_filenames"] = new List<string> { $"plan-a-{token}.txt" };
        }, storedMetadata: new() { ["referenced_files"] = filesJson, ["cited_kb_document_ids"] = citedIds });

        // The reply cites what retrieval found: the cited document only.
        Assert.Contains("4200", turn.Reply);
        // The uncited document's name must not appear, so the reply draws on plan-a only.
        Assert.DoesNotContain($"plan-b-{token}", turn.Reply);
        // The first row is the user message, which is stored before the reply, and its metadata is
        // where storedMetadata was merged.
        var stored = (await provider.GetRequiredService<IPostgreSQLService>().GetConversationMessagesAsync(Guid.Parse(sessionId), limit: 51)).First();
        // Each file name and the cited id must survive in the stored metadata JSON.
        Assert.Contains("notes.txt", stored.MetadataJson);
        Assert.Contains($"shot_{token}.png", stored.MetadataJson);
        Assert.Contains(cited.ToString("N"), stored.MetadataJson);
    }

    /// <summary>Imports a text file into the program user's knowledge base and waits until it is embedded.</summary>
    private static async Task<Guid> ImportAsync(IServiceProvider provider, string name, string text)
    {
        var kb = provider.GetRequiredService<IKnowledgeBaseService>();
        var path = Path.Combine(Directory.CreateTempSubdirectory("sydario-kb-").FullName, name);
        File.WriteAllText(path, text);
        // The knowledge base is made ready before any import is attempted.
        await kb.EnsureReadyAsync();
        // The conflict callback always answers KeepBoth, so the import never waits on a user's
        // choice.
        var result = await kb.ImportAsync(new KnowledgeImportRequest
        {
            SourcePath = path, UserId = provider.GetRequiredService<ILocalUserIdentityService>().UserId,
            OnConflictAsync = _ => Task.FromResult(KnowledgeImportDecision.KeepBoth)
        });
        Assert.True(result.Success, result.Message);
        // Retrieval in these tests needs the document's embeddings, so the helper waits until they
        // exist. DocumentId is then read with ! because a successful import was asserted just
        // above.
        await KnowledgeBaseJobTests.WaitEmbeddedAsync(kb, result.DocumentId!.Value);
        return result.DocumentId!.Value;
    }

    /// <summary>A model of the test's own chosen as the router model, so queued replies reach only its turns; the settings are put back after.</summary>
    private sealed class RouterModel(IUserPreferencesService preferences, string model, string? router, string? text) : IAsyncDisposable
    {
        public string Model => model;

        public static async Task<RouterModel> InstallAsync(IServiceProvider services)
        {
            // A newly named model, downloaded and configured with the router and text tags, so
            // that nothing else in the shared setup can already be using it.
            var model = OllamaTestHost.NewModel("router");
            Assert.True(await services.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DownloadModelAsync(model));
            await services.GetRequiredService<IModelConfigurationService>().SaveConfigurationAsync(new Sydario.ModelManagement.Models.ModelConfiguration
            {
                Id = model, Name = model, OllamaName = model, DownloadedAt = DateTime.UtcNow, FileSize = 1, Tags = new() { "router", "text" }
            });
            var preferences = services.GetRequiredService<IUserPreferencesService>();
            var prefs = await preferences.GetUserPreferencesAsync();
            // The current router and text ids, which may be null, are captured before they are
            // overwritten, so DisposeAsync can restore them.
            var installed = new RouterModel(preferences, model, prefs.DefaultRouterModelId, prefs.DefaultTextModelId);
            // Both defaults are set because the routing decisions and the digest request are
            // answered by the router model and the chat model, so all queued replies reach this
            // model.
            prefs.DefaultRouterModelId = model;
            prefs.DefaultTextModelId = model;
            await preferences.SaveUserPreferencesAsync(prefs);
            return installed;
        }

        /// <summary>
        /// Preferences are read again here, so changes to other preference fields made during the
        /// test are kept; only the two model ids are put back.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var prefs = await preferences.GetUserPreferencesAsync();
            prefs.DefaultRouterModelId = router;
            prefs.DefaultTextModelId = text;
            await preferences.SaveUserPreferencesAsync(prefs);
        }
    }

    /// <summary>
    /// The fields a feedback save and the assertions need from one sent turn: the input, its ids,
    /// the reply and the routing JSON stored with it.
    /// </summary>
    internal sealed record PaneTurn(string Input, Guid TurnId, Guid UserMessageId, string Reply, string RoutingJson);

    /// <summary>
    /// Instance shortcut that passes the class fixture's database on to the shared start.
    /// </summary>
    private Task<ServiceProvider> StartAsync(Action<IServiceCollection>? configure = null) => StartAsync(postgres, configure);

    /// <summary>As App.OnStartup: AddApplicationServices, the tools, then the routing seed data.</summary>
    internal static async Task<ServiceProvider> StartAsync(PostgreSQLFixture postgres, Action<IServiceCollection>? configure = null)
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        // configure runs after AddApplicationServices, so the registrations it adds come last and
        // take precedence over the app's own.
        var services = new ServiceCollection().AddApplicationServices();
        configure?.Invoke(services);
        // Unlike AppStartJobTests, HostedServiceBootstrap.StartAllAsync is not called here. The
        // caller owns the provider and disposes it.
        var provider = services.BuildServiceProvider();
        // Tool registration must succeed before routing can call tools such as the
        // referenced-documents tool.
        Assert.True(await provider.GetRequiredService<IToolRegistrationService>().InitializeAllToolsAsync());
        await IntelligentRoutingBootstrap.EnsureRoutingDataAsync(provider);
        return provider;
    }

    /// <summary>
    /// One send as SubmitUserMessageAsync and RouteAndRespondAsync run it: the user message stored
    /// (StoreUserMessageAsync), the intent begun, RouteAsync, the reply stored (StoreAssistantMessageAsync).
    /// </summary>
    internal static async Task<PaneTurn> SendAsync(IServiceProvider services, string sessionId, string message,
        Action<UserInput>? context = null, List<string>? progress = null, Dictionary<string, object?>? storedMetadata = null)
    {
        var pg = services.GetRequiredService<IPostgreSQLService>();
        var orchestrator = services.GetRequiredService<DialogueOrchestrator>();
        var user = services.GetRequiredService<ILocalUserIdentityService>().UserId;
        // The orchestrator keys intents by "user:session", and the same key is passed to
        // MarkPresented and CompleteIntent below.
        var sessionKey = $"{user}:{sessionId}";
        // One turn id for the user row, the reply row and the input, so feedback and history can
        // tie them together.
        var turnId = Guid.NewGuid();
        var userMessageId = Guid.NewGuid();
        var input = new UserInput
        {
            UserId = user, SessionId = sessionId, Content = message, Type = InputType.Text,
            Timestamp = DateTime.UtcNow, TurnId = turnId.ToString()
        };
        // The callback runs after the input is built, so it can fill input.Context or replace any
        // field set above.
        context?.Invoke(input);
        // sessionId must be a Guid string: Guid.Parse throws otherwise. The title also takes its
        // first 8 characters.
        var conversationId = Guid.Parse(sessionId);
        // The conversation is upserted before the message is added, so the message always has a
        // conversation to belong to.
        await pg.UpsertConversationAsync(conversationId, user, $"对话-{sessionId[..8]}", null);
        var metadata = new Dictionary<string, object?> { ["user_id"] = user, ["session_id"] = sessionId };
        // storedMetadata is merged over the base keys, so it can add keys such as referenced_files
        // and can also replace user_id or session_id.
        foreach (var (key, value) in storedMetadata ?? new()) metadata[key] = value;
        await pg.AddConversationMessageAsync(userMessageId, conversationId, turnId, role: 0, content: message,
            createdAt: input.Timestamp, metadata: metadata);

        // The intent is begun for the stored user message with no other message ids, and its token
        // governs both the compute wait and the presentation wait.
        var intent = orchestrator.BeginIntent(sessionKey, input, DialogueIntentKind.UserMessage, userMessageId, Array.Empty<Guid>(), true);
        // The compute lease is held until the reply is stored and the intent is completed, and
        // using releases it even when an assertion throws.
        using (await orchestrator.AcquireComputeAsync(intent, intent.Cts.Token))
        {
            // The mailbox is drained into initialMailbox, so anything queued on the intent reaches
            // this route. Progress bubbles go into the list only when the caller passed one.
            var result = await services.GetRequiredService<IIntelligentRouter>().RouteAsync(input,
                initialMailbox: orchestrator.DrainMailbox(intent), progressScope: BehaviorProgressScope.MainChat,
                onProgressBubble: line => { progress?.Add(line); return Task.CompletedTask; });
            Assert.True(result.IsSuccess, result.ErrorMessage);
            // The reply is stored only after the intent's presentation turn comes up.
            await orchestrator.WaitForPresentationTurnAsync(intent, intent.Cts.Token);
            // The pane stores the router's EnhancedPrompt as the reply text.
            var reply = result.EnhancedPrompt;
            Assert.False(string.IsNullOrWhiteSpace(reply));
            // When the router gives no decision JSON, a small object is made instead. For example,
            // Source "kb" gives {"decision":"kb"}, and a null Source falls back to
            // RecommendedModelTag.
            var routingJson = string.IsNullOrWhiteSpace(result.RoutingDecisionJson)
                ? JsonSerializer.Serialize(new { decision = result.Source ?? result.RecommendedModelTag })
                : result.RoutingDecisionJson;
            var assistantId = Guid.NewGuid();
            // The second upsert omits the last argument and uses its default.
            await pg.UpsertConversationAsync(conversationId, user, $"对话-{sessionId[..8]}");
            await pg.AddConversationMessageAsync(id: assistantId, conversationId: conversationId, turnId: turnId, role: 1,
                content: reply, createdAt: DateTime.UtcNow, metadata: new Dictionary<string, object>
                {
                    ["kind"] = "final", ["routing_output"] = routingJson, ["user_input_for_turn"] = message,
                    ["user_id"] = user, ["session_id"] = sessionId
                });
            // MarkPresented comes before CompleteIntent, as the pane does once the reply has been
            // shown.
            orchestrator.MarkPresented(sessionKey, intent.IntentId);
            orchestrator.CompleteIntent(sessionKey, intent.IntentId, success: true);
            return new PaneTurn(message, turnId, userMessageId, reply, routingJson);
        }
    }
}
