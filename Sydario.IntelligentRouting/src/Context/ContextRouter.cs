/*
 * Decides whether a turn needs a deeper history window than the last turn. DecideContextDepthAsync
 * tries cheap rules first: empty input or no previous turn keeps the default, back-reference
 * wording asks for the maximum 20 turns and 40 messages, and an input the L0 policy engine matches
 * with an understanding keeps the default. Only then does it resolve an installed local model,
 * build a prompt from a prompt-pack template or the inline text, with the last turn and an
 * optional session digest, and parse the model's JSON reply. A failed or unparsable model call
 * keeps the default window, while cancellation is rethrown.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydario.IntelligentRouting.Models;
using Sydario.IntelligentRouting.Policy;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Context;

/// <summary>
/// 上下文路由器：判断当前输入是否需要比默认窗口更深的对话历史。
/// 规则先行（显式回指 / L0 自足意图），拿不准时才问本地模型。
/// </summary>
public class ContextRouter
{
    /// <summary>Deepest history the conversation builder serves (20 turns, 40 messages).</summary>
    public const int MaxTurns = 20;
    public const int MaxMessages = 40;

    /// <summary>
    /// Only the English alternatives are bounded by \b. The Chinese ones match anywhere in the
    /// input, so 那个 inside any sentence selects the deepest window.
    /// </summary>
    private static readonly Regex BackReferencePattern = new(
        @"刚才|刚刚|之前|以前|上次|前面|上面|早些|继续|接着|你说的|我说的|我们聊|还记得|那个|那件|\b(earlier|before|previous|previously|last time|continue|you said|i said|as we discussed|remember)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IOllamaInferenceManager _inferenceManager;
    private readonly IWslContainerdLogger _logger;
    /// <summary>
    /// The last five dependencies are optional, and a missing one skips its step: no policy
    /// shortcut, no pack template or no digest. Model resolution receives the preference and
    /// configuration services as given, nulls included.
    /// </summary>
    private readonly IUserPreferencesService? _userPreferences;
    private readonly IModelConfigurationService? _modelConfiguration;
    private readonly IRouterPolicyEngine? _policyEngine;
    private readonly IPromptPackService? _promptPack;
    private readonly ISessionRollingDigestStore? _digestStore;

    public ContextRouter(
        IOllamaInferenceManager inferenceManager,
        IWslContainerdLogger logger,
        IUserPreferencesService? userPreferences = null,
        IModelConfigurationService? modelConfiguration = null,
        IRouterPolicyEngine? policyEngine = null,
        IPromptPackService? promptPack = null,
        ISessionRollingDigestStore? digestStore = null)
    {
        _inferenceManager = inferenceManager ?? throw new ArgumentNullException(nameof(inferenceManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _userPreferences = userPreferences;
        _modelConfiguration = modelConfiguration;
        _policyEngine = policyEngine;
        _promptPack = promptPack;
        _digestStore = digestStore;
    }

    /// <summary>
    /// Decides how much history the input needs. Never throws except on cancellation: a failed
    /// model call means the default window is kept.
    /// </summary>
    public async Task<ContextDecision> DecideContextDepthAsync(
        string userInput,
        ConversationTurn? lastTurn,
        CancellationToken cancellationToken = default,
        string? userId = null,
        string? sessionId = null)
    {
        var input = (userInput ?? string.Empty).Trim();
        if (input.Length == 0 || lastTurn == null)
            return Keep("no input or no earlier turn");

        // 显式回指：直接取最深窗口，不必问模型。
        if (BackReferencePattern.IsMatch(input))
            return Deeper(MaxTurns, MaxMessages, "explicit back-reference in input");

        // L0 策略能独立命中的意图（报时、日期换算、命令）与历史无关。
        if (_policyEngine != null && _policyEngine.TryMatch(input, out var l0) && !string.IsNullOrEmpty(l0.Understanding))
            return Keep("self-contained L0 intent: " + l0.Understanding);

        // The digest is looked up only when both ids are non-blank and a store was supplied;
        // otherwise the prompt goes without it.
        var digest = !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(sessionId)
            ? _digestStore?.TryGet(userId!, sessionId!)
            : null;

        var model = await OllamaModelResolver.TryResolveInstalledAsync(
            _userPreferences, _modelConfiguration, _logger, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(model))
            return Keep("no installed model for context routing");

        try
        {
            // Low temperature and a 96-token cap keep the reply to one short JSON object. A reply
            // cut off before its closing brace fails parsing and keeps the default window.
            var response = await _inferenceManager.GenerateTextAsync(new OllamaGenerateRequest
            {
                Model = model!,
                Prompt = BuildPrompt(input, lastTurn, digest),
                Temperature = 0.1f,
                NumPredict = 96,
                Think = false,
                Scenario = "上下文路由",
            }, cancellationToken).ConfigureAwait(false);
            // Checked again after the call, so a cancellation that lands as the call completes is
            // thrown instead of the reply being parsed.
            cancellationToken.ThrowIfCancellationRequested();

            var decision = ParseDecision(response?.Response);
            if (decision != null)
                return decision;

            _logger.LogDebug("ContextRouter: 模型输出无法解析，保持默认窗口");
            return Keep("model output unparsable");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("ContextRouter 模型判定失败: {Error}", ex.Message);
            return Keep("model call failed");
        }
    }

    /// <summary>
    /// Both sides of the last turn are flattened and cut to 300 characters before either prompt
    /// path uses them.
    /// </summary>
    private string BuildPrompt(string input, ConversationTurn lastTurn, string? digest)
    {
        var lastUser = Truncate(lastTurn.UserInput, 300);
        var lastAssistant = Truncate(lastTurn.AssistantResponse, 300);

        // A pack template for this side task wins; the inline prompt below is the built-in.
        try
        {
            // Any exception from the pack is logged at debug level and falls through to the inline
            // prompt. The pack receives the whole trimmed digest, while the inline prompt cuts it
            // to 400 characters.
            var fromPack = _promptPack?.FormatSideTask("context_depth", new Dictionary<string, string>
            {
                ["CurrentInput"] = input,
                ["LastUser"] = lastUser,
                ["LastAssistant"] = lastAssistant,
                ["Digest"] = digest?.Trim() ?? string.Empty,
            });
            if (!string.IsNullOrWhiteSpace(fromPack))
                return fromPack!;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("ContextRouter: prompt pack 无 context_depth 模板: {Error}", ex.Message);
        }

        var sb = new StringBuilder();
        sb.AppendLine("Decide whether answering the current user input needs more conversation history than the last turn.");
        sb.AppendLine("Reply with one JSON object only:");
        sb.AppendLine("{\"need_more_history\": true|false, \"turn_count\": 0-20, \"message_count\": 0-40, \"reason\": \"short\"}");
        sb.AppendLine("need_more_history is true only when the input refers to something said earlier that the last turn does not contain.");
        if (!string.IsNullOrWhiteSpace(digest))
        {
            sb.AppendLine();
            sb.AppendLine("Session digest:");
            sb.AppendLine(Truncate(digest, 400));
        }
        sb.AppendLine();
        sb.AppendLine("Last turn:");
        sb.AppendLine("User: " + lastUser);
        sb.AppendLine("Assistant: " + lastAssistant);
        sb.AppendLine();
        sb.AppendLine("Current input: " + input);
        return sb.ToString();
    }

    /// <summary>Reads the first JSON object in the reply; null when there is none.</summary>
    private static ContextDecision? ParseDecision(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Takes the span from the first '{' to the last '}', so prose around the object is
        // tolerated. Two separate objects in one reply make the span invalid JSON, and the result
        // is null.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        if (start < 0 || end <= start)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(raw.Substring(start, end - start + 1));
            var root = doc.RootElement;
            // need_more_history must be a JSON boolean; a string such as "true" makes the whole
            // reply unparsable.
            if (!root.TryGetProperty("need_more_history", out var need)
                || (need.ValueKind != JsonValueKind.True && need.ValueKind != JsonValueKind.False))
                return null;

            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? string.Empty
                : string.Empty;
            if (!need.GetBoolean())
                return Keep("model: " + reason);

            // Missing, negative or non-integer counts read as 0. Examples: message_count 7 alone
            // gives (7+1)/2 = 4 turns. turn_count 30 alone gives 60 messages, and the two are then
            // clamped to 20 and 40. Neither given yields 20 and 40.
            var turns = ReadInt(root, "turn_count");
            var messages = ReadInt(root, "message_count");
            // 只给了一个维度时，按每轮约两条消息补齐另一个。
            if (turns <= 0 && messages <= 0)
                turns = MaxTurns;
            if (turns <= 0)
                turns = (messages + 1) / 2;
            if (messages <= 0)
                messages = turns * 2;
            return Deeper(Math.Min(turns, MaxTurns), Math.Min(messages, MaxMessages), "model: " + reason);
        }
        catch (JsonException)
        {
            // Malformed JSON between the braces yields null, which the caller turns into the
            // default window.
            return null;
        }
    }

    private static int ReadInt(JsonElement root, string name)
    {
        // Accepts an integer number or a numeric string. A fractional number like 3.5 fails
        // TryGetInt32 and reads as 0.
        if (!root.TryGetProperty(name, out var v))
            return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n))
            return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s))
            return s;
        return 0;
    }

    private static ContextDecision Keep(string reason) => new()
    {
        NeedMoreHistory = false,
        TurnCount = 0,
        MessageCount = 0,
        Reason = reason,
    };

    private static ContextDecision Deeper(int turns, int messages, string reason) => new()
    {
        NeedMoreHistory = true,
        TurnCount = turns,
        MessageCount = messages,
        Reason = reason,
    };

    private static string Truncate(string? text, int max)
    {
        // Newlines become spaces so the text stays on one prompt line. A cut text gets an
        // ellipsis, making it max + 1 characters long.
        var t = (text ?? string.Empty).Replace("\r\n", " ").Replace('\n', ' ').Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }
}
