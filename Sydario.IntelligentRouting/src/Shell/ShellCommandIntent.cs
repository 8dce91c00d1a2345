namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// Finds a concrete command in a user's message: 「执行 `dir`」「运行命令：ipconfig /all」「帮我执行 echo hi」
/// 「run `ls -la`」. A mention of commands without one (「帮我执行个命令」) gives none.
/// </summary>
public static class ShellCommandIntent
{
    private const string Verb = @"(?:执行|运行|跑一下|跑|run|execute|exec)";

    private static readonly Regex Backticked = new(
        @"```(?:\w+\n)?(?<cmd>[^`]+?)```|`(?<cmd>[^`\n]+)`",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VerbSignal = new(
        Verb + @"|命令|指令|cmd|shell|终端|命令行",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex Labelled = new(
        @"(?:" + Verb + @"|输入)?(?:一下)?(?:这条|这个|以下|下面的)?(?:命令|指令|command|cmd)\s*[:：]\s*(?<cmd>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private static readonly Regex Imperative = new(
        @"^(?:请|帮我|麻烦|你)?(?:帮我)?" + Verb + @"(?:一下)?\s*[「“""']?(?<cmd>[A-Za-z][^「」“”""\n]*?)[」”""']?\s*[。.!！]?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> NotACommand = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "this", "that", "it", "some", "command", "commands", "cmd", "shell", "script"
    };

    /// <summary>True when the text holds a runnable command; <paramref name="command"/> is then non-blank.</summary>
    public static bool TryExtractCommand(string? text, out string? command)
    {
        command = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var t = text.Trim();

        var bt = Backticked.Match(t);
        if (bt.Success && VerbSignal.IsMatch(Backticked.Replace(t, " ")))
            return Accept(bt.Groups["cmd"].Value, out command);

        var lb = Labelled.Match(t);
        if (lb.Success)
            return Accept(lb.Groups["cmd"].Value, out command);

        var im = Imperative.Match(t);
        if (im.Success)
        {
            var cmd = im.Groups["cmd"].Value.Trim();
            var first = cmd.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // Only a command line written in ASCII counts; "run a command" names none.
            if (!NotACommand.Contains(first) && cmd.All(c => c < 0x80))
                return Accept(cmd, out command);
        }

        return false;
    }

    private static bool Accept(string raw, out string? command)
    {
        var c = raw.Trim().Trim('「', '」', '“', '”', '"', '\'', '`').Trim();
        command = c.Length == 0 ? null : c;
        return command != null;
    }
}
