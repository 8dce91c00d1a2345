namespace Sydario.ModelTraining.Engines;

/// <summary>
/// 进程内已探测到的硬件能力登记（目前只有 GPU 总显存）；由 ResourceCoordinator 探测后写入。
/// </summary>
public static class CapabilityRegistry
{
    private static double? _vramGbTotal;

    /// <summary>
    /// 当前登记内容的快照
    /// </summary>
    public static CapabilitySnapshot Snapshot() => new() { VramGbTotal = _vramGbTotal };

    internal static void RecordVramGb(double vramGb) => _vramGbTotal = vramGb;
}

/// <summary>
/// 能力快照；VramGbTotal 为 null 表示尚未探测到显存
/// </summary>
public sealed class CapabilitySnapshot
{
    public double? VramGbTotal { get; init; }

    public bool TryGetVramGb(out double vramGb)
    {
        vramGb = VramGbTotal ?? 0;
        return VramGbTotal.HasValue;
    }
}
