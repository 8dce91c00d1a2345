/*
 * Turns a rename request into a proposal. It checks the target and the new name, maps the target
 * alias to an IdentityRenameKind and calls IAgentIdentityService.ProposeRenameAsync for the
 * input's user. When the service returns a pending rename, Data carries the kind, old and new
 * values and the confirmation question; otherwise Data carries only the service's reply text.
 * Failures, including exceptions, come back as a ToolResult with Success false rather than being
 * thrown.
 */
using System.Diagnostics;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Intent;
using Sydario.IntelligentRouting.Profile;
using WslContainerd.Logging.Abstractions;

namespace Sydario.IntelligentRouting.Tools;

/// <summary>
/// Propose a layered identity rename. Actual write only after user confirms via UI.
/// </summary>
public sealed class IdentityRenameTool : ITool
{
    private readonly IAgentIdentityService _identity;
    private readonly IWslContainerdLogger _logger;

    public IdentityRenameTool(IAgentIdentityService identity, IWslContainerdLogger logger)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "identity_rename";
    /// <summary>
    /// The text tells whoever selects tools to use this one only for explicit rename commands and
    /// to route questions about current names to direct_answer instead.
    /// </summary>
    public string Description =>
        "Propose renaming the assistant (agent_name) or how the assistant addresses the user (user_address). " +
        "Does NOT write until the user confirms in UI. Use ONLY for clear rename imperatives like「叫我小明」「你叫小阳」. " +
        "Do NOT use for questions「你叫什么」「你应该叫我什么」— answer those with direct_answer from Persona.";
    public string Version => "1.0.0";
    public ToolCategory Category => ToolCategory.Configuration;
    public int Priority => 3;
    /// <summary>
    /// Starts true, and only InitializeAsync assigns it in this class, so the tool is always
    /// reported available.
    /// </summary>
    public bool IsAvailable { get; private set; } = true;

    /// <summary>
    /// Builds a new array on every read, so a caller changing one definition does not affect the
    /// next caller.
    /// </summary>
    public ToolParameter[] SupportedParameters => new[]
    {
        new ToolParameter
        {
            Name = "target",
            Type = typeof(string),
            Description = "agent_name | user_address",
            IsRequired = true
        },
        new ToolParameter
        {
            Name = "new_name",
            Type = typeof(string),
            Description = "The proposed new name (1–31 chars). Literal quirky names like 什么 are allowed when user explicitly sets them.",
            IsRequired = true
        }
    };

    public IntentType[] SupportedIntents => new[] { IntentType.Command, IntentType.Information };

    public async Task<ToolResult> ExecuteAsync(UserInput input, Dictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        // Yields once so the caller regains control before any work; every check below is
        // synchronous until ProposeRenameAsync.
        await Task.Yield();
        try
        {
            // Validates again even when EnhancedToolExecutor has already done so, so direct
            // callers get the same required-field checks.
            var validation = ValidateParameters(parameters);
            if (!validation.IsValid)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = string.Join("; ", validation.ErrorMessages),
                    ExecutionTime = sw.Elapsed
                };
            }

