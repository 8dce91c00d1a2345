/*
 * Checks the rules and error paths of the model-training services against the PostgreSQL fixture.
 * Each test builds its own ModelTrainingTestHost over the shared fixture and gets services through
 * host.Get. Most tests write feedback or models through TrainingPersistenceService, then read back
 * what the training, inference, store or personal-LoRA services derive from them. The collection
 * runs these tests one at a time, so schema creation never overlaps another test's writes.
 */
using System.Text.Json;
using Sydario.ModelTraining.API;
using Sydario.ModelTraining.Personal;
using Sydario.ModelTraining.Services;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.ModelTraining;

/// <summary>Rules, branches and error paths the training jobs rest on.</summary>
// One at a time: each start makes the schema, whose DDL must not run beside these tests' writes.
[Collection("PostgreSQL")]
public class ModelTrainingRuleTests(PostgreSQLFixture pg) : IClassFixture<PostgreSQLFixture>
{
    [Theory]
    // Too few samples for ML.NET: an exact training input is answered from the exemplar index.
    [InlineData(3, "recall my notes about the project", "memory_retrieval")]
    // Too few samples: an unseen input gets the majority label of the stats model.
    [InlineData(3, "something unrelated", "weather_lookup")]
    // Enough samples but a single label: ML.NET cannot train one class, stats model again.
    [InlineData(0, "something unrelated", "weather_lookup")]
    public async Task StatsFallbackModel_IsDeployedAndAnswersRouting(int memoryRows, string input, string expected)
    {
        using var host = new ModelTrainingTestHost(pg);
        // Only whether memoryRows is zero matters. Zero gives the first five rows and nothing from
        // index 8 on, which the case comment calls one label. Any other value gives the first two
        // rows plus the row at index 8, three rows in all, which the case comments call too few
        // for ML.NET.
        var rows = ModelTrainingTestHost.WeatherVsMemory.Take(memoryRows == 0 ? 5 : 2)
            .Concat(ModelTrainingTestHost.WeatherVsMemory.Skip(8).Take(memoryRows == 0 ? 0 : 1)).ToArray();

        var (task, model) = await host.TrainRoutingModelAsync(ModelTrainingTestHost.RoutingSamples(rows));
        var result = await host.Get<IModelInferenceService>().InferAsync(new InferenceRequest { ModelId = model.Id, Input = input });

        // A used_mlnet metric of 0 marks the stats path, and the model file is JSON rather than
        // the zip path the stored model below uses.
        Assert.Equal(0f, task.Result!.Metrics["used_mlnet"]);
        Assert.EndsWith("routing_decision.json", model.ModelFilePath);
        Assert.True(result.Success, result.ErrorMessage);
        // The inference output is JSON, and the chosen label is read from its next_action
        // property.
        using var output = JsonDocument.Parse(result.Output);
        Assert.Equal(expected, output.RootElement.GetProperty("next_action").GetString());
    }

    /// <summary>
    /// Each case first saves one valid weather feedback and then one that must be dropped, so
    /// exactly one training sample should remain.
    /// </summary>
    [Theory]
    [InlineData("   ", "{\"next_action\":\"weather_lookup\"}", true, false)]   // blank input
    [InlineData("no decision", "{\"action\":\"weather_lookup\"}", true, false)] // routing JSON without next_action
    [InlineData("refused one", "{\"next_action\":\"answer\"}", true, true)]      // capability refusal
    [InlineData("wrong route", "{\"next_action\":\"answer\"}", false, false)]    // 👎 feedback: blocklist, not a sample
    public async Task FeedbackThatCannotTeachRouting_IsLeftOutOfTrainingSamples(string input, string routingJson, bool isCorrect, bool refuse)
    {
        using var host = new ModelTrainingTestHost(pg);
        var persistence = host.Get<TrainingPersistenceService>();
        await persistence.SaveRoutingFeedbackAsync(host.UserId, "will it rain tomorrow", "ok", "{\"next_action\":\"weather_lookup\"}", true);
        await persistence.SaveRoutingFeedbackAsync(host.UserId, input, "ok", routingJson, isCorrect,
            metadata: refuse ? new Dictionary<string, object?> { ["capability_refuse"] = true } : null);

        var package = await host.Get<RoutingTrainingDataService>().PrepareTrainingPackageFromFeedbackAsync(host.UserId);

        // Assert.Single fails if the second feedback became a sample as well.
        var sample = Assert.Single(package.TrainingData.Samples);
        Assert.StartsWith("will it rain tomorrow", sample.Input);
        // Only the thumbs-down case (isCorrect false) adds its input to the blocklist, giving one
        // entry; the other cases give none.
        Assert.Equal(isCorrect ? 0 : 1, package.NegativeInputBlocklist.Length);
    }

