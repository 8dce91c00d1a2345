/*
 * Merges a user's similar memories into fewer, shorter ones. CompressUserMemoriesAsync loads all
 * memories the manager returns for the user. GroupSimilarMemoriesAsync then clusters them greedily
 * by cosine similarity of embeddings, using stored ones or ones freshly generated from content.
 * CompressMemoryGroupAsync turns each group of two or more into one new memory whose content the
 * memory processor shortens. Only after every group is built are the merged memories stored and
 * then the originals deleted, and the counts, characters saved and resulting ratio are returned.
 * Errors in the main flow are logged and rethrown, while a failed similarity check falls back to a
 * fixed score.
 */
using Sydario.Memory.Core;
using Sydario.Memory.Integration;
using Sydario.Memory.Models;
using WslContainerd.Logging.Abstractions;

namespace Sydario.Memory.Services;

/// <summary>
/// 记忆压缩服务
/// </summary>
public class MemoryCompressionService
{
    private readonly IMemoryManager _memoryManager;
    private readonly IMemoryProcessor _memoryProcessor;
    private readonly IMemoryEmbeddingGenerator _embeddingGenerator;
    private readonly IWslContainerdLogger _logger;

    public MemoryCompressionService(
        IMemoryManager memoryManager,
        IMemoryProcessor memoryProcessor,
        IMemoryEmbeddingGenerator embeddingGenerator,
        IWslContainerdLogger logger)
    {
        _memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
        _memoryProcessor = memoryProcessor ?? throw new ArgumentNullException(nameof(memoryProcessor));
        _embeddingGenerator = embeddingGenerator ?? throw new ArgumentNullException(nameof(embeddingGenerator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// 压缩用户记忆
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <param name="compressionRatio">压缩比例</param>
    /// <param name="similarityThreshold">相似度阈值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>压缩结果</returns>
    public async Task<MemoryCompressionResult> CompressUserMemoriesAsync(
        string userId, 
        float compressionRatio = 0.5f, 
        float similarityThreshold = 0.8f,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("开始压缩用户记忆: 用户={UserId}, 压缩比例={Ratio}, 相似度阈值={Threshold}", 
                userId, compressionRatio, similarityThreshold);

            // 获取用户的所有记忆
            var query = new MemoryQuery { UserId = userId };
            // Only UserId is set on the query, so which memories come back, and how many, is
            // decided by the memory manager.
            var memories = await _memoryManager.RetrieveMemoriesAsync(query, cancellationToken);

            // An empty set returns an all-zero result early, which also avoids dividing by
            // memories.Length further down.
            if (memories.Length == 0)
            {
                return new MemoryCompressionResult
                {
                    UserId = userId,
                    OriginalCount = 0,
                    CompressedCount = 0,
                    SpaceSaved = 0,
                    CompressionRatio = 0,
                    ProcessedAt = DateTime.UtcNow
                };
            }

            // 按相似度分组
            var memoryGroups = await GroupSimilarMemoriesAsync(memories, similarityThreshold, cancellationToken);

            // 压缩每个组
            var compressedMemories = new List<MemoryItem>();
            var mergedMemories = new List<MemoryItem>();
            var originalIdsToDelete = new List<string>();
            // This is measured in characters of Content, not bytes, and it goes negative if
            // compressed content is longer than the contents it replaces.
            var totalSpaceSaved = 0;

            foreach (var group in memoryGroups)
            {
                // Every group starts with its seed and is never empty, so this branch is exactly
                // the single-member case.
                if (group.Count <= 1)
                {
                    // 单个记忆，不压缩
                    compressedMemories.AddRange(group.Select(m => m.Memory));
                    continue;
                }

                // 合并和压缩组内记忆
                var compressedMemory = await CompressMemoryGroupAsync(group, compressionRatio, cancellationToken);
                compressedMemories.Add(compressedMemory);
                mergedMemories.Add(compressedMemory);

                // 计算节省的空间
                var originalSize = group.Sum(m => m.Memory.Content.Length);
                // Example: a group whose contents are 120, 80 and 100 characters long, compressed
                // to 150 characters, adds 150 to the total.
                var compressedSize = compressedMemory.Content.Length;
                totalSpaceSaved += originalSize - compressedSize;

                // 删除原始记忆
                foreach (var memory in group)
                {
                    // Originals are deleted only after all merged memories are stored, so a failed
                    // compression or store leaves the groups untouched.
                    originalIdsToDelete.Add(memory.Memory.Id);
                }
            }

            // 保存压缩后的记忆
            // A single memory is already stored, so only the merged memories are new.
            foreach (var compressedMemory in mergedMemories)
            {
                // If a store throws here, nothing has been deleted yet, though merged memories
                // stored earlier in this loop remain.
                await _memoryManager.StoreMemoryAsync(compressedMemory, cancellationToken);
            }

            foreach (var originalId in originalIdsToDelete)
            {
                // Deletion runs only after every store has succeeded; a failure partway through
                // leaves the merged memories alongside the originals not yet deleted.
                await _memoryManager.DeleteMemoryAsync(originalId, cancellationToken);
            }

            var result = new MemoryCompressionResult
            {
                UserId = userId,
                OriginalCount = memories.Length,
                CompressedCount = compressedMemories.Count,
                SpaceSaved = totalSpaceSaved,
                CompressionRatio = (float)compressedMemories.Count / memories.Length,
                ProcessedAt = DateTime.UtcNow
            };

            _logger.LogInformation("记忆压缩完成: 用户={UserId}, 原始数量={Original}, 压缩后数量={Compressed}, 节省空间={SpaceSaved}", 
                userId, result.OriginalCount, result.CompressedCount, result.SpaceSaved);

            return result;
        }
        catch (Exception ex)
        {
            // Only the message is logged before rethrowing, and stores or deletes already done are
            // not undone.
            _logger.LogError("记忆压缩失败: 用户={0}, 错误: {1}", userId, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// 按相似度分组记忆
    /// </summary>
    /// <param name="memories">记忆数组</param>
    /// <param name="similarityThreshold">相似度阈值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>分组后的记忆</returns>
    private async Task<List<List<MemoryResult>>> GroupSimilarMemoriesAsync(
        MemoryResult[] memories, 
        float similarityThreshold,
        CancellationToken cancellationToken)
    {
        // This is a greedy single pass. Each unprocessed memory seeds a group and pulls in every
        // still-unprocessed memory whose similarity to the seed, not to other members, reaches the
        // threshold. Grouping therefore depends on input order, and n memories need up to n(n-1)/2
        // similarity checks.
        var groups = new List<List<MemoryResult>>();
        // Tracking is by memory Id, so a second result with an already-seen Id is skipped and
        // joins no group.
        var processed = new HashSet<string>();

        foreach (var memory in memories)
        {
            if (processed.Contains(memory.Memory.Id))
                continue;

            var group = new List<MemoryResult> { memory };
            processed.Add(memory.Memory.Id);

            // 查找相似的记忆
            foreach (var otherMemory in memories)
            {
                // This also skips the seed itself, which was marked processed just above.
                if (processed.Contains(otherMemory.Memory.Id))
                    continue;

                var similarity = await CalculateSimilarityAsync(memory.Memory, otherMemory.Memory, cancellationToken);
                // The test is >=, so a score exactly equal to the threshold joins the group.
                if (similarity >= similarityThreshold)
                {
                    group.Add(otherMemory);
                    processed.Add(otherMemory.Memory.Id);
                }
            }

            groups.Add(group);
        }

        return groups;
    }

    /// <summary>
    /// 计算记忆相似度
    /// </summary>
    /// <param name="memory1">记忆1</param>
    /// <param name="memory2">记忆2</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>相似度分数</returns>
    private async Task<float> CalculateSimilarityAsync(MemoryItem memory1, MemoryItem memory2, CancellationToken cancellationToken)
    {
        try
        {
            // 如果两个记忆都有嵌入向量，计算余弦相似度
            if (memory1.Embedding != null && memory2.Embedding != null)
            {
                // Stored embeddings are used only when both memories have one; otherwise both are
                // regenerated from content, even the side that already had an embedding.
                return CalculateCosineSimilarity(memory1.Embedding, memory2.Embedding);
            }

            // 如果没有嵌入向量，生成嵌入向量并计算相似度
            var embedding1 = await _embeddingGenerator.GenerateEmbeddingAsync(memory1.Content, cancellationToken);
            var embedding2 = await _embeddingGenerator.GenerateEmbeddingAsync(memory2.Content, cancellationToken);

            return CalculateCosineSimilarity(embedding1, embedding2);
        }
        catch (Exception ex)
        {
            // With the default threshold of 0.8 this fallback never groups a pair, but a threshold
            // at or below 0.5 would merge any pair whose comparison failed.
            _logger.LogWarning("计算记忆相似度失败，使用默认值: {0}", ex.Message);
            return 0.5f; // 默认中等相似度
        }
    }

    /// <summary>
    /// 计算余弦相似度
    /// </summary>
    /// <param name="vector1">向量1</param>
    /// <param name="vector2">向量2</param>
    /// <returns>余弦相似度</returns>
    private float CalculateCosineSimilarity(float[] vector1, float[] vector2)
    {
        // Vectors of different lengths score 0 instead of throwing.
        if (vector1.Length != vector2.Length)
            return 0;

        float dotProduct = 0;
        float norm1 = 0;
        float norm2 = 0;

        for (int i = 0; i < vector1.Length; i++)
        {
            dotProduct += vector1[i] * vector2[i];
            norm1 += vector1[i] * vector1[i];
            norm2 += vector2[i] * vector2[i];
        }

        // A zero vector has no direction, so it scores 0, which also avoids dividing by zero.
        if (norm1 == 0 || norm2 == 0)
            return 0;

        // Example: [1,0] and [1,1] give 1 / (1 × √2) ≈ 0.707, below the default 0.8 threshold;
        // scores range from -1 to 1.
        return dotProduct / (float)(Math.Sqrt(norm1) * Math.Sqrt(norm2));
    }

    /// <summary>
    /// 压缩记忆组
    /// </summary>
    /// <param name="memoryGroup">记忆组</param>
    /// <param name="compressionRatio">压缩比例</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>压缩后的记忆</returns>
    private async Task<MemoryItem> CompressMemoryGroupAsync(
        List<MemoryResult> memoryGroup, 
        float compressionRatio,
        CancellationToken cancellationToken)
    {
        // 选择最重要的记忆作为基础
        var baseMemory = memoryGroup.OrderByDescending(m => m.Memory.Importance).First().Memory;

        // 合并内容
        var combinedContent = string.Join("\n", memoryGroup.Select(m => m.Memory.Content));

        // 压缩合并后的内容
        var compressionOptions = new CompressionOptions 
        { 
            TargetRatio = compressionRatio,
            PreserveKeyInformation = true
        };
        // The base memory is the most important member, and on a tie the first in group order,
        // since OrderByDescending is stable. Member contents were joined with newlines in group
        // order before this call. How closely the result meets TargetRatio depends on the
        // processor.
        var compressedContent = await _memoryProcessor.CompressContentAsync(combinedContent, compressionOptions, cancellationToken);

        // 创建压缩后的记忆
        var compressedMemory = new MemoryItem
        {
            UserId = baseMemory.UserId,
            SessionId = baseMemory.SessionId,
            Type = baseMemory.Type,
            Importance = baseMemory.Importance,
            Content = compressedContent,
            Tags = memoryGroup.SelectMany(m => m.Memory.Tags).Distinct().ToArray(),
            Metadata = new Dictionary<string, object>
            {
                ["compressed_from"] = memoryGroup.Select(m => m.Memory.Id).ToArray(),
                ["compression_ratio"] = compressionRatio,
                ["original_count"] = memoryGroup.Count,
                ["compressed_at"] = DateTime.UtcNow
            },
            CreatedAt = baseMemory.CreatedAt,
            LastAccessedAt = DateTime.UtcNow,
            AccessCount = memoryGroup.Sum(m => m.Memory.AccessCount)
        };

        // The merged memory takes the base memory's user, session, type, importance and creation
        // time, the union of all members' tags and their summed access counts, and records the
        // source Ids under compressed_from; no Id is set here.
        return compressedMemory;
    }
}

/// <summary>
/// 记忆压缩结果
/// </summary>
public class MemoryCompressionResult
{
    /// <summary>
    /// 用户ID
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// 原始记忆数量
    /// </summary>
    public int OriginalCount { get; set; }

    /// <summary>
    /// 压缩后记忆数量
    /// </summary>
    public int CompressedCount { get; set; }

    /// <summary>
    /// 节省的空间
    /// </summary>
    public int SpaceSaved { get; set; }

    /// <summary>
    /// 压缩比例
    /// </summary>
    public float CompressionRatio { get; set; }

    /// <summary>
    /// 处理时间
    /// </summary>
    public DateTime ProcessedAt { get; set; }
}
