namespace Sydario.Memory.Integration;

/// <summary>
/// 记忆嵌入向量生成器接口
/// </summary>
public interface IMemoryEmbeddingGenerator
{
    /// <summary>
    /// 生成文本的嵌入向量
    /// </summary>
    /// <param name="text">输入文本</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>嵌入向量</returns>
    Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量生成嵌入向量
    /// </summary>
    /// <param name="texts">输入文本列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>嵌入向量列表</returns>
    Task<float[][]> GenerateEmbeddingsAsync(string[] texts, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取嵌入向量维度
    /// </summary>
    /// <returns>向量维度</returns>
    int GetEmbeddingDimension();

    /// <summary>
    /// 获取模型名称
    /// </summary>
    /// <returns>模型名称</returns>
    string GetModelName();

    /// <summary>
    /// 检查生成器是否可用
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否可用</returns>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
