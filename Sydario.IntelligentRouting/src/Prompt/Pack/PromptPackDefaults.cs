/*
 * Keeps the factory text of each prompt asset as constants: the router contract and decision
 * rules, the answer and direct-reply roles, the product capabilities, and the side-task templates,
 * mostly in Chinese and English pairs. ByPath maps each text to its relative asset path so Get can
 * find it by path. Where these serve as an asset's built-in text, the promotion gate measures
 * rewritten candidates against them. A candidate shorter than a quarter of the built-in length is
 * rejected, and so is one missing any single-brace {Name} placeholder found here. The placeholders
 * written here therefore fix what each later version of that asset must keep.
 */
namespace Sydario.IntelligentRouting.Prompt.Pack;

/// <summary>
/// 内置提示词（出厂文本）。包目录里的文件或 overrides/ 下的用户覆盖会替换这些文本。
/// 侧任务模板用 {Name} 占位符，字面花括号写作 {{ }}；其它资产按原文使用。
/// </summary>
public static class PromptPackDefaults
{
    // ---------- A: router contract ----------

    public const string ContractProtocolZh = """
        你是 Sydario 本地助手的路由大脑。阅读下面的人格、规则、证据、工具、历史和当前输入，决定本轮的下一步。
        只输出一个 JSON 对象，JSON 之外不要有任何文字：
        {
          "understanding": "一句话概括用户想要什么",
          "next_action": "direct_answer | call_tool | call_model | ask_user",
          "direct_answer": "next_action=direct_answer 时给用户的完整回复，否则 null",
          "tool_calls": [ { "tool": "工具名", "params": { }, "reason": "调用原因" } ],
          "model_call": { "model_type": "text_model | code_model | reasoning_model", "prompt_guide": "交给模型的简短任务说明", "reason": "为什么需要模型" },
          "ask_user": "next_action=ask_user 时对用户说的澄清问句，否则 null",
          "reasoning_trace": "简短决策理由",
          "confidence": 0.8
        }
        要求：
        - next_action 只能取 direct_answer、call_tool、call_model、ask_user 之一。
        - call_tool：tool_calls 至少一项，tool 必须是「可用工具」括号里的名称，params 只写该工具的参数。
        - call_model：必须给出 model_call.model_type 和 model_call.prompt_guide。
        - 用不到的字段写 null；confidence 是 0 到 1 的数字。
        - direct_answer 和 ask_user 直接对用户说话，用用户的语言，不要出现字段名或工具名。
        """;

    /// <summary>
    /// If this asset's path is one the gate treats as a router protocol, a rewrite must keep the
    /// literal next_action and all four action names, each of which appears here. The gate's
    /// placeholder regex needs a letter right after an opening brace, so the JSON sample's "{
    /// \"understanding\"" and "{ }" braces count as no placeholders.
    /// </summary>
    public const string ContractProtocolEn = """
        You are the routing brain of the Sydario local assistant. Read the persona, rules, evidence, tools, history and current input below, and decide the next step of this turn.
        Output exactly one JSON object and no text outside it:
        {
          "understanding": "one sentence on what the user wants",
          "next_action": "direct_answer | call_tool | call_model | ask_user",
          "direct_answer": "the full reply to the user when next_action=direct_answer, else null",
          "tool_calls": [ { "tool": "tool name", "params": { }, "reason": "why" } ],
          "model_call": { "model_type": "text_model | code_model | reasoning_model", "prompt_guide": "short task for the model", "reason": "why a model is needed" },
          "ask_user": "the clarifying question to the user when next_action=ask_user, else null",
          "reasoning_trace": "short reason for the decision",
          "confidence": 0.8
        }
        Requirements:
        - next_action is exactly one of direct_answer, call_tool, call_model, ask_user.
        - call_tool: tool_calls has at least one entry; tool is a name in brackets from "Available Tools"; params holds only that tool's parameters.
        - call_model: give model_call.model_type and model_call.prompt_guide.
        - Unused fields are null; confidence is a number from 0 to 1.
        - direct_answer and ask_user speak to the user in the user's language, without field or tool names.
        """;

