/*
 * Reports whether analysis was supported, with optional summary and error text.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class VisionUnderstandResult
{
    public bool Supported { get; set; }

    public string? Summary { get; set; }

    public string? Error { get; set; }
}
