/*
 * Exercises each job of the Ollama library through the host's IOllamaService and
 * IOllamaInferenceManager, against the stub server that EnsureStub starts. Every test makes models
 * with random names from NewModel, so tests sharing the server never see each other's models, and
 * deletes them in finally. The checks rely on the stub being deterministic: a reply is the model
 * name followed by the prompt words reversed, and the same text gives the same embedding.
 */
using WslContainerd.Ollama;
using Xunit;

namespace Sydario.Tests.Ollama;

/// <summary>One test per job of the Ollama library, through IOllamaService / IOllamaInferenceManager.</summary>
[Collection("Ollama")]
public sealed class OllamaJobTests
{
    private readonly OllamaTestHost _host;

    /// <summary>
    /// This runs once per test, so each test gets a fresh host with its own Log.
    /// </summary>
    public OllamaJobTests()
    {
        OllamaTestHost.EnsureStub();
        _host = new OllamaTestHost();
    }

    [Fact]
    public async Task Pull_list_show_and_delete_a_model()
    {
        var model = OllamaTestHost.NewModel();
        var progress = new List<DownloadProgressInfo>();

        // The callback collects every report. At least one report must be Downloading with both
        // sizes known, and the final one must be Completed.
        Assert.True(await _host.Service.DownloadModelAsync(model, progress.Add));
        Assert.Contains(progress, p => p.State == DownloadState.Downloading && p.CompletedSize > 0 && p.TotalSize > 0);
        Assert.Equal(DownloadState.Completed, progress[^1].State);

        // The predicate form of Assert.Single requires exactly one listed model with this name.
        // Size is a formatted string such as "… MB", not a number.
        var listed = Assert.Single(await _host.Service.GetDownloadedModelsAsync(), m => m.Name == model);
        Assert.EndsWith("MB", listed.Size);
        var shown = await _host.Service.GetModelInfoAsync(model);
        // The ! is needed because GetModelInfoAsync returns null for a model that is absent, as
        // the end of this test checks.
        Assert.Equal(listed.Digest, shown!.Digest);

        Assert.True(await _host.Service.DeleteModelAsync(model));
        Assert.False(await _host.Service.IsModelDownloadedAsync(model));
        Assert.Null(await _host.Service.GetModelInfoAsync(model));
    }

    [Fact]
    public async Task Generate_and_chat_streamed_and_not_return_the_model_answer()
    {
        var model = OllamaTestHost.NewModel();
        Assert.True(await _host.Service.DownloadModelAsync(model));
        var timings = new List<ModelCallTimingSnapshot>();
        // CallCompleted is static, so calls from other tests fire it too. The handler filters by
        // this test's model and locks because it may be raised on another thread.
        void OnCall(ModelCallTimingSnapshot s) { if (s.Model == model) lock (timings) timings.Add(s); }
        OllamaInferenceManager.CallCompleted += OnCall;
        try
        {
            // The stand-in answers "<model>: <prompt words in reverse order>".
            var generated = await _host.Inference.GenerateTextAsync(new OllamaGenerateRequest { Model = model, Prompt = "q", Scenario = "test" });
            // A one-word prompt reversed is unchanged, so the answer is just "<model>: q".
            Assert.Equal($"{model}: q", generated.Response);

            var thinking = new List<string>();
            var streamed = await _host.Inference.GenerateTextStreamAsync(
                new OllamaGenerateRequest { Model = model, Prompt = "streamed answer", Think = true }, thinking.Add, null);
            Assert.Equal($"{model}: answer streamed", streamed.Response);
            Assert.NotEmpty(thinking);
            // The streamed thinking pieces, joined together, must equal the Thinking field of the
            // final result.
            Assert.Equal(string.Concat(thinking), streamed.Thinking);
            Assert.Equal("stop", streamed.DoneReason);

            var chat = await _host.Inference.ChatAsync(new OllamaChatRequest
            {
                Model = model,
                Messages = [new() { Role = "user", Content = "hello" }]
            });
            Assert.Equal($"{model}: hello", chat.Message!.Content);

            var chunks = new List<string>();
            await _host.Service.StreamChatAsync(model, "one two three", chunks.Add);
            // More than one chunk shows the answer really arrived in pieces; joined together they
            // give the full reversed prompt.
            Assert.True(chunks.Count > 1);
            Assert.Equal($"{model}: three two one", string.Concat(chunks));

            // There are four calls: plain generate, streamed generate, chat and StreamChatAsync.
            // Each yields one snapshot, and only the first call set a Scenario.
            Assert.Equal(4, timings.Count);
            Assert.Equal("test", timings[0].Scenario);
        }
        finally
        {
            // The handler is removed before cleanup so the static event keeps no reference to this
            // test.
            OllamaInferenceManager.CallCompleted -= OnCall;
            await _host.Service.DeleteModelAsync(model);
        }
    }

    [Fact]
    public async Task Embed_gives_the_same_vector_for_the_same_text_and_another_for_another()
    {
        // NewModel cuts "embed-<guid>" to 20 characters before appending ":latest".
        var model = OllamaTestHost.NewModel("embed");
        Assert.True(await _host.Service.DownloadModelAsync(model));
        try
        {
            var a = await _host.Inference.EmbedAsync(model, "记忆 向量 memory vector");
            var again = await _host.Inference.EmbedAsync(model, "记忆 向量 memory vector");
            var other = await _host.Inference.EmbedAsync(model, "a different sentence");

            // 768 is the dimension 007's intent index is built for.
            Assert.Equal(768, a!.Length);
            // Assert.Equal compares the two arrays element by element, so the vectors must match
            // exactly.
            Assert.Equal(a, again);
            Assert.NotEqual(a, other);
        }
        finally
        {
            await _host.Service.DeleteModelAsync(model);
        }
    }

    [Fact]
    public async Task Warmup_of_two_models_reports_a_result_for_each()
    {
        var present = OllamaTestHost.NewModel();
        // This name is never downloaded, so it is the failing half of the warmup.
        var missing = OllamaTestHost.NewModel();
        Assert.True(await _host.Service.DownloadModelAsync(present));
        try
        {
            // With Parallelism 1 and BlockUntilWarm, the call returns only after both models are
            // tried, and results keep input order.
            var result = await _host.Service.WarmupAsync([present, missing],
                new WarmupOptions { Enabled = true, NumPredict = 1, TimeoutSecondsPerModel = 60, Parallelism = 1, BlockUntilWarm = true },
                _host.Log.Add);

            // The overall result fails as soon as one model fails, even though the other one
            // warmed.
            Assert.False(result.Success);
            Assert.Equal([present, missing], result.ModelResults.Select(r => r.ModelName));
            Assert.True(result.ModelResults[0].Success);
            Assert.True(result.ModelResults[0].LoadDurationNs > 0);
            Assert.False(result.ModelResults[1].Success);
            Assert.Contains("not found", result.ModelResults[1].ErrorMessage);
        }
        finally
        {
            await _host.Service.DeleteModelAsync(present);
        }
    }
}
