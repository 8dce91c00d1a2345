using Sydario.AssetDistribution.Models;

namespace Sydario.App.Services;

/// <summary>
/// 语义解析用嵌入模型（BGE-M3）的「包内运行时下载」边界：供启动自检 / 管理通道在语义链未就绪（<c>intent_embed</c> 不健康）时
/// 主动补齐，也供对话区「正在联网」进度阶段复用进度显示。按十三节：包内运行时只把模型下载入向上稳定的宿主数据目录
/// （Intent 模型登记库 + Ollama 专用目录），**不依赖** spawn-vm Epoch 的 `--ephemeral` 清理边界（后者只在编排器首次建
/// 发行机镜像 / 重建发行机容器时生效）；已经装好的实际字节在 `Libraryme/` 下跨版本保留，包自身发版更新我方决定，
/// 模型文件单独下载、不被「重建发行机」动作连带误删。
/// </summary>
public interface IIntentEmbeddingModelBootstrap
{
    /// <summary>
    /// Reports progress in the same form as the other acquire paths, so the chat area's "online"
    /// stage can reuse its display.
    /// </summary>
    Task<IntentEmbeddingEnsureResult> EnsureAsync(
        IProgress<AcquireProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
