/*
 * Builds table and layout structure for a page image through the shared worker. It falls back to
 * an OCR-based guess when the worker is unreachable or returns nothing usable. ExtractAsync pings
 * once for readiness, then, under the compute gate, writes the image to a temporary PNG and sends
 * "structure". StructureResultBuilder turns the reply's tag sequence plus the OCR blocks into
 * HTML, derives Markdown and CSV from it, and adds page-wide layout blocks sized from the reported
 * image dimensions.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sydario.DocumentVision.Abstractions;
using Sydario.DocumentVision.Abstractions.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sydario.DocumentVision.Engines;

/// <summary>SLANet 父进程实现：Worker 客户端 + 重建逻辑。</summary>
public sealed class OutOfProcessStructureEngine : IStructureExtractionEngine
{
    private readonly DocumentVisionWorkerClient _client;
    private readonly IDocumentVisionComputeGate _gate;
    private readonly ILogger<OutOfProcessStructureEngine> _logger;
    private readonly object _lock = new();
    private bool _ready;
    private string? _initError;

    public OutOfProcessStructureEngine(
        DocumentVisionWorkerClient client,
        IDocumentVisionComputeGate gate,
        ILogger<OutOfProcessStructureEngine>? logger = null)
    {
        _client = client;
        _gate = gate;
        _logger = logger ?? NullLogger<OutOfProcessStructureEngine>.Instance;
    }

    public string EngineId => "sdcb-slanet-chinese-mobile-v2-oop";
    public bool IsAvailable => _ready;

    /// <summary>
    /// Readiness here only means the worker answers ping; no init command is sent. A failure is
    /// recorded and logged, not thrown. Because there is no semaphore, concurrent callers may each
    /// ping.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lock)
        {
            if (_ready) return;
        }

        try
        {
            var resp = await _client.SendAsync("ping", null, cancellationToken: cancellationToken,
                timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (!resp.Ok) throw new InvalidOperationException(resp.Error ?? "Worker ping 失败");

            lock (_lock)
            {
                _ready = true;
                _initError = null;
            }

            _logger.LogInformation("文档识别 Structure Worker 通道就绪: {Engine}", EngineId);
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _ready = false;
                _initError = ex.Message;
            }

            _logger.LogWarning(ex, "Structure Worker 初始化失败（将降级）");
        }
    }

    public async Task<StructureEngineResult> ExtractAsync(
        byte[] imageBytes,
        OcrEngineResult ocrHint,
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Every failure path below returns HeuristicLayout, so Structure still holds one layout
        // block when Succeeded is false.
        if (!_ready)
        {
            return new StructureEngineResult
            {
                Succeeded = false,
                Error = _initError ?? "Structure Worker 不可用",
                EngineId = EngineId,
                Structure = StructureResultBuilder.HeuristicLayout(ocrHint),
            };
        }

        using var _ = await _gate.AcquireAsync(cancellationToken).ConfigureAwait(false);

        var tmp = SydarioTempPaths.NewFile("document-vision", "sydario-dv-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            await File.WriteAllBytesAsync(tmp, imageBytes, cancellationToken).ConfigureAwait(false);
            var resp = await _client.SendAsync("structure", tmp, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A reply marked not Ok that still carries table tags is kept and passed to
            // FromWorker, which judges success itself.
            if (!resp.Ok && (resp.TableHtmlTags == null || resp.TableHtmlTags.Count == 0))
            {
                return new StructureEngineResult
                {
                    Succeeded = false,
                    Error = resp.Error ?? "Structure 失败",
                    EngineId = EngineId,
                    Structure = StructureResultBuilder.HeuristicLayout(ocrHint),
                };
            }

            return StructureResultBuilder.FromWorker(resp, ocrHint, EngineId);
        }
        catch (Exception ex)
        {
            // Any exception from the file write or the worker call, cancellation included, becomes
            // a failed result here. Cancellation while waiting for the gate still throws, because
            // that wait sits before the try.
            _logger.LogWarning(ex, "Structure 提取失败，降级");
            return new StructureEngineResult
            {
                Succeeded = false,
                Error = ex.Message,
                EngineId = EngineId,
                Structure = StructureResultBuilder.HeuristicLayout(ocrHint),
            };
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }
}

/// <summary>
/// Stateless helpers that turn a worker reply and an OCR hint into PageStructureResult.
/// </summary>
internal static class StructureResultBuilder
{
    public static StructureEngineResult FromWorker(WorkerWireResponse resp, OcrEngineResult ocrHint, string engineId)
    {
        var html = BuildHtmlFromTags(resp.TableHtmlTags, ocrHint);
        var markdown = HtmlTableToMarkdown(html);
        if (string.IsNullOrWhiteSpace(markdown) && !string.IsNullOrWhiteSpace(ocrHint?.Text))
        {
            markdown = ocrHint.Text.Trim();
        }

        var csv = HtmlTableToCsv(html);
        var w = resp.ImageWidth;
        var h = resp.ImageHeight;

        var structure = new PageStructureResult
        {
            Tables =
            {
                new TableStructureResult
                {
                    Html = html,
                    Markdown = markdown,
                    Csv = csv,
                },
            },
            LayoutBlocks =
            {
                new LayoutBlock
                {
                    Type = "table",
                    Bbox = w > 0 && h > 0 ? new[] { 0f, 0f, w, h } : Array.Empty<float>(),
                },
            },
        };
        // A page with fewer than 20 trimmed OCR characters and more than 200,000 pixels also gets
        // a page-wide figure block. For example, 600×400 = 240,000 with the text "Fig 1"
        // qualifies, but 400×400 = 160,000 does not.
        if ((ocrHint?.Text?.Trim().Length ?? 0) < 20 && (w * h) > 200_000)
        {
            // 无表格文本的大图页
            structure.LayoutBlocks.Add(new LayoutBlock
            {
                Type = "figure",
                Bbox = new[] { 0f, 0f, w, h },
            });
        }

        // Markdown falls back to the OCR text, so any page with non-blank OCR text counts as
        // Succeeded, even without table boxes or tags.
        var ok = resp.TableHasBoxes || (resp.TableHtmlTags is { Count: > 0 }) || !string.IsNullOrWhiteSpace(markdown);
        return new StructureEngineResult
        {
            Succeeded = ok,
            EngineId = engineId,
            Structure = structure,
            Error = ok ? null : resp.Error ?? "未检测到可用表格结构",
        };
    }

    /// <summary>Structure Worker 不可用时的保底：版面框 = 整页。</summary>
    public static PageStructureResult HeuristicLayout(OcrEngineResult ocrHint)
    {
        // No image size is known here, so the single block gets an empty Bbox. Fewer than 20
        // trimmed OCR characters labels the page a figure; anything more labels it text.
        var structure = new PageStructureResult();
        structure.LayoutBlocks.Add(new LayoutBlock
        {
            Type = (ocrHint?.Text?.Trim().Length ?? 0) < 20 ? "figure" : "text",
            Bbox = Array.Empty<float>(),
        });
        return structure;
    }

    /// <summary>
    /// Each tag that is exactly "&lt;td&gt;&lt;/td&gt;" or "&lt;td&gt;" is filled with the next
    /// non-blank OCR block text, in block order, not by position. For example, tags "&lt;tr&gt;",
    /// "&lt;td&gt;&lt;/td&gt;", "&lt;td&gt;&lt;/td&gt;", "&lt;/tr&gt;" with blocks "A" and
    /// "B&amp;C" give
    /// "&lt;table&gt;&lt;tr&gt;&lt;td&gt;A&lt;/td&gt;&lt;td&gt;B&amp;amp;C&lt;/td&gt;&lt;/tr&gt;&lt;/table&gt;".
    /// Extra cells stay empty and extra texts are dropped. Any other tag, including a cell with
    /// attributes, is copied verbatim and takes no text.
    /// </summary>
    private static string BuildHtmlFromTags(List<string>? tags, OcrEngineResult? ocrHint)
    {
        if (tags is { Count: > 0 })
        {
            var cellTexts = ocrHint?.Blocks?.Select(b => b.Text)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList() ?? new List<string>();
            var cursor = 0;
            var sb = new StringBuilder("<table>");
            foreach (var tag in tags)
            {
                if (string.Equals(tag, "<td></td>", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(tag, "<td>", StringComparison.OrdinalIgnoreCase))
                {
                    var inner = cursor < cellTexts.Count
                        ? System.Net.WebUtility.HtmlEncode(cellTexts[cursor++])
                        : "";
                    sb.Append("<td>").Append(inner).Append("</td>");
                }
                else
                {
                    sb.Append(tag);
                }
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        // With no tags, the whole untrimmed OCR text, HTML-encoded, becomes one cell. With no text
        // either, the result is empty.
        if (!string.IsNullOrWhiteSpace(ocrHint?.Text))
        {
            return $"<table><tr><td>{System.Net.WebUtility.HtmlEncode(ocrHint.Text)}</td></tr></table>";
        }

        return "";
    }

    /// <summary>
    /// Parses rows and cells with non-greedy regexes. Inner tags are stripped but entities such as
    /// &amp;amp; stay encoded, and pipes are escaped. The first row with cells is followed by a
    /// "---" separator row and so acts as the header. For example,
    /// "&lt;tr&gt;&lt;td&gt;a|b&lt;/td&gt;&lt;td&gt;c&lt;/td&gt;&lt;/tr&gt;" gives "| a\|b | c |"
    /// then "| --- | --- |". Rows without cells are skipped, and any regex exception yields an
    /// empty string.
    /// </summary>
    private static string HtmlTableToMarkdown(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        try
        {
            var rowMatches = Regex.Matches(
                html, @"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var rows = new List<string>();
            var headerWritten = false;
            foreach (Match row in rowMatches)
            {
                var cells = Regex.Matches(row.Groups[1].Value, @"<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                    .Select(c => Regex.Replace(c.Groups[1].Value, @"<.*?>", "").Trim().Replace("|", @"\|"))
                    .ToList();
                if (cells.Count == 0) continue;
                rows.Add("| " + string.Join(" | ", cells) + " |");
                if (!headerWritten)
                {
                    rows.Add("| " + string.Join(" | ", cells.Select(_ => "---")) + " |");
                    headerWritten = true;
                }
            }

            return string.Join("\n", rows);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Uses the same row and cell parsing as the Markdown converter, but every cell is quoted with
    /// inner quotes doubled, so say "hi" becomes "say ""hi""". A row without cells still adds an
    /// empty line.
    /// </summary>
    private static string HtmlTableToCsv(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        try
        {
            var rowMatches = Regex.Matches(
                html, @"<tr[^>]*>(.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var rows = new List<string>();
            foreach (Match row in rowMatches)
            {
                var cells = Regex.Matches(row.Groups[1].Value, @"<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                    .Select(c =>
                    {
                        var text = Regex.Replace(c.Groups[1].Value, @"<.*?>", "").Trim().Replace("\"", "\"\"");
                        return $"\"{text}\"";
                    });
                rows.Add(string.Join(",", cells));
            }

            return string.Join("\n", rows);
        }
        catch
        {
            return "";
        }
    }
}
