using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Components.ModelManagement;
using Sydario.App.DependencyInjection;
using Sydario.App.Services;
using Sydario.AssetDistribution.Models;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using Sydario.ModelManagement.Services;
using Sydario.Tests.AssetDistribution;
using Sydario.Tests.Ollama;
using Sydario.Tests.PostgreSQL;
using WslContainerd.Logging.Abstractions;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// The model windows followed through the code, over the services they resolve from the program's
/// composition root: ModelManagementWindow / ModelDetailsWindow (IModelManagementDataService),
/// CustomModelImportWindow (ICustomModelImportService), RecommendedModelsWindow with
/// DownloadProgressWindow (ICdnModelImportService from the local CDN), and AdvancedModelManagementService.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ModelWindowsJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    /// <summary>The program's services, with the model storage root on the Ollama stand-in's folder.</summary>
    private async Task<ServiceProvider> StartAsync()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        // Each call builds a separate provider, and callers dispose it with await using, so no
        // state carries between tests except what the services persist.
        var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        // Saved before model management reads it, as the window's storage setting leaves it.
        var preferencesService = provider.GetRequiredService<IUserPreferencesService>();
        var preferences = await preferencesService.GetUserPreferencesAsync();
        preferences.DefaultStoragePath = OllamaTestHost.ModelsDir;
        // Asserting the save result makes the test fail here, rather than later against the old
        // storage path, when the preference cannot be written.
        Assert.True(await preferencesService.SaveUserPreferencesAsync(preferences));
        return provider;
    }

    [Fact]
    public async Task Imported_gguf_is_listed_with_its_role_verified_validated_and_deleted_and_a_non_gguf_is_refused()
    {
        await using var provider = await StartAsync();
        var import = provider.GetRequiredService<ICustomModelImportService>();
        var data = provider.GetRequiredService<IModelManagementDataService>();
        // The eight hex characters from a GUID keep file names, and the Ollama names derived from
        // them, distinct across runs.
        var dir = Directory.CreateTempSubdirectory("sydario-gguf-").FullName;
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var gguf = Path.Combine(dir, $"tiny-{suffix}.gguf");
        // The file is the four ASCII bytes of the GGUF magic followed by 60 zero bytes, 64 bytes
        // in all. That is enough for inspection and import here, and it is reported as a single
        // file, which the description check below relies on.
        File.WriteAllBytes(gguf, Encoding.ASCII.GetBytes("GGUF").Concat(new byte[60]).ToArray());

        // CustomModelImportWindow: browse (inspect, suggested names), then import with the router tag.
        var shards = await import.InspectGgufAsync(gguf);
        var display = import.SuggestDisplayName(shards.DisplayBaseName);
        // The uniqueness step may alter the suggested name, so this returned value is the one used
        // for the import, every lookup and the cleanup in finally.
        var ollamaName = await import.EnsureUniqueOllamaNameAsync(import.SuggestOllamaName(shards.DisplayBaseName));
        try
        {
            // The progress argument is null, so this import runs without progress reporting.
            await import.ImportFromGgufAsync(new CustomModelImportRequest
            {
                DisplayName = display, OllamaName = ollamaName, GgufPrimaryPath = shards.PrimaryPath,
                Tags = new() { ModelTags.Router }, ImportKind = "gguf"
            }, null);
            // The window's "set as router" saves the preference its functional panel reads.
            var preferences = await data.GetUserPreferencesAsync();
            // The default is stored per tag; the check below reads it back through the
            // DefaultRouterModelId property.
            preferences.SetDefaultModelId(ModelTags.Router, ollamaName);
            Assert.True(await data.SaveUserPreferencesAsync(preferences));

            // ModelManagementWindow's list and ModelDetailsWindow's row.
            var row = Assert.Single(await data.GetDownloadedModelsAsync(), m => m.OllamaName == ollamaName);
            // Comparing tuples checks all four values in one assertion. Because the tags are
            // joined with commas, any tag beyond the router one would make the last element
            // differ.
            Assert.Equal((display, "imported", "gguf", ModelTags.Router),
                (row.Name, row.Source, row.ImportKind, string.Join(",", row.Tags)));
            Assert.Contains("单文件", await data.GetModelDescriptionAsync(ollamaName));
            Assert.Equal(ollamaName, (await data.GetUserPreferencesAsync()).DefaultRouterModelId);

            // Verify (VerifyModel_Click) and the advanced validation.
            var verified = await data.VerifyModelIntegrityAsync(ollamaName);
            Assert.True(verified.IsValid, verified.ErrorMessage);
            var advanced = new AdvancedModelManagementService(provider.GetRequiredService<Sydario.App.Services.IOllamaService>(),
                provider.GetRequiredService<IWslContainerdLogger>());
            var validation = await advanced.ValidateModelAsync(ollamaName);
            Assert.True(validation.IsValid, string.Join("; ", validation.Issues));
            // A name carrying this run's suffix was never imported, so it must fail validation;
            // this shows the passing check above depends on the model existing.
            Assert.False((await advanced.ValidateModelAsync("absent-" + suffix + ":latest")).IsValid);

            // Delete (DeleteModel_Click passes the row's OllamaName).
            Assert.True(await data.DeleteModelAsync(ollamaName));
            Assert.DoesNotContain(await data.GetDownloadedModelsAsync(), m => m.OllamaName == ollamaName);
        }
        finally
        {
            // Cleanup goes straight to the container-level Ollama service, so the model is removed
            // even when an assertion fails before the delete above. When that delete already
            // succeeded, this call targets an absent model and its result is ignored.
            await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DeleteModelAsync(ollamaName);
        }

        // A file that is not GGUF is refused at the browse step, and by the import itself.
        var notGguf = Path.Combine(dir, $"notes-{suffix}.gguf");
        File.WriteAllText(notGguf, "plain text, not a model");
        await Assert.ThrowsAsync<InvalidOperationException>(() => import.InspectGgufAsync(notGguf));
        await Assert.ThrowsAsync<InvalidOperationException>(() => import.ImportFromGgufAsync(
            new CustomModelImportRequest { GgufPrimaryPath = notGguf, ImportKind = "gguf" }, null));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task Recommended_model_is_downloaded_from_the_local_cdn_with_progress_and_listed()
    {
        // The CDN serves files from cdnDir and stays alive until the method ends, outliving the
        // inner finally that deletes the model.
        var cdnDir = Directory.CreateTempSubdirectory("sydario-cdn-").FullName;
        using var cdn = new LocalCdn(cdnDir);
        var ollamaName = OllamaTestHost.NewModel("sydcdn");
        PublishModelArchive(cdnDir, ollamaName);
        // Environment variables are process-wide, so the previous value is kept and restored in
        // finally. The double underscore is the .NET environment-configuration form of a nested
        // key, and it must be set before StartAsync builds the provider.
        var previousBaseUrl = Environment.GetEnvironmentVariable("AssetDistribution__Http__BaseUrl");
        Environment.SetEnvironmentVariable("AssetDistribution__Http__BaseUrl", cdn.BaseUrl);
        try
        {
            await using var provider = await StartAsync();
            var cdnImport = provider.GetRequiredService<ICdnModelImportService>();
            var data = provider.GetRequiredService<IModelManagementDataService>();
            try
            {
                // RecommendedModelsWindow maps each CDN report to what DownloadProgressWindow shows.
                var shown = new List<(int Percent, string Phase)>();
                // Reports are appended synchronously on the reporting thread, so every one of them
                // is in the list by the time ImportFromCdnAsync returns.
                var progress = new SyncProgress<AcquireProgress>(p =>
                {
                    var phase = p.Phase ?? "";
                    // Phases after the download are shown as full. For example, (phase "import",
                    // Percent 40) is recorded as (100, "import"), a "download" report with a null
                    // Percent as (0, "download"), and a Percent of 130 is clamped to 100.
                    var complete = phase is "extract" or "import" or "register" or "complete";
                    shown.Add((complete ? 100 : (int)Math.Clamp(p.Percent ?? 0, 0, 100), phase));
                });
                await cdnImport.ImportFromCdnAsync(ollamaName, "CDN test model", progress, CancellationToken.None);

                // At least one report must come from before completion, so a run that only ever
                // reported 100 percent fails.
                Assert.Contains(shown, s => s.Phase == "download" || s.Percent < 100);
                Assert.Equal((100, "complete"), shown[^1]);
                // Each recorded request starts with the served path followed by "|". Including the
                // bar pins the exact tar file rather than any path that merely begins the same
                // way.
                Assert.Contains(cdn.Requests, r => r.StartsWith("models/" + Safe(ollamaName) + ".tar|"));
                Assert.True(await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().IsModelDownloadedAsync(ollamaName));
                Assert.Contains(await data.GetDownloadedModelsAsync(), m => m.OllamaName == ollamaName);
            }
            finally
            {
                await provider.GetRequiredService<WslContainerd.Ollama.IOllamaService>().DeleteModelAsync(ollamaName);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("AssetDistribution__Http__BaseUrl", previousBaseUrl);
            Directory.Delete(cdnDir, recursive: true);
        }
    }

    /// <summary>
    /// Only colons are replaced; for example "name:tag" becomes "name-tag", both for the tar file
    /// name and for the catalog id.
    /// </summary>
    private static string Safe(string name) => name.Replace(':', '-');

    /// <summary>An Ollama model folder (manifest and blob) as a tar, listed in the CDN's models/manifest.json.</summary>
    private static void PublishModelArchive(string cdnDir, string ollamaName)
    {
        // The digest is lowercase hex SHA-256 of the blob. It is written as "sha256:<hex>" in the
        // manifest layer and as "sha256-<hex>" in the blob's file name.
        var blob = RandomNumberGenerator.GetBytes(4096);
        var digest = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
        // The name must contain a colon; without one, index 1 throws IndexOutOfRangeException. Any
        // text after a second colon is dropped.
        var (name, tag) = (ollamaName.Split(':')[0], ollamaName.Split(':')[1]);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2,
            layers = new[] { new { digest = "sha256:" + digest, size = blob.Length, mediaType = "application/vnd.ollama.image.model" } }
        });
        var tarPath = Path.Combine(cdnDir, "models", Safe(ollamaName) + ".tar");
        Directory.CreateDirectory(Path.GetDirectoryName(tarPath)!);
        // The using block closes the archive before it is read back below, so the catalog hash and
        // size cover the finished tar.
        using (var tar = new TarWriter(File.Create(tarPath)))
        {
            void Add(string path, byte[] content) =>
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, path) { DataStream = new MemoryStream(content) });
            // Entry paths follow Ollama's model folder layout, a manifest under
            // registry.ollama.ai/library/<name>/<tag> and blobs by digest, below a models/ root.
            Add($"models/manifests/registry.ollama.ai/library/{name}/{tag}", manifest);
            Add($"models/blobs/sha256-{digest}", blob);
        }

        var bytes = File.ReadAllBytes(tarPath);
        // The catalog's sha256 and sizeBytes are those of the tar bytes as written, and its path
        // is relative to the CDN root.
        File.WriteAllText(Path.Combine(cdnDir, "models", "manifest.json"), JsonSerializer.Serialize(new
        {
            models = new[]
            {
                new
                {
                    id = "model." + Safe(ollamaName), path = $"models/{Safe(ollamaName)}.tar", ollamaName,
                    sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), sizeBytes = bytes.LongLength
                }
            }
        }));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports later, this calls the callback inline on each
    /// report.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
