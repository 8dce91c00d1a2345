/*
 * Reports whether the current process holds the built-in Administrators role on Windows. On any
 * other OS, or if the identity query throws, it answers false, so callers take the non-elevated
 * path.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace WslContainerd.Net.Elevation;

/// <summary>
/// Windows 提权辅助（仅用于 elevation helper 进程或必要时的自检）。
/// </summary>
internal static class WindowsElevation
{
    /// <summary>
    /// 当前进程是否已在管理员权限下运行。
    /// </summary>
    public static bool IsProcessElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return IsProcessElevatedWindows();
    }

    /// <summary>
    /// Kept separate so the Windows-only identity APIs sit behind the OperatingSystem check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsProcessElevatedWindows()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
