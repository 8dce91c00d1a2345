/*
 * Progress snapshot for a data-root migration: phase, current file, and processed versus total
 * file counts.
 */
namespace Sydario.App.Services;

/// <summary>迁移进度。</summary>
public sealed class DataRootMigrationProgress
{
    public string Phase { get; init; } = "";
    public string? CurrentFile { get; init; }
    public int ProcessedFiles { get; init; }
    public int TotalFiles { get; init; }
}
