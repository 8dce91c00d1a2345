/*
 * Runs text and table extraction on a local PDF or image file as a routed tool, returning a text
 * preview. ExecuteAsync reads loosely typed parameters, checks that the file exists, and turns the
 * options into a DocumentExtractOptions with fallbacks for missing or unparsable values. It then
 * prepares the vision service before extracting. Each failure, including a thrown exception, is
 * returned through Fail so that ExecutionTime is still recorded. ValidateParameters accepts
 * anything, so ExecuteAsync does all the real checking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Tools;
using WslContainerd.Logging.Abstractions;

namespace Sydario.DocumentVision.Tools;

/// <summary>OCR / PP-Structure 工具。</summary>
public sealed class DocumentOcrTool : ITool
{
    private readonly IDocumentVisionService _vision;
    private readonly IWslContainerdLogger _logger;

    public DocumentOcrTool(
        IDocumentVisionService vision,
        IWslContainerdLogger logger)
    {
        _vision = vision ?? throw new ArgumentNullException(nameof(vision));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "document_ocr";

    /// <summary>
    /// The text limits the tool to printed text and table structure, and leaves image meaning to a
    /// later understanding step.
    /// </summary>
    public string Description =>
        "识别本机 PDF/图片中的印刷体文字与表格结构（OCR / PP-Structure）。当用户要「识别这份 PDF/扫描件/截图里的字或表」时调用；不要臆造文档正文。画面语义由引用文件准备 / 知识库导入路径在 OCR 之后调用图像理解模型补全，本工具仍只负责文字与表格。";

    public string Version => "1.0.0";

    public ToolCategory Category => ToolCategory.DataProcessing;

    public int Priority => 3;

    public bool IsAvailable => true;

    public Sydario.IntelligentRouting.Intent.IntentType[] SupportedIntents => new[] { Sydario.IntelligentRouting.Intent.IntentType.Analysis, Sydario.IntelligentRouting.Intent.IntentType.DataAnalysis };

    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "file_path",
            Type = typeof(string),
            Description = "本机绝对路径（PDF/PNG/JPG 等）",
            IsRequired = true
        },
        new ToolParameter
        {
            Name = "pages",
            Type = typeof(string),
            Description = "可选页码，逗号分隔，如 1,3",
            IsRequired = false
        },
        new ToolParameter
        {
            Name = "max_pages",
            Type = typeof(int),
            Description = "最多处理页数",
            IsRequired = false,
            DefaultValue = 10
        },
        new ToolParameter
        {
            Name = "enable_structure",
            Type = typeof(bool),
            Description = "是否提取表格结构",
            IsRequired = false,
            DefaultValue = true
        },
        new ToolParameter
        {
            Name = "allow_ocr",
            Type = typeof(bool),
            Description = "扫描页是否允许 OCR",
            IsRequired = false,
            DefaultValue = true
        }
    };

    public async Task<ToolResult> ExecuteAsync(
        UserInput input,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A missing key yields null. ToString lets a non-string value stand as the path.
            var path = parameters.GetValueOrDefault("file_path")?.ToString();
            if (string.IsNullOrWhiteSpace(path))
            {
                return Fail(sw, "file_path 不能为空");
            }

            // File.Exists also returns false for a directory or an unreadable path, so those cases
            // get the same not-found message.
            if (!File.Exists(path))
            {
                return Fail(sw, $"文件不存在: {path}");
            }

            // Values are read through ToString, so both a bool and a string such as "false" work.
            // An unparsable value keeps the default of true instead of failing the call.
            var allowOcr = true;
            if (parameters.TryGetValue("allow_ocr", out var ao) &&
                bool.TryParse(ao?.ToString(), out var parsedOcr))
            {
                allowOcr = parsedOcr;
            }

            var enableStructure = true;
            if (parameters.TryGetValue("enable_structure", out var es) &&
                bool.TryParse(es?.ToString(), out var parsedEs))
            {
                enableStructure = parsedEs;
            }

            // Falls back to 10, the same as the declared DefaultValue. A given value is clamped
            // into 1..100, so 0 becomes 1 and 500 becomes 100.
            int? maxPages = 10;
            if (parameters.TryGetValue("max_pages", out var mp) &&
                int.TryParse(mp?.ToString(), out var parsedMp))
            {
                maxPages = Math.Clamp(parsedMp, 1, 100);
            }

            List<int>? pages = null;
            var pagesText = parameters.GetValueOrDefault("pages")?.ToString();
            if (!string.IsNullOrWhiteSpace(pagesText))
            {
                // Entries that are not numbers, or are zero or negative, map to -1 and are
                // dropped. For example, "1, x, 3, 0" becomes [1, 3]. Order and duplicates are kept
                // as given.
                pages = pagesText
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s, out var n) ? n : -1)
                    .Where(n => n > 0)
                    .ToList();
                // If no valid page survives, the max_pages limit applies as if pages were absent.
                // An explicit list clears maxPages so that the cap cannot cut the listed pages.
                if (pages.Count == 0)
                {
                    pages = null;
                }
                else
                {
                    maxPages = null;
                }
            }

            // Readiness must finish before extraction. An exception thrown here is handled by the
            // catch below like any other.
            await _vision.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);

            var extractOptions = new DocumentExtractOptions
            {
                AllowOcr = allowOcr,
                EnableStructure = enableStructure,
                MaxPages = maxPages,
                Pages = pages
            };

            var result = await _vision.ExtractDocumentTextAsync(
                    path,
                    extractOptions,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                return Fail(sw, result.Error ?? "识别失败");
            }

            // Only this preview is returned, never the full text. A 10,000-character result
            // becomes its first 6,000 characters plus "…".
            var preview = result.FullText.Length > 6000
                ? result.FullText[..6000] + "…"
                : result.FullText;

            // Only the file name is logged, not the full path.
            var fileName = Path.GetFileName(path) ?? path;
            _logger.LogInformation(
                "document_ocr 成功 job={0} file={1}",
                result.JobId?.ToString() ?? "", fileName);

            // The same preview appears in both Data and the "message" metadata entry. page_count
            // counts the pages the service returned, not the pages requested.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = new
                {
                    job_id = result.JobId,
                    engine_ocr = result.EngineOcr,
                    engine_structure = result.EngineStructure,
                    page_count = result.Pages.Count,
                    text_preview = preview
                },
                ExecutionTime = sw.Elapsed,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = preview,
                    ["job_id"] = result.JobId?.ToString() ?? "",
                    ["page_count"] = result.Pages.Count
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "document_ocr 失败");
            return Fail(sw, ex.Message);
        }
    }

    /// <summary>
    /// The name here must stay equal to Name so that failed results are attributed to the same
    /// tool.
    /// </summary>
    private static ToolResult Fail(Stopwatch sw, string msg) => new()
    {
        ToolName = "document_ocr",
        Success = false,
        ErrorMessage = msg,
        ExecutionTime = sw.Elapsed
    };

    /// <summary>
    /// No parameter is rejected here. A null dictionary is replaced by an empty one.
    /// </summary>
    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters) =>
        new()
        {
            IsValid = true,
            ValidatedParameters = parameters ?? new Dictionary<string, object>()
        };

    public ToolHelpInfo GetHelpInfo() => new()
    {
        Name = Name,
        Description = Description,
        Examples =
        [
            "{\"file_path\":\"C:\\\\docs\\\\scan.pdf\",\"pages\":\"1\",\"enable_structure\":true}"
        ],
        Notes = ["Do not invent OCR text; call this tool on the local file path."]
    };

    /// <summary>
    /// Nothing is set up or released here. Service readiness is checked on each call through
    /// EnsureReadyAsync.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);
}
