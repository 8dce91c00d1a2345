/*
 * Classifies how a host-port check or repair ended. The values are numbered explicitly from 0 to
 * 6.
 */
namespace Sydario.App.Services.HostConnectivity;

/// <summary>宿主端口连通性检测 / 修复的结果分类。</summary>
public enum HostConnectivityOutcome
{
    Healthy = 0,
    Repaired = 1,
    ElevationCancelled = 2,
    ElevationFailed = 3,
    HelperMissing = 4,
    ServiceUnhealthy = 5,
    Failed = 6,
}
