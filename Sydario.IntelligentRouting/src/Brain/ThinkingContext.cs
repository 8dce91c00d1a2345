using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Capability;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Goals;
using Sydario.IntelligentRouting.Orchestration;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Recipe;
using Sydario.IntelligentRouting.Tools;

namespace Sydario.IntelligentRouting.Brain;

public class ThinkingContext
{
    /// <summary>
    /// Starts at 1. It is stamped into ThinkingHistory and used for the retrieval cool-down
    /// distance.
    /// </summary>
    public int Round { get; set; } = 1;
    public UserInput UserInput { get; set; } = null!;
    public List<ThinkingRound> ThinkingHistory { get; set; } = new();
    
    public List<ToolManifest> AvailableTools { get; set; } = new();
    public List<ToolExecutionResult> ToolResults { get; set; } = new();
    public List<MemoryFragment> MemoryFragments { get; set; } = new();
    
    public List<Sydario.IntelligentRouting.Context.ConversationTurn> ConversationTurns { get; set; } = new();
    public string WorkingSummary { get; set; } = string.Empty;
    public List<string> PolicyHints { get; set; } = new();
    
    public RouterDecision? PreviousDecision { get; set; }
    public string? ModelOutput { get; set; }

    public DecisionTier? DecisionTier { get; set; }

    public string? StrategyVersion { get; set; }

    public string? TimeSource { get; set; }

    public string? ModelSource { get; set; }

    public string? CapabilityClass { get; set; }

    public string? BoundAction { get; set; }

    public KnowledgeRoutingSnapshot? KnowledgeRouting { get; set; }

    public string? KnowledgeProbeReason { get; set; }

    public string? LastActionFingerprint { get; set; }

    public string? LastEvidenceFingerprint { get; set; }

    /// <summary>
    /// Consecutive rounds in which both the action and the evidence fingerprints repeated. It is
    /// reset by any change.
    /// </summary>
    public int StagnationCount { get; set; }

    public bool CapabilityRefuse { get; set; }

    public bool ExternalRealtimeUnavailable { get; set; }

    public string? TemporalPhase { get; set; }

    public string? TemporalRangeStart { get; set; }

    public string? TemporalRangeEnd { get; set; }

    public string? RecallSource { get; set; }

    public bool RecallTruncated { get; set; }

    public bool DigestHit { get; set; }
    
    /// <summary>
    /// -1 means no retrieval has returned fragments in this turn.
    /// </summary>
    public int LastRetrievalRound { get; set; } = -1;
    
    public List<string> StoredMemoryContents { get; set; } = new();

    public PersonaContext? Persona { get; set; }
    
    public string? ContinuityHeader { get; set; }

    public List<TurnGoal> TurnGoals { get; set; } = new();

    public bool HasTriggeredMemoryStorage { get; set; }

    public Func<string, Task>? ProgressReporter { get; set; }

    /// <summary>
    /// Optional user-visible progress channel. Unlike the
    /// internal ProgressReporter (which trace loggers may consume), entries
    /// pushed here are intended to be relayed verbatim to the caller via
    /// SSE/WS status frames. Reserved for short pass-through acknowledgements
    /// (e.g. user_supplement absorb) so trace text never leaks into the
    /// reply channel.
    /// </summary>
    public Func<string, Task>? UserVisibleProgressReporter { get; set; }

    /// <summary>
    /// Pulled on demand; the list it returns is read-only to this context.
    /// </summary>
    public Func<IReadOnlyList<MailboxItem>>? MailboxPull { get; set; }

    public List<MailboxItem> PendingUserSupplements { get; set; } = new();

    /// <summary>
    /// Track which Mailbox Messages this turn has already factored
    /// into its current goals/context, so the absorb step can skip messages
    /// that were already in the persisted transcript before the turn started
    /// (orphans/replays). Populated lazily after the first absorb pass.
    /// </summary>
    public List<Guid> ReferencedMessageIds { get; set; } = new();

    /// <summary>
    /// Sliding-window recent messages for the bound Intent (filtered by
    /// AppendToExistingIntent). Empty for new Conversation. Used by the
    /// validation/runtime guidance when the agent should resolve "刚才/继续"/
    /// "再来一次"-style references without invoking the clarify protocol.
    /// </summary>
    public List<Sydario.IntelligentRouting.Context.ConversationMessageItem> RecentMessages { get; set; } = new();

    public Guid? IntentId { get; set; }

    /// <summary>Transcript filter mode: //intent_related, //highly_related, etc.</summary>
    public string? HistoryMode { get; set; }

    /// <summary>Prompt-base scenario slug (overrides resume-driven Scenario for prompt body selection).</summary>
    public string? PromptBaseScenario { get; set; }

