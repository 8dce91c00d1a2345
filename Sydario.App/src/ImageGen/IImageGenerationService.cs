using Sydario.AssetDistribution.Models;

namespace Sydario.App.ImageGen;

/// <summary>
/// 写实图工具包管理（显式获取/移除包，含显存/版权门禁）与文生图 / 编辑作业（后台队列 + 取消）。
/// 后端由容器内 ComfyUI（官方 CUDA 镜像，WSL 侧 7998）承载（原生流程图见
/// <c>runtime-assets/packs/edge-ai-toolkit/src/programs/imagegen/imagegen-graph.md</c>——本服务已替换掉
/// 旧内联 stable-diffusion.cpp 路线）。
/// </summary>
public interface IImageGenerationService
{
    /// <summary>
    /// Check readiness before SubmitAsync so missing packs or models can be reported up front.
    /// </summary>
    Task<ImageGenReadiness> GetReadinessAsync(CancellationToken cancellationToken = default);

    /// <summary>Ollama 本机 <c>GET /api/tags</c> 名称键（去重，#events 去 <c>ollama:</c> 前缀），供写实图窗口合并到对话区「多模态与图像生成」下拉。</summary>
    IReadOnlyList<(string Value, string DisplayText)> ListInstalledGenModels();

    /// <summary>⊂ <see cref="ListInstalledGenModels"/>，仅 capabilities 含 <c>vision</c> 者，供编辑窗口下拉；文生图窗口沿用上者。</summary>
    IReadOnlyList<(string Value, string DisplayText)> ListInstalledEditModels();

    /// <summary>
    /// Jobs are queued in the background. The returned job is tracked by its Guid for GetJob and
    /// TryCancel.
    /// </summary>
    Task<ImageGenJob> SubmitAsync(ImageGenSubmitRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    ImageGenJob? GetJob(Guid id);

    /// <summary>
    /// Returns false when the job cannot be cancelled, for example when the id is unknown.
    /// </summary>
    bool TryCancel(Guid id);

    /// <summary>
    /// 写实图包按需获取边界：先确认语义链已就绪（SD1.5 → <c>sydario-imagegen</c>；Qwen-Image-Edit →
    /// <c>sydario-imageedit</c>），再调引擎把目录包（含 CLIP/UNet 等共享依赖）落盘
    /// （<c>runtime-assets/packs/&lt;catalogId&gt;.yaml</c>）；不支持的 catalogId 抛；语义链未就绪/磁盘/取消分别抛
    /// <see cref="ImageGenPrerequisiteException"/> / <see cref="PackDiskInsufficientException"/>。SD1.5（≈4.3GB）与
    /// Qwen-Image-Edit（≈32.4GB）的 <see cref="AcquireProgress.StepPercent"/> 均按总字节数线性解读。
    /// </summary>
    Task EnsurePackageAsync(string catalogId, IProgress<AcquireProgress>? progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// 移除写实图包（包隔离）：<see cref="PackCatalog.RemovePackageAsync"/> 若本次操作后包集中<strong>所有功能包</strong>
    /// 均无再被引用的即把 <paramref name="catalogId"/> 自身 manifest 文件移除、顺带清其按清单登记的成功产物记录
    /// （不动 <c>getting-started</c> 或其它包可能共享的产物，由包隔离保证），并维护磁盘与 Postgres 两份包集合记录；
    /// 否则（仍被其它功能包所需，如 <c>text2image</c> 由多个 imagegen 入口共享）保留 manifest 与产物，维护包集合记录。
    /// 不支持的 catalogId 不改动本机；磁盘/Postgres 失败时抛出。写实图续用但包缺失时先重新运行打包文件中的
    /// <c>setup/05-install-imagegen.ps1</c> 恢复 manifest，再用本方法。
    /// </summary>
    Task RemovePackageAsync(string catalogId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Text-to-image and edit requests use separate model lists: any installed model for the first,
/// vision-capable models only for the second.
/// </summary>
public enum ImageGenJobKind
{
    TextToImage,
    Edit,
}

/// <summary>
/// Succeeded, Failed and Cancelled are end states. Queued and Running jobs are still in progress.
/// </summary>
public enum ImageGenJobStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled,
}
