/*
 * Runs each model-management job through a fresh ModelManagementTestHost, which resolves the
 * services and keeps its files under Root. The download and import tests create Ollama models and
 * remove them in finally blocks, so a failing assertion leaves none behind. The preferences test
 * builds a second host over the first host's root to show that preferences and tag changes are
 * read back from disk. WriteGguf supplies the small model files that the import test feeds in.
 */
using System.Text;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Services;
using Sydario.Tests.Ollama;
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.ModelManagement;

/// <summary>
/// One test per model-management job, through the services as 006 registers them, against the
/// Ollama stand-in on 127.0.0.1:11434.
/// </summary>
public sealed class ModelManagementJobTests
{
    [Fact]
    public async Task Catalogue_is_listed_and_recommended_for_this_machine()
    {
        using var host = new ModelManagementTestHost();

        var catalogue = await host.Get<IModelConfigurationService>().GetRecommendedModelsAsync();
        // Nine catalogue entries, with exactly one marked as the default.
        Assert.Equal(9, catalogue.Count);
        Assert.Equal("qwen3.5:9b", Assert.Single(catalogue, c => c.IsDefault).OllamaName);
        // Listing the catalogue writes it to model_configurations.json under the host's
        // configuration path.
        Assert.True(File.Exists(Path.Combine(host.ConfigPath, "model_configurations.json")));

        // This machine: its cores, memory and disk; no NVIDIA device here (nvidia-smi finds none).
        var hardware = new HardwareInfo
        {
            CpuCores = Environment.ProcessorCount,
            MemoryGB = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 30),
            AvailableDiskSpaceGB = new DriveInfo(host.Root).AvailableFreeSpace >> 30
        };
        var preferences = await host.Get<IUserPreferencesService>().GetUserPreferencesAsync();
        // The hardware figures above are whole GiB, obtained by shifting bytes right by 30
        // (17,179,869,184 bytes gives 16), and the recommendations are computed from them and from
        // the stored preferences.
        var recommended = await host.Get<IModelRecommendationService>().GetModelsForHardwareAsync(hardware, preferences);

