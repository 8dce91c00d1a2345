/*
 * Rates a shell command as Safe, Medium or High risk and builds the warning text shown for it.
 * Classify splits the command with SplitParts, rates each part with ClassifyPart and keeps the
 * highest level. It then raises a Medium result to High when GetSensitivePathWarning flags the
 * working directory. BuildRiskWarning uses that same directory check, so both methods judge the
 * directory the same way.
 */
namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// Rule-based classing: the command is split at &amp;&amp;, ||, &amp;, | and ; and the riskiest part
/// counts. Read-only commands are Safe, destructive ones High, everything else Medium.
/// </summary>
public sealed class ShellRiskClassifier : IShellRiskClassifier
{
    /// <summary>
    /// Matched against one part after wrapper prefixes are stripped. Each alternative is anchored
    /// with ^, so only the part's leading command counts: "rd /s /q build" or "rm -rf dist" match,
    /// while "echo rm -rf" does not.
    /// </summary>
    private static readonly Regex HighPattern = new(
        @"^(?:rd|rmdir)\b.*\s/s\b" +
        @"|^(?:del|erase)\b.*\s/s\b" +
        @"|^(?:del|erase)\b.*(?:\*|\s[a-z]:\\?\s*$)" +
        @"|^rm\b.*\s-(?:[a-z]*r[a-z]*|-recursive)\b" +
        @"|^rm\b.*\s/(?:\s|$)" +
        @"|^format(?:\.com)?\s+[a-z]:" +
        @"|^(?:diskpart|mkfs(?:\.\w+)?|fdisk|bcdedit|vssadmin\s+delete|wbadmin\s+delete|cipher\s+/w)\b" +
        @"|^dd\b.*\bof=" +
        @"|^(?:shutdown|restart-computer|stop-computer|reboot|halt|poweroff)\b" +
        @"|^reg\s+delete\b" +
        @"|^(?:takeown|icacls)\b.*\s/(?:r|grant|reset)\b" +
        @"|^remove-item\b.*-recurse" +
        @"|^(?:sc|sc\.exe)\s+delete\b" +
        @"|^net\s+user\b.*\s/(?:delete|add)\b" +
        @"|^chmod\s+-r\s+777\s+/" +
        @"|^:\(\)\s*\{",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Looked up by the first word's file name without extension, so "ipconfig.exe" or a full path
    /// to it counts as ipconfig, whatever arguments follow.
    /// </summary>
    private static readonly HashSet<string> SafeCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "echo", "dir", "ls", "type", "cat", "cd", "pwd", "where", "which", "whoami", "hostname", "ver",
        "vol", "ipconfig", "systeminfo", "tasklist", "tree", "findstr", "find", "more", "head", "tail",
        "wc", "sort", "ping", "nslookup", "getmac", "chcp", "rem", "date", "time", "uname", "ps", "df",
        "du", "free", "uptime", "env", "printenv", "grep", "nproc", "id", "true"
    };

    /// <summary>
    /// Commands that are safe only with certain arguments, such as "git status" or "node
    /// --version"; "set X=1" is caught as Medium before this pattern is checked.
    /// </summary>
    private static readonly Regex SafeWithArgsPattern = new(
        @"^(?:git\s+(?:status|log|diff|show|branch|remote\s+-v)|(?:python|python3|node|dotnet|java|git|npm|pip)\s+(?:--version|-v|-V)|set|path)(?:\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Compared lower-case against a directory with its trailing slashes removed. A match needs the
    /// whole name or the name plus a separator, so "c:\windowsold" is not flagged.
    /// </summary>
    private static readonly string[] SensitiveWindowsRoots =
    {
        @"c:\windows", @"c:\program files", @"c:\program files (x86)", @"c:\programdata"
    };

    private static readonly string[] SensitiveUnixRoots =
    {
        "/bin", "/boot", "/dev", "/etc", "/lib", "/proc", "/sbin", "/sys", "/usr"
    };

    public ShellRiskLevel Classify(string command, string cwd)
    {
        // Blank input runs nothing, so it is Safe.
        if (string.IsNullOrWhiteSpace(command))
            return ShellRiskLevel.Safe;

        var risk = ShellRiskLevel.Safe;
        // Levels compare by value, Safe 0 < Medium 1 < High 2. For example, "dir > out.txt && echo
        // hi" gives Medium for the redirection and Safe for echo, so the result is Medium.
        foreach (var part in SplitParts(command))
        {
            var r = ClassifyPart(part);
            if (r > risk)
                risk = r;
        }

        // A command that changes anything inside a system folder counts as high risk.
        if (risk == ShellRiskLevel.Medium && GetSensitivePathWarning(cwd) != null)
            risk = ShellRiskLevel.High;

        return risk;
    }

    public string BuildRiskWarning(ShellRiskLevel risk, string command, string cwd)
    {
        var text = risk switch
        {
            ShellRiskLevel.High => "该命令可能删除数据或破坏系统（删除目录树、格式化磁盘、改动系统设置等），执行后可能无法恢复。",
            ShellRiskLevel.Medium => "该命令可能修改文件、进程或系统设置。",
            _ => "只读命令，风险低。"
        };

        // Appended at every level, including Safe, when the directory is a root or lies under a
        // system folder.
        var pathWarning = GetSensitivePathWarning(cwd);
        return pathWarning == null ? text : text + "\n" + pathWarning;
    }

    public string? GetSensitivePathWarning(string cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd))
            return null;

