/*
 * Checks the rules and error paths of the model-management services, using a fresh
 * ModelManagementTestHost per test whose temp folder goes away on dispose. GGUF inspection must
 * reject a wrong extension, wrong magic, a missing shard and a zero shard count, each with an
 * exact message. Display names become user- slugs ending in :latest. Hardware recommendations keep
 * only the size categories the machine fits, and download history counts failures. A downloaded
 * model keeps its storage path when read back, and downloading an unknown model is refused.
 */
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Services;
using Sydario.Tests.Ollama;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.ModelManagement;

/// <summary>Rules and error paths the model-management jobs rest on.</summary>
public sealed class ModelManagementRuleTests
{
    /// <summary>
    /// The cases are: a .bin file is refused even with valid magic, and GGML magic is not valid
    /// GGUF. Shard 1 of 3 with only shard 2 present must name shard 3 as missing, and a total of 0
    /// shards is refused.
    /// </summary>
    [Theory]
    [InlineData("a.bin", "GGUF", null, "仅支持 .gguf 文件。")]
    [InlineData("a.gguf", "GGML", null, "文件不是有效的 GGUF: a.gguf")]
    [InlineData("m-00001-of-00003.gguf", "GGUF", "m-00002-of-00003.gguf", "多分片 GGUF 缺少分片: m-00003-of-00003.gguf")]
    [InlineData("m-00001-of-00000.gguf", "GGUF", null, "分片总数无效: 0")]
    public async Task Gguf_inspection_refuses_bad_files(string file, string magic, string? sibling, string message)
    {
        using var host = new ModelManagementTestHost();
        var path = Path.Combine(host.Root, file);
        // Only the leading magic text differs between cases. The dots just pad the file out.
        File.WriteAllText(path, magic + "....");
        if (sibling != null)
            ModelManagementJobTests.WriteGguf(host.Root, sibling, 8);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.Get<ICustomModelImportService>().InspectGgufAsync(path));
        Assert.Equal(message, error.Message);
    }

    /// <summary>
    /// "My Model Q4" is lowercased and its spaces become hyphens. For the path, the folder, the
    /// extension and the shard suffix are dropped while "_" and "." are kept. "名字" yields the
    /// fallback name "model".
    /// </summary>
    [Theory]
    [InlineData("My Model Q4", "user-my-model-q4:latest")]
    [InlineData("/models/Qwen_2.5-00001-of-00004.gguf", "user-qwen_2.5:latest")]
    [InlineData("名字", "user-model:latest")]
    public void Ollama_names_are_suggested_as_user_slugs(string input, string expected)
    {
        using var host = new ModelManagementTestHost();
        Assert.Equal(expected, host.Get<ICustomModelImportService>().SuggestOllamaName(input));
    }

    /// <summary>
    /// 4 GB of memory fits only small models, and 8 GB adds medium. 16 GB with a 4 GB GPU fits all
    /// three sizes. The expected arrays are in sorted order because the assertion sorts the
    /// distinct categories.
    /// </summary>
    [Theory]
    [InlineData(4, 0, new[] { "small" })]
    [InlineData(8, 0, new[] { "medium", "small" })]
    [InlineData(16, 4, new[] { "large", "medium", "small" })]
    public async Task Hardware_recommendations_keep_only_models_the_machine_fits(int memoryGb, int gpuGb, string[] sizes)
    {
        using var host = new ModelManagementTestHost();
        // maxCount 20 is set high so that a count limit does not hide a size category.
        var recommended = await host.Get<IModelRecommendationService>().GetModelsForHardwareAsync(
            new HardwareInfo { MemoryGB = memoryGb, GpuMemoryGB = gpuGb }, new UserPreferences(), maxCount: 20);

        Assert.Equal(sizes, recommended.Select(r => r.Model.SizeCategory).Distinct().Order());
    }

    [Fact]
    public async Task Failed_downloads_are_counted_as_failed_in_history()
    {
        using var host = new ModelManagementTestHost();
        var history = host.Get<IDownloadHistoryService>();
        await history.AddDownloadHistoryAsync(new DownloadHistory { ModelName = "a", State = DownloadState.Failed });
        await history.AddDownloadHistoryAsync(new DownloadHistory { ModelName = "b", State = DownloadState.Completed });

        Assert.Equal("a", Assert.Single(await history.GetFailedDownloadsAsync()).ModelName);
        var statistics = await history.GetDownloadStatisticsAsync();
        // Of two records, one succeeded and one failed.
        Assert.Equal((2, 1, 1), (statistics.TotalDownloads, statistics.SuccessfulDownloads, statistics.FailedDownloads));
    }

    [Fact]
    public async Task Reading_the_installed_list_keeps_the_downloaded_path_and_verification()
    {
        using var host = new ModelManagementTestHost();
        const string model = "qwen2.5-omni:3b";
        // The models live where Ollama keeps them, as in the download job.
        var preferences = await host.Get<IUserPreferencesService>().GetUserPreferencesAsync();
        // The storage path is saved before the download so the download job uses it. The
        // management service resolves the same singleton preferences service.
        preferences.DefaultStoragePath = OllamaTestHost.ModelsDir;
        await host.Get<IUserPreferencesService>().SaveUserPreferencesAsync(preferences);
        var management = host.Get<IModelManagementService>();
        try
        {
            Assert.True(await management.DownloadModelAsync(model));
            var downloadedPath = (await management.GetModelAsync(model))!.StoragePath;

            // The installed list must hold exactly one entry for this model, and that entry must
            // keep the path recorded at download time.
            var installed = Assert.Single(await management.GetInstalledModelsAsync(), m => m.OllamaName == model);
            Assert.Equal(downloadedPath, installed.StoragePath);
            Assert.True(installed.IsInstalled);
            Assert.Equal(downloadedPath, (await management.GetModelAsync(model))!.StoragePath);
            Assert.True(await management.VerifyModelIntegrityAsync(model));
        }
        finally
        {
            // The model is removed from Ollama even when an assertion fails, so later tests start
            // without it.
            await host.Get<IOllamaService>().DeleteModelAsync(model);
        }
    }

    [Fact]
    public async Task Download_of_an_unknown_model_is_refused()
    {
        using var host = new ModelManagementTestHost();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.Get<IModelManagementService>().DownloadModelAsync("no-such-model:1b"));
        // The refusal message names the unknown model tag.
        Assert.Equal("模型配置不存在: no-such-model:1b", error.Message);
    }
}
