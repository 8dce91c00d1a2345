/*
 * Plain mutable row classes for the insight pipeline. One holds a per-user, per-source cursor, one
 * holds batch summaries grouped by RunId and BatchIndex, one holds final reports, and one holds a
 * set of integer counts. Strings default to empty or "{}" instead of null.
 */
using System;

namespace Sydario.PostgreSQL.Models
{
    public sealed class InsightCursorRow
    {
        public string UserId { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime CursorAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class InsightBatchSummaryRow
    {
        public Guid Id { get; set; }
        public Guid RunId { get; set; }
        public string UserId { get; set; } = "";
        /// <summary>
        /// Defaults to "messages", the same source name a cursor row would carry for message-based
        /// batches.
        /// </summary>
        public string Source { get; set; } = "messages";
        public int BatchIndex { get; set; }
        public DateTime RangeStart { get; set; }
        public DateTime RangeEnd { get; set; }
        /// <summary>
        /// Defaults to "{}", so an unfilled row still holds a valid empty JSON object rather than
        /// null.
        /// </summary>
        public string SummaryJson { get; set; } = "{}";
        public DateTime CreatedAt { get; set; }
    }

    public sealed class InsightReportRow
    {
        public Guid Id { get; set; }
        public Guid RunId { get; set; }
        public string UserId { get; set; } = "";
        public string FitTier { get; set; } = "";
        public string Headline { get; set; } = "";
        public string ReportJson { get; set; } = "{}";
        public DateTime CoverageStart { get; set; }
        public DateTime CoverageEnd { get; set; }
        /// <summary>
        /// Typed as a nullable string while Id is a Guid, so callers convert when linking one
        /// report to its predecessor.
        /// </summary>
        public string? PreviousReportId { get; set; }
        public int BatchCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// All counters are ints that start at zero, so an empty window yields a stats object of zeros
    /// rather than null.
    /// </summary>
    public sealed class InsightDomainStats
    {
        public int MessageCount { get; set; }
        public int UserMessageCount { get; set; }
        public int AssistantMessageCount { get; set; }
        public int FeedbackCount { get; set; }
        public int FeedbackCorrectCount { get; set; }
        public int KbDocumentCount { get; set; }
        public int ShellRunCount { get; set; }
        public int ShellSuccessCount { get; set; }
    }
}