/// <summary>
/// ModelTrainingWindow followed through the code: the reflex training from the stored feedback,
/// deploy, inference and roll back; the AutoTraining settings it reads are the trigger's.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ModelTrainingWindowJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task Reflex_model_is_trained_from_stored_feedback_deployed_inferred_and_rolled_back()
    {
        OllamaTestHost.EnsureStub();
        await postgres.StartedAsync();
        // An unset variable reads back as null, and passing null in finally removes it again.
        var previous = (Environment.GetEnvironmentVariable("AutoTraining__MinSamples"), Environment.GetEnvironmentVariable("AutoTraining__ManualTrainingMinSamples"));
        // These are set before the provider is built, so the bound AutoTrainingOptions see 7 and 5
        // instead of their defaults.
        Environment.SetEnvironmentVariable("AutoTraining__MinSamples", "7");
        Environment.SetEnvironmentVariable("AutoTraining__ManualTrainingMinSamples", "5");
        try
        {
            await using var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
            var user = PostgreSQLFixture.NewUser();
            var persistence = provider.GetRequiredService<global::Sydario.ModelTraining.Services.TrainingPersistenceService>();
            // Each pair is stored as correct routing feedback whose JSON carries the expected
            // next_action, all under one session per user with a new turn id each.
            foreach (var (input, action) in Sydario.Tests.ModelTraining.ModelTrainingTestHost.WeatherVsMemory)
                await persistence.SaveRoutingFeedbackAsync(user, input, "ok", "{\"next_action\":\"" + action + "\"}", isCorrect: true,
                    sessionId: "s-" + user, turnId: Guid.NewGuid());

            // The minimum the window checks and the trigger's, both from the AutoTraining settings.
            Assert.Equal(5, provider.GetRequiredService<global::Sydario.ModelTraining.Configuration.AutoTrainingOptions>().ManualTrainingMinSamples);
            // Readiness reports the automatic minimum of 7 while the options hold the manual
            // minimum of 5, so the two settings are shown to be read separately.
            var readiness = await provider.GetRequiredService<global::Sydario.ModelTraining.Services.AutoTrainingTriggerService>()
                .GetTrainingReadinessAsync(user, default, true);
            Assert.Equal(7, readiness.RequiredSamples);

            var training = provider.GetRequiredService<global::Sydario.ModelTraining.API.IModelTrainingService>();
            var notifier = provider.GetRequiredService<global::Sydario.ModelTraining.API.ITrainingLifecycleNotifier>();
            async Task<global::Sydario.ModelTraining.API.UserTrainedModel> TrainAsync()
            {
                // As StartReflexTrainingButton_Click: the stored samples, the first 20% for validation.
                var package = await provider.GetRequiredService<global::Sydario.ModelTraining.Services.RoutingTrainingDataService>()
                    .PrepareTrainingPackageFromFeedbackAsync(user, true);
                var samples = package.TrainingData.Samples;
                Assert.True(samples.Length >= 5);
                // The first samples go to validation and the rest to training. For example, 10
                // samples give (int)(10 × 0.2f) = 2 for validation, and 6 give (int)1.2 = 1.
                var validationCount = Math.Max(1, (int)(samples.Length * 0.2f));
                var task = await training.CreateTrainingTaskAsync(new global::Sydario.ModelTraining.API.CreateTrainingTaskRequest
                {
                    UserId = user, ModelName = "Sydario-reflex", ModelType = global::Sydario.ModelTraining.API.ModelType.Reflex,
                    Purpose = "覆盖更新条件反射模型", EnableReflex = true,
                    Configuration = new global::Sydario.ModelTraining.API.TrainingConfiguration { Epochs = 10, LearningRate = 0.01f, BatchSize = 8, ValidationSplit = 0.2f },
                    TrainingData = new global::Sydario.ModelTraining.API.TrainingData { SourceType = global::Sydario.ModelTraining.API.DataSourceType.UserUploaded, Samples = samples.Skip(validationCount).ToArray(), Format = global::Sydario.ModelTraining.API.DataFormat.Json },
                    ValidationData = new global::Sydario.ModelTraining.API.TrainingData { SourceType = global::Sydario.ModelTraining.API.DataSourceType.UserUploaded, Samples = samples.Take(validationCount).ToArray(), Format = global::Sydario.ModelTraining.API.DataFormat.Json },
                    NegativeInputBlocklist = package.NegativeInputBlocklist
                });
                // Continuations run asynchronously, so the awaiting test does not resume inline on
                // the thread that raises TrainingCompleted.
                var done = new TaskCompletionSource<global::Sydario.ModelTraining.API.UserTrainedModel>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The notifier is shared, so completions for other tasks are ignored and only this
                // task's model completes the source.
                EventHandler<global::Sydario.ModelTraining.API.UserTrainedModel> handler = (_, m) => { if (m.TrainingTaskId == task.Id) done.TrySetResult(m); };
                // Subscribing before StartTrainingAsync means a completion raised quickly after
                // the start cannot be missed.
                notifier.TrainingCompleted += handler;
                try
                {
                    Assert.True(await training.StartTrainingAsync(task.Id, _ => { }));
                    // The wait is capped at 120 seconds. On a timeout, the stored task's status
                    // and error message are put into the failure text.
                    var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(120)));
                    var stored = await persistence.GetTrainingTaskAsync(task.Id);
                    Assert.True(finished == done.Task, $"training did not complete: {stored?.Status} {stored?.ErrorMessage ?? stored?.Result?.ErrorMessage}");
                    return await done.Task;
                }
                finally { notifier.TrainingCompleted -= handler; }
            }

            // Training twice leaves an earlier model to return to. The second one is deployed, and
            // the rollback must reactivate the first.
            var first = await TrainAsync();
            var second = await TrainAsync();
            var deployed = await training.DeployTrainedModelAsync(second.Id);
            var result = await provider.GetRequiredService<global::Sydario.ModelTraining.API.IModelInferenceService>().InferAsync(
                new global::Sydario.ModelTraining.API.InferenceRequest { ModelId = deployed.ModelId, Input = "will it rain tonight" });
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("weather_lookup", result.Output);

            var rolledBack = await training.RollbackActiveModelAsync(user, global::Sydario.ModelTraining.API.ModelType.Reflex);
            Assert.Equal(first.Id, rolledBack!.Id);
            Assert.True((await training.ListUserModelsAsync(user)).Single(m => m.Id == first.Id).IsActive);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AutoTraining__MinSamples", previous.Item1);
            Environment.SetEnvironmentVariable("AutoTraining__ManualTrainingMinSamples", previous.Item2);
        }
    }
}