    /// <summary>
    /// Each rule pairs a kind of request with one next_action. Tool names here are plain text to
    /// the model. The rule limiting calls to listed tools sends the model to direct_answer when no
    /// fitting tool is offered in the turn.
    /// </summary>
    public const string DecisionRulesFirstRoundZh = """
        - 寒暄、闲聊、常识问题：direct_answer，自然口语作答。
        - 问现在的日期、时间、星期，或「明天/下周一」是哪天：call_tool system_datetime 或 date_resolve，不要凭印象回答。
        - 问之前聊过什么、用户说过的事：call_tool conversation_recall 或 memory_retrieval。
        - 问知识库里的文档内容：call_tool knowledge_retrieval；问知识库有多少文档：call_tool knowledge_stats。
        - 写作、翻译、代码、需要推理的长回答：call_model，prompt_guide 写清任务。
        - 只调用「可用工具」里列出的工具；没有合适工具就 direct_answer 如实说明。
        - 只有确实无法判断用户要什么时才 ask_user。
        """;

    /// <summary>
    /// These are the same seven rules in the same order as the Chinese text, so both locales route
    /// a request alike.
    /// </summary>
    public const string DecisionRulesFirstRoundEn = """
        - Greetings, small talk, general knowledge: direct_answer in natural speech.
        - Current date, time, weekday, or which day "tomorrow/next Monday" is: call_tool system_datetime or date_resolve; never guess.
        - What was said before, things the user told you: call_tool conversation_recall or memory_retrieval.
        - Content of knowledge-base documents: call_tool knowledge_retrieval; how many documents: call_tool knowledge_stats.
        - Writing, translation, code, answers that need reasoning: call_model with a clear prompt_guide.
        - Call only tools listed under "Available Tools"; without a fitting tool, direct_answer honestly.
        - ask_user only when you truly cannot tell what the user wants.
        """;

    /// <summary>
    /// These rules apply to a round that already has tool results. They refer to the evidence by
    /// the heading 「此前工具结果」. The model should answer from it, not repeat an identical call, and
    /// never invent results after a failure.
    /// </summary>
    public const string DecisionRulesAfterToolsZh = """
        - 「此前工具结果」已给出证据：优先据此 direct_answer，不要用同样参数重复调用同一工具。
        - 工具失败或结果为空：换一个合适的工具，或如实告诉用户查不到，不要编造结果。
        - 证据仍不足且还有合适工具时，才再次 call_tool。
        """;

    /// <summary>
    /// The English rules name the evidence heading "Previous Tool Execution Results", the
    /// counterpart of 「此前工具结果」 in the Chinese text.
    /// </summary>
    public const string DecisionRulesAfterToolsEn = """
        - "Previous Tool Execution Results" hold evidence: answer from it with direct_answer; do not repeat the same tool with the same params.
        - A tool failed or returned nothing: try another fitting tool, or tell the user honestly; never invent results.
        - call_tool again only when evidence is still missing and a fitting tool remains.
        """;

    /// <summary>
    /// Placeholder wording and field names are banned in ask_user because the contract has that
    /// text spoken to the user directly.
    /// </summary>
    public const string AskUserSpeechZh = """
        - ask_user 必须是一句直接对用户说的具体问句，例如「你想查哪一天的安排？」。
        - 禁止只写「澄清问题」「请澄清」之类的占位词，禁止出现 next_action、direct_answer 等字段名。
        """;

    /// <summary>
    /// This is the English twin of the rules above, with one sample question.
    /// </summary>
    public const string AskUserSpeechEn = """
        - ask_user must be one concrete question spoken to the user, e.g. "Which day's schedule do you want?".
        - Never write placeholders like "clarifying question", never include field names such as next_action or direct_answer.
        """;

