/*
 * Maps text to a fixed unit-length vector by hashing its trimmed, lower-cased UTF-8 form with
 * SHA-256 and spreading the 32 hash bytes across the dimensions.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sydario.ModelTraining.Services;

/// <summary>
/// 轻量文本嵌入（SHA256 分桶，单位范数）
/// </summary>
public static class TextHashEmbedding
{
    public const int DefaultDimensions = 64;

    public static float[] Compute(string text, int dimensions = DefaultDimensions)
    {
        // Dimensions are clamped to the range 8–512, and blank text returns a zero vector of that
        // length.
        dimensions = Math.Clamp(dimensions, 8, 512);
        var vector = new float[dimensions];
        if (string.IsNullOrWhiteSpace(text))
        {
            return vector;
        }

        var normalized = text.Trim().ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));

        for (var i = 0; i < dimensions; i++)
        {
            // Bytes repeat cyclically past the 32nd dimension, so with 64 dimensions each byte
            // appears twice before the vector is scaled to unit length.
            vector[i] = hash[i % hash.Length] / 255f;
        }

        var norm = Math.Sqrt(vector.Sum(v => v * v));
        if (norm > 0)
        {
            for (var i = 0; i < vector.Length; i++)
            {
                vector[i] = (float)(vector[i] / norm);
            }
        }

        return vector;
    }
}