            // The proposal is tied to this user id; calls made through EnhancedToolExecutor's
            // batch methods carry the placeholder "system" here.
            var userId = input?.UserId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "missing_user_id",
                    ExecutionTime = sw.Elapsed
                };
            }

            // Trim cannot hit null here because validation has already rejected null or whitespace
            // values; the trimmed text is what gets checked and proposed.
            var targetRaw = GetString(parameters, "target").Trim();
            var newName = GetString(parameters, "new_name").Trim();

            // The name rules live in IdentityNameValidation; on rejection, Metadata["message"]
            // carries a user-facing hint alongside the technical ErrorMessage.
            if (!IdentityNameValidation.IsValidRenameCandidate(newName))
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "invalid_new_name: 名字需为 1–31 个字符且不要带问号。",
                    ExecutionTime = sw.Elapsed,
                    Metadata = new Dictionary<string, object>
                    {
                        ["message"] = "这个名字不太合适（需 1–31 个字符，且不要带问号）。请换一个，或说「叫我××」。"
                    }
                };
            }

            // Aliases match case-insensitively, so "User" maps to UserAddress; an unrecognised
            // target fails here, after the name has passed.
            var kind = ParseTarget(targetRaw);
            if (kind == null)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "invalid_target: use agent_name or user_address",
                    ExecutionTime = sw.Elapsed
                };
            }

            var res = await _identity.ProposeRenameAsync(userId, kind.Value, newName, cancellationToken);
            // A null response from the service is reported as a plain failure with no further
            // detail.
            if (res == null)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "propose_failed",
                    ExecutionTime = sw.Elapsed
                };
            }

            // With no pending rename the call still succeeds, returning pending_rename false and
            // only the service's reply text.
            if (res.PendingRename == null)
            {
                return new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Data = new Dictionary<string, object>
                    {
                        ["pending_rename"] = false,
                        ["message"] = res.ReplyText
                    },
                    ExecutionTime = sw.Elapsed,
                    IsCacheable = false,
                    Metadata = new Dictionary<string, object> { ["message"] = res.ReplyText }
                };
            }

            var p = res.PendingRename;
            // kind is written back in canonical form, so a request made with the alias "assistant"
            // reports "agent_name".
            var data = new Dictionary<string, object>
            {
                ["pending_rename"] = true,
                ["kind"] = p.Kind == IdentityRenameKind.AgentName ? "agent_name" : "user_address",
                ["old_value"] = p.OldValue,
                ["new_value"] = p.NewValue,
                ["confirm_question"] = p.ConfirmQuestion,
                ["message"] = res.ReplyText
            };

            // Only proposals that produced a pending rename are logged.
            _logger.LogInformation("identity_rename 提议 target={Target} new={New} user={UserId}", targetRaw, newName, userId);

            // Metadata repeats the reply text and the pending flag for consumers that read
            // metadata rather than Data.
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Data = data,
                ExecutionTime = sw.Elapsed,
                IsCacheable = false,
                Metadata = new Dictionary<string, object>
                {
                    ["message"] = res.ReplyText,
                    ["pending_rename"] = true
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation raised inside ProposeRenameAsync, becomes a
            // failed result, so EnhancedToolExecutor's retry loop sees a failed result rather than
            // an exception.
            _logger.LogError(ex, "identity_rename 执行失败");
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = sw.Elapsed
            };
        }
    }

    public ToolValidationResult ValidateParameters(Dictionary<string, object> parameters)
    {
        var errors = new List<string>();
        // A null dictionary is replaced by an empty one, so both missing-field errors are reported
        // instead of an exception; ValidatedParameters then holds that same dictionary.
        if (parameters == null)
            parameters = new Dictionary<string, object>();

        if (string.IsNullOrWhiteSpace(GetString(parameters, "target")))
            errors.Add("target is required (agent_name | user_address)");
        if (string.IsNullOrWhiteSpace(GetString(parameters, "new_name")))
            errors.Add("new_name is required");

        return new ToolValidationResult
        {
            IsValid = errors.Count == 0,
            ErrorMessages = errors.ToArray(),
            ValidatedParameters = parameters
        };
    }

    public ToolHelpInfo GetHelpInfo()
    {
        return new ToolHelpInfo
        {
            Name = Name,
            Description = Description,
            Examples = new[]
            {
                "叫我小明 → call_tool identity_rename {\"target\":\"user_address\",\"new_name\":\"小明\"}",
                "你叫小阳 → call_tool identity_rename {\"target\":\"agent_name\",\"new_name\":\"小阳\"}",
                "你叫什么 → direct_answer（用 Persona assistant_name），不要 call_tool"
            },
            ParameterDescriptions = new Dictionary<string, string>
            {
                ["target"] = "agent_name or user_address",
                ["new_name"] = "Proposed name"
            },
            Notes = new[]
            {
                "Never write identity layers in this tool; UI confirm applies the change.",
                "Questions about current names must use direct_answer with Persona fields."
            }
        };
    }

    /// <summary>
    /// Marks the tool available and reports success without any other setup.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        IsAvailable = true;
        return Task.FromResult(true);
    }

    public Task<bool> CleanupAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// Returns null for any target outside the six accepted spellings, which ExecuteAsync turns
    /// into an invalid_target failure.
    /// </summary>
    private static IdentityRenameKind? ParseTarget(string target)
    {
        if (string.Equals(target, "agent_name", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(target, "agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(target, "assistant", StringComparison.OrdinalIgnoreCase))
            return IdentityRenameKind.AgentName;
        if (string.Equals(target, "user_address", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(target, "user", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(target, "call_user", StringComparison.OrdinalIgnoreCase))
            return IdentityRenameKind.UserAddress;
        return null;
    }

    private static string GetString(Dictionary<string, object> parameters, string key)
    {
        // A missing key and a null value both give null, which callers treat as absent.
        if (!parameters.TryGetValue(key, out var v) || v == null)
            return null;
        // Non-string values go through ToString, so a number 42 is accepted as the text "42".
        return v.ToString();
    }
}
