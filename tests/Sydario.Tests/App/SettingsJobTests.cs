using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.PostgreSQL;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// SettingsWindow's jobs followed through the code, over the services it resolves from the
/// program's composition root: the role names (RoleNameEditDialog), the prompt pack
/// (PromptManagementPane), the danger zone's user-data reset and the debug switch.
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
    public async Task Clearing_user_data_empties_conversations_and_resets_preferences()
    {
        await using var provider = await StartAsync();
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
}
