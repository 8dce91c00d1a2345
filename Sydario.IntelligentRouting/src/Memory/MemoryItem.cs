/*
 * Holds one memory entry and builds it from a dynamically typed object, copying each member that
 * is present and parsing type and importance from their text. Conversion stops at the first member
 * that throws, and the entry keeps whatever was set before that point.
 */
using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Memory
{
    /// <summary>
    /// Classe que representa um item na memória
    /// </summary>
    public class MemoryItem
    {
        public string Id { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public MemoryType Type { get; set; }
        public MemoryImportance Importance { get; set; }
        public string[] Tags { get; set; } = Array.Empty<string>();
        public Dictionary<string, object> Metadata { get; set; } = new();
        public DateTime CreatedAt { get; set; }

        public static MemoryItem FromDynamic(dynamic obj)
        {
            var item = new MemoryItem();
            
            try 
            {
                // A null obj or a null Id gives an empty string here rather than null.
                item.Id = (obj?.Id?.ToString()) ?? string.Empty;
                item.Content = (obj?.Content?.ToString()) ?? string.Empty;
                
                var type = (obj?.Type?.ToString());
                // Text that matches no MemoryType name or number leaves Type at its default value.
                if (Enum.TryParse<MemoryType>(type, out MemoryType memoryType))
                    item.Type = memoryType;

                var importance = (obj?.Importance?.ToString());
                if (Enum.TryParse<MemoryImportance>(importance, out MemoryImportance memoryImportance))
                    item.Importance = memoryImportance;

                // The cast needs a real DateTime; a string here throws, so Tags are then skipped.
                if (obj?.CreatedAt != null)
                    item.CreatedAt = (DateTime)obj.CreatedAt;

                if (obj?.Tags != null)
                {
                    var tags = new List<string>();
                    // A null tag throws, so Tags stays an empty array.
                    foreach (var tag in obj.Tags)
                        tags.Add(tag.ToString());
                    item.Tags = tags.ToArray();
                }
            }
            catch 
            {
                // Em caso de erro na conversão, retorna o item com os valores obtidos até então
            }

            return item;
        }
    }
}
