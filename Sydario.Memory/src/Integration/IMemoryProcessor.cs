using Sydario.Memory.Core;
using Sydario.Memory.Models;
using Sydario.Memory.Storage;
using System.Text.Json;

namespace Sydario.Memory.Integration;

/// <summary>
/// 记忆处理器接口
/// </summary>
public interface IMemoryProcessor
{
    /// <summary>
    /// 压缩记忆内容
    /// </summary>
    /// <param name="content">原始内容</param>
    /// <param name="options">压缩选项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>压缩后的内容</returns>
    Task<string> CompressContentAsync(string content, CompressionOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// 生成记忆摘要
    /// </summary>
    /// <param name="content">原始内容</param>
    /// <param name="options">摘要选项</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>记忆摘要</returns>
    Task<string> GenerateSummaryAsync(string content, SummaryOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// 提取关键信息
    /// </summary>
    /// <param name="content">原始内容</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>关键信息</returns>
    Task<KeyInformation[]> ExtractKeyInformationAsync(string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// 检测记忆冲突
    /// </summary>
    /// <param name="memories">记忆数组</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>冲突检测结果</returns>
    Task<MemoryConflict[]> DetectConflictsAsync(MemoryItem[] memories, CancellationToken cancellationToken = default);
}
