/*
 * Sorts a chosen data-root directory into three cases: empty or missing, holding recognizable
 * Sydario runtime data, or holding something else; it also reports which markers were found. Probe
 * normalizes the path and checks three markers: a non-empty ext4.vhdx under either WSL2 runtime
 * folder, postgres/PG_VERSION, or a non-empty milvus folder. Only when none of these is present
 * does it look for any other entries. HasExclusiveRuntimeVolumes reuses Probe's flags, while
 * IsPathUnderRoot only compares normalized path strings without checking the disk.
 */
using System;
using System.IO;
using System.Linq;

namespace Sydario.App.Configuration;

/// <summary>
/// 探测用户选择的数据根是否可安全使用（空目录可新建；已有 Sydario 数据则校验；其它非空目录拒绝）。
/// </summary>
public static class SydarioDataRootProbe
{
    /// <summary>探测结果种类。</summary>
    public enum Kind
    {
        /// <summary>空或不存在，可初始化。</summary>
        Empty,

        /// <summary>已存在 Sydario 数据（wsl2 vhdx、postgres 或 milvus 目录有效）。</summary>
        ValidExisting,

        /// <summary>非空但无法识别为 Sydario 数据 — 禁止初始化。</summary>
        Unknown
    }

    /// <summary>探测结果。</summary>
    public sealed record Result(Kind Kind, string Summary, bool HasVhdx, bool HasPostgres, bool HasMilvus);

    /// <summary>探测指定目录。</summary>
    public static Result Probe(string? root)
    {
        // Blank and unparsable paths both report Empty with all flags false, so a caller must read
        // Summary to tell them apart from a directory that really is empty.
        if (string.IsNullOrWhiteSpace(root))
        {
            return new Result(Kind.Empty, "路径为空", false, false, false);
        }

        string full;
        try
        {
            full = Path.GetFullPath(root.Trim());
        }
        catch
        {
            return new Result(Kind.Empty, "路径无效", false, false, false);
        }

        // A missing directory counts as Empty, and nothing is created here.
        if (!Directory.Exists(full))
        {
            return new Result(Kind.Empty, "目录不存在（将新建）", false, false, false);
        }

        bool hasVhdx = HasVhdx(full);
        bool hasPg = File.Exists(Path.Combine(full, "postgres", "PG_VERSION"));
        bool hasMilvus = HasNonEmptyDir(Path.Combine(full, "milvus"));

        // One marker is enough. For example, if only PG_VERSION exists, the result is
        // ValidExisting with a summary listing just PostgreSQL, even when unrelated files sit
        // beside it.
        if (hasVhdx || hasPg || hasMilvus)
        {
            var parts = new[] { hasVhdx ? "WSL vhdx" : null, hasPg ? "PostgreSQL" : null, hasMilvus ? "Milvus" : null }
                .Where(s => s != null);
            return new Result(Kind.ValidExisting, "已有 Sydario 数据：" + string.Join("、", parts), hasVhdx, hasPg, hasMilvus);
        }

        try
        {
            var hasAnyEntry = Directory.EnumerateFileSystemEntries(full).Any();
            if (hasAnyEntry)
            {
                return new Result(Kind.Unknown, "目录非空且无法识别为 Sydario 数据根", false, false, false);
            }
        }
        catch
        {
            // A directory that cannot be listed is reported as Unknown rather than treated as
            // empty.
            return new Result(Kind.Unknown, "无法读取目录", false, false, false);
        }

        return new Result(Kind.Empty, "空目录", false, false, false);
    }

    /// <summary>判断目标根是否已含运行时数据卷（vhdx、PostgreSQL 或 Milvus 目录）。</summary>
    public static bool HasExclusiveRuntimeVolumes(string? root)
    {
        var probe = Probe(root);
        return probe.HasVhdx || probe.HasPostgres || probe.HasMilvus;
    }

    /// <summary>检测路径是否与根目录相同或位于其之下。</summary>
    public static bool IsPathUnderRoot(string? child, string? root)
    {
        if (string.IsNullOrWhiteSpace(child) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            // Trailing separators are removed so that C:\data\ and C:\data compare equal. Adding a
            // separator before StartsWith keeps C:\data2 from counting as under C:\data, and the
            // comparison ignores case.
            var childFull = Path.GetFullPath(child).TrimEnd('\\', '/');
            var rootFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            return string.Equals(childFull, rootFull, StringComparison.OrdinalIgnoreCase)
                || childFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasVhdx(string root)
    {
        foreach (var rel in new[]
        {
            Path.Combine("runtime", "wsl2", "Sydario-Container-Runtime", "ext4.vhdx"),
            Path.Combine("runtime", "wsl2-dev", "Sydario-Container-Runtime", "ext4.vhdx"),
        })
        {
            var path = Path.Combine(root, rel);
            try
            {
                // A zero-length vhdx does not count. Errors while checking a candidate are
                // swallowed and the next candidate is tried.
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
                // ignore
            }
        }

        return false;
    }

    private static bool HasNonEmptyDir(string path)
    {
        try
        {
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            return false;
        }
    }
}
