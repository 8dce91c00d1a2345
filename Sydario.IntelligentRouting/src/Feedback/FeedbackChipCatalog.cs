/*
 * Serves the complaint chips offered after a thumbs-down and counts how often each one is picked.
 * The chip list is read once in the constructor and not changed after that. The counts start from
 * the saved usage file and grow in RecordSelection, which rewrites that file after each call that
 * counted something. Both public methods take one lock, so ordering and counting never see a
 * half-updated dictionary. File errors are logged, not thrown: failed reads fall back to the
 * built-in chips or to empty counts.
 */
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Feedback;

/// <summary>
/// Chips come from chips.json (a JSON array of strings) in the folder, else the built-in list;
/// pick counts are kept in usage.json beside it. Without a folder the counts stay in the process.
/// </summary>
public sealed class FeedbackChipCatalog : IFeedbackChipCatalog
{
    public const string ChipsFileName = "chips.json";
    public const string UsageFileName = "usage.json";

    private static readonly string[] DefaultChips =
    {
        "反应慢", "答非所问", "内容不准确", "太啰嗦", "不够详细", "没理解我的意思"
    };

    private readonly IWslContainerdLogger _logger;
    private readonly string? _directory;
    private readonly object _gate = new();
    private readonly List<string> _chips;
    private readonly Dictionary<string, int> _usage;

    public FeedbackChipCatalog(IWslContainerdLogger logger, string? directory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A blank or whitespace directory is treated the same as none, so no file is ever read or
        // written.
        _directory = string.IsNullOrWhiteSpace(directory) ? null : directory;
        _chips = LoadChips();
        _usage = LoadUsage();
    }

    /// <summary>
    /// Counts saved for names not in the chip list are ignored here. Example: chips A, B, C with
    /// counts 0, 3, 3 and max 2 give B, C. A negative max gives an empty list.
    /// </summary>
    public IReadOnlyList<string> GetChips(int max = 8)
    {
        lock (_gate)
        {
            // Most picked first; equal counts keep the catalog order.
            return _chips
                .Select((chip, index) => (chip, index, count: _usage.TryGetValue(chip, out var c) ? c : 0))
                .OrderByDescending(x => x.count)
                .ThenBy(x => x.index)
                .Take(Math.Max(0, max))
                .Select(x => x.chip)
                .ToList();
        }
    }

    public void RecordSelection(IEnumerable<string> chipIds)
    {
        if (chipIds == null)
            return;

        lock (_gate)
        {
            var changed = false;
            // Blank ids are skipped, and ids are trimmed and deduplicated, so one call adds at
            // most one per chip: [" a", "a"] counts "a" once. Ids outside the chip list are still
            // counted.
            foreach (var id in chipIds.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.Ordinal))
            {
                _usage[id] = (_usage.TryGetValue(id, out var n) ? n : 0) + 1;
                changed = true;
            }

            // The file is written only when a count changed, and inside the lock, so two saves
            // from this instance never interleave.
            if (changed)
                SaveUsage();
        }
    }

    private List<string> LoadChips()
    {
        var path = _directory == null ? null : Path.Combine(_directory, ChipsFileName);
        if (path != null && File.Exists(path))
        {
            try
            {
                var chips = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path))?
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // An empty or all-blank list, or JSON null, falls through to the built-in chips,
                // just as a missing or unreadable file does.
                if (chips is { Count: > 0 })
                    return chips;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("读取反馈标签失败，使用内置标签: {Error}", ex.Message);
            }
        }

        return DefaultChips.ToList();
    }

    private Dictionary<string, int> LoadUsage()
    {
        var path = _directory == null ? null : Path.Combine(_directory, UsageFileName);
        if (path != null && File.Exists(path))
        {
            try
            {
                var usage = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path));
                // Copied into an ordinal dictionary so that lookups match the case-sensitive,
                // trimmed keys RecordSelection uses.
                if (usage != null)
                    return new Dictionary<string, int>(usage, StringComparer.Ordinal);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("读取反馈标签计数失败: {Error}", ex.Message);
            }
        }

        return new Dictionary<string, int>(StringComparer.Ordinal);
    }

    private void SaveUsage()
    {
        if (_directory == null)
            return;

        try
        {
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, UsageFileName);
            // Writing a temporary file and then moving it over usage.json means a failed write
            // leaves the previous file in place, not a partial one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_usage));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("保存反馈标签计数失败: {Error}", ex.Message);
        }
    }
}
