namespace Sydario.App.Services;

/// <summary>
/// 必需模型门控（与 <see cref="RequiredModels"/> 声明单一真源绑定）：独立于模型管理器，
/// 由「应用启动期」访问 <see cref="EvaluateAsync"/> 触发并主动补齐入口，
/// 也被应用服务编排（语义解析、AI 推理运行时）与持续自检复用同一份结果。
/// </summary>
public interface IRequiredModelsGate
{
    /// <summary>任一门控项变更（从不满足变满足、反之亦然）时触发，供界面重绘。</summary>
    event EventHandler? StatusChanged;

    /// <summary>按当前覆盖的 Ollama Host 重新核对全部必需模型（中心模型与发布包打包的 IP 名称模型均遵循此规则，例如意图/BGE-M3：含冷启动超时重试），结果即时同步、全程可取消。</summary>
    Task<RequiredModelsStatus> EvaluateAsync(CancellationToken cancellationToken = default);

    /// <summary>最近一次完整检测结果；尚未检测时为 <see langword="null"/>。</summary>
    RequiredModelsStatus? LastStatus { get; }
}
