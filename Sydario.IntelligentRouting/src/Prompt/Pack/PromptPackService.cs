/*
 * Serves prompt text from disk on every call, using the chain active override, then pack file,
 * then built-in text, so new files take effect at once. It also manages each asset's override
 * files: the active text, one candidate, numbered snapshots and a JSON meta with version counters.
 * Every change runs under one lock. Before it replaces or removes the active text, it snapshots
 * that text under the current ActiveVersion, then bumps the version and rewrites the meta, so
 * RollbackActive can read snapshot ActiveVersion-1. Fill does the placeholder substitution for the
 * direct-complete role and the side-task texts.
 */
using System.Text.Json;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>
/// 提示词包服务：每次读取时按 overrides/&lt;key&gt;/active.md → 包目录文件 → 内置文本 的顺序取文本，
/// 所以写入覆盖文件后下一次组装就生效（无需重启）。
/// </summary>
public sealed class PromptPackService : IPromptPackService
{
    /// <summary>
    /// Shared by every meta write, so meta files are indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions MetaJson = new() { WriteIndented = true };

    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// An instance field, so it orders the meta read-modify-write and the file swaps of calls made
    /// through this one object. Reads do not take it.
    /// </summary>
    private readonly object _writeLock = new();

    /// <param name="logger">Logger.</param>
    /// <param name="packRoot">Pack root; null uses <see cref="PromptPackPaths.DefaultRoot"/>.</param>
    public PromptPackService(IWslContainerdLogger logger, string? packRoot = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A whitespace-only root counts as none.
        PackRoot = string.IsNullOrWhiteSpace(packRoot) ? PromptPackPaths.DefaultRoot() : packRoot;
    }

    public string PackRoot { get; }

    public IReadOnlyList<PromptAssetDescriptor> GetAssets() => PromptPackPaths.Registry;

    /// <summary>
    /// The Candidate slot reads only candidate.md and has no fallback. The Active slot tries three
    /// sources in turn, and a file that is missing, blank or unreadable counts as absent.
    /// </summary>
    public string GetRawTemplate(string relativePath, PromptSlot slot = PromptSlot.Active)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return string.Empty;

        if (slot == PromptSlot.Candidate)
            return ReadNonBlank(PromptOverridePaths.CandidatePath(PackRoot, relativePath)) ?? string.Empty;