    [Fact]
    public async Task UserTrainedModel_IsFoundByIdInTheStore()
    {
        using var host = new ModelTrainingTestHost(pg);
        var persistence = host.Get<TrainingPersistenceService>();
        // Every field that the assertions check is set to a value other than its default, so a
        // column that is not read back shows up as a failure. The file path does not exist because
        // only the store is exercised.
        var model = new UserTrainedModel
        {
            Id = Guid.NewGuid().ToString(),
            UserId = host.UserId,
            ModelName = "stored",
            ModelType = ModelType.ToolSelection,
            Version = "1.0.0",
            ModelFilePath = "/nowhere/routing_decision.zip",
            IsActive = true,
            UsageCount = 3,
            Tags = new[] { "routing_model" },
            EstimatedResponseTime = TimeSpan.FromMilliseconds(250),
            PerformanceMetrics = new Dictionary<string, float> { ["accuracy"] = 0.75f }
        };
        await persistence.SaveUserTrainedModelAsync(model);

        var found = await persistence.GetUserTrainedModelByIdAsync(model.Id);

        Assert.NotNull(found);
        Assert.Equal(3, found!.UsageCount);
        Assert.Equal(new[] { "routing_model" }, found.Tags);
        Assert.Equal(TimeSpan.FromMilliseconds(250), found.EstimatedResponseTime);
        Assert.Equal(0.75f, found.PerformanceMetrics["accuracy"]);
    }

    [Fact]
    public async Task InferenceOnAModelThatIsNotDeployed_Fails()
    {
        using var host = new ModelTrainingTestHost(pg);

        // A fresh GUID names no model, so inference must fail with the fixed message checked below
        // rather than throw.
        var result = await host.Get<IModelInferenceService>().InferAsync(new InferenceRequest { ModelId = Guid.NewGuid().ToString(), Input = "hi" });

        Assert.False(result.Success);
        Assert.Equal("模型未部署或不可用", result.ErrorMessage);
    }

    [Fact]
    public async Task WithoutAnNvidiaDevice_GpuMonitorReadsNothingAndVramGateLetsTrainingGoAhead()
    {
        using var host = new ModelTrainingTestHost(pg);

        // With no NVIDIA device, the read returns false and zeroes both outputs. The VRAM gate
        // still allows training, and it reports no total.
        var read = host.Get<IGpuResourceMonitor>().TryGetGpuUsage(out var memoryMb, out var utilization);
        var gate = await host.Get<IPersonalLoraTrainingService>().CheckVramGateAsync();

        Assert.False(read);
        Assert.Equal((0, 0), (memoryMb, utilization));
        Assert.True(gate.Allowed);
        Assert.Null(gate.TotalVramGb);
    }

    [Fact]
    public async Task PersonalSamples_KeepIncorrectFeedback_AndADatasetNameUsedAgainKeepsItsFirstId()
    {
        using var host = new ModelTrainingTestHost(pg);
        var persistence = host.Get<TrainingPersistenceService>();
        await persistence.SaveRoutingFeedbackAsync(host.UserId, "will it rain tomorrow", "ok", "{\"next_action\":\"weather_lookup\"}", isCorrect: true);
        await persistence.SaveRoutingFeedbackAsync(host.UserId, "what did I note", "ok", "{\"next_action\":\"weather_lookup\"}", isCorrect: false);

        // The count is 2, so the personal path keeps the isCorrect false feedback that the routing
        // package drops.
        Assert.Equal(2, await host.Get<IPersonalLoraTrainingService>().CountPendingSamplesAsync(host.UserId, continueFromParent: false));

        var store = host.Get<IPersonalArtifactStore>();
        var name = "personal-" + host.UserId + "-router";
        // The second call passes a new id and a different third argument under the same name, yet
        // it must return the id from the first call.
        var first = await store.EnsureDatasetAsync(Guid.NewGuid(), name, 1);
        Assert.Equal(first, await store.EnsureDatasetAsync(Guid.NewGuid(), name, 2));
    }
}
