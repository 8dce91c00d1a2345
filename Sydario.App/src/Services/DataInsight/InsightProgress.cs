/*
 * Init-only progress snapshot giving current and total batch plus phase and message text.
 */
namespace Sydario.App.Services.DataInsight;

public sealed class InsightProgress
{
    public int CurrentBatch { get; init; }

    public int TotalBatches { get; init; }

    public string Phase { get; init; } = "";

    public string Message { get; init; } = "";
}