        Assert.Contains(recommended, r => r.Model.OllamaName == "qwen3.5:4b");
        Assert.DoesNotContain(recommended, r => r.Model.SizeCategory == "large");
        // The first recommendation's reasons include one built from the machine's memory figure.
        Assert.Contains($"适合{hardware.MemoryGB}GB内存配置", recommended[0].Reasons);
    }

    [Fact]
    public async Task Model_is_downloaded_with_progress_and_history_verified_then_deleted()
    {
        using var host = new ModelManagementTestHost();
        const string model = "qwen3.5:35b-a3b";
        var preferencesService = host.Get<IUserPreferencesService>();
        var preferences = await preferencesService.GetUserPreferencesAsync();
        // Downloads are pointed at OllamaTestHost.ModelsDir and saved, so the management service
        // reads that path back.
        preferences.DefaultStoragePath = OllamaTestHost.ModelsDir;
        await preferencesService.SaveUserPreferencesAsync(preferences);
        var management = host.Get<IModelManagementService>();
        Assert.Equal(OllamaTestHost.ModelsDir, await management.GetDefaultStoragePathAsync());

        try
        {
            var reports = new List<DownloadProgressInfo>();
            var started = DateTime.UtcNow;
            // Started but not awaited, so the duplicate request below runs while it is in
            // progress; InlineProgress adds each report to the list as it arrives.
            var download = management.DownloadModelAsync(model, new InlineProgress<DownloadProgressInfo>(reports.Add));
            // A second request while it runs is refused and leaves the running download's status as it is.
            while ((await management.GetDownloadStatusAsync(model))?.State != DownloadState.Downloading && !download.IsCompleted) await Task.Delay(1);
            // The polling loop waits until the status reads Downloading, or the task finishes,
            // before the second request, which is refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => management.DownloadModelAsync(model));
            Assert.Equal(DownloadState.Downloading, (await management.GetDownloadStatusAsync(model)).State);
            Assert.True(await download);
            Assert.NotEmpty(reports);
            var status = await management.GetDownloadStatusAsync(model);
            // Completed at progress 100 once the download task has returned true.
            Assert.Equal((DownloadState.Completed, 100), (status.State, status.Progress));
            var config = await management.GetModelAsync(model);
            Assert.True(File.Exists(config!.StoragePath));
            // The saved configuration points at a file that exists and carries an integrity
            // digest.
            Assert.False(string.IsNullOrEmpty(config.IntegrityDigest));

            var history = host.Get<IDownloadHistoryService>();
            // The history entry is added by hand from the final status; the single-entry lookup
            // and the statistics are then read from it.
            await history.AddDownloadHistoryAsync(new DownloadHistory
            {
                ModelName = model, StartTime = started, EndTime = DateTime.UtcNow,
                State = status.State, Progress = status.Progress, FileSize = config.FileSize
            });
            Assert.True(Assert.Single(await history.GetDownloadHistoryByModelAsync(model)).IsSuccessful);
            Assert.Equal(1, (await history.GetDownloadStatisticsAsync()).SuccessfulDownloads);

            Assert.True(await management.VerifyModelIntegrityAsync(model));
            Assert.Equal(ModelIntegrityStatus.Verified, (await management.GetModelAsync(model))!.IntegrityStatus);
            // Repair on a verified model returns true and leaves the model present in Ollama.
            Assert.True(await management.RepairModelAsync(model));
            Assert.True(await host.Get<IOllamaService>().IsModelDownloadedAsync(model));

            // Delete removes the model from Ollama and its file from storage.
            Assert.True(await management.DeleteModelAsync(model));
            Assert.False(await host.Get<IOllamaService>().IsModelDownloadedAsync(model));
            Assert.False(File.Exists(config.StoragePath));
        }
        finally
        {
            // Cleanup sits in finally, so a failed assertion leaves no model behind in Ollama.
            await host.Get<IOllamaService>().DeleteModelAsync(model);
        }
    }

    [Fact]
    public async Task Gguf_files_are_imported_as_named_models_and_a_missing_file_is_refused()
    {
        using var host = new ModelManagementTestHost();
        var import = host.Get<ICustomModelImportService>();
        var configs = host.Get<IModelConfigurationService>();
        var ollama = host.Get<IOllamaService>();
        // Eight hex characters from a new Guid keep file and model names apart between runs.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var single = WriteGguf(host.Root, $"tiny-{suffix}.gguf", 64);
        // Two shards of 100 and 50 bytes named N-of-2; only the second one is passed to the
        // import.
        WriteGguf(host.Root, $"big-{suffix}-00001-of-00002.gguf", 100);
        var secondShard = WriteGguf(host.Root, $"big-{suffix}-00002-of-00002.gguf", 50);
        var singleName = $"user-tiny-{suffix}:latest";
        var shardedName = $"user-big-{suffix}:latest";
        try
        {
            // The single file gets explicit names and tags; the shard import below gives only a
            // path, so its name is derived from the file: big-{suffix}-00002-of-00002.gguf becomes
            // user-big-{suffix}:latest.
            await import.ImportFromGgufAsync(new CustomModelImportRequest
            {
                GgufPrimaryPath = single, DisplayName = "Tiny", OllamaName = singleName, Tags = new() { "router" }
            }, null);
            // Any shard may be picked; the whole set is imported under the suggested name.
            await import.ImportFromGgufAsync(new CustomModelImportRequest { GgufPrimaryPath = secondShard }, null);

            var tiny = await configs.GetConfigurationAsync(singleName);
            // The 64-byte file is recorded as imported from a GGUF file, with its byte length as
            // its size and the small category.
            Assert.Equal(("Tiny", ModelSources.Imported, ModelImportKinds.GgufFile, 64L, "small"),
                (tiny!.Name, tiny.Source, tiny.ImportKind, tiny.FileSize, tiny.SizeCategory));
            Assert.Equal(new[] { "router" }, tiny.Tags);
            var big = await configs.GetConfigurationAsync(shardedName);
            // The sharded size is the sum of the shards, 100 + 50 = 150, and the description
            // carries the shard count.
            Assert.Equal(150L, big!.FileSize);
            Assert.Contains("2 分片", big.Description);
            Assert.True(await ollama.IsModelDownloadedAsync(singleName));
            Assert.True(await ollama.IsModelDownloadedAsync(shardedName));

            var missing = Path.Combine(host.Root, "missing.gguf");
            // A path that does not exist is refused with FileNotFoundException carrying the
            // message checked below.
            var refused = await Assert.ThrowsAsync<FileNotFoundException>(() => import.ImportFromGgufAsync(
                new CustomModelImportRequest { GgufPrimaryPath = missing }, null));
            Assert.Equal("未找到所选模型文件", refused.Message);
        }
        finally
        {
            await ollama.DeleteModelAsync(singleName);
            await ollama.DeleteModelAsync(shardedName);
        }
    }

    [Fact]
    public async Task Preferences_and_model_tags_are_saved_and_read_back()
    {
        using var host = new ModelManagementTestHost();
        var preferencesService = host.Get<IUserPreferencesService>();
        var preferences = await preferencesService.GetUserPreferencesAsync();
        // A router default and the preferred tags are set, then saved.
        preferences.SetDefaultModelId(ModelTags.Router, "qwen3.5:4b");
        preferences.PreferredTags = new() { ModelTags.Code };
        Assert.True(await preferencesService.SaveUserPreferencesAsync(preferences));

        var configs = host.Get<IModelConfigurationService>();
        var config = await configs.GetConfigurationAsync("qwen3.5:4b");
        // "image" is not in this recommended model's AllowedTags, so saving drops it.
        config!.Tags = new() { ModelTags.Router, ModelTags.DeepReasoning, ModelTags.Image, ModelTags.Text };
        Assert.True(await configs.SaveConfigurationAsync(config));

        // A second host over the same root reads back what the first one saved.
        using var again = new ModelManagementTestHost(host.Root);
        var readPreferences = await again.Get<IUserPreferencesService>().GetUserPreferencesAsync();
        Assert.Equal("qwen3.5:4b", readPreferences.GetDefaultModelId(ModelTags.Router));
        Assert.Equal(new[] { ModelTags.Code }, readPreferences.PreferredTags);
        var readConfig = await again.Get<IModelConfigurationService>().GetConfigurationAsync("qwen3.5:4b");
        // The order is kept, and Image is the only tag dropped.
        Assert.Equal(new[] { ModelTags.Router, ModelTags.DeepReasoning, ModelTags.Text }, readConfig!.Tags);
        // The tag lookup finds the saved configuration among the models tagged DeepReasoning.
        Assert.Contains(readConfig, await again.Get<IModelConfigurationService>().GetModelsByTagsAsync(new() { ModelTags.DeepReasoning }));
    }

    /// <summary>
    /// Writes a file of the given length that starts with the ASCII GGUF magic and is zero after
    /// it; length must be at least 4, or CopyTo throws.
    /// </summary>
    internal static string WriteGguf(string dir, string name, int length)
    {
        var bytes = new byte[length];
        Encoding.ASCII.GetBytes("GGUF").CopyTo(bytes, 0);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Calls the action synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to the captured synchronization context, so the reports are already in the list when
    /// the download task completes.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
