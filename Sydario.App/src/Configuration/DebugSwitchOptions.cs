using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydario.App.Configuration;

/// <summary>
/// 开发者调试总开关配置选项。
/// <para>
/// 不绑定 appsettings.json；非生产通道下可由用户从设置界面修改。
/// 生产发布包（见 <see cref="SydarioBuildInfo.Channel"/>）通过 <see cref="NormalizeForBuildChannel"/> 强制关闭。
/// </para>
/// </summary>
public sealed class DebugSwitchOptions
{
    /// <summary>
    /// 配置在 appsettings.json 中的节名（已弃用，仅保留常量用于文档说明）。
    /// </summary>
    public const string SectionName = "DebugSwitch";

    /// <summary>
    /// 是否开启开发者模式调试（控制台 Trace、主界面细粒度列表、诊断面板等）。
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 当前运行时是否允许从界面切换调试开关（生产构建恒为 false）。
    /// </summary>
    public bool IsMutable => !SydarioBuildInfo.IsProductionBuild;

    /// <summary>
    /// 在生产构建下强制关闭调试开关；非生产构建不做修改。
    /// </summary>
    public void NormalizeForBuildChannel()
    {
        // In a production build this forces the switch off; IsMutable is then false, so nothing
        // can turn it back on.
        if (SydarioBuildInfo.IsProductionBuild)
        {
            Enabled = false;
        }
    }
}
