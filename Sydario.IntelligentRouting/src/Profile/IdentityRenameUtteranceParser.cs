namespace Sydario.IntelligentRouting.Profile;

/// <summary>
/// Recognises clear rename imperatives (「叫我小明」「你叫小阳」) and identity questions
/// (「你叫什么」「你应该叫我什么」) in a user's message.
/// </summary>
public static class IdentityRenameUtteranceParser
{
    private const string Name = @"[「“""'『]?(?<name>[^「」“”""'『』，,。！!？?\s]{1,31}?)[」”""'』]?";

    private static readonly Regex UserAddressPattern = new(
        @"^(?:请|以后|今后|从现在起|从今天起|那)?(?:你)?(?:以后|就|可以)?(?:叫我|称呼我|喊我|管我叫)(?:为|做|作)?\s*" + Name + "(?:吧|就好|就行|好了)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex AgentNamePattern = new(
        @"^(?:以后|今后|从现在起|从今天起|那)?(?:你(?:以后|就|的名字)?(?:叫|改名叫|改名为|改叫|就叫)(?!我)|你的名字(?:改成|改为|就叫)|我(?:要|想)?(?:叫你|给你起名叫|管你叫))\s*" + Name + "(?:吧|好了)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnUserAddressPattern = new(
        @"^(?:please\s+)?call\s+me\s+(?<name>[^\s?,.!]{1,31})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex EnAgentNamePattern = new(
        @"^(?:your\s+name\s+is(?:\s+now)?|i(?:'ll|\s+will)\s+call\s+you)\s+(?<name>[^\s?,.!]{1,31})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex QuestionPattern = new(
        @"叫什么|叫啥|叫谁|叫我(?:什么|啥|谁)|怎么称呼|称呼我什么|什么名字|名字是什么|what(?:'s|\s+is)\s+your\s+name|what\s+do\s+you\s+call\s+me",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>True for a short question about the assistant's name or how the user is addressed.</summary>
    public static bool IsIdentityQuestion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var t = text.Trim();
        return t.Length <= 30 && QuestionPattern.IsMatch(t);
    }

    /// <summary>
    /// Parses an imperative rename; questions, invalid names and other text give false.
    /// </summary>
    public static bool TryParse(string? userInput, out IdentityRenameKind kind, out string? newName)
    {
        kind = IdentityRenameKind.AgentName;
        newName = null;
        if (string.IsNullOrWhiteSpace(userInput))
            return false;

        var text = userInput.Trim().TrimEnd('。', '.', '!', '！', '~', '～', ' ');
        if (text.Length == 0 || IsIdentityQuestion(text) || text.EndsWith('?') || text.EndsWith('？'))
            return false;

        Match m;
        // The user-address forms contain 叫我, so they are tried before the agent-name forms.
        if ((m = UserAddressPattern.Match(text)).Success || (m = EnUserAddressPattern.Match(text)).Success)
            kind = IdentityRenameKind.UserAddress;
        else if ((m = AgentNamePattern.Match(text)).Success || (m = EnAgentNamePattern.Match(text)).Success)
            kind = IdentityRenameKind.AgentName;
        else
            return false;

        var name = m.Groups["name"].Value.Trim();
        if (!IdentityNameValidation.IsValidRenameCandidate(name))
            return false;

        newName = name;
        return true;
    }

    /// <summary>The identity_rename tool's target parameter for a kind.</summary>
    public static string TargetParam(IdentityRenameKind kind)
        => kind == IdentityRenameKind.UserAddress ? "user_address" : "agent_name";
}
