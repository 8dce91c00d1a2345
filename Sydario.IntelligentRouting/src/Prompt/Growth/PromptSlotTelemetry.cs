using System.Text.Json;
using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.IntelligentRouting.Prompt.Growth;

/// <summary>Use / success counts of one asset's serving version, plus the previous version's as baseline.</summary>
public sealed class PromptSlotStats
{
    public int Uses { get; set; }
    public int Successes { get; set; }
    public int BaselineUses { get; set; }
    public int BaselineSuccesses { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public double SuccessRate => Uses == 0 ? 0 : (double)Successes / Uses;

    /// <summary>Null when there is no earlier version to compare with.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? BaselineRate => BaselineUses == 0 ? null : (double)BaselineSuccesses / BaselineUses;
}

/// <summary>
/// 提示词槽位运行期遥测：按资产相对路径累计「用了几次、几次产出可用结果」（例如路由协议 → 决策可解析）。
/// 持久化到 &lt;包根&gt;/telemetry/prompt_slots.json，供晋升闸与自增长任务判断。
/// </summary>
public sealed class PromptSlotTelemetry
{
    /// <summary>Counts are written to disk after this many new records (and on <see cref="Flush"/>).</summary>
    private const int SaveEvery = 10;

    private readonly object _lock = new();
    private readonly string _file;
    private readonly Dictionary<string, PromptSlotStats> _stats;
    private int _unsaved;

    /// <param name="promptPackRoot">Pack root shared with the pack service; null uses the default root.</param>
    public PromptSlotTelemetry(string? promptPackRoot = null)
    {
        var root = string.IsNullOrWhiteSpace(promptPackRoot) ? PromptPackPaths.DefaultRoot() : promptPackRoot;
        _file = Path.Combine(root, "telemetry", "prompt_slots.json");
        _stats = Load(_file);
    }

    /// <summary>Records one use of the asset's serving text and whether it produced a usable result.</summary>
    public void RecordOutcome(string relativePath, bool success)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return;

        lock (_lock)
        {
            var s = GetOrAdd(relativePath);
            s.Uses++;
            if (success)
                s.Successes++;
            if (++_unsaved >= SaveEvery)
                SaveLocked();
        }
    }

    /// <summary>A copy of the asset's counts (zeros when never used).</summary>
    public PromptSlotStats GetStats(string relativePath)
    {
        lock (_lock)
        {
            var s = _stats.TryGetValue(Key(relativePath), out var found) ? found : new PromptSlotStats();
            return new PromptSlotStats
            {
                Uses = s.Uses,
                Successes = s.Successes,
                BaselineUses = s.BaselineUses,
                BaselineSuccesses = s.BaselineSuccesses
            };
        }
    }

    /// <summary>A new text serves: the current counts become the baseline and counting restarts.</summary>
    public void StartNewVersion(string relativePath)
    {
        lock (_lock)
        {
            var s = GetOrAdd(relativePath);
            s.BaselineUses = s.Uses;
            s.BaselineSuccesses = s.Successes;
            s.Uses = 0;
            s.Successes = 0;
            SaveLocked();
        }
    }

    /// <summary>After a rollback the older text serves again without a baseline.</summary>
    public void Reset(string relativePath)
    {
        lock (_lock)
        {
            _stats[Key(relativePath)] = new PromptSlotStats();
            SaveLocked();
        }
    }

    public void Flush()
    {
        lock (_lock)
            SaveLocked();
    }

    private PromptSlotStats GetOrAdd(string relativePath)
    {
        var key = Key(relativePath);
        if (!_stats.TryGetValue(key, out var s))
            _stats[key] = s = new PromptSlotStats();
        return s;
    }

    private static string Key(string relativePath) => relativePath.Replace('\\', '/').TrimStart('/');

    private void SaveLocked()
    {
        _unsaved = 0;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stats));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (IOException)
        {
            // Counts stay in memory and are written with the next save.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static Dictionary<string, PromptSlotStats> Load(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, PromptSlotStats>>(File.ReadAllText(file));
                if (loaded != null)
                    return new Dictionary<string, PromptSlotStats>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception)
        {
            // A damaged file restarts the counts.
        }

        return new Dictionary<string, PromptSlotStats>(StringComparer.OrdinalIgnoreCase);
    }
}
