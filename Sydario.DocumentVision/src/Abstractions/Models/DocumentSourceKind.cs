/*
 * Classifies a source document as PDF or image; explicit numbers pin each member's stored value.
 */
namespace Sydario.DocumentVision.Abstractions.Models;

public enum DocumentSourceKind
{
    Pdf = 0,
    Image = 1,
}
