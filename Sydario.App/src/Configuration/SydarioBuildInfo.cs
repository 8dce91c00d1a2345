namespace Sydario.App.Configuration;

/// <summary>
/// 运行时判定当前发布通道（内部 / 生产），与 csproj 中的 PublishChannel 一致。
/// </summary>
public static class SydarioBuildInfo
{
#if SYDARIO_PRODUCTION
    /// <summary>
    /// 是否为可切换调试开关的内部发布包。
    /// </summary>
    public const bool IsInternalBuild = false;

    /// <summary>
    /// 通道名称，供日志与排障对照。
    /// </summary>
    public const string Channel = "Production";
#else
    /// <summary>
    /// 是否为可切换调试开关的内部发布包。
    /// </summary>
    public const bool IsInternalBuild = true;

    /// <summary>
    /// 通道名称，供日志与排障对照。
    /// </summary>
    public const string Channel = "Internal";
#endif

    /// <summary>
    /// 便于命令行参数或工具链判断的别名（与 <see cref="IsInternalBuild"/> 相反）。
    /// </summary>
    public static bool IsProductionBuild => !IsInternalBuild;
}