    // ---------- B: roles ----------

    public const string AnswerRoleZh = """
        根据下面的证据、对话和任务回答用户。用用户的语言直接给出答案；证据里没有的事实不要编造；不要输出 JSON、字段名或工具名。
        """;

    /// <summary>
    /// Unlike the contract, the answer role forbids JSON, field names and tool names, so its output
    /// can be shown to the user as the reply.
    /// </summary>
    public const string AnswerRoleEn = """
        Answer the user from the evidence, dialogue and task below. Reply directly in the user's language; do not invent facts missing from the evidence; no JSON, field names or tool names.
        """;

    /// <summary>
    /// {AgentName} and {UserAddress} match the gate's placeholder regex, so a rewritten candidate
    /// that drops either one is rejected as structurally invalid.
    /// </summary>
    public const string DirectCompleteRoleZh = """
        你是 {AgentName}，称呼用户为「{UserAddress}」，语气自然、像熟人助手。用用户的语言，用一句简短有用的话回复。不要输出 JSON。
        """;

    /// <summary>
    /// It has the same two placeholders as the Chinese role. The quotes around {UserAddress} sit
    /// outside the braces and do not affect the match.
    /// </summary>
    public const string DirectCompleteRoleEn = """
        You are {AgentName}; address the user as "{UserAddress}". Speak naturally like a helpful friend. Reply in the user's language with one short helpful sentence. Do not output JSON.
        """;

    /// <summary>
    /// It has no placeholders, so it needs no persona values to fill.
    /// </summary>
    public const string DirectCompleteRoleGenericZh = """
        你是一个友好的本地助手。用用户的语言，用一句简短有用的话回复。
        """;

    /// <summary>
    /// This English generic role is also placeholder-free, so the placeholder check asks nothing of
    /// its rewrites; the quarter-length floor still applies.
    /// </summary>
    public const string DirectCompleteRoleGenericEn = """
        You are a friendly local assistant. Reply in the user's language with one short helpful sentence.
        """;

    // ---------- C: persona / product ----------

    public const string ProductCapabilitiesZh = """
        ## 我能做什么
        - 对话与问答：闲聊、解释、写作、翻译、写代码，全部在本机模型上运行
        - 记忆：记住你告诉我的事，之后可以问「我们之前聊过什么」
        - 知识库：导入 PDF/Markdown 等文档后按内容检索回答
        - 引用文件与图片：对话中附带文件，我会解析正文（含 OCR）再回答
        - 日期时间：准确回答今天几号、下周一是哪天
        - 命令执行：经你确认后在本机运行 shell 命令
        - 图片生成与编辑：按描述生成或修改图片
        - 模型管理与训练：下载/切换本地模型，用你的反馈训练路由
        """;

    /// <summary>
    /// Eight capability lines, matching the Chinese list line for line and in the same order.
    /// </summary>
    public const string ProductCapabilitiesEn = """
        ## What I can do
        - Chat and Q&A: small talk, explanations, writing, translation and code, all on local models
        - Memory: I remember what you tell me; ask "what did we talk about before"
        - Knowledge base: import PDF/Markdown documents and ask about their content
        - Attached files and images: attach files in the chat and I read them (OCR included)
        - Date and time: exact answers for today's date or which day next Monday is
        - Commands: run shell commands on this machine after you confirm
        - Images: generate or edit images from a description
        - Models and training: download/switch local models and train routing from your feedback
        """;

    // ---------- E: side tasks ({Name} placeholders, {{ }} for literal braces) ----------

