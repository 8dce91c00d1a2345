/*
 * Implements an assistant tool that edits or combines images. ExecuteAsync takes the prompt from
 * the parameters or the user's message, gathers attached image paths from the input context, and
 * stops early unless the service reports both the edit model and the runtime ready. It then
 * submits an Edit job and waits on it through ImageGenerationTool.WaitJobAsync. It reports the
 * first output path as the result data and the job id in the metadata.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.App.ImageGen;

/// <summary>助手分派的图片编辑。</summary>
public sealed class ImageEditTool : ITool
{
    public const string ToolName = "ImageEditTool";

    private readonly IImageGenerationService _svc;
    private readonly IWslContainerdLogger? _logger;

    public ImageEditTool(IImageGenerationService svc, IWslContainerdLogger? logger = null)
    {
        _svc = svc;
        _logger = logger;
    }

    public string Name => ToolName;
    public string Description => "根据提示词与用户附带的图片进行编辑/多图合成。未配置图片编辑模型时不要调用。";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.SystemTools;
    public int Priority => 4;
    /// <summary>
    /// Always true; readiness is checked per call in ExecuteAsync, which returns a failed result
    /// instead.
    /// </summary>
    public bool IsAvailable => true;

    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter { Name = "prompt", Type = typeof(string), IsRequired = true }
    };

    public IntentType[] SupportedIntents => new[] { IntentType.ImageManipulation, IntentType.Conversation };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Prompt precedence: the "prompt" parameter, then the message content, then an empty
        // string; an empty prompt is still submitted.
        var prompt = parameters.GetValueOrDefault("prompt")?.ToString() ?? input.Content ?? "";
        var sources = ExtractImagePaths(input);
        _logger?.LogInformation("[ImageGen] ImageEditTool 调用 promptLen={0} sources={1}", prompt.Length, sources.Count);

        var readiness = await _svc.GetReadinessAsync(cancellationToken).ConfigureAwait(false);
        // Both flags must be true; otherwise no job is created and the failed result carries the
        // time elapsed so far.
        if (!readiness.ImageEditModelReady || !readiness.RuntimeReady)
        {
            _logger?.LogWarning("[ImageGen] ImageEditTool 未就绪");
            return new ToolResult
            {
                ToolName = Name, Success = false,
                ErrorMessage = "图片编辑未就绪，请先在模型管理下载并配置图片编辑模型。",
                ExecutionTime = sw.Elapsed
            };
        }

        var job = await _svc.SubmitAsync(new ImageGenSubmitRequest
        {
            Kind = ImageGenJobKind.Edit,
            Prompt = prompt,
            ModelId = readiness.ImageEditModelId,
            SourceImagePaths = sources
        }, cancellationToken).ConfigureAwait(false);

        // The job returned by SubmitAsync is replaced by the one WaitJobAsync returns, and status,
        // error and outputs are read only from that later object.
        job = await ImageGenerationTool.WaitJobAsync(_svc, job.Id, cancellationToken).ConfigureAwait(false);
        _logger?.LogInformation("[ImageGen] ImageEditTool job={0} status={1} error={2}",
            job.Id, job.Status, job.Error ?? "");

        // Success needs the Succeeded status and at least one output; further outputs are ignored,
        // and a failed job without error text gets a fixed message.
        var ok = job.Status == ImageGenJobStatus.Succeeded && job.OutputPaths.Count > 0;
        var path = ok ? job.OutputPaths[0] : null;
        return new ToolResult
        {
            ToolName = Name,
            Success = ok,
            Data = path,
            ErrorMessage = ok ? "" : (job.Error ?? "图片编辑失败"),
            ExecutionTime = sw.Elapsed,
            Metadata = new Dictionary<string, object> { ["job_id"] = job.Id.ToString("N") }
        };
    }

    private static List<string> ExtractImagePaths(UserInput input)
    {
        var list = new List<string>();
        // Attachments arrive as JSON text under "attached_files_json"; a null ToString result is
        // parsed as an empty array.
        if (input.Context.TryGetValue("attached_files_json", out var raw) && raw != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(raw.ToString() ?? "[]");
                // The try covers the whole loop, so a root that is not an array, or a "path" that
                // is not a string, stops the scan but keeps the paths already collected. For
                // example, [{"path":"a.png"},{"path":1}] yields a.png if that file exists.
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var path = el.TryGetProperty("path", out var pv) ? pv.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        var ext = Path.GetExtension(path).ToLowerInvariant();
                        // The extension is lowercased first, so "photo.JPG" passes; only existing
                        // files with these six extensions become sources.
                        if (ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif")
                            list.Add(path);
                    }
                }
            }
            catch { /* 忽略 */ }
        }
        return list;
    }

    /// <summary>
    /// Accepts any parameters and replaces a null dictionary with an empty one.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters) =>
        new() { IsValid = true, ValidatedParameters = parameters ?? new() };

    public ToolHelpInfo GetHelpInfo() =>
        new() { Name = Name, Description = Description };

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