        // For example, with no active.md and a pack file holding only whitespace, the built-in
        // text is returned.
        return ReadNonBlank(PromptOverridePaths.ActivePath(PackRoot, relativePath))
               ?? ReadNonBlank(PromptPackPaths.AssetFile(PackRoot, relativePath))
               ?? PromptPackDefaults.Get(relativePath)
               ?? string.Empty;
    }

    /// <summary>
    /// Ignores every file on disk, so callers can compare an override against the shipped text.
    /// </summary>
    public string GetBuiltInTemplate(string relativePath) =>
        PromptPackDefaults.Get(relativePath) ?? string.Empty;

    /// <summary>
    /// These getters read through the Active chain and trim the result, with no placeholder
    /// filling.
    /// </summary>
    public string GetContractProtocol(string locale) => Fixed(PromptPackPaths.ContractProtocol(locale));

    public string GetDecisionRulesFirstRound(string locale) => Fixed(PromptPackPaths.DecisionRulesFirstRound(locale));

    public string GetDecisionRulesAfterTools(string locale) => Fixed(PromptPackPaths.DecisionRulesAfterTools(locale));

    public string GetAskUserSpeechRules(string locale) => Fixed(PromptPackPaths.AskUserSpeech(locale));

    public string GetAnswerRole(string locale) => Fixed(PromptPackPaths.AnswerRole(locale));

    /// <summary>
    /// With no persona, the generic template is returned trimmed and unfilled. With a persona, the
    /// named template gets AgentName and UserAddress.
    /// </summary>
    public string FormatDirectCompleteRole(PersonaContext? persona, string locale)
    {
        if (persona == null)
            return Fixed(PromptPackPaths.DirectCompleteRoleGeneric(locale));

        var zh = PromptPackPaths.Lang(locale) == "zh";
        // The default address depends on the locale.
        var address = string.IsNullOrWhiteSpace(persona.UserAddress) ? (zh ? "你" : "you") : persona.UserAddress!;
        return Fill(GetRawTemplate(PromptPackPaths.DirectCompleteRole(locale)), new Dictionary<string, string>
        {
            ["AgentName"] = string.IsNullOrWhiteSpace(persona.AgentName) ? "Evo" : persona.AgentName,
            ["UserAddress"] = address
        }).Trim();
    }

    public string FormatSideTask(string key, IReadOnlyDictionary<string, string>? variables = null)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Side-task key is empty.", nameof(key));

        // The key is trimmed for the lookup, but the error message shows it as passed.
        var template = GetRawTemplate(PromptPackPaths.SideTask(key.Trim()));
        // A blank text from every layer throws, rather than giving the model an empty prompt.
        if (string.IsNullOrWhiteSpace(template))
            throw new KeyNotFoundException($"No prompt text for side task '{key}'.");

        // With null variables, single-brace placeholders stay as they are, but doubled braces are
        // still collapsed.
        return Fill(template, variables).Trim();
    }

    /// <summary>
    /// For example, with ActiveVersion 2, the current active text goes to v2.md, the new text
    /// becomes active.md, and the version becomes 3.
    /// </summary>
    public void SaveActiveOverride(string relativePath, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Override text is empty.", nameof(text));

        lock (_writeLock)
        {
            var meta = ReadMeta(relativePath);
            // The snapshot must come before the overwrite, or the text served at this version is
            // lost and a rollback could not restore it.
            SnapshotActive(relativePath, meta.ActiveVersion);
            WriteFile(PromptOverridePaths.ActivePath(PackRoot, relativePath), text);
            meta.ActiveVersion++;
            WriteMeta(relativePath, meta);
        }

        _logger.LogInformation("提示词覆盖已保存: {Asset}", relativePath);
    }

    /// <summary>
    /// Does nothing if there is no active.md. Otherwise it snapshots and deletes it, so the pack or
    /// built-in text serves, and a rollback can bring the override back.
    /// </summary>
    public void ClearActiveOverride(string relativePath)
    {
        lock (_writeLock)
        {
            var meta = ReadMeta(relativePath);
            var active = PromptOverridePaths.ActivePath(PackRoot, relativePath);
            if (!File.Exists(active))
                return;
            SnapshotActive(relativePath, meta.ActiveVersion);
            File.Delete(active);
            meta.ActiveVersion++;
            WriteMeta(relativePath, meta);
        }

        _logger.LogInformation("提示词覆盖已清除: {Asset}", relativePath);
    }

    /// <summary>
    /// Writing a new candidate replaces any earlier one. It leaves active.md and ActiveVersion
    /// untouched and only records the version it would take, plus its source.
    /// </summary>
    public void SaveCandidate(string relativePath, string text, string source)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Candidate text is empty.", nameof(text));

        lock (_writeLock)
        {
            var meta = ReadMeta(relativePath);
            WriteFile(PromptOverridePaths.CandidatePath(PackRoot, relativePath), text);
            meta.CandidateVersion = meta.ActiveVersion + 1;
            meta.CandidateSource = source;
            WriteMeta(relativePath, meta);
        }
    }

    /// <summary>
    /// Returns false when candidate.md is missing or blank. CooldownUntil is only recorded here;
    /// nothing in this class reads it.
    /// </summary>
    public bool PromoteCandidate(string relativePath, TimeSpan cooldown)
    {
        lock (_writeLock)
        {
            var candidatePath = PromptOverridePaths.CandidatePath(PackRoot, relativePath);
            var candidate = ReadNonBlank(candidatePath);
            if (candidate == null)
                return false;

            var meta = ReadMeta(relativePath);
            SnapshotActive(relativePath, meta.ActiveVersion);
            WriteFile(PromptOverridePaths.ActivePath(PackRoot, relativePath), candidate);
            File.Delete(candidatePath);
            // Max keeps versions moving forward. For example, a candidate saved at ActiveVersion 3
            // gets CandidateVersion 4. If another save then moves active to 4, promotion snapshots
            // v4 and sets max(5, 4) = 5.
            meta.ActiveVersion = Math.Max(meta.ActiveVersion + 1, meta.CandidateVersion);
            meta.CandidateVersion = 0;
            meta.CandidateSource = null;
            meta.PromotedAt = DateTimeOffset.UtcNow;
            meta.CooldownUntil = DateTimeOffset.UtcNow + cooldown;
            WriteMeta(relativePath, meta);
        }

        _logger.LogInformation("提示词候选已晋升: {Asset}", relativePath);
        return true;
    }

    /// <summary>
    /// Always rewrites the meta, even when there was no candidate file.
    /// </summary>
    public void DiscardCandidate(string relativePath)
    {
        lock (_writeLock)
        {
            var candidatePath = PromptOverridePaths.CandidatePath(PackRoot, relativePath);
            if (File.Exists(candidatePath))
                File.Delete(candidatePath);
            var meta = ReadMeta(relativePath);
            meta.CandidateVersion = 0;
            meta.CandidateSource = null;
            WriteMeta(relativePath, meta);
        }
    }

    /// <summary>
    /// Returns false at version 0, where no earlier snapshot can exist. It does not snapshot the
    /// text it replaces.
    /// </summary>
    public bool RollbackActive(string relativePath, TimeSpan cooldown)
    {
        lock (_writeLock)
        {
            var meta = ReadMeta(relativePath);
            if (meta.ActiveVersion <= 0)
                return false;

            // The snapshot of the version that served before; a missing file means that version
            // had no override, so the pack file / built-in text serves again.
            var previous = ReadNonBlank(SnapshotFile(relativePath, meta.ActiveVersion - 1));
            var active = PromptOverridePaths.ActivePath(PackRoot, relativePath);
            // For example, at ActiveVersion 3 it restores v2.md. If v2.md is missing, it deletes
            // active.md so the pack or built-in text serves, and the version drops to 2.
            if (previous != null)
                WriteFile(active, previous);
            else if (File.Exists(active))
                File.Delete(active);

            meta.ActiveVersion--;
            meta.CooldownUntil = DateTimeOffset.UtcNow + cooldown;
            WriteMeta(relativePath, meta);
        }

        _logger.LogWarning("提示词已回滚到上一版本: {Asset}", relativePath);
        return true;
    }

    /// <summary>
    /// A missing file, a JSON "null" or any read or parse failure (logged) gives a fresh meta
    /// object. Callers outside the lock may see a meta that is being rewritten.
    /// </summary>
    public PromptOverrideMeta ReadMeta(string relativePath)
    {
        var path = PromptOverridePaths.MetaPath(PackRoot, relativePath);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<PromptOverrideMeta>(File.ReadAllText(path)) ?? new PromptOverrideMeta();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取提示词 meta 失败 {Path}: {Error}", path, ex.Message);
        }

        return new PromptOverrideMeta();
    }

    /// <summary>
    /// One pass over the template: {{ and }} become literal braces, {Name} with a known name
    /// becomes its value; values are inserted as is, so braces inside them are kept.
    /// </summary>
    internal static string Fill(string template, IReadOnlyDictionary<string, string>? variables)
    {
        // A single left-to-right pass, so text produced by a substitution is never scanned again.
        var sb = new StringBuilder(template.Length + 64);
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            // A doubled brace is copied once and its second character skipped. "{{Name}}"
            // therefore comes out as the literal "{Name}" and is not substituted.
            if (c == '{' && i + 1 < template.Length && template[i + 1] == '{')
            {
                sb.Append('{');
                i++;
                continue;
            }

            if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
            {
                sb.Append('}');
                i++;
                continue;
            }

            // With null variables, every single brace is copied through as is.
            if (c == '{' && variables != null)
            {
                // Takes the first '}' after the brace, so "{A{B}" looks up "A{B", misses, copies
                // '{', and then goes on to substitute "{B}".
                var close = template.IndexOf('}', i + 1);
                // Rules out "{}" and a brace with no closing brace (close is -1).
                if (close > i + 1)
                {
                    var name = template.Substring(i + 1, close - i - 1);
                    // Unknown names stay in the text as written. Matching uses the dictionary's
                    // own comparer, which is case-sensitive for the Dictionary built by
                    // FormatDirectCompleteRole.
                    if (variables.TryGetValue(name, out var value))
                    {
                        sb.Append(value ?? string.Empty);
                        // Moves to the '}'; the loop's i++ then steps past it.
                        i = close;
                        continue;
                    }
                }
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private string Fixed(string relativePath) => GetRawTemplate(relativePath).Trim();

    private string SnapshotFile(string relativePath, int version) =>
        Path.Combine(PromptOverridePaths.SnapshotDir(PackRoot, relativePath), $"v{version}.md");

    /// <summary>Keeps the currently served override text under its version number.</summary>
    private void SnapshotActive(string relativePath, int version)
    {
        // If the active text is missing or blank, any old snapshot under this number is deleted,
        // so a rollback to this version falls through to the pack or built-in text.
        var current = ReadNonBlank(PromptOverridePaths.ActivePath(PackRoot, relativePath));
        var file = SnapshotFile(relativePath, version);
        if (current != null)
            WriteFile(file, current);
        else if (File.Exists(file))
            File.Delete(file); // that version served the pack/built-in text

    }

    private void WriteMeta(string relativePath, PromptOverrideMeta meta) =>
        WriteFile(PromptOverridePaths.MetaPath(PackRoot, relativePath), JsonSerializer.Serialize(meta, MetaJson));

    /// <summary>
    /// Writes a sibling ".tmp" file, then moves it over the target, so the target is replaced whole
    /// rather than written in place. Missing directories are created first.
    /// </summary>
    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Missing, whitespace-only and unreadable files (the last one logged) all give null, which the
    /// fallback chains treat as "not here".
    /// </summary>
    private string? ReadNonBlank(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var text = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("读取提示词文件失败 {Path}: {Error}", path, ex.Message);
            return null;
        }
    }
}