    /// <summary>Composable aspect tags computed by PromptAspectClassifier.</summary>
    public TurnContextAspects? PromptAspects { get; set; }

    /// <summary>Prompt-recipe external profile (default/direct_answer/grounded/...). Tool schema is always full.</summary>
    public string? PromptRecipeProfile { get; set; }

    /// <summary>Reasoning tier from the action classifier (T0/T1/T2/T3). Used by the
    /// generation pipeline to pick think ON/OFF and token budget. May be null when the user's opening has
    /// not yet been classified (e.g. first /turn round).</summary>
    public string? ReasoningTier { get; set; }

    /// <summary>Generation budget hint matching <see cref="ReasoningTier"/> for diagnostics.</summary>
    public string? GenBudgetHint { get; set; }

    /// <summary>Normalized form of the latest retrieval query (round participates in StagnationCount).</summary>
    public string? LastRetrievalQuerySignature { get; set; }

    public int LastRetrievalCount { get; set; }

    /// <summary>
    /// True once any memory, model output or tool result exists in this turn. It is recorded as the
    /// Context flag of each decision pattern.
    /// </summary>
    public bool HasIntermediateSignals => MemoryFragments?.Count > 0 || 
                                           (!string.IsNullOrEmpty(ModelOutput)) ||
                                           (ToolResults?.Count > 0);

    public bool HasGeneratedFromMemory { get; set; }

    public string? LastValidationError { get; set; }

    public void RecordThinking(RouterDecision decision)
    {
        ThinkingHistory.Add(new ThinkingRound
        {
            Round = Round,
            Decision = decision.NextAction,
            Reasoning = decision.ReasoningTrace ?? string.Empty,
            Confidence = decision.Confidence ?? 0.5,
            Timestamp = DateTime.UtcNow
        });
        
        PreviousDecision = decision;
    }

    public void UpdateWithResult(ActionResult result)
    {
        // Attention jitter: promote recent evidence into WorkingSummary for prompt.
        if (result.ToolResults != null)
        {
            ToolResults.AddRange(result.ToolResults);
            AppendWorkingSummaryFromTools(result.ToolResults);
        }

        if (result.ModelOutput != null)
        {
            // A null output leaves the earlier round's output in place. Only a non-null value
            // replaces it.
            ModelOutput = result.ModelOutput;
        }

        if (result.MemoryFragments != null)
        {
            // Fragments accumulate across rounds. The retrieval markers below move only when this
            // result returned at least one fragment.
            MemoryFragments.AddRange(result.MemoryFragments);
            if (result.MemoryFragments.Count > 0)
            {
                LastRetrievalRound = Round;
                LastRetrievalCount = result.MemoryFragments.Count;
                // The signature comes from the user's input, not from the query the retrieval
                // actually ran. All retrievals in one turn therefore share a signature.
                LastRetrievalQuerySignature = NormalizeQuery(UserInput.Content);
            }
        }

        // Track memory-derived evidence so validation can require a
        // memory_retrieval before allowing still_thinking outside STABLE_CHAT.
        // Only a memory_retrieval result that returned fragments counts as evidence.
        if (result.Source == "memory_retrieval")
        {
            // Both conditions are required: the result must come from memory_retrieval and must
            // have returned fragments.
            if (result.MemoryFragments?.Count > 0)
            {
                HasGeneratedFromMemory = true;
            }
        }
    }

    private void AppendWorkingSummaryFromTools(IEnumerable<ToolExecutionResult> tools)
    {
        // New lines are appended after any existing summary text with a newline separator.
        var sb = new System.Text.StringBuilder(WorkingSummary ?? string.Empty);
        foreach (var tool in tools)
        {
            var display = ToolDisplayNames.ForEvidence(tool.ToolName, "zh");
            // Each tool contributes one line of at most 180 chars of content plus an ellipsis.
            // Summary is preferred over Content.
            var line = $"- [{display}] {(tool.Success ? "ok" : "fail")}: {TruncateSummary(tool.Summary ?? tool.Content, 180)}";
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(line);
        }
        var text = sb.ToString();
        // Keeps only the newest 1500 chars. The cut can land mid-line, and the Trim below removes
        // any leading whitespace left by it.
        if (text.Length > 1500)
        {
            text = text.Substring(text.Length - 1500);
        }
        WorkingSummary = text.Trim();
    }

    private static string TruncateSummary(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Newlines are flattened first so that each tool stays on a single summary line.
        text = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
        // Example: 200 chars with max 180 gives the first 180 chars followed by "…", 181 chars in
        // total.
        return text.Length <= max ? text : text.Substring(0, max) + "…";
    }

