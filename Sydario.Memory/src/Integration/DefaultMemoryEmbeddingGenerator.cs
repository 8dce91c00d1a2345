/*
 * Builds fixed-length 1536-element float vectors from text without calling any model. Each vector
 * comes from four counts over the text (characters, whitespace-separated words, letters or digits,
 * punctuation) and is then scaled to unit length. GenerateEmbeddingAsync handles one text, and
 * GenerateEmbeddingsAsync reuses it for batches; both log failures and rethrow them. The reported
 * dimension and model name are constants, and the availability check returns true unless its delay
 * is cancelled.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Integration
{
    /// <summary>
    /// 默认的记忆嵌入向量生成器实现
    /// </summary>
    public class DefaultMemoryEmbeddingGenerator : IMemoryEmbeddingGenerator
    {
        private readonly IWslContainerdLogger _logger;

        /// <summary>
        /// Every returned vector has this length, including the zero vector for empty input, and
        /// GetEmbeddingDimension reports the same constant so callers can size storage from it.
        /// </summary>
        private const int DefaultEmbeddingDimension = 1536; // OpenAI兼容的嵌入向量维度
        private const string DefaultModelName = "default-embedding-model";

        public DefaultMemoryEmbeddingGenerator(IWslContainerdLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 生成文本嵌入向量
        /// </summary>
        public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogDebug("开始生成文本嵌入向量，文本长度: {0}", text?.Length ?? 0);

                if (string.IsNullOrEmpty(text))
                {
                    _logger.LogWarning("输入文本为空，返回零向量");
                    // Null or empty text yields an all-zero vector, not a normalised one, so its
                    // magnitude is 0 rather than 1.
                    return new float[DefaultEmbeddingDimension];
                }

                // 模拟嵌入生成过程
                var embedding = await GenerateSimpleEmbeddingAsync(text);

                _logger.LogInformation("文本嵌入向量生成完成，维度: {0}", embedding.Length);
                return embedding;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "文本嵌入向量生成失败");
                throw;
            }
        }

        /// <summary>
        /// 批量生成嵌入向量
        /// </summary>
        public async Task<float[][]> GenerateEmbeddingsAsync(string[] texts, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogDebug("开始批量生成嵌入向量，文本数量: {0}", texts?.Length ?? 0);

                if (texts == null || texts.Length == 0)
                {
                    return Array.Empty<float[]>();
                }

                // Each result is written by its index, so output order matches texts even though
                // the per-text calls run concurrently. A null entry in texts becomes a zero
                // vector. If any call throws, awaiting Task.WhenAll rethrows and no partial array
                // is returned.
                var embeddings = new float[texts.Length][];

                // 并行生成嵌入向量
                var tasks = texts.Select(async (text, index) =>
                {
                    embeddings[index] = await GenerateEmbeddingAsync(text, cancellationToken);
                });

                await Task.WhenAll(tasks);

                _logger.LogInformation("批量嵌入向量生成完成，数量: {0}", embeddings.Length);
                return embeddings;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "批量嵌入向量生成失败");
                throw;
            }
        }

        /// <summary>
        /// 获取嵌入向量维度
        /// </summary>
        public int GetEmbeddingDimension()
        {
            return DefaultEmbeddingDimension;
        }

        /// <summary>
        /// 获取模型名称
        /// </summary>
        public string GetModelName()
        {
            return DefaultModelName;
        }

        /// <summary>
        /// 检查嵌入生成服务是否可用
        /// </summary>
        public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        {
            // A cancelled token makes Task.Delay throw, and the catch turns that into a logged
            // false instead of an exception.
            try
            {
                // 模拟服务可用性检查
                await Task.Delay(1, cancellationToken);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "嵌入生成服务不可用");
                return false;
            }
        }

        /// <summary>
        /// 生成简单的嵌入向量（用于演示目的）
        /// </summary>
        private async Task<float[]> GenerateSimpleEmbeddingAsync(string text)
        {
            await Task.Delay(1); // 模拟异步操作

            // 简单的文本特征提取
            var features = new float[DefaultEmbeddingDimension];

            // 基于文本内容的特征（简化版本）
            var textLength = text.Length;
            // Words are counted only where spaces, tabs or line breaks separate them, so unspaced
            // Chinese text counts as a single word.
            var wordCount = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
            var alphaNumCount = text.Count(char.IsLetterOrDigit);
            var punctuationCount = text.Count(char.IsPunctuation);

            // 生成基于文本特征的伪随机向量
            for (int i = 0; i < DefaultEmbeddingDimension; i++)
            {
                // 使用文本特征作为种子生成伪随机值
                var seed = textLength + wordCount + alphaNumCount + punctuationCount + i;
                // The seed depends only on the sum of the four counts plus i, so texts with equal
                // sums get identical vectors. For example, "ab" and "ba" both sum to 2 + 1 + 2 + 0
                // = 5. Each element is the first draw of a fresh Random.
                var random = new Random(seed);
                // NextDouble lies in [0, 1), so each element starts in [-1, 1) before
                // normalisation.
                features[i] = (float)(random.NextDouble() * 2 - 1); // [-1, 1]范围
            }

            // 归一化向量（模拟真实嵌入向量的特性）
            NormalizeVector(features);

            return features;
        }

        /// <summary>
        /// 向量归一化
        /// </summary>
        private void NormalizeVector(float[] vector)
        {
            // Magnitude is the Euclidean length, so [3, 4] has magnitude 5 and becomes [0.6, 0.8].
            // An all-zero vector is left as it is, so nothing is divided by zero.
            var magnitude = Math.Sqrt(vector.Sum(x => x * x));
            if (magnitude > 0)
            {
                for (int i = 0; i < vector.Length; i++)
                {
                    vector[i] = (float)(vector[i] / magnitude);
                }
            }
        }
    }
}
