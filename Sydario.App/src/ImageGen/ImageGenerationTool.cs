/*
 * Exposes local text-to-image generation as a tool that the LLM router can call. ExecuteAsync
 * checks readiness, submits a TextToImage job to the image service, polls until the job ends and
 * returns the first output path as the result data. When the tool is not ready, or the job fails
 * or times out, it returns a failed result with a message.
 */
using System.Diagnostics;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.ImageGen;

/// <summary>
/// 供 LLM 工具调用：文生图（本机 Comfy）。
/// </summary>
public sealed class ImageGenerationTool : ITool
{
    public const string ToolName = "ImageGenerationTool";

    private readonly IImageGenerationService _svc;
    private readonly IWslContainerdLogger _logger;

    public ImageGenerationTool(IImageGenerationService svc, IWslContainerdLogger logger)
    {
        _svc = svc;
        _logger = logger;
    }

    public string Name => ToolName;
    public string Description =>
        "根据纯提示词生成本机图片（文生图）。用户明确要求画图/生成图片时调用。禁止用 Markdown 伪图代替。未配置模型时不要调用，应诚实说明去模型管理下载。";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.Media;
    public int Priority => 4;
    public IntentType[] SupportedIntents => new[] { IntentType.Generation, IntentType.Conversation };
    public bool IsAvailable => true;
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "prompt", Type = typeof(string), IsRequired = true },
        new ToolParameter { Name = "aspect_ratio", Type = typeof(string), IsRequired = false, DefaultValue = "1:1" },
    };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // The prompt falls back to the user's message text, then to an empty string, when the
        // parameter is missing.
        var prompt = parameters.GetValueOrDefault("prompt")?.ToString() ?? input.Content ?? "";
        var ratio = parameters.GetValueOrDefault("aspect_ratio")?.ToString() ?? "1:1";
        _logger.LogInformation("[ImageGen] ImageGenerationTool 调用 promptLen={0} ratio={1}", prompt.Length, ratio);
        var ready = await _svc.GetReadinessAsync(cancellationToken).ConfigureAwait(false);
        // Only the generation model and the runtime are checked here; an empty banner is replaced
        // by a generic not-ready message.
        if (!ready.ImageGenModelReady || !ready.RuntimeReady)
        {
            _logger.LogWarning("[ImageGen] ImageGenerationTool 未就绪: {0}", ready.Banner);
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(ready.Banner) ? "图片生成未就绪" : ready.Banner,
                ExecutionTime = sw.Elapsed,
            };
        }
        var job = await _svc.SubmitAsync(new ImageGenSubmitRequest
        {
            Kind = ImageGenJobKind.TextToImage,
            Prompt = prompt,
            AspectRatio = ratio,
            ModelId = ready.ImageGenModelId,
        }, cancellationToken).ConfigureAwait(false);
        // Blocks this call until the job ends or WaitJobAsync gives up, so the tool result carries
        // the finished image.
        job = await WaitJobAsync(_svc, job.Id, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("[ImageGen] ImageGenerationTool job={0} status={1} error={2}", job.Id, job.Status, job.Error ?? "");
        // Success needs both Succeeded status and at least one output path. A job still running
        // after the wait has no Error, so it ends up with the generic failure text.
        var ok = job.Status == ImageGenJobStatus.Succeeded && job.OutputPaths.Count > 0;
        return new ToolResult
        {
            ToolName = Name,
            Success = ok,
            Data = ok ? job.OutputPaths[0] : null,
            ErrorMessage = ok ? "" : job.Error ?? "生图失败",
            ExecutionTime = sw.Elapsed,
            Metadata = new Dictionary<string, object> { ["job_id"] = job.Id.ToString("N") },
        };
    }

    /// <summary>
    /// Accepts every parameter set; a null dictionary becomes empty, and missing values fall back
    /// to defaults in ExecuteAsync.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
        => new()
        {
            IsValid = true,
            ValidatedParameters = parameters ?? new Dictionary<string, object>(),
        };

    public ToolHelpInfo GetHelpInfo() => new() { Name = Name, Description = Description };

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public static async Task<ImageGenJob> WaitJobAsync(IImageGenerationService svc, Guid id, CancellationToken cancellationToken)
    {
        for (var i = 0; i < 900; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var j = svc.GetJob(id);
            if (j == null) return new ImageGenJob { Status = ImageGenJobStatus.Failed, Error = "任务丢失" };
            if (j.Status is ImageGenJobStatus.Succeeded or ImageGenJobStatus.Failed or ImageGenJobStatus.Cancelled)
                return j;
            await Task.Delay(400, cancellationToken).ConfigureAwait(false);
        }
        return svc.GetJob(id) ?? new ImageGenJob { Status = ImageGenJobStatus.Failed, Error = "等待生图超时" };
    }
}
