using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.App.Services.HostConnectivity;
using Sydario.App.Services.TestDataImport;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.Memory.Models;
using Sydario.Memory.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.PostgreSQL;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Net.Abstractions;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// SettingsWindow's jobs followed through the code, over the services it resolves from the
/// program's composition root: the role names (RoleNameEditDialog), the prompt pack
/// (PromptManagementPane), the danger zone's user-data reset, the debug switch, the data-root move,
/// the conversation test-data import and the port repair (SystemInternalToolsPane).
/// </summary>
[Collection("PostgreSQL")]
public sealed class SettingsJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    private async Task<ServiceProvider> StartAsync()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        return new ServiceCollection().AddApplicationServices().BuildServiceProvider();
    }

    [Fact]
    public async Task Assistant_and_user_are_renamed_and_the_old_names_kept_as_history()
    {
        await using var provider = await StartAsync();
        var identity = provider.GetRequiredService<IAgentIdentityService>();
        var user = PostgreSQLFixture.NewUser();

        // As EditRoleName: read the current names, save the dialog's value, read the page again.
        var (agentBefore, _) = await identity.GetIdentityAsync(user);
        Assert.False(string.IsNullOrWhiteSpace(agentBefore));
        await identity.SetAgentNameAsync(user, "小助");
        await identity.SetUserAddressAsync(user, "老板");

        Assert.Equal(("小助", "老板"), await identity.GetIdentityAsync(user));
        await identity.SetAgentNameAsync(user, "阿福");
        Assert.Equal("阿福", (await identity.GetIdentityAsync(user)).AgentName);
        // The dialog's history chips, newest first.
        Assert.Equal(new[] { "阿福", "小助" }, await identity.GetAgentNameHistoryAsync(user, 5));
        Assert.Equal(new[] { "老板" }, await identity.GetUserAddressHistoryAsync(user, 5));
    }

    [Fact]
    public async Task Prompt_pack_lists_its_assets_and_an_override_is_edited_then_reset_to_the_built_in_text()
    {
        await using var provider = await StartAsync();
        var pack = provider.GetRequiredService<IPromptPackService>();

        // PromptManagementPane: the list, then the selected asset's text.
        var asset = pack.GetAssets().First(a => a.Editable);
        var original = pack.GetRawTemplate(asset.RelativePath);
        Assert.False(string.IsNullOrWhiteSpace(original));
        try
        {
            pack.SaveActiveOverride(asset.RelativePath, "用户改写的提示词 {Name}");
            Assert.Equal("用户改写的提示词 {Name}", pack.GetRawTemplate(asset.RelativePath));
        }
        finally
        {
            pack.ClearActiveOverride(asset.RelativePath);
        }

        Assert.Equal(original, pack.GetRawTemplate(asset.RelativePath));
    }

    [Fact]
    public async Task Clearing_user_data_empties_conversations_and_resets_preferences_and_new_memories_are_found_again()
    {
        await using var provider = await StartAsync();
        Assert.True(await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DownloadModelAsync("nomic-embed-text"));
        var database = provider.GetRequiredService<IPostgreSQLService>();
        var conversation = Guid.NewGuid();
        await database.UpsertConversationAsync(conversation, PostgreSQLFixture.NewUser(), "to be cleared");
        var preferencesService = provider.GetRequiredService<IUserPreferencesService>();
        var preferences = await preferencesService.GetUserPreferencesAsync();
        preferences.SetDefaultModelId(ModelTags.Code, "some-code-model:latest");
        Assert.True(await preferencesService.SaveUserPreferencesAsync(preferences));

        // ClearUserData_Click → RunDangerousOpAsync(reset => reset.ResetAsync()).
        var result = await provider.GetRequiredService<ILocalUserDataResetService>().ResetAsync();

        Assert.True(result.Succeeded, result.ErrorMessage + "\n" + string.Join("\n", result.FailedSteps));
        Assert.Contains("已清除数据库中的对话、记忆、训练与成长数据", result.CompletedSteps);
        Assert.Null(await database.GetConversationByIdAsync(conversation));
        Assert.True(string.IsNullOrEmpty((await preferencesService.GetUserPreferencesAsync()).GetDefaultModelId(ModelTags.Code)));

        // The recreated memory collection takes the vectors of the program's memory embedder.
        using var scope = provider.CreateScope();
        var user = PostgreSQLFixture.NewUser();
        var input = new UserInput { Content = "", UserId = user, SessionId = "s1" };
        Assert.True((await scope.ServiceProvider.GetRequiredService<MemoryStorageTool>().ExecuteAsync(input, new() { ["user_id"] = user, ["content"] = "my cat is called Tom" })).Success);
        var found = await scope.ServiceProvider.GetRequiredService<MemoryRetrievalTool>().ExecuteAsync(input, new() { ["user_id"] = user, ["query"] = "what is my cat called" });
        Assert.Equal("my cat is called Tom", Assert.Single((MemoryResult[])found.Data!).Memory!.Content);
    }

    [Fact]
    public async Task Debug_switch_change_is_announced_saved_and_read_back_by_the_next_start()
    {
        bool before;
        await using (var provider = await StartAsync())
        {
            var debug = provider.GetRequiredService<IDebugSwitchService>();
            Assert.True(debug.IsMutable);
            before = debug.Enabled;
            var changes = 0;
            debug.Changed += (_, _) => changes++;
            debug.SetEnabled(!before);
            debug.SetEnabled(!before);
            Assert.Equal((!before, 1), (debug.Enabled, changes));
        }

        await using (var again = await StartAsync())
        {
            var debug = again.GetRequiredService<IDebugSwitchService>();
            Assert.Equal(!before, debug.Enabled);
            debug.SetEnabled(before);
        }
    }

    [Fact]
    public async Task Data_root_moves_onto_a_folder_with_sydario_data_keeping_the_targets_files_and_the_paths_follow()
    {
        await using var provider = await StartAsync();
        var paths = provider.GetRequiredService<ISydarioDataPaths>();
        var migration = provider.GetRequiredService<IDataRootMigrationService>();
        var oldRoot = paths.DataRoot;
        var store = Path.Combine(paths.ConfigDir, "data-paths.json");
        var storeText = File.ReadAllText(store);
        var newRoot = Directory.CreateTempSubdirectory("sydario-root-").FullName;
        var name = Guid.NewGuid().ToString("N");
        // Both roots hold a PostgreSQL volume and a blob of the same name; the old one has one blob more.
        var pgVersion = Path.Combine(paths.PostgresDir, "PG_VERSION");
        string[] blobs = [Path.Combine(paths.KnowledgeBlobsDir, name + "-same.txt"), Path.Combine(paths.KnowledgeBlobsDir, name + "-new.txt")];
        File.WriteAllText(pgVersion, "15");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(newRoot, "postgres")).FullName, "PG_VERSION"), "15");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(newRoot, "knowledge", "blobs")).FullName, name + "-same.txt"), "target");
        foreach (var blob in blobs)
            File.WriteAllText(blob, "source");
        try
        {
            // MigrateLocalStorage_Click: both roots hold exclusive volumes, so the dialog offers only the target's data.
            var probe = SydarioDataRootProbe.Probe(newRoot);
            Assert.True(SydarioDataRootProbe.HasExclusiveRuntimeVolumes(oldRoot) && probe.HasPostgres);
            var phases = new List<string>();
            var result = await migration.MigrateDataRootAsync(oldRoot, newRoot, new DataRootMigrationOptions
            {
                ConflictResolution = DataRootConflictResolution.UseTargetExisting,
                ModelsPathIsUnderDataRoot = SydarioDataRootProbe.IsPathUnderRoot(paths.ModelsDir, oldRoot)
            }, new ListProgress<DataRootMigrationProgress>(p => phases.Add(p.Phase)), CancellationToken.None);

            Assert.True(result.Succeeded, result.ErrorMessage);
            Assert.Equal((true, false), (result.UsedTargetExisting, result.ModelsWereMigrated));
            Assert.Equal("暂停服务", phases[0]); // the phase the window watches
            // Then the window switches the root pointer and applies the paths.
            paths.ApplyDataRoot(newRoot);
            SydarioPathBootstrap.Apply(paths);
            Assert.Equal(Path.Combine(newRoot, "knowledge", "blobs"), paths.KnowledgeBlobsDir);
            Assert.Equal(["target", "source"], blobs.Select(b => File.ReadAllText(Path.Combine(paths.KnowledgeBlobsDir, Path.GetFileName(b)))));
            Assert.Equal(newRoot, Environment.GetEnvironmentVariable("SYDARIO_DATA_ROOT"));
            Assert.Equal(newRoot, new SydarioDataPaths().DataRoot); // the next start reads the new root
        }
        finally
        {
            paths.ApplyDataRoot(oldRoot);
            SydarioPathBootstrap.Apply(paths);
            File.WriteAllText(store, storeText);
            foreach (var file in blobs.Append(pgVersion))
                File.Delete(file);
            Directory.Delete(newRoot, recursive: true);
        }
    }

    [Fact]
    public async Task Conversation_test_data_is_imported_into_the_session_and_a_second_import_replaces_the_first()
    {
        await using var provider = await StartAsync();
        var import = provider.GetRequiredService<IConversationTestDataImportService>();
        // No window calls the import yet; ISettingsHost gives it the host's CurrentSessionId (a GUID) and
        // reloads that conversation after it. A fresh session keeps the program's own one clean.
        var session = Guid.NewGuid().ToString();
        var dir = Directory.CreateTempSubdirectory("sydario-convo-").FullName;
        var file = Path.Combine(dir, "export.md");
        File.WriteAllText(file, """
            # 导出缓存
            ```json
            [{"originId": "o1", "title": "问候", "messages": [
               {"role": "user", "content": "你好", "createdAt": "2025-03-01T08:00:00Z"},
               {"role": "assistant", "content": "你好，有什么可以帮你？", "createdAt": "2025-03-01T08:00:05Z"}]},
             {"originId": "o2", "title": "天气", "messages": [{"role": "用户", "content": "今天天气如何", "createdAt": "2025-03-01T09:00:00Z"}]}]
            ```
            """);
        try
        {
            var first = await import.ImportToCurrentSessionAsync(file, session, PostgreSQLFixture.NewUser(), CancellationToken.None);
            Assert.True(first.Success, first.Message);
            Assert.Equal((2, 3), (first.ConversationsImported, first.MessagesImported));
            var again = await import.ImportToCurrentSessionAsync(file, session, PostgreSQLFixture.NewUser(), CancellationToken.None);
            Assert.True(again.Success, again.Message);
            Assert.Contains("替换旧导入 3 条", again.Message);

            // ReloadConversationHistoryAfterImportAsync: the chat pane reads the session's conversation.
            var messages = await provider.GetRequiredService<IPostgreSQLService>().GetConversationMessagesAsync(Guid.Parse(session), 51);
            Assert.Equal(["你好", "你好，有什么可以帮你？", "今天天气如何"], messages.Select(m => m.Content));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Port_repair_from_the_tools_pane_passes_answering_ports_and_the_repair_step_gets_the_address_from_the_wsl_stand_in()
    {
        await using var provider = await StartAsync();
        var guard = provider.GetRequiredService<IHostConnectivityGuard>();
        var catalog = provider.GetRequiredService<HostPortCatalog>();
        var log = new List<string>();
        // Milvus' gRPC port has no server here (its stand-in is in-process); a listener answers in its place.
        var milvus = new TcpListener(IPAddress.Loopback, 19530);
        milvus.Start();
        try
        {
            // RepairHostPorts_Click.
            var result = await guard.RequestRepairAsync("settings system tools", log.Add);
            Assert.Equal(HostConnectivityOutcome.Healthy, result.Outcome);
            Assert.Equal(["🔧 本机端口自愈触发: settings system tools", "🔍 检查本机服务连通性（关键端口: 5432, 11434, 19530）…"], log.Take(2));
        }
        finally
        {
            milvus.Stop();
        }

        // With a port down the guard asks first through a WPF MessageBox (PromptElevationAsync), which
        // cannot run here; after it comes this call. The stand-in answers hostname -I (no WslIpUnresolved);
        // with no elevation helper beside the program nor netsh here, the write fails, as the guard reports.
        var runtime = provider.GetRequiredService<IWslContainerdRuntime>();
        Assert.False(await runtime.ArePortMappingsAlignedAsync(catalog.BuildMaps()));
        var repair = await runtime.EnsurePortMappingsBatchAsync(catalog.BuildMaps(), "127.0.0.1", null, CancellationToken.None);
        Assert.Equal(PortProxyElevationStatus.Failed, repair.Status);
    }

    /// <summary>Reports at once (Progress posts later), as the window's handler sees each phase.</summary>
    private sealed class ListProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
