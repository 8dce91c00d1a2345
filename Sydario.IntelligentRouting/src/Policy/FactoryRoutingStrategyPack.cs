using Sydario.IntelligentRouting.SystemClock;

namespace Sydario.IntelligentRouting.Policy;

/// <summary>
/// 出厂路由策略包：L0 规则的默认种子（RoutingStrategyRepository 写入数据库，用户覆盖在其上合并）。
/// Each call returns a new pack, so callers may edit what they get.
/// </summary>
public static class FactoryRoutingStrategyPack
{
    public const string PackId = "factory-default";

    public const int PackVersion = 1;

    /// <summary>
    /// Broad shell wording; the engine still requires ShellCommandIntent to extract a command
    /// before the rule fires.
    /// </summary>
    private const string ShellCommandPatternSource =
        @"执行|运行|跑一下|命令|指令|终端|命令行|`|\brun\b|\bexecute\b|\bexec\b|\bcmd\b|\bshell\b";

    public static RoutingStrategyPack CreateDefault() => new()
    {
        Id = PackId,
        Version = PackVersion,
        PersonaTone = "helpful_concise",
        PreferenceJson = "{}",
        Rules = new List<PolicyRule>
        {
            // Current date/time is read from the system clock, never answered from memory.
            new()
            {
                Id = "l0-system-datetime",
                IntentId = "system_datetime",
                MatchKind = "regex",
                Pattern = SystemClockIntent.CurrentDateTimePatternSource,
                NextAction = "call_tool",
                ToolName = "system_datetime",
                Priority = 100
            },
            // Relative dates ("what day is tomorrow") are computed by date_resolve.
            new()
            {
                Id = "l0-relative-date",
                IntentId = "relative_date",
                MatchKind = "regex",
                Pattern = RelativeDateIntent.RelativeDatePatternSource,
                NextAction = "call_tool",
                ToolName = "date_resolve",
                Priority = 90
            },
            // An explicit command goes to the shell tool, which applies risk grading and consent.
            new()
            {
                Id = "l0-shell-command",
                IntentId = "shell_command",
                MatchKind = "regex",
                Pattern = ShellCommandPatternSource,
                NextAction = "call_tool",
                ToolName = "shell_command",
                Priority = 80
            }
        }
    };
}