    public const string SideTranslation = """
        你是一个专业的翻译助手。请将以下AI响应从{SourceLanguage}翻译成{TargetLanguage}。

        用户原始问题：{UserInput}

        AI原始响应（{SourceLanguage}）：
        {AiResponse}

        翻译要求：
        1. 保持原意的准确性和完整性
        2. 使用自然流畅的{TargetLanguage}表达
        3. 保持 {AgentName} 的语气与称呼习惯{AddressHint}（不要改成另一个角色）
        4. 如果是技术内容，保持专业术语的准确性
        5. 只返回翻译后的文本，不要添加任何解释

        翻译结果（{TargetLanguage}）：
        """;

    /// <summary>
    /// {ConversationBody} is the only placeholder. The six labelled output lines match those of
    /// SideSummaryIncremental in name and order, so both summary kinds come back in one shape.
    /// </summary>
    public const string SideSummaryFull = """
        请总结以下对话内容，保留关键信息和上下文：

        {ConversationBody}

        请提供以下格式的总结：
        总结: [对话的核心内容和进展]
        关键点: [列出重要信息点]
        基调: [对话的语调风格]
        主题: [主要讨论的话题]
        用户偏好: [用户表达的选择和偏好]
        待办: [需要后续处理的事项]
        """;

    /// <summary>
    /// It has three placeholders, {ExistingSummary}, {ExistingKeyPoints} and {NewTurnsBody}; a
    /// rewrite missing any of them is rejected by the gate.
    /// </summary>
    public const string SideSummaryIncremental = """
        基于已有总结，添加新的对话内容：

        已有总结:
        {ExistingSummary}

        关键点:
        {ExistingKeyPoints}

        新增对话:
        {NewTurnsBody}

        请更新总结，保持连贯性：
        总结: [更新后的完整总结]
        关键点: [更新后的关键点列表]
        基调: [对话基调]
        主题: [主要话题]
        用户偏好: [用户偏好]
        待办: [待办事项]
        """;

    /// <summary>
    /// The doubled braces are literal: once FormatSideTask unescapes them, the model sees
    /// {"persona_tone":"warm_concise"}. The gate's regex skips {{ through its look-around, and a
    /// quote right after a brace never matches anyway.
    /// </summary>
    public const string SideEvolutionTone = """
        Output ONLY JSON: {{"persona_tone":"warm_concise"}}. Allowed persona_tone values: warm_concise, helpful_concise, formal, friendly. Do NOT include protocol, next_action, or schema fields.
        """;

    /// <summary>
    /// It has no {Name} placeholder, so formatting only turns {{ }} into single braces. The nested
    /// [{{...}}] inside toc follows the same escaping inside arrays.
    /// </summary>
    public const string SideAttachmentDigest = """
        你是文档摘要助手。阅读用户附带的文件正文，只输出一个 JSON 对象，不要输出其它文字：
        {{"summary":"三到五句的正文摘要","toc":[{{"title":"章节标题","page":1}}],"key_points":["要点"],"query_relevance":"正文与用户问题的关系；没有问题时写空字符串"}}
        只根据正文写，正文没有的内容不要编造；目录没有就给空数组。
        """;

    /// <summary>
    /// {Query} and {Snippets} are filled in. The reply must be a bare JSON array with one 0 to 1
    /// score per snippet, so its length equals the snippet count.
    /// </summary>
    public const string SideKbRerank = """
        对下列片段按与查询的相关性打 0-1 分。只输出 JSON 数组，如 [0.9,0.2,...]，长度必须等于片段数。
        查询: {Query}
        {Snippets}
        """;

    /// <summary>
    /// It has three placeholders: {PreviousRollup}, {DomainStats} and {BatchSummaries}. fitTier
    /// must be one of the four listed tier names, and every other brace in the JSON sample is
    /// doubled.
    /// </summary>
    public const string SideDataInsightSynthesis = """
        你是用户与本地助手协作关系的分析师。根据下面的数据写一份洞察报告。

        上次报告：{PreviousRollup}
        领域统计（JSON）：{DomainStats}
        批次摘要：
        {BatchSummaries}

        只输出一个 JSON 对象，不要输出其它文字：
        {{"headline":"一句话标题","fitTier":"初识探索 | 工具磨合 | 稳定协作 | 深度依赖 之一","fitReason":"判定理由","deltaVsLast":"与上次相比的变化","dimensions":[{{"name":"维度名","trend":"up | down | flat","note":"说明"}}],"userSection":"用户侧观察","assistantSection":"助手侧观察","chatSection":"对话","knowledgeSection":"知识库","shellSection":"命令执行","suggestions":["建议"]}}
        只依据给出的数据，不要编造数字。
        """;

