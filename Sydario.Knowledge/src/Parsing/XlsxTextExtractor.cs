using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Sydario.Knowledge.Parsing;

/// <summary>
/// Excel .xlsx/.xlsm: each sheet as "## name" then one tab-separated line per non-empty row, within
/// <see cref="DocumentExtractLimits"/> (defaults: 20 sheets, 5000 rows, 50 columns).
/// </summary>
public sealed class XlsxTextExtractor : IDocumentTextExtractor
{
    public const int DefaultSheetLimit = 20;
    public const int DefaultMaxRows = 5000;
    public const int DefaultMaxColumns = 50;

    public bool CanHandle(string extension) =>
        KnowledgeDocumentFileTypes.Spreadsheet.Contains(extension, StringComparer.OrdinalIgnoreCase);

    public Task<ExtractionResult> ExtractAsync(string path, CancellationToken cancellationToken = default) =>
        ExtractAsync(path, null!, cancellationToken);

    public Task<ExtractionResult> ExtractAsync(string path, DocumentExtractLimits limits, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var sheetLimit = Limit(limits?.SheetLimit, DefaultSheetLimit);
            var maxRows = Limit(limits?.MaxRows, DefaultMaxRows);
            var maxColumns = Limit(limits?.MaxColumns, DefaultMaxColumns);
            try
            {
                using var doc = SpreadsheetDocument.Open(path, false);
                var wb = doc.WorkbookPart;
                var sheets = wb?.Workbook?.Sheets?.Elements<Sheet>().ToList();
                if (wb is null || sheets is null) return ExtractionResult.Fail("Excel 文件没有工作表");
                var shared = wb.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToList();
                var sb = new StringBuilder();
                var warnings = new List<string>();
                if (sheets.Count > sheetLimit) warnings.Add($"工作表超过 {sheetLimit} 个，仅读取前 {sheetLimit} 个");
                foreach (var sheet in sheets.Take(sheetLimit))
                {
                    if (sheet.Id?.Value is not { } id || wb.GetPartById(id) is not WorksheetPart part) continue;
                    sb.AppendLine($"## {sheet.Name?.Value}");
                    var rows = 0;
                    foreach (var row in part.Worksheet.Descendants<Row>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (rows == maxRows) { warnings.Add($"工作表「{sheet.Name?.Value}」超过 {maxRows} 行，其余行未读取"); break; }
                        var cells = row.Elements<Cell>().Take(maxColumns).Select(c => CellText(c, shared)).ToList();
                        if (cells.All(string.IsNullOrWhiteSpace)) continue;
                        sb.AppendLine(string.Join('\t', cells).TrimEnd());
                        rows++;
                    }
                }
                return ExtractionResult.Ok(sb.ToString(), warnings);
            }
            catch (Exception ex) when (ex is OpenXmlPackageException or InvalidDataException or IOException)
            {
                return ExtractionResult.Fail($"Excel 文件无法读取：{ex.Message}");
            }
        }, cancellationToken);

    private static int Limit(int? value, int fallback) => value is > 0 ? value.Value : fallback;

    private static string CellText(Cell cell, IReadOnlyList<string>? shared)
    {
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.InnerText ?? "";
        var raw = cell.CellValue?.Text ?? "";
        if (cell.DataType?.Value == CellValues.SharedString)
            return shared is not null && int.TryParse(raw, out var i) && i >= 0 && i < shared.Count ? shared[i] : "";
        if (cell.DataType?.Value == CellValues.Boolean) return raw == "1" ? "TRUE" : "FALSE";
        return raw;
    }
}
