namespace Sydario.ModelTraining.Personal;

/// <summary>
/// 样本消费记录存储接口
/// </summary>
public interface ISampleConsumptionStore
{
    /// <summary>
    /// 获取用户已消费的样本键
    /// </summary>
    Task<HashSet<string>> GetConsumedSampleKeysAsync(string userId, CancellationToken ct = default);

    /// <summary>
    /// 标记样本为已消费
    /// </summary>
    Task MarkConsumedAsync(string userId, IEnumerable<string> sampleKeys, Guid artifactId, Guid jobId, string productName, CancellationToken ct = default);
}
