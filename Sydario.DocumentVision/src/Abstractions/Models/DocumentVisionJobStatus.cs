/*
 * Lists the states a vision job can report, each with an explicit numeric value.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public enum DocumentVisionJobStatus
{
    Queued = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4,
}