        // Trailing separators are removed, so "C:\" becomes "C:" and "/" becomes empty; the next
        // check catches both as roots.
        var path = cwd.Trim().TrimEnd('\\', '/');
        var lower = path.ToLowerInvariant();

        // A drive root (C:) or the file system root.
        if (Regex.IsMatch(lower, @"^[a-z]:$") || path.Length == 0)
            return $"工作目录「{cwd}」是磁盘根目录，请谨慎操作。";

        foreach (var root in SensitiveWindowsRoots.Concat(SensitiveUnixRoots))
        {
            if (lower == root || lower.StartsWith(root + (root.StartsWith('/') ? "/" : "\\"), StringComparison.Ordinal))
                return $"工作目录「{cwd}」位于系统目录，请谨慎操作。";
        }

        return null;
    }

    private static ShellRiskLevel ClassifyPart(string part)
    {
        var text = part.Trim();
        if (text.Length == 0)
            return ShellRiskLevel.Safe;

        // Leading @ (echo off) and "cmd /c" wrappers do not change what runs.
        text = Regex.Replace(text, @"^(?:@|cmd(?:\.exe)?\s+/[ck]\s+|sudo\s+)+", string.Empty, RegexOptions.IgnoreCase).Trim();
        if (HighPattern.IsMatch(text))
            return ShellRiskLevel.High;

        // Writing a file through redirection is a change; >nul and 2>&1 are not.
        var withoutHarmless = Regex.Replace(text, @"\d?>\s*(?:nul|/dev/null)\b|\d?>&\d", string.Empty, RegexOptions.IgnoreCase);
        if (withoutHarmless.Contains('>'))
            return ShellRiskLevel.Medium;

        var first = text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0];
        first = Path.GetFileNameWithoutExtension(first.Trim('"'));
        // An assignment changes the environment, so it must be caught before SafeWithArgsPattern
        // accepts "set".
        if (string.Equals(first, "set", StringComparison.OrdinalIgnoreCase) && text.Contains('='))
            return ShellRiskLevel.Medium;
        if (SafeCommands.Contains(first) || SafeWithArgsPattern.IsMatch(text))
            return ShellRiskLevel.Safe;

        return ShellRiskLevel.Medium;
    }

    private static IEnumerable<string> SplitParts(string command)
    {
        // Quoted text is kept whole so an operator inside quotes does not split the command.
        var parts = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            // The state flips on each double quote, so an unbalanced quote keeps everything after
            // it in one part.
            if (c == '"')
                inQuotes = !inQuotes;
            // Each operator character ends a part on its own, so "&&" or "||" leaves an empty part
            // between its two characters, which ClassifyPart rates Safe.
            if (!inQuotes && (c == '&' || c == '|' || c == ';' || c == '\n'))
            {
                // 2>&1 stays inside its part.
                if (c == '&' && i > 0 && command[i - 1] == '>')
                {
                    sb.Append(c);
                    continue;
                }
                parts.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        parts.Add(sb.ToString());
        return parts;
    }
}
