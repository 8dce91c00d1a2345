using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Sydario.Knowledge.Parsing;

/// <summary>Word .docx: the text of every paragraph of the body (table cells included), one per line.</summary>
public sealed class DocxTextExtractor : IDocumentTextExtractor
{
    public bool CanHandle(string extension) => string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase);

    public Task<ExtractionResult> ExtractAsync(string path, CancellationToken cancellationToken = default) =>
        ExtractAsync(path, null!, cancellationToken);

    public Task<ExtractionResult> ExtractAsync(string path, DocumentExtractLimits limits, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            try
            {
                using var doc = WordprocessingDocument.Open(path, false);
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body is null) return ExtractionResult.Fail("Word 文档没有正文");
                var sb = new StringBuilder();
                foreach (var p in body.Descendants<Paragraph>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = p.InnerText;
                    if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line);
                }
                return ExtractionResult.Ok(sb.ToString());
            }
            catch (Exception ex) when (ex is DocumentFormat.OpenXml.Packaging.OpenXmlPackageException or InvalidDataException or IOException)
            {
                return ExtractionResult.Fail($"Word 文档无法读取：{ex.Message}");
            }
        }, cancellationToken);
}
