using Sydario.IntelligentRouting.Prompt.Pack;

namespace Sydario.IntelligentRouting.Capability;

/// <summary>
/// 门决策回路记录：每次守卫/闸门改写或放行一个决策时追加一行 JSON，
/// 落在 &lt;提示词包根&gt;/telemetry/gate_decisions.jsonl，供成长任务统计哪些闸门在替模型兜底。
/// Records nothing until <see cref="Configure"/> enables it; recording never throws.
/// </summary>
public static class GateGrowthRecorder
{
    public const string FileName = "gate_decisions.jsonl";

    /// <summary>Past this size the file is moved to "&lt;name&gt;.1" (one older file is kept).</summary>
    private const long MaxFileBytes = 1024 * 1024;

    /// <summary>A user-input preview is cut to this many chars.</summary>
    private const int MaxInputPreview = 120;

    private static readonly object Lock = new();
    private static string? _file;
    private static bool _enabled;

    public static bool IsEnabled
    {
        get { lock (Lock) return _enabled && _file != null; }
    }

    /// <summary>Full path of the record file, or null before <see cref="Configure"/>.</summary>
    public static string? FilePath
    {
        get { lock (Lock) return _file; }
    }

    /// <param name="promptPackRoot">Pack root shared with the pack service; blank uses the default root.</param>
    /// <param name="enabled">False stops recording (the path is still kept).</param>
    public static void Configure(string? promptPackRoot, bool enabled = true)
    {
        var root = string.IsNullOrWhiteSpace(promptPackRoot) ? PromptPackPaths.DefaultRoot() : promptPackRoot;
        lock (Lock)
        {
            _file = Path.Combine(root, "telemetry", FileName);
            _enabled = enabled;
        }
    }

    /// <summary>
    /// Appends one gate decision. Returns false when recording is off or the file cannot be
    /// written.
    /// </summary>
    /// <param name="domain">Fact domain or capability class, e.g. "RelativeCalendar".</param>
    /// <param name="gate">Gate stage, e.g. "fact_align" or "redundant_skip".</param>
    /// <param name="outcome">What the gate did, e.g. "single_lock_align".</param>
    /// <param name="tool">Tool whose facts the gate relied on, if any.</param>
    /// <param name="userInput">Optional user text; only a short preview is kept.</param>
    /// <param name="detail">Optional free note.</param>
    public static bool TryRecord(
        string domain,
        string gate,
        string outcome,
        string? tool = null,
        string? userInput = null,
        string? detail = null)
    {
        lock (Lock)
        {
            if (!_enabled || _file == null)
                return false;

            try
            {
                var line = JsonSerializer.Serialize(new GateDecisionRecord
                {
                    TimestampUtc = DateTime.UtcNow,
                    Domain = domain ?? string.Empty,
                    Gate = gate ?? string.Empty,
                    Outcome = outcome ?? string.Empty,
                    Tool = tool,
                    InputPreview = Preview(userInput),
                    Detail = detail
                });

                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                RotateIfLarge(_file);
                File.AppendAllText(_file, line + Environment.NewLine);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private static void RotateIfLarge(string file)
    {
        var info = new FileInfo(file);
        if (info.Exists && info.Length >= MaxFileBytes)
            File.Move(file, file + ".1", overwrite: true);
    }

    private static string? Preview(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var flat = text.Replace("\r", " ").Replace('\n', ' ').Trim();
        return flat.Length <= MaxInputPreview ? flat : flat[..MaxInputPreview];
    }

    /// <summary>One line of the record file.</summary>
    public sealed class GateDecisionRecord
    {
        [JsonPropertyName("ts")]
        public DateTime TimestampUtc { get; set; }

        [JsonPropertyName("domain")]
        public string Domain { get; set; } = string.Empty;

        [JsonPropertyName("gate")]
        public string Gate { get; set; } = string.Empty;

        [JsonPropertyName("outcome")]
        public string Outcome { get; set; } = string.Empty;

        [JsonPropertyName("tool")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Tool { get; set; }

        [JsonPropertyName("input")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? InputPreview { get; set; }

        [JsonPropertyName("detail")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Detail { get; set; }
    }
}
