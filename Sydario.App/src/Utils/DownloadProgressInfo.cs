/*
 * Immutable snapshot of one model download: percentage, byte counts, speed, optional remaining
 * time and the download state.
 */
using WslContainerd.Ollama;

namespace Sydario.App.Utils;

/// <summary>Progress of one model download as <see cref="DownloadProgressWindow"/> shows it.</summary>
public sealed class DownloadProgressInfo
{
    public int ProgressPercentage { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
    public long TotalBytes { get; init; }
    public long BytesDownloaded { get; init; }
    public long SpeedBytesPerSecond { get; init; }
    public TimeSpan? EstimatedTimeRemaining { get; init; }
    public DownloadState State { get; init; }
}
