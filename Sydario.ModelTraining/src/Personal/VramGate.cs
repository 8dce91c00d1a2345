/*
 * Decides whether personal training may start, based on total GPU memory from the capability
 * snapshot or the resource coordinator's detection. That figure is compared with
 * ModelTrainingPaths.PersonalMinVramGb.
 */
using System.Text.Json;
using Sydario.ModelTraining.Engines;

namespace Sydario.ModelTraining.Personal;

public sealed class VramGate : IVramGate
{
    private readonly ResourceCoordinator _resourceCoordinator;

    public VramGate(ResourceCoordinator resourceCoordinator)
    {
        _resourceCoordinator = resourceCoordinator;
    }

    public async Task<VramGateResult> CheckForPersonalTrainingAsync(CancellationToken cancellationToken = default)
    {
        var cap = CapabilityRegistry.Snapshot();
        var result = new VramGateResult();

        // The coordinator probe runs only when the snapshot has no figure, because ||
        // short-circuits.
        if (cap.TryGetVramGb(out var total) || await _resourceCoordinator.TryDetectGpuVramGbAsync())
        {
            // The snapshot value takes precedence over the coordinator's cached one. If both are
            // null, the lifted >= comparison is false, so Allowed stays false.
            result.TotalVramGb = cap.VramGbTotal ?? _resourceCoordinator.CachedVramGb;
            result.Allowed = result.TotalVramGb >= ModelTrainingPaths.PersonalMinVramGb;
            result.Message = result.Allowed
                ? $"显存 {result.TotalVramGb:F1} GB，允许 PERSONAL 建模。"
                : $"显存不足：当前 {result.TotalVramGb:F1} GB，需要 ≥ {ModelTrainingPaths.PersonalMinVramGb} GB，仅建议使用 TinyLlama-1.1B 或 MELTING 训练。";
            return result;
        }

        // With no figure from either source, training is allowed and TotalVramGb stays null.
        result.Allowed = true;
        result.Message = "未探测到 NVIDIA GPU，跳过显存闸门（系统资源闸门仍生效）。";
        return result;
    }
}
