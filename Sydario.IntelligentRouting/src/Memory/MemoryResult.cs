/*
 * Converts a loosely typed search hit into a typed memory result, copying its identifier, scores,
 * match reason and any nested memory item.
 */
namespace Sydario.IntelligentRouting.Memory;

/// <summary>
/// Resultado da busca de memórias com informações de contexto
/// </summary>
public class MemoryResult
{
    public string MemoryId { get; set; } = string.Empty;
    public float RelevanceScore { get; set; }
    public float CompositeScore { get; set; }
    public string MatchReason { get; set; } = string.Empty;
    public MemoryItem? Memory { get; set; }
    
    public static MemoryResult FromDynamic(dynamic obj)
    {
        var result = new MemoryResult();
        // If any conversion throws, copying stops at that field, earlier fields keep their values,
        // the rest stay at defaults, and the partly filled result is still returned.
        try 
        {
            result.MemoryId = obj.MemoryId?.ToString() ?? string.Empty;
            // A null score becomes 0 before the cast to float.
            result.RelevanceScore = (float)(obj.RelevanceScore ?? 0.0);
            result.CompositeScore = (float)(obj.CompositeScore ?? 0.0);
            result.MatchReason = obj.MatchReason?.ToString() ?? string.Empty;
            if (obj.Memory != null)
            {
                result.Memory = MemoryItem.FromDynamic(obj.Memory);
            }
        }
        catch
        {
            // Ignorar erros de conversão
        }
        return result;
    }
}
