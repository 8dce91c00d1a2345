/*
 * Runs each job of the training part against the shared PostgreSQL fixture. Every test builds its
 * own ModelTrainingTestHost, so each has a unique user id and its own folders. The tests cover
 * ML.NET routing training, deploy, inference and rollback, feedback-to-sample conversion with the
 * auto-trigger's count and cooldown rules, manual training with its lower minimum, personal router
 * training, and redacted trajectory export. Training started in the background is awaited through
 * the notifier's TrainingCompleted event, so it ends before the host's Dispose deletes the user's
 * rows and folders.
 */
using Xunit;
using System.Text.Json;
using Sydario.ModelTraining;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Personal;
using Sydario.ModelTraining.Services;
using Sydario.Tests.PostgreSQL;

namespace Sydario.Tests.ModelTraining;

/// <summary>One test per job of the training part, through the services as 006 registers them.</summary>
// One at a time: each start makes the schema, whose DDL must not run beside these tests' writes.
[Collection("PostgreSQL")]
public class ModelTrainingJobTests(PostgreSQLFixture pg) : IClassFixture<PostgreSQLFixture>
{
    [Fact]
    public async Task RoutingTask_FromLabelledSamples_TrainsWithMlNetAndWritesModelFiles()
    {
        using var host = new ModelTrainingTestHost(pg);

        // All twelve WeatherVsMemory rows are used, six for each label.
        var (task, model) = await host.TrainRoutingModelAsync(
            ModelTrainingTestHost.RoutingSamples(ModelTrainingTestHost.WeatherVsMemory));

        Assert.Equal(TrainingTaskStatus.Completed, task.Status);
        // Only the ML.NET path sets the used_mlnet metric, and here it must be 1.
        Assert.Equal(1f, task.Result!.Metrics["used_mlnet"]);
        // ModelsRoot points into this host's temp folder, which the host set up in its
        // constructor.
        var dir = Path.Combine(ModelTrainingPaths.ModelsRoot, task.Id);
        Assert.Equal(Path.Combine(dir, "routing_decision.zip"), model.ModelFilePath);
        Assert.True(new FileInfo(model.ModelFilePath).Length > 0);
        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "routing_decision_metadata.json")));
        // Label counts are keyed by the next_action value rather than the full JSON label, and the
        // six weather rows give 6.
        Assert.Equal(6, metadata.RootElement.GetProperty("labelCounts").GetProperty("weather_lookup").GetInt32());
        // This reads the task back from PostgreSQL, so it proves the Completed status was stored
        // and not only held in memory.
        var stored = await host.Get<TrainingPersistenceService>().GetTrainingTaskAsync(task.Id);
        Assert.Equal(TrainingTaskStatus.Completed, stored!.Status);
    }

    [Fact]
    public async Task TrainedModel_Deployed_InfersLabelAndScore_RollbackReturnsToPreviousModel()
    {
        using var host = new ModelTrainingTestHost(pg);
        var training = host.Get<IModelTrainingService>();
        var inference = host.Get<IModelInferenceService>();
        var (_, first) = await host.TrainRoutingModelAsync(ModelTrainingTestHost.RoutingSamples(ModelTrainingTestHost.WeatherVsMemory));
        // Both models are trained from the same samples. The second finishes later, which gives
        // rollback a previous model to return to.
        var (_, second) = await host.TrainRoutingModelAsync(ModelTrainingTestHost.RoutingSamples(ModelTrainingTestHost.WeatherVsMemory));

        var deployed = await training.DeployTrainedModelAsync(second.Id);
        // The input is not one of the training sentences, so the model must generalise to
        // weather_lookup.
        var result = await inference.InferAsync(new InferenceRequest { ModelId = deployed.ModelId, Input = "will it rain tonight" });

        Assert.True(result.Success, result.ErrorMessage);
        using (var output = JsonDocument.Parse(result.Output))
        {
            Assert.Equal("weather_lookup", output.RootElement.GetProperty("next_action").GetString());
        }
        // With two labels, the winning label's confidence should be at least 0.5.
        Assert.InRange(result.Confidence, 0.5f, 1f);

        // ToolSelection is the model type TrainRoutingModelAsync uses by default, so both models
        // above belong to this slot.
        var rolledBack = await training.RollbackActiveModelAsync(host.UserId, ModelType.ToolSelection);

        Assert.Equal(first.Id, rolledBack!.Id);
        var models = await training.ListUserModelsAsync(host.UserId);
        // Rollback must reactivate the first model, deactivate the second, and leave only the
        // first available for inference.
        Assert.True(models.Single(m => m.Id == first.Id).IsActive);
        Assert.False(models.Single(m => m.Id == second.Id).IsActive);
        Assert.True(await inference.IsModelAvailableAsync(first.Id));
        Assert.False(await inference.IsModelAvailableAsync(second.Id));
    }

    [Fact]
    public async Task RoutingFeedback_BecomesSamples_AutoTriggerFiresOnlyWhenCountAndCooldownAllow()
    {
        // Six samples are needed, and a seven-day cooldown follows any training.
        using var host = new ModelTrainingTestHost(pg, minSamples: 6, cooldownDays: 7);
        var persistence = host.Get<TrainingPersistenceService>();
        var trigger = host.Get<AutoTrainingTriggerService>();
        // RunContinuationsAsynchronously keeps the notifier's thread from running the test's
        // continuation inline when it sets the result.
        var trained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Get<ITrainingLifecycleNotifier>().TrainingCompleted += (_, _) => trained.TrySetResult();
        // The first six rows are all weather and the seventh is the first memory row, so there are
        // seven rows in total.
        var rows = ModelTrainingTestHost.WeatherVsMemory.Take(6).Concat(ModelTrainingTestHost.WeatherVsMemory.Skip(6).Take(1)).ToArray();
        async Task SaveAsync((string Input, string Action) row) => await persistence.SaveRoutingFeedbackAsync(
            host.UserId, row.Input, "ok", "{\"next_action\":\"" + row.Action + "\"}", isCorrect: true,
            sessionId: "s-" + host.UserId, turnId: Guid.NewGuid());

        // Five rows are below the minimum of 6. The package holds 5 samples and the trigger does
        // not fire.
        foreach (var row in rows.Take(5)) await SaveAsync(row);
        var package = await host.Get<RoutingTrainingDataService>().PrepareTrainingPackageFromFeedbackAsync(host.UserId);
        Assert.Equal(5, package.TrainingData.Samples.Length);
        Assert.Contains(package.TrainingData.Samples, s => s.Input.Contains("will it rain tomorrow") && s.Label.Contains("weather_lookup"));
        Assert.False(await trigger.CheckAndTriggerAutoTrainingAsync(host.UserId));

        // Two more rows bring the total to 7, which reaches the minimum, so the trigger fires.
        foreach (var row in rows.Skip(5)) await SaveAsync(row);
        Assert.True(await trigger.CheckAndTriggerAutoTrainingAsync(host.UserId));
        var tasks = await host.WaitForTasksAsync(t => t.Length == 1 && t[0].Status != TrainingTaskStatus.Created);
        // An auto-triggered task is created as QuickResponse, not as the ToolSelection type used
        // by the manual helper.
        Assert.Equal(ModelType.QuickResponse, tasks.Single().ModelType);

        // Right after firing, the cooldown blocks the trigger, and the readiness reason begins
        // with the cooldown text.
        Assert.False(await trigger.CheckAndTriggerAutoTrainingAsync(host.UserId));
        Assert.StartsWith("冷却期中", (await trigger.GetTrainingReadinessAsync(host.UserId)).Reason);
        // Waits for the background training so it does not outlive the host that Dispose tears
        // down.
        await trained.Task.WaitAsync(TimeSpan.FromSeconds(120));
    }

    [Fact]
    public async Task ManualTrainingFromFeedback_KeepsItsOwnMinimum_AutoTriggerKeepsTheFullOne()
    {
        // The auto minimum of 100 is out of reach, while the manual minimum of 4 is not.
        using var host = new ModelTrainingTestHost(pg, minSamples: 100, manualMinSamples: 4);
        var persistence = host.Get<TrainingPersistenceService>();
        var trigger = host.Get<AutoTrainingTriggerService>();
        var trained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Get<ITrainingLifecycleNotifier>().TrainingCompleted += (_, _) => trained.TrySetResult();
        async Task SaveAsync(IEnumerable<(string Input, string Action)> rows)
        {
            foreach (var (input, action) in rows)
                await persistence.SaveRoutingFeedbackAsync(host.UserId, input, "ok", "{\"next_action\":\"" + action + "\"}", isCorrect: true);
        }

        await SaveAsync(ModelTrainingTestHost.WeatherVsMemory.Take(2));
        // Two samples fall below the manual minimum of 4.
        Assert.False(await trigger.StartManualTrainingFromFeedbackAsync(host.UserId));

        // The remaining ten rows bring the total to 12. That is still below 100 for the
        // auto-trigger but enough for manual training.
        await SaveAsync(ModelTrainingTestHost.WeatherVsMemory.Skip(2));
        Assert.False(await trigger.CheckAndTriggerAutoTrainingAsync(host.UserId));
        Assert.True(await trigger.StartManualTrainingFromFeedbackAsync(host.UserId));
        var tasks = await host.WaitForTasksAsync(t => t.Length == 1 && t[0].Status != TrainingTaskStatus.Created);
        Assert.NotEqual(TrainingTaskStatus.Created, Assert.Single(tasks).Status);
        await trained.Task.WaitAsync(TimeSpan.FromSeconds(120));
    }

    [Fact]
    public async Task PersonalRouterTraining_WithoutGpu_PublishesBootstrapArtifactAndConsumesSamples()
    {
        using var host = new ModelTrainingTestHost(pg);
        var persistence = host.Get<TrainingPersistenceService>();
        // Five weather rows are saved as correct routing feedback, and they become the personal
        // training samples.
        foreach (var (input, action) in ModelTrainingTestHost.WeatherVsMemory.Take(5))
            await persistence.SaveRoutingFeedbackAsync(host.UserId, input, "ok", "{\"next_action\":\"" + action + "\"}", isCorrect: true);
        var personal = host.Get<IPersonalLoraTrainingService>();

        // ProductName takes the last eight characters of the user id, so each host gets its own
        // product name.
        var job = await personal.StartTrainingAsync(new PersonalTrainingJobRequest
        {
            UserId = host.UserId, BaseModelTag = "qwen2.5:1.5b", ProductName = "router-" + host.UserId[^8..], Purpose = "test"
        });
        // Polls every 100 ms, for up to 60 s, while the job is still pending or running.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        PersonalTrainingJob? done;
        do { await Task.Delay(100); done = (await personal.ListJobsAsync(host.UserId)).Single(); }
        while (done.Status is "pending" or "running" && DateTime.UtcNow < deadline);

        // The job returned at start already reports all five feedback samples.
        Assert.Equal(5, job.TrainSampleCount);
        Assert.Equal("completed", done.Status);
        Assert.Equal("bootstrap", done.EngineMode);
        // RecordingOllama must have received exactly one derived model, built from the requested
        // base tag. Its system prompt lists each sample as "input => action".
        var created = Assert.Single(host.Ollama.Created);
        Assert.Equal("qwen2.5:1.5b", created.From);
        Assert.Contains("will it rain tomorrow => weather_lookup", created.SystemPrompt);
        var artifact = Assert.Single(await personal.ListArtifactsAsync(host.UserId));
        Assert.Equal(created.Model, artifact.OllamaModelName);
        Assert.Equal((5, "bootstrap"), (artifact.SampleCount, artifact.EngineMode));
        // A lookup by the Ollama name with ":latest" appended must find the same artifact.
        Assert.Equal(artifact.Id, (await host.Get<IPersonalArtifactStore>().FindByOllamaModelNameAsync(created.Model + ":latest"))!.Id);
        // Zero pending samples means the five samples were marked as consumed.
        Assert.Equal(0, await personal.CountPendingSamplesAsync(host.UserId, continueFromParent: true));
        Assert.True(await personal.ActivateArtifactAsync(host.UserId, artifact.Id));
        // Activation binds exactly the derived model that was created.
        Assert.Equal(new[] { created.Model }, host.Ollama.Bound);
    }

    [Fact]
    public async Task TrajectoryExporter_WritesRedactedJsonlFile()
    {
        using var host = new ModelTrainingTestHost(pg);
        await host.Get<TrainingPersistenceService>().SaveRoutingFeedbackAsync(
            host.UserId, "mail bob@example.com about it", "done", "{\"next_action\":\"send_mail\"}", isCorrect: true);

        // The export covers only this host's user, so a single saved feedback row gives a single
        // line.
        var result = await host.Get<IPersonalLoraTrainingService>().ExportTrajectoriesAsync(host.UserId);

        Assert.Equal(1, result.RecordCount);
        Assert.Equal(1, result.CorrectCount);
        var line = Assert.Single(File.ReadAllLines(result.FilePath));
        using var doc = JsonDocument.Parse(line);
        // The e-mail address in the input is replaced with [email], and the rest of the text is
        // unchanged.
        Assert.Equal("mail [email] about it", doc.RootElement.GetProperty("user_input").GetString());
        Assert.Equal("send_mail", doc.RootElement.GetProperty("next_action").GetString());
    }
}
