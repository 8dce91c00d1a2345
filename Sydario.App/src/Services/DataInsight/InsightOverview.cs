/*
 * An init-only snapshot; pending data counts as present only when the estimate is above zero.
 */
using Sydario.PostgreSQL.Models;

namespace Sydario.App.Services.DataInsight;

/// <summary>库内已分析游标 + 游标之后的流水预估 + 最新报告（走 PG 查询，无库内记忆语义）</summary>
public sealed class InsightOverview
{
    public InsightReportRow? LatestReport { get; init; }

    public int PendingMessageEstimate { get; init; }

    public int EstimatedBatches { get; init; }

    public DateTime? CursorAt { get; init; }

    /// <summary>
    /// A zero or negative estimate both give false.
    /// </summary>
    public bool HasPendingData => PendingMessageEstimate > 0;
}
