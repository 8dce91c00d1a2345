/*
 * Structure output. On failure, Structure still holds a heuristic layout and Error gives the
 * reason.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public sealed class StructureEngineResult
{
    public bool Succeeded { get; set; }

    public string? Error { get; set; }

    public PageStructureResult Structure { get; set; } = new();

    public string EngineId { get; set; } = "";
}
