using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using System.Text.Json;

namespace Sydario.Memory.Integration;

/// <summary>
/// 记忆嵌入生成服务接口
/// </summary>
public interface IMemoryEmbeddingGenerator
{
    /// <summary>
    /// 生成单个文本的嵌入向量
    /// </summary>
    /// <param name="text">文本内容</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>嵌入向量</returns>
    Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量生成嵌入向量
    /// </summary>
    /// <param name="texts">文本数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>嵌入向量数组</returns>
    Task<float[][]> GenerateEmbeddingsAsync(string[] texts, CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取嵌入向量的维度
    /// </summary>
    /// <returns>向量维度</returns>
    int GetEmbeddingDimension();

    /// <summary>
    /// 获取使用的模型名称
    /// </summary>
    /// <returns>模型名称</returns>
    string GetModelName();

    /// <summary>
    /// 检查服务是否可用
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否可用</returns>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