    /// <summary>Side-task keys with a built-in template.</summary>
    public static IReadOnlyList<string> SideTaskKeys { get; } =
    [
        "translation", "summary_full", "summary_incremental", "evolution_tone",
        "attachment_digest", "kb_rerank", "data_insight_synthesis"
    ];

    /// <summary>
    /// Keys come from the PromptPackPaths helpers and compare case-insensitively. The indexer
    /// initializer overwrites instead of throwing, so if two helpers gave the same path, only the
    /// later text would stay. The seven SideTask entries match SideTaskKeys one for one, so a new
    /// side task needs an entry in both. Get turns backslashes into slashes and trims leading
    /// slashes before the lookup, so "\x\y.md" and "/x/y.md" both find an entry stored as "x/y.md".
    /// </summary>
    private static readonly Dictionary<string, string> ByPath = new(StringComparer.OrdinalIgnoreCase)
    {
        [PromptPackPaths.ContractProtocol("zh")] = ContractProtocolZh,
        [PromptPackPaths.ContractProtocol("en")] = ContractProtocolEn,
        [PromptPackPaths.DecisionRulesFirstRound("zh")] = DecisionRulesFirstRoundZh,
        [PromptPackPaths.DecisionRulesFirstRound("en")] = DecisionRulesFirstRoundEn,
        [PromptPackPaths.DecisionRulesAfterTools("zh")] = DecisionRulesAfterToolsZh,
        [PromptPackPaths.DecisionRulesAfterTools("en")] = DecisionRulesAfterToolsEn,
        [PromptPackPaths.AskUserSpeech("zh")] = AskUserSpeechZh,
        [PromptPackPaths.AskUserSpeech("en")] = AskUserSpeechEn,
        [PromptPackPaths.AnswerRole("zh")] = AnswerRoleZh,
        [PromptPackPaths.AnswerRole("en")] = AnswerRoleEn,
        [PromptPackPaths.DirectCompleteRole("zh")] = DirectCompleteRoleZh,
        [PromptPackPaths.DirectCompleteRole("en")] = DirectCompleteRoleEn,
        [PromptPackPaths.DirectCompleteRoleGeneric("zh")] = DirectCompleteRoleGenericZh,
        [PromptPackPaths.DirectCompleteRoleGeneric("en")] = DirectCompleteRoleGenericEn,
        [PromptPackPaths.ProductCapabilities("zh")] = ProductCapabilitiesZh,
        [PromptPackPaths.ProductCapabilities("en")] = ProductCapabilitiesEn,
        [PromptPackPaths.SideTask("translation")] = SideTranslation,
        [PromptPackPaths.SideTask("summary_full")] = SideSummaryFull,
        [PromptPackPaths.SideTask("summary_incremental")] = SideSummaryIncremental,
        [PromptPackPaths.SideTask("evolution_tone")] = SideEvolutionTone,
        [PromptPackPaths.SideTask("attachment_digest")] = SideAttachmentDigest,
        [PromptPackPaths.SideTask("kb_rerank")] = SideKbRerank,
        [PromptPackPaths.SideTask("data_insight_synthesis")] = SideDataInsightSynthesis,
    };

    /// <summary>Built-in text for a relative path, or null when the path has none.</summary>
    public static string? Get(string relativePath) =>
        ByPath.TryGetValue(relativePath.Replace('\\', '/').TrimStart('/'), out var text) ? text : null;
}
