/*
 * Keeps memory ids with their vectors in one process-wide bag and answers nearest-neighbour
 * queries by brute force. Add stores entries, and SearchTopK scores every stored vector against
 * the query by Euclidean distance, then returns the k closest, smallest distance first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Sydario.Memory.Tools
{
    /// <summary>
    /// 简易内存向量索引（用于快速验证与本地开发）
    /// 生产环境建议替换为 Qdrant/Milvus 集成
    /// </summary>
    internal static class InMemoryVectorIndex
    {
        /// <summary>
        /// Shared by all threads for the process lifetime; a repeated id is stored again rather
        /// than replaced.
        /// </summary>
        private static readonly ConcurrentBag<(string id, float[] vector)> Items = new();

        public static void Add(string memoryId, float[] vector)
        {
            if (string.IsNullOrEmpty(memoryId) || vector == null || vector.Length == 0) return;
            Items.Add((memoryId, vector));
        }

        public static (string memoryId, float distance)[] SearchTopK(float[] query, int k)
        {
            if (query == null || query.Length == 0) return Array.Empty<(string, float)>();
            if (Items.IsEmpty) return Array.Empty<(string, float)>();

            var scores = new List<(string id, float score)>();
            foreach (var (id, vector) in Items)
            {
                var dist = EuclideanDistance(query, vector);
                scores.Add((id, dist));
            }

            return scores.OrderBy(t => t.score).Take(k).ToArray();
        }

        private static float EuclideanDistance(float[] a, float[] b)
        {
            // Only the shared prefix is compared: with a = [1,2,3] and b = [1,5], the distance is
            // sqrt(0 + 9) = 3.
            var len = Math.Min(a.Length, b.Length);
            double sum = 0;
            for (int i = 0; i < len; i++)
            {
                double d = a[i] - b[i];
                sum += d * d;
            }
            return (float)Math.Sqrt(sum);
        }
    }
}
