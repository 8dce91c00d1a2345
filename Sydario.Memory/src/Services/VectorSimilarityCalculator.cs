/*
 * Static helpers compare two float vectors by cosine similarity and by Euclidean and Manhattan
 * distance. A length mismatch returns a sentinel instead of throwing: 0 for similarity and
 * float.MaxValue for the distances.
 */
namespace Sydario.Memory.Services;

/// <summary>
/// 向量相似度计算工具类
/// </summary>
public static class VectorSimilarityCalculator
{
    /// <summary>
    /// 计算余弦相似度
    /// </summary>
    public static float CalculateCosineSimilarity(float[] vector1, float[] vector2)
    {
        // Mismatched lengths report 0, the same value as unrelated vectors.
        if (vector1.Length != vector2.Length)
        {
            return 0;
        }

        float dotProduct = 0;
        float norm1 = 0;
        float norm2 = 0;

        for (int i = 0; i < vector1.Length; i++)
        {
            dotProduct += vector1[i] * vector2[i];
            norm1 += vector1[i] * vector1[i];
            norm2 += vector2[i] * vector2[i];
        }

        // A zero vector has no direction, and returning 0 here avoids dividing by zero.
        if (norm1 == 0 || norm2 == 0)
        {
            return 0;
        }

        // Example: [1,0] and [1,1] give 1 / (1·√2) ≈ 0.707.
        return dotProduct / (float)(Math.Sqrt(norm1) * Math.Sqrt(norm2));
    }

    /// <summary>
    /// 计算欧氏距离
    /// </summary>
    public static float CalculateEuclideanDistance(float[] vector1, float[] vector2)
    {
        if (vector1.Length != vector2.Length)
        {
            // float.MaxValue ranks mismatched vectors as far apart as possible.
            return float.MaxValue;
        }

        float sum = 0;
        for (int i = 0; i < vector1.Length; i++)
        {
            float diff = vector1[i] - vector2[i];
            sum += diff * diff;
        }

        // Example: [0,0] and [3,4] give √25 = 5.
        return (float)Math.Sqrt(sum);
    }

    /// <summary>
    /// 计算曼哈顿距离
    /// </summary>
    public static float CalculateManhattanDistance(float[] vector1, float[] vector2)
    {
        if (vector1.Length != vector2.Length)
        {
            return float.MaxValue;
        }

        float sum = 0;
        for (int i = 0; i < vector1.Length; i++)
        {
            sum += Math.Abs(vector1[i] - vector2[i]);
        }

        // For [0,0] and [3,4] this gives 3 + 4 = 7.
        return sum;
    }
}
