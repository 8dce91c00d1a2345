/*
 * Holds the user-facing labels for each startup self-check item in one place. Because these are
 * const, the compiler copies each string into the code that uses it, so changing one requires
 * rebuilding that code.
 */
namespace Sydario.App.Utils;

/// <summary>启动自检各服务项的显示名称。</summary>
public static class StartupServiceDisplayNames
{
    public const string SelfCheck = "程序启动自检";
    public const string IntentEmbed = "对话理解模型";
    public const string Runtime = "程序基础组件运行时";
    public const string GpuStack = "显卡设备及工具组件";
    public const string Network = "网络连接";
    public const string Memory = "记忆系统组件";
    public const string Semantic = "语义解析组件";
    public const string AiInference = "AI推理组件";
    public const string HostPorts = "本机端口连通";
    public const string DocumentVision = "文档识别引擎";
}