    /// <summary>
    /// TRACE08: Detect imminent agent_loop using action fingerprint + evidence fingerprint,
    /// independent of tool success flag. The counter increments when both the action and
    /// the evidence (tool output digest) repeat, and resets otherwise.
    /// </summary>
    public bool DetectStagnation(RouterDecision decision, ActionResult? latestResult = null)
    {
        string actionFingerprint = BuildActionFingerprint(decision);
        // Prefers the result just produced; otherwise falls back to the last three accumulated
        // tool results. The fingerprint then spans up to three tools.
        string evidenceFingerprint = BuildEvidenceFingerprint(latestResult?.ToolResults ?? ToolResults?.TakeLast(3));

        // Without a usable action there is nothing to compare, so the counter resets. Both
        // fingerprints are still stored, including an empty one.
        if (string.IsNullOrEmpty(actionFingerprint))
        {
            StagnationCount = 0;
            LastActionFingerprint = actionFingerprint;
            LastEvidenceFingerprint = evidenceFingerprint;
            return false;
        }

        bool sameAction = string.Equals(actionFingerprint, LastActionFingerprint, StringComparison.Ordinal);
        // Empty evidence never counts as a repeat. Two rounds with no tool output keep the count
        // at 0 even when the action is identical.
        bool sameEvidence = !string.IsNullOrEmpty(evidenceFingerprint)
                            && string.Equals(evidenceFingerprint, LastEvidenceFingerprint, StringComparison.Ordinal);

        if (sameAction && sameEvidence)
        {
            StagnationCount++;
        }
        else
        {
            StagnationCount = 0;
        }

        LastActionFingerprint = actionFingerprint;
        // An empty evidence fingerprint never overwrites the stored one. A round without tool
        // output therefore keeps the older evidence available for comparison with later rounds.
        if (!string.IsNullOrEmpty(evidenceFingerprint))
        {
            LastEvidenceFingerprint = evidenceFingerprint;
        }

        return StagnationCount >= 1;
    }

    /// <summary>
    /// Stable fingerprint for the current action, including call_tool target + normalized params.
    /// </summary>
    public static string BuildActionFingerprint(RouterDecision decision)
    {
        if (decision == null) return string.Empty;
        string action = (decision.NextAction ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(action)) return string.Empty;

        if (decision.ToolCalls == null || decision.ToolCalls.Count == 0)
        {
            return action;
        }

        var parts = decision.ToolCalls.Select(tc =>
        {
            string tool = (tc.Tool ?? string.Empty).Trim().ToLowerInvariant();
            string paramsHash = NormalizeParams(tc.Params);
            return tool + "|" + paramsHash;
        }).OrderBy(x => x, StringComparer.Ordinal);

        return action + "::" + string.Join(";", parts);
    }

    /// <summary>
    /// Evidence fingerprint derived from the latest tool outputs; identity loop relies on outputs, not tool success.
    /// </summary>
    public static string BuildEvidenceFingerprint(IEnumerable<ToolExecutionResult>? results)
    {
        if (results == null) return string.Empty;
        var list = results.ToList();
        if (list.Count == 0) return string.Empty;

        var parts = list.Select(r =>
        {
            string tool = (r.ToolName ?? string.Empty).Trim().ToLowerInvariant();
            string exitCode = string.Empty;
            string body = r.Summary ?? r.Content ?? string.Empty;
            // A Dictionary in Data takes precedence. In that case Metadata's exit_code is never
            // read, even when Data has no exit_code. digest_text replaces Summary/Content as the
            // hashed body.
            if (r.Data is Dictionary<string, object> d)
            {
                if (d.TryGetValue("exit_code", out var ec) && ec != null)
                {
                    exitCode = ec.ToString() ?? string.Empty;
                }
                if (d.TryGetValue("digest_text", out var dt) && dt != null)
                {
                    body = dt.ToString() ?? body;
                }
            }
            else if (r.Metadata != null
                     && r.Metadata.TryGetValue("exit_code", out var ecObj)
                     && ecObj != null)
            {
                exitCode = ecObj.ToString() ?? string.Empty;
            }
            // Only a hash of the body goes into the fingerprint. Identical outputs match
            // regardless of the Success flag.
            string digestKey = StableHash(body);
            return $"{tool}|exit={exitCode}|h={digestKey}";
        });

        return string.Join(";", parts);
    }

