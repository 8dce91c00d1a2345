/*
 * Holds the outcome of one shell command run and renders it three ways: a length-bounded digest, a
 * flat data dictionary and a user-facing message. ToDataDictionary calls both renderers, and the
 * user message embeds its own 600-char digest, so one dictionary carries two digests of different
 * sizes. ShellCommandRunRecord is the stored form of a run; most of its fields are nullable so a
 * row can exist before the run finishes.
 */
using System;
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Shell;

/// <summary>
/// Shell 命令执行结果（供工作流节点/工具返回）
/// </summary>
public sealed class ShellCommandResult
{
    /// <summary>
    /// Starts as "failed" until set. BuildUserFacingMessage matches "rejected", "cancelled" and
    /// "timed_out" ignoring case; any other value falls through to the Success-based headline.
    /// </summary>
    public string Status { get; set; } = "failed";
    public Guid RunId { get; set; }
    public bool Success { get; set; }
    public int? ExitCode { get; set; }
    public string Command { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
    public ShellRiskLevel RiskLevel { get; set; }
    public bool StdoutTruncated { get; set; }
    public bool StderrTruncated { get; set; }
    public string? FullLogPath { get; set; }
    public int DurationMs { get; set; }
    public bool ConfirmedByUser { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SensitivePathWarning { get; set; }

    /// <summary>
    /// 生成超短摘要，用于工作流上下文。
    /// </summary>
    public string BuildDigestText(int maxChars = 800)
    {
        var parts = new List<string>();
        parts.Add($"exit_code={(ExitCode?.ToString() ?? "n/a")}");
        parts.Add($"status={Status}");

        if (!string.IsNullOrWhiteSpace(Stdout))
        {
            // Each stream gets at most half of maxChars. With the default 800, a 1000-char stdout
            // becomes its first 400 chars plus the truncation marker; an odd limit such as 801
            // still gives 400.
            var s = Stdout.Length > maxChars / 2 ? Stdout[..(maxChars / 2)] + "…(truncated)" : Stdout;
            parts.Add($"stdout:\n{s}");
        }

        if (!string.IsNullOrWhiteSpace(Stderr))
        {
            var e = Stderr.Length > maxChars / 2 ? Stderr[..(maxChars / 2)] + "…(truncated)" : Stderr;
            parts.Add($"stderr:\n{e}");
        }

        if (!string.IsNullOrWhiteSpace(ErrorMessage))
            parts.Add($"error={ErrorMessage}");

        if (!string.IsNullOrWhiteSpace(SensitivePathWarning))
            parts.Add($"cwd_warning={SensitivePathWarning}");

        var combined = string.Join("\n", parts);
        // Labels, markers and the error and warning lines can push the joined text past maxChars,
        // so it is cut once more and "…" is appended; the result can therefore be maxChars + 1
        // chars long.
        return combined.Length <= maxChars ? combined : combined[..maxChars] + "…";
    }

    public Dictionary<string, object> ToDataDictionary()
    {
        return new Dictionary<string, object>
        {
            ["run_id"] = RunId.ToString(),
            ["success"] = Success,
            ["exit_code"] = ExitCode ?? (object)"null",
            ["status"] = Status,
            ["risk_level"] = RiskLevel.ToString(),
            ["command"] = Command,
            ["cwd"] = WorkingDirectory,
            ["stdout"] = Stdout,
            ["stderr"] = Stderr,
            ["stdout_truncated"] = StdoutTruncated,
            ["stderr_truncated"] = StderrTruncated,
            ["duration_ms"] = DurationMs,
            ["confirmed_by_user"] = ConfirmedByUser,
            ["error_message"] = ErrorMessage ?? string.Empty,
            ["digest_text"] = BuildDigestText(),
            ["message"] = BuildUserFacingMessage()
        };
    }

    public string BuildUserFacingMessage()
    {
        if (string.Equals(Status, "rejected", StringComparison.OrdinalIgnoreCase))
            return ErrorMessage ?? "命令未获用户确认，已取消执行。";
        if (string.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            return ErrorMessage ?? "命令已取消。";
        if (string.Equals(Status, "timed_out", StringComparison.OrdinalIgnoreCase))
            return ErrorMessage ?? $"命令超时（已等待 {DurationMs}ms）。";

        // Shows "?" for a missing exit code, while the digest shows "n/a".
        var ec = ExitCode?.ToString() ?? "?";
        var head = Success
            ? $"命令执行完成（exit {ec}，{DurationMs}ms）"
            : $"命令执行失败（exit {ec}，{DurationMs}ms）";
        var digest = BuildDigestText(maxChars: 600);
        return head + "\n" + digest + "\n完整输出可在右侧快捷工具 → 指令历史中查看。";
    }
}

/// <summary>
/// Shell 命令执行记录（持久化对象）
/// </summary>
public sealed class ShellCommandRunRecord
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string? Args { get; set; }
    public string? Cwd { get; set; }
    public int? ExitCode { get; set; }
    /// <summary>
    /// Defaults to "running", unlike ShellCommandResult, which defaults to "failed".
    /// </summary>
    public string Status { get; set; } = "running";
    public string? RiskLevel { get; set; }
    public string? TriggerSource { get; set; }
    public string? Stdout { get; set; }
    public string? Stderr { get; set; }
    public bool StdoutTruncated { get; set; }
    public bool StderrTruncated { get; set; }
    public string? FullLogPath { get; set; }
    public int? DurationMs { get; set; }
    public bool ConfirmedByUser { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? MetadataJson { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, not when the run starts.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
