/*
 * Decides whether an assistant reply must be rewritten into another language and, if so, asks a
 * locally installed Ollama model to translate it. ProcessLanguageAsync runs a chain of early exits
 * before any translation: the skip heuristics, the DisableTranslation flag, an explicit
 * output-language request the reply already meets, matching detected languages, and the
 * EnableFallbackTranslation flag. Only after all of these does TranslateResponseAsync pick a
 * model, build a prompt (from the prompt pack when one is injected, otherwise inline) and call the
 * model. Failures along the way return the original reply unchanged. The static helpers hold the
 * text heuristics, share no state and can be called without an instance.
 */
using Sydario.IntelligentRouting.Prompt;
using Sydario.IntelligentRouting.Prompt.Pack;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Models;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.IntelligentRouting.Utils
{
    /// <summary>
    /// 语言路由器实现
    /// </summary>
    public class LanguageRouter : ILanguageRouter
    {
        private readonly IWslContainerdLogger _logger;
        private readonly LanguageDetectionService _languageDetectionService;
        private readonly IModelManagementService _modelManagementService;
        private readonly IOllamaService _ollamaService;
        private readonly LanguageRouterOptions _options;
        /// <summary>
        /// Optional; when null, or when building the persona fails, the translation prompt uses the
        /// default agent name and no user address.
        /// </summary>
        private readonly IPersonaContextBuilder _personaBuilder;
        /// <summary>
        /// Optional; when null, BuildTranslationPrompt falls back to its inline prompt template.
        /// </summary>
        private readonly IPromptPackService _promptPack;

        /// <summary>
        /// Logger, detection, model-management and Ollama services are required and throw
        /// ArgumentNullException when null; missing options default to translation enabled with
        /// fallback on.
        /// </summary>
        public LanguageRouter(
            IWslContainerdLogger logger,
            LanguageDetectionService languageDetectionService,
            IModelManagementService modelManagementService,
            IOllamaService ollamaService,
            LanguageRouterOptions? options = null,
            IPersonaContextBuilder? personaBuilder = null,
            IPromptPackService? promptPack = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _languageDetectionService = languageDetectionService ?? throw new ArgumentNullException(nameof(languageDetectionService));
            _modelManagementService = modelManagementService ?? throw new ArgumentNullException(nameof(modelManagementService));
            _ollamaService = ollamaService ?? throw new ArgumentNullException(nameof(ollamaService));
            _options = options ?? new LanguageRouterOptions();
            _personaBuilder = personaBuilder;
            _promptPack = promptPack;
        }

        /// <summary>
        /// 处理语言（核心方法）
        /// </summary>
        public async Task<string> ProcessLanguageAsync(string userInput, string aiResponse, CancellationToken cancellationToken = default)
        {
            // Exceptions from detection or translation are logged and the unmodified aiResponse is
            // returned, so they do not propagate to the caller.
            try
            {
                _logger.LogDebug("🌐 开始语言处理 - 用户输入: '{0}', AI响应: '{1}'", userInput, aiResponse);

                // 避免对「空/复述用户原文/无需翻译」的片段再调一次翻译模型，导致界面再出一段重复文本
                if (ShouldSkipLanguageProcessing(userInput, aiResponse))
                {
                    _logger.LogInformation("🌐 跳过语言处理（空响应/复述/无效文本）");
                    // Only this exit maps a null aiResponse to an empty string; null, blank,
                    // one-character and punctuation-only replies all stop here, so the later steps
                    // work on a non-blank reply.
                    return aiResponse ?? string.Empty;
                }

                // 可关闭功能层翻译（避免二次加工导致格式被破坏）
                if (_options.DisableTranslation)
                {
                    // Checked before any language detection, so a disabled router does no
                    // detection work at all.
                    _logger.LogInformation("🌐 翻译已禁用（DisableTranslation），直接返回原始响应");
                    return aiResponse;
                }

                // 1. 检测用户输入语言
                var userLanguage = DetectUserLanguage(userInput);

                // 2. 检测响应语言
                var responseLanguage = DetectResponseLanguage(aiResponse);

                // 2.5 用户是否明确要求输出语言（如「译成中文」「translate to English」）
                var explicitLanguage = ExplicitOutputLanguage.TryGet(userInput);

                // An explicit output request outranks the detected user language, both in the
                // check below and when choosing the translation target.
                _logger.LogInformation("🌐 语言检测结果 - 用户语言: '{0}', 响应语言: '{1}', 明确输出语言: '{2}'",
                    userLanguage, responseLanguage, explicitLanguage ?? "-");

                // 3. 用户明确要求且响应已匹配 → 直接放行（不依赖通用兜底开关）
                if (explicitLanguage != null &&
                    string.Equals(explicitLanguage, responseLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    // Handled before NeedsLanguageProcessing, so a met explicit request returns
                    // without consulting the fallback flag; NeedsLanguageProcessing would also
                    // return false for this case.
                    _logger.LogInformation("🌐 跳过语言处理（用户明确要求 {0}，响应已匹配）", explicitLanguage);
                    return aiResponse;
                }

                // 4. 检查是否需要语言处理
                if (!NeedsLanguageProcessing(userInput, aiResponse))
                {
                    // NeedsLanguageProcessing repeats the skip check and detection; false here
                    // means the explicit language, or failing that the detected user language,
                    // equals the response language.
                    _logger.LogInformation("🌐 语言匹配，直接返回原始响应");
                    return aiResponse;
                }

                // 5. 需要翻译：仅在显式启用兜底时执行
                if (!_options.EnableFallbackTranslation)
                {
                    // Reached only when the languages differ, so turning EnableFallbackTranslation
                    // off leaves mismatched replies untranslated.
                    _logger.LogInformation("🌐 语言不一致但未启用兜底翻译 - 用户: '{0}', 响应: '{1}'，直接返回原始响应",
                        userLanguage, responseLanguage);
                    return aiResponse;
                }

                // Example: if the user writes Chinese but TryGet returns "en", the target is "en",
                // not the detected "zh".
                var targetLanguage = explicitLanguage ?? userLanguage;
                // TranslateResponseAsync catches its own errors and returns aiResponse when there
                // is no model, an empty result or an exception.
                var processedResponse = await TranslateResponseAsync(userInput, aiResponse, targetLanguage, responseLanguage, cancellationToken);

                _logger.LogInformation("🌐 语言处理完成 - 原始语言: '{0}' -> 目标语言: '{1}'",
                    responseLanguage, targetLanguage);

                return processedResponse;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "语言处理失败，返回原始响应");
                return aiResponse; // 失败时返回原始响应
            }
        }

        /// <summary>
        /// 检测用户输入语言
        /// </summary>
        public string DetectUserLanguage(string userInput)
        {
            return _languageDetectionService.DetectLanguage(userInput);
        }

        /// <summary>
        /// 检测响应语言
        /// </summary>
        public string DetectResponseLanguage(string aiResponse)
        {
            return _languageDetectionService.DetectLanguage(aiResponse);
        }

        /// <summary>
        /// 检查是否需要语言处理
        /// </summary>
        public bool NeedsLanguageProcessing(string userInput, string aiResponse)
        {
            // Applies the same skip rules as ProcessLanguageAsync, so callers using this method
            // alone get consistent answers.
            if (ShouldSkipLanguageProcessing(userInput, aiResponse))
            {
                return false;
            }

            var responseLanguage = DetectResponseLanguage(aiResponse);
            var explicitLanguage = ExplicitOutputLanguage.TryGet(userInput);
            // When the user names an output language, only that is compared with the response and
            // the detected user language is ignored; this comparison ignores case, while the
            // fallback comparison at the end is exact.
            if (explicitLanguage != null)
            {
                return !string.Equals(explicitLanguage, responseLanguage, StringComparison.OrdinalIgnoreCase);
            }

            return DetectUserLanguage(userInput) != responseLanguage;
        }

        /// <summary>
        /// 是否应跳过「以工具结果为源、再交给语言模型转述」的二次处理（避免与原 UI 文本双输出、摘要干扰 LLM）。
        /// </summary>
        public static bool ShouldSkipLanguageProcessing(string? userInput, string? aiResponse)
        {
            // Checks run from cheapest to costliest; any true result means the reply is returned
            // as is.
            if (string.IsNullOrWhiteSpace(aiResponse))
            {
                return true;
            }

            var ar = aiResponse.Trim();
            // A single visible character after trimming, such as "1" or "好", is not translated.
            if (ar.Length <= 1)
            {
                return true;
            }

            // Replies made only of punctuation, whitespace and symbol characters, for example "!!"
            // or "--", carry no language to translate.
            if (ar.All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c) || char.IsSymbol(c)))
            {
                return true;
            }

            var ui = (userInput ?? string.Empty).Trim();
            // Without user text there is nothing to compare for echoes or commands, so the reply
            // is not skipped.
            if (ui.Length == 0)
            {
                return false;
            }

            // Both sides lose punctuation and whitespace before comparison, so spacing and marks
            // do not defeat echo detection; case is ignored by the comparisons below.
            var normalizedUser = NormalizeForEchoCompare(ui);
            var normalizedAi = NormalizeForEchoCompare(ar);
            if (normalizedUser.Length > 0)
            {
                // Skips when the reply equals the user text, starts with it, or is a prefix of it
                // at least min(8, user length) characters long. Example: user "uname -a"
                // normalizes to "unamea" (6 characters, since '-' is punctuation); a reply "uname"
                // is a 5-character prefix, below min(8, 6) = 6, so it is not treated as an echo.
                if (normalizedAi.Equals(normalizedUser, StringComparison.OrdinalIgnoreCase) ||
                    normalizedAi.StartsWith(normalizedUser, StringComparison.OrdinalIgnoreCase) ||
                    (normalizedUser.StartsWith(normalizedAi, StringComparison.OrdinalIgnoreCase) &&
                     normalizedAi.Length >= Math.Min(8, normalizedUser.Length)))
                {
                    return true;
                }
            }

            // 工具链往往已产出完整、工作法一致的答复；再交给翻译模型易被「理解用户」风格带偏或重写
            if (LooksLikeAsciiShellFollowUp(ui) && ContainsCjk(ar))
            {
                // A short ASCII command-like input paired with a reply containing CJK ideographs
                // is left untouched.
                return true;
            }

            // 无论是否有上一轮 session，用户已明确要求「翻译成中文」「译成中文」等，
            // 而助手回复已是目标语言时，不应再二次走翻译模型（避免上下文不足、错译被二次加工）。
            if (LooksLikeExplicitOutputAlreadySatisfied(ui, ar))
            {
                // Because this check lives in the shared skip method, NeedsLanguageProcessing also
                // returns false when the explicit request is already met.
                return true;
            }

            return false;
        }

        /// <summary>
        /// 用户明确要求某一输出语言（指令/码/自然语言）且助手回复已是该语言 — 不应整条走翻译模型。
        /// 涵盖「翻译成中文：You're welcome!」等场景；若改写整条回复，会出现上下文不足的离谱翻译。
        /// </summary>
        public static bool LooksLikeExplicitOutputAlreadySatisfied(string? userInput, string? aiResponse)
        {
            // Returns false when the user named no output language or the reply is blank.
            var code = ExplicitOutputLanguage.TryGet(userInput ?? string.Empty);
            if (code == null || string.IsNullOrWhiteSpace(aiResponse))
            {
                return false;
            }

            var hasCjk = ContainsCjk(aiResponse);

            // "zh" needs any ideograph in U+4E00–U+9FFF; the four Latin-script codes need no such
            // ideograph plus at least one ASCII letter; "ja" accepts hiragana, katakana or those
            // ideographs, so Han-only text also counts; "ko" needs a Hangul syllable; any other
            // code is false. Example: code "en" with the reply "Bonjour" is true, since only the
            // script is checked.
            return code switch
            {
                "zh" => hasCjk,
                "en" or "fr" or "de" or "es" => !hasCjk && aiResponse.Any(c => c <= 127 && char.IsLetter(c)),
                "ja" => aiResponse.Any(c => c is (>= '\u3040' and <= '\u309f') or (>= '\u30a0' and <= '\u30ff') or (>= '\u4e00' and <= '\u9fff')),
                "ko" => aiResponse.Any(c => c is >= '\uac00' and <= '\ud7af'),
                _ => false
            };
        }

        /// <summary>
        /// 上一轮像纯 ASCII shell/指令（如 uname，echo Tools107_EN），结果多为描述性段落 — 视为工具衍生的短问句，勿再大段 LLM 转述。
        /// </summary>
        public static bool LooksLikeAsciiShellFollowUp(string userInput)
        {
            var ui = (userInput ?? string.Empty).Trim();
            // Inputs longer than 80 characters are not treated as commands.
            if (ui.Length == 0 || ui.Length > 80)
            {
                return false;
            }

            if (ContainsCjk(ui))
            {
                return false;
            }

            // 含非 ASCII 字符则不视为 shell 指令
            foreach (var ch in ui)
            {
                // Any character above 127 disqualifies the input, which also covers full-width
                // punctuation.
                if (ch > 127)
                {
                    return false;
                }
            }

            // A question mark marks the input as a question rather than a command.
            if (ui.Contains('?') || ui.Contains('？'))
            {
                return false;
            }

            // Splitting with a null separator array splits on whitespace; six or more tokens count
            // as prose. Example: "uname -a" has 2 tokens and returns true, while "show me the
            // kernel version now" has 6 and returns false.
            if (ui.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length >= 6)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks only the CJK Unified Ideographs block U+4E00–U+9FFF, so kana-only or Hangul-only
        /// text returns false.
        /// </summary>
        private static bool ContainsCjk(string text)
        {
            foreach (var ch in text)
            {
                if (ch is >= '\u4e00' and <= '\u9fff')
                {
                    return true;
                }
            }

            return false;
        }

        private static string NormalizeForEchoCompare(string text)
        {
            // Removes punctuation and whitespace but keeps letters, digits and symbols; "Hello,
            // world!" becomes "Helloworld".
            return new string(text.Where(c => !char.IsPunctuation(c) && !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// 翻译响应
        /// </summary>
        private async Task<string> TranslateResponseAsync(string userInput, string aiResponse, string targetLanguage, string sourceLanguage, CancellationToken cancellationToken)
        {
            // Each failure path here returns the untranslated aiResponse rather than throwing.
            try
            {
                // 获取已安装的模型
                var installedModels = await _modelManagementService.GetInstalledModelsAsync();
                // An empty or null model list ends translation before selection, so
                // SelectTranslationModel receives at least one model from this call.
                if (installedModels == null || !installedModels.Any())
                {
                    _logger.LogWarning("没有已安装的模型，无法进行翻译，返回原始响应");
                    return aiResponse;
                }

                // 选择合适的翻译模型
                var selectedModel = SelectTranslationModel(installedModels, targetLanguage, aiResponse.Length);
                // Null comes back when selection throws or finds nothing; both cases fall back to
                // the original reply.
                if (selectedModel == null)
                {
                    _logger.LogWarning("没有找到合适的翻译模型，返回原始响应");
                    return aiResponse;
                }

                _logger.LogInformation("选择翻译模型: {0}", selectedModel.Name);

                // 构建翻译提示（注入智能体名字与用户称呼，减少「又变回助手」）
                string? translationAgentName = null;
                string? translationUserAddress = null;
                // The persona lookup is best-effort: any exception leaves both values null and the
                // prompt uses its defaults.
                if (_personaBuilder != null)
                {
                    try
                    {
                        // Passes null as the first argument; only AgentName and UserAddress are
                        // taken from the result.
                        var persona = await _personaBuilder.BuildAsync(null, cancellationToken);
                        translationAgentName = persona.AgentName;
                        translationUserAddress = persona.UserAddress;
                    }
                    catch
                    {
                        /* 人格未加载时仍用默认「助手」 */
                    }
                }

                // sourceLanguage is the detected response language; targetLanguage is the explicit
                // or detected user language.
                var translationPrompt = BuildTranslationPrompt(
                    userInput, aiResponse, targetLanguage, sourceLanguage,
                    translationAgentName, translationUserAddress);
                
                // 使用Ollama服务进行翻译（使用新添加的简化API，降低温度获得更精确的翻译）
                var translatedResponse = await _ollamaService.GenerateSimpleTextAsync(
                    selectedModel.OllamaName,
                    translationPrompt,
                    0.3f,
                    "语言翻译");
                
                // A blank model output counts as failure, so an empty translation never replaces
                // the reply.
                if (string.IsNullOrWhiteSpace(translatedResponse))
                {
                    _logger.LogWarning("翻译结果为空，返回原始响应");
                    return aiResponse;
                }

                // Surrounding whitespace from the model is trimmed before returning.
                return translatedResponse.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "翻译失败，返回原始响应");
                return aiResponse;
            }
        }

        /// <summary>
        /// 构建翻译提示（优先 PromptPack Side/translation.md）
        /// </summary>
        private string BuildTranslationPrompt(
            string userInput,
            string aiResponse,
            string targetLanguage,
            string sourceLanguage,
            string? agentName = null,
            string? userAddress = null)
        {
            // GetLanguageNames takes the target first but returns (source, target); keep that
            // order when changing calls.
            var (sourceLang, targetLang) = GetLanguageNames(targetLanguage, sourceLanguage);
            // A blank agent name becomes the default assistant label. The address hint stays empty
            // unless a user address is given, in which case it becomes a clause starting with a
            // full-width semicolon.
            var name = string.IsNullOrWhiteSpace(agentName) ? "助手" : agentName!.Trim();
            var address = string.IsNullOrWhiteSpace(userAddress) ? string.Empty : $"；称呼用户为「{userAddress!.Trim()}」";

            // When a prompt pack is injected, its template wins and the inline one below is not
            // used.
            if (_promptPack != null)
            {
                // The pack's translation side task receives six placeholders, and AddressHint may
                // be an empty string.
                return _promptPack.FormatSideTask("translation", new Dictionary<string, string>
                {
                    ["SourceLanguage"] = sourceLang,
                    ["TargetLanguage"] = targetLang,
                    ["UserInput"] = userInput,
                    ["AiResponse"] = aiResponse,
                    ["AgentName"] = name,
                    ["AddressHint"] = address
                });
            }

            // In this raw string literal the indentation up to the closing quotes is removed; the
            // prompt embeds the question, the reply, the agent name and the rules, and ends with a
            // label the model continues from.
            return $"""
            你是一个专业的翻译助手。请将以下AI响应从{sourceLang}翻译成{targetLang}。

            用户原始问题：{userInput}

            AI原始响应（{sourceLang}）：
            {aiResponse}

            翻译要求：
            1. 保持原意的准确性和完整性
            2. 使用自然流畅的{targetLang}表达
            3. 保持 {name} 的语气与称呼习惯{address}（不要改成另一个角色）
            4. 如果是技术内容，保持专业术语的准确性
            5. 只返回翻译后的文本，不要添加任何解释

            翻译结果（{targetLang}）：
            """;
        }

        /// <summary>
        /// 选择翻译模型
        /// </summary>
        private ModelConfiguration? SelectTranslationModel(List<ModelConfiguration> installedModels, string targetLanguage, int contentLength)
        {
            // Three tiers, each taking the first match in list order: multilingual by size, then
            // general, then the first installed model; any exception is logged and yields null.
            try
            {
                // 优先选择支持多语言的模型
                var multilingualModels = installedModels
                    .Where(m => m.Tags.Contains("multilingual") || m.Tags.Contains("translation") || 
                               m.Name.ToLower().Contains("qwen") || m.Name.ToLower().Contains("gemma"))
                    .ToList();

                // A model counts as multilingual when it has a multilingual or translation tag, or
                // its lowercased name contains qwen or gemma.
                if (multilingualModels.Any())
                {
                    // 考虑内容长度，选择合适的模型
                    var selectedModel = contentLength < 500 
                        ? multilingualModels.FirstOrDefault(m => m.Name.ToLower().Contains("2b") || m.Name.ToLower().Contains("3b"))
                        : multilingualModels.FirstOrDefault(m => m.Name.ToLower().Contains("7b") || m.Name.ToLower().Contains("8b"));

                    // Replies under 500 characters look for names containing 2b or 3b, longer ones
                    // look for 7b or 8b. Example: a 300-character reply with models "qwen2.5:7b"
                    // then "gemma2:2b" picks "gemma2:2b". If no size matches, selection falls
                    // through to the general tier even when multilingual models exist.
                    if (selectedModel != null)
                    {
                        _logger.LogDebug("选择多语言模型: {0}", selectedModel.Name);
                        return selectedModel;
                    }
                }

                // 选择通用模型
                var generalModels = installedModels
                    .Where(m => m.Tags.Contains("general") || m.Tags.Contains("chat") || 
                               !m.Tags.Any()) // 没有标签的模型也视为通用模型
                    .ToList();

                if (generalModels.Any())
                {
                    // General models carry a general or chat tag or have no tags at all; the
                    // shortest name wins, and because OrderBy is stable, ties keep list order.
                    var selectedModel = generalModels.OrderBy(m => m.Name.Length).FirstOrDefault(); // 选择名称最短的作为通用模型
                    if (selectedModel != null)
                    {
                        _logger.LogDebug("选择通用模型: {0}", selectedModel.Name);
                        return selectedModel;
                    }
                }

                // 最后回退：使用第一个可用模型
                var fallbackModel = installedModels.FirstOrDefault();
                // Reached when neither tier matched; a non-empty list always yields a model here.
                if (fallbackModel != null)
                {
                    _logger.LogDebug("使用回退模型: {0}", fallbackModel.Name);
                    return fallbackModel;
                }

                // Only an empty installedModels list reaches this point.
                _logger.LogWarning("没有找到任何可用的翻译模型");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "选择翻译模型时发生错误");
                return null;
            }
        }

        /// <summary>
        /// 获取语言名称
        /// </summary>
        private (string sourceLang, string targetLang) GetLanguageNames(string targetLanguage, string sourceLanguage)
        {
            // Maps the supported codes to Chinese display names for the prompt.
            var languageNames = new Dictionary<string, string>
            {
                { "zh", "中文" },
                { "en", "英文" },
                { "es", "西班牙文" },
                { "fr", "法文" },
                { "de", "德文" },
                { "ja", "日文" },
                { "ko", "韩文" }
            };

            // Unknown codes pass through unchanged, so "it" appears in the prompt as "it".
            var sourceLang = languageNames.GetValueOrDefault(sourceLanguage, sourceLanguage);
            var targetLang = languageNames.GetValueOrDefault(targetLanguage, targetLanguage);

            return (sourceLang, targetLang);
        }
    }

    /// <summary>
    /// LanguageRouter 行为开关
    /// </summary>
    public sealed class LanguageRouterOptions
    {
        /// <summary>
        /// 是否完全禁用功能层语言兜底翻译（默认不禁用）
        /// </summary>
        public bool DisableTranslation { get; set; } = false;

        /// <summary>
        /// 是否启用兜底翻译（当 DisableTranslation=false 时生效）
        /// </summary>
        public bool EnableFallbackTranslation { get; set; } = true;
    }
}
