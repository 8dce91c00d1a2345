/*
 * Mutable report shape with settable members and a parameterless constructor. Every string starts
 * empty and every list starts empty rather than null, so a partly filled payload still reads
 * safely. Each dimension carries a name, trend and note.
 */
namespace Sydario.App.Services.DataInsight;

public sealed class InsightReportPayload
{
    public string Headline { get; set; } = "";

    public string FitTier { get; set; } = "";

    public string FitReason { get; set; } = "";

    public string DeltaVsLast { get; set; } = "";

    public List<InsightDimension> Dimensions { get; set; } = new();

    public string UserSection { get; set; } = "";

    public string AssistantSection { get; set; } = "";

    public string ChatSection { get; set; } = "";

    public string KnowledgeSection { get; set; } = "";

    public string ShellSection { get; set; } = "";

    public List<string> Suggestions { get; set; } = new();
}

public sealed class InsightDimension
{
    public string Name { get; set; } = "";

    /// <summary>
    /// The trend defaults to "flat" when no other value is assigned.
    /// </summary>
    public string Trend { get; set; } = "flat";

    public string Note { get; set; } = "";
}