    private static string NormalizeParams(Dictionary<string, object>? parameters)
    {
        if (parameters == null || parameters.Count == 0) return string.Empty;
        // Keys are sorted case-insensitively and lower-cased, and values have whitespace collapsed
        // and are cut to 120 chars. For example, {Q: "  Foo   Bar "} becomes "q=foo bar". Values
        // that differ only after char 120 are treated as equal.
        var parts = parameters.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv =>
            {
                string v = kv.Value?.ToString() ?? string.Empty;
                v = Regex.Replace(v.Trim().ToLowerInvariant(), @"\s+", " ");
                if (v.Length > 120) v = v.Substring(0, 120);
                return kv.Key.ToLowerInvariant() + "=" + v;
            });
        return string.Join("&", parts);
    }

    /// <summary>
    /// Stable FNV-1a 32-bit hash for fingerprint stability across runs (string.GetHashCode is randomized per process).
    /// </summary>
    private static string StableHash(string text)
    {
        // Null and empty text both hash to "0", so an empty body and a missing body are
        // indistinguishable.
        if (string.IsNullOrEmpty(text)) return "0";
        unchecked
        {
            // FNV-1a over UTF-16 chars: xor each char into the hash, then multiply; the arithmetic
            // wraps inside unchecked. The output is always 8 lowercase hex digits.
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash.ToString("x8");
        }
    }

    private string NormalizeQuery(string query)
    {
        if (string.IsNullOrEmpty(query)) return string.Empty;
        // Lower-cases, drops everything that is neither a word char nor whitespace, then removes
        // plain spaces only; tabs and newlines survive. For example, "Hello, World!" becomes
        // "helloworld".
        return Regex.Replace(query.ToLowerInvariant(), @"[^\w\s]", "").Replace(" ", "").Trim();
    }

    public bool ShouldCoolDownRetrieval(string currentQuery)
    {
        // Same/similar query retried within 2 rounds is stagnation, not exploration.
        if (string.IsNullOrEmpty(currentQuery) || string.IsNullOrEmpty(LastRetrievalQuerySignature))
            return false;
        
        var currentSignature = NormalizeQuery(currentQuery);
        if (currentSignature != LastRetrievalQuerySignature)
            return false;
        
        // Example: a retrieval in round 3 with the same signature asked again in round 5 gives 2,
        // so cool down; in round 6 it gives 3, so it is allowed. LastRetrievalRound starts at -1,
        // but the empty-signature check above returns first.
        var roundsSinceLastRetrieval = Round - LastRetrievalRound;
        return roundsSinceLastRetrieval <= 2;
    }

    public bool HasStoredMemory(string memoryContent)
    {
        if (string.IsNullOrEmpty(memoryContent))
            return false;
        
        var normalizedContent = NormalizeQuery(memoryContent);
        // The comparison uses the punctuation/space-insensitive form. "Likes tea." and "likestea"
        // count as already stored.
        return StoredMemoryContents.Any(stored => NormalizeQuery(stored) == normalizedContent);
    }

    public List<DecisionPattern> SuccessfulPatterns { get; set; } = new();
    
    public List<DecisionPattern> FailedPatterns { get; set; } = new();
    
    public void RecordDecisionQuality(RouterDecision decision, bool wasSuccessful, string? errorReason = null)
    {
        var pattern = new DecisionPattern
        {
            UserInput = UserInput.Content,
            Decision = decision.NextAction,
            Context = HasIntermediateSignals,
            Timestamp = DateTime.UtcNow,
            ErrorReason = errorReason
        };

        if (wasSuccessful)
        {
            SuccessfulPatterns.Add(pattern);
            // Bounded history: the oldest entry is dropped once the list passes 100 successes (or
            // 50 failures below), keeping the most recent ones.
            if (SuccessfulPatterns.Count > 100)
            {
                SuccessfulPatterns.RemoveAt(0);
            }
        }
        else
        {
            FailedPatterns.Add(pattern);
            if (FailedPatterns.Count > 50)
            {
                FailedPatterns.RemoveAt(0);
            }
        }
    }

    public void SetValidationError(string errorMessage)
    {
        LastValidationError = errorMessage;
    }

    public void ClearValidationError()
    {
        LastValidationError = null;
    }

    public bool DetectLoop()
    {
        if (ThinkingHistory.Count < 3)
            return false;

        // Only call_tool rounds among the last three are compared. If none of the three is
        // call_tool, the distinct count is 0 and this returns false.
        var recentRounds = ThinkingHistory.TakeLast(3).ToList();
        var sameDecision = recentRounds.Where(t => t.Decision == "call_tool").ToList();
        var sameReasoning = sameDecision.Select(t => t.Reasoning).Distinct().Count();
        
        return sameDecision.Count > 1 && sameReasoning == 1;
    }
}

public class ThinkingRound
{
    public int Round { get; set; }
    public string Decision { get; set; } = string.Empty;
    public string Reasoning { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public DateTime Timestamp { get; set; }
}

public class ToolManifest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ParametersHint { get; set; } = string.Empty;
}

public class MemoryFragment
{
    public double RelevanceScore { get; set; }
    public string Content { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
}
