using Microsoft.Extensions.Logging;
using Sydario.DocumentVision.Abstractions;
using Sydario.IntelligentRouting.Models;
using Sydario.Knowledge;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Ollama;

namespace Sydario.App.Services;

/// <summary>
/// Visual side channel for images and image-type PDFs: the bound multimodal model (Ollama)
/// describes the picture (first pages of a PDF), and its text is laid after the OCR text.
/// Without a multimodal model nothing is enriched.
/// </summary>
public sealed class OllamaKnowledgeVisualEnricher : IKnowledgeVisualEnricher
{
    private const int MaxPdfPages = 3;
    private const int PdfDpi = 150;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", ".tif", ".tiff" };

    private readonly IOllamaInferenceManager _inference;
    private readonly IPageRasterizer _rasterizer;
    private readonly IUserPreferencesService _preferences;
    private readonly IModelConfigurationService _configurations;
    private readonly ILogger<OllamaKnowledgeVisualEnricher>? _logger;

    public OllamaKnowledgeVisualEnricher(
        IOllamaInferenceManager inference,
        IPageRasterizer rasterizer,
        IUserPreferencesService preferences,
        IModelConfigurationService configurations,
        ILogger<OllamaKnowledgeVisualEnricher>? logger = null)
    {
        _inference = inference;
        _rasterizer = rasterizer;
        _preferences = preferences;
        _configurations = configurations;
        _logger = logger;
    }

    public bool CanHandle(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        return ImageExtensions.Contains(ext) || string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<KnowledgeVisualEnrichmentResult> EnrichAsync(
        string filePath,
        string? alreadyExtractedText,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        if (!File.Exists(filePath) || !CanHandle(filePath))
            return new KnowledgeVisualEnrichmentResult { Success = false, Error = "不支持的文件：" + filePath };

        var model = await OllamaModelResolver.TryResolveMultimodalAsync(_preferences, _configurations, null, cancellationToken)
            .ConfigureAwait(false);
        if (model == null)
            return new KnowledgeVisualEnrichmentResult { Success = false, Error = "未配置语音/图像理解模型" };

        try
        {
            progress?.Report("视觉理解：准备图像…");
            var images = new List<string>();
            if (ImageExtensions.Contains(Path.GetExtension(filePath)))
            {
                images.Add(Convert.ToBase64String(await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false)));
            }
            else
            {
                var pages = Math.Min(MaxPdfPages, await _rasterizer.GetPdfPageCountAsync(filePath, cancellationToken).ConfigureAwait(false));
                for (var page = 1; page <= pages; page++)
                    images.Add(Convert.ToBase64String(
                        await _rasterizer.RasterizePdfPageAsync(filePath, page, PdfDpi, cancellationToken).ConfigureAwait(false)));
            }
            if (images.Count == 0)
                return new KnowledgeVisualEnrichmentResult { Success = false, Error = "没有可识别的页面" };

            progress?.Report("视觉理解：模型分析中…");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);
            var response = await _inference.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = model,
                Prompt = "用中文描述图片中的内容：写出其中可读的文字、表格与图表要点、版面结构。只写看得到的内容，不要推测。",
                Images = images,
                Temperature = 0.2f,
                Think = false,
                Scenario = "knowledge_vision"
            }, cts.Token).ConfigureAwait(false);

            var vision = response.Response?.Trim();
            if (string.IsNullOrEmpty(vision))
                return new KnowledgeVisualEnrichmentResult { Success = false, Error = "视觉模型无输出" };

            var ocr = alreadyExtractedText?.Trim();
            return new KnowledgeVisualEnrichmentResult
            {
                Success = true,
                UsedOcr = !string.IsNullOrEmpty(ocr),
                UsedVision = true,
                CombinedText = string.IsNullOrEmpty(ocr) ? vision : ocr + "\n\n[视觉补充]\n" + vision
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger?.LogWarning(ex, "视觉富化失败: {File}", filePath);
            return new KnowledgeVisualEnrichmentResult { Success = false, Error = ex.Message };
        }
    }
}
