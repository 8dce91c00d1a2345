using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sydario.App.Configuration;
using Sydario.App.DependencyInjection;
using Sydario.App.ImageGen;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using Sydario.ModelManagement.Interfaces;
using Sydario.Tests.PostgreSQL;
using Xunit;

namespace Sydario.Tests.App;

/// <summary>
/// Pictures: the chat pane's image tools and the image workbench (WPF, followed through its code)
/// over IImageGenerationService as AddApplicationServices registers it, against the ComfyUI
/// stand-in (stubs/comfyui). The program's runtime folder (DataRoot/tools/image-gen) is the
/// stand-in's install folder, where it saves its output as ComfyUI does.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ImageJobTests(PostgreSQLFixture postgres) : IClassFixture<PostgreSQLFixture>
{
    private static readonly string RepoRoot = FindRepoRoot();

    [Fact]
    public async Task The_image_tool_writes_the_picture_and_an_edit_sends_the_input_image()
    {
        await using var setup = await SetUpAsync();
        using var scope = setup.Provider.CreateScope();

        // As the chat turn calls the image tool: the prompt from the model, the ratio it chose.
        var generated = await scope.ServiceProvider.GetRequiredService<ImageGenerationTool>().ExecuteAsync(
            new UserInput { Content = "画一只雪地里的红狐狸" },
            new Dictionary<string, object> { ["prompt"] = "a red fox in the snow", ["aspect_ratio"] = "16:9" });
        Assert.True(generated.Success, generated.ErrorMessage);
        var picture = (string)generated.Data!;
        Assert.StartsWith(ImageGenPaths.GeneratedDir(setup.Paths), picture);
        Assert.Equal((1664, 928), PngSize(picture));

        // An edit as the pane sends it: the attached picture travels in attached_files_json.
        var input = new UserInput { Content = "make it night" };
        input.Context["attached_files_count"] = 1;
        input.Context["attached_files_json"] = JsonSerializer.Serialize(new[] { new { path = picture } });
        var edited = await scope.ServiceProvider.GetRequiredService<ImageEditTool>().ExecuteAsync(
            input, new Dictionary<string, object> { ["prompt"] = "make it night" });
        Assert.True(edited.Success, edited.ErrorMessage);
        // The input image reached ComfyUI's input folder, and the output has its size scaled to about 1 MP.
        Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(Path.Combine(setup.ComfyDir, "input", Path.GetFileName(picture))));
        Assert.Equal((1376, 768), PngSize((string)edited.Data!));
        Assert.NotEqual(File.ReadAllBytes(picture), File.ReadAllBytes((string)edited.Data!));
    }

    [Fact]
    public async Task Image_switch_turn_draws_the_message_and_reports_the_picture_job()
    {
        await using var setup = await SetUpAsync();
        var provider = setup.Provider;
        Assert.True(await provider.GetRequiredService<IToolRegistrationService>().InitializeAllToolsAsync());
        // On Windows the tool scan registers 006's image tools; here Sydario.App's types cannot be
        // listed without the desktop assemblies, so the tool is registered as the scan does.
        Assert.True(await provider.GetRequiredService<IToolRegistry>().RegisterToolAsync(
            (ImageGenerationTool)provider.GetService(typeof(ImageGenerationTool))!));
        var readiness = await provider.GetRequiredService<IImageGenerationService>().GetReadinessAsync(default);

        // The 出图 switch and the readiness as SubmitUserMessageAsync puts them; no queued decision.
        var progress = new List<string>();
        var turn = await ChatPaneJobTests.SendAsync(provider, Guid.NewGuid().ToString(), "画一只雪地里的红狐狸", input =>
        {
            input.Context["force_image_gen"] = true;
            input.Context["image_gen_ready"] = readiness.ImageGenModelReady;
        }, progress);

        Assert.Contains("已为您生成图片。", turn.Reply);
        // The picture job card's signals, as ShowProgressBubble hands them to HandleChatImageJobSignal.
        var signals = progress.Select(p => ChatImageJobSignals.TryParse(p, out var kind, out var payload) ? (kind, payload) : default)
            .Where(s => s.kind != null).ToList();
        Assert.Equal(new[] { "start", "done" }, signals.Select(s => s.kind));
        Assert.StartsWith(ImageGenPaths.GeneratedDir(setup.Paths), signals[1].payload);
        Assert.True(File.Exists(signals[1].payload));
    }

    [Fact]
    public async Task The_workbench_generates_at_the_chosen_ratio()
    {
        await using var setup = await SetUpAsync();
        var service = setup.Provider.GetRequiredService<IImageGenerationService>();

        // As GenerateButton_Click: the model chosen in the list, the ratio, then PollAsync.
        var job = await service.SubmitAsync(new ImageGenSubmitRequest
        {
            Kind = ImageGenJobKind.TextToImage, Prompt = "lighthouse at dawn", ModelId = setup.GenModel, AspectRatio = "9:16",
        });
        job = await ImageGenerationTool.WaitJobAsync(service, job.Id, CancellationToken.None);
        Assert.Equal(ImageGenJobStatus.Succeeded, job.Status);
        Assert.Equal((928, 1664), PngSize(job.OutputPaths[0]));
    }

    private static (int, int) PngSize(string path)
    {
        var b = File.ReadAllBytes(path);
        Assert.Equal(0x89, b[0]);
        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
    }

    /// <summary>Weights folders for a generation and an edit model, the runtime folder, and the defaults chosen; put back after.</summary>
    private async Task<Setup> SetUpAsync()
    {
        await postgres.StartedAsync();
        using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(RepoRoot, "stubs", "comfyui", "start.sh")))!)
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        var comfyDir = Environment.GetEnvironmentVariable("COMFYUI_DIR") is { Length: > 0 } env
            ? Path.GetFullPath(env) : Path.Combine(RepoRoot, ".state", "comfyui");

        var provider = new ServiceCollection().AddApplicationServices().BuildServiceProvider();
        var paths = provider.GetRequiredService<ISydarioDataPaths>();
        var runtime = new DirectoryInfo(ImageGenPaths.RuntimeDir(paths));
        if (runtime.Exists && runtime.LinkTarget != comfyDir) runtime.Delete(recursive: runtime.LinkTarget == null);
        if (!Directory.Exists(runtime.FullName))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(runtime.FullName)!);
            Directory.CreateSymbolicLink(runtime.FullName, comfyDir);
        }
        foreach (var pack in new[] { "qwen-image-2512-sydtest", "qwen-image-edit-2512-sydtest" })
        foreach (var file in new[] { "diffusion_models/qwen_image_2512.safetensors", "text_encoders/qwen_2.5_vl_7b.safetensors", "vae/qwen_image_vae.safetensors" })
        {
            var path = Path.Combine(ImageGenPaths.Root(paths), pack, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path)) File.WriteAllBytes(path, new byte[16]);
        }

        var preferences = provider.GetRequiredService<IUserPreferencesService>();
        var prefs = await preferences.GetUserPreferencesAsync();
        var setup = new Setup(provider, paths, comfyDir, "image.qwen-image-2512-sydtest", preferences,
            prefs.DefaultImageGenerationModelId, prefs.DefaultImageEditModelId);
        prefs.DefaultImageGenerationModelId = setup.GenModel;
        prefs.DefaultImageEditModelId = "image.qwen-image-edit-2512-sydtest";
        Assert.True(await preferences.SaveUserPreferencesAsync(prefs));
        return setup;
    }

    private sealed record Setup(ServiceProvider Provider, ISydarioDataPaths Paths, string ComfyDir, string GenModel,
        IUserPreferencesService Preferences, string? PreviousGen, string? PreviousEdit) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            var prefs = await Preferences.GetUserPreferencesAsync();
            prefs.DefaultImageGenerationModelId = PreviousGen;
            prefs.DefaultImageEditModelId = PreviousEdit;
            await Preferences.SaveUserPreferencesAsync(prefs);
            await Provider.DisposeAsync();
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Sydario.slnx"))) dir = dir.Parent;
        return dir!.FullName;
    }
}
