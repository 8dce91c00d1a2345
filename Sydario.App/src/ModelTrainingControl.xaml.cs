/*
 * Wraps a UserTrainedModel for list display, adds deployment fields, and forwards the model's
 * name, type, accuracy, active flag and usage count, so DeployStatusText can pick a label.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Sydario.App.Utils;
using Sydario.ModelTraining.API;
using Microsoft.Extensions.DependencyInjection;

namespace Sydario.App;

/// <summary>
/// 已训练模型视图项（包含部署状态）
/// </summary>
public sealed class UserModelViewItem
{
    /// <summary>
    /// Must be set at init: every forwarding property below dereferences it.
    /// </summary>
    public UserTrainedModel Model { get; init; } = null!;

    /// <summary>兼容旧逻辑：全量部署主干/路由。</summary>
    public bool IsDeployed { get; init; }

    /// <summary>个人能力模块：对应陪伴路由 LoRA 的 Artifact；主干模型时为 null。</summary>
    public Guid? PersonalArtifactId { get; init; }

    /// <summary>完整 Ollama 模型名（用于选用与高亮）。</summary>
    public string? OllamaModelName { get; init; }

    /// <summary>从 Artifact 摘要解析，如 nn_tiny_v1 / hybrid_v1。</summary>
    public string? EngineMode { get; init; }

    public bool IsPersonalLora => PersonalArtifactId.HasValue;

    public bool IsCurrentRouter { get; init; }

    // 转发属性
    public string ModelName => Model.ModelName;
    public ModelType ModelType => Model.ModelType;
    public float Accuracy => Model.Accuracy;
    public bool IsActive => Model.IsActive;
    public int UsageCount => Model.UsageCount;

    public string DeployStatusText
    {
        get
        {
            // A personal LoRA item ignores IsDeployed entirely. An item with an artifact id and
            // IsDeployed true still shows 未选用 unless IsCurrentRouter is set.
            if (IsPersonalLora)
            {
                return IsCurrentRouter ? "当前智能路由" : "未选用";
            }

            return IsDeployed ? "已部署" : "未部署";
        }
    }
}
