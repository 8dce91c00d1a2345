/*
 * Holds regular expressions produced by the .NET regex source generator through GeneratedRegex
 * partial methods, plus SanitizePattern, which strips negative lookbehind groups from a pattern
 * string. The routing code calls four of them: CodeOrMathSymbolRegex feeds the complexity score,
 * AudioOutputAutoTriggerRegex and SensitiveContentAutoTriggerRegex choose a capability tag in that
 * order, and ChinesePunctuationRegex splits text into keywords. The other patterns are
 * alternations of Chinese and English phrases; some put .* between two terms, so both terms must
 * appear in that order on one line.
 */
using System.Text.RegularExpressions;

namespace Sydario.IntelligentRouting;

/// <summary>
/// 正则表达式辅助类
/// </summary>
public static partial class RegexHelper
{
    /// <summary>
    /// 移除正则表达式中不支持的特性
    /// </summary>
    public static string SanitizePattern(string pattern)
    {
        // Null, empty or whitespace-only input is returned unchanged, so a null pattern comes back
        // as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return pattern;
        }

        // 移除 (?<!...) 负后行断言
        // 保留 (?=...) 正先行断言和 (?!...) 负先行断言

        // 简单实现：移除 (?<!...) 及其内容（匹配到下一个 )）
        var result = new System.Text.StringBuilder();
        // Walks the pattern one character at a time and copies it, skipping each (?<! group whole.
        // Example: a(?<!b)c becomes ac, while (?<= lookbehind and (?= or (?! lookahead groups are
        // copied untouched.
        var i = 0;
        while (i < pattern.Length)
        {
            // The bound requires at least one character after the four-character opener, so a
            // pattern that ends exactly in (?<! is copied as it is.
            if (i < pattern.Length - 4 &&
                pattern[i] == '(' && pattern[i + 1] == '?' && pattern[i + 2] == '<' && pattern[i + 3] == '!')
            {
                // 找到匹配的右括号
                var depth = 1;
                // depth already counts the opener, and the scan starts just past it.
                var j = i + 4;
                // Stops when depth returns to 0, leaving j just past the matching closing
                // parenthesis; with no closing parenthesis, j reaches the end and the rest of the
                // pattern is dropped.
                while (j < pattern.Length && depth > 0)
                {
                    // An opening parenthesis preceded by a backslash is treated as a literal and
                    // not counted, so nested groups are skipped whole: (?<!(x))y yields y, with
                    // depth rising to 2 at the inner group and falling back to 0 at the second
                    // closing parenthesis.
                    if (pattern[j] == '(' && j > 0 && pattern[j - 1] != '\\')
                    {
                        depth++;
                    }
                    else if (pattern[j] == ')')
                    {
                        depth--;
                    }

                    // Advancing after every character, including the closing one, is what leaves j
                    // past the group when the loop ends.
                    j++;
                }
                // 跳过整个 (?<!...) 组
                i = j;
            }
            else
            {
                // Characters outside a skipped group are copied in their original order, escape
                // sequences included.
                result.Append(pattern[i]);
                i++;
            }
        }

        // Because whole groups are removed, anything nested inside them, such as lookaheads or
        // captures, disappears with them, and capture group numbers after a removed capture shift
        // down.
        return result.ToString();
    }

    /// <summary>
    /// 敏感内容检测正则表达式
    /// </summary>
    [GeneratedRegex("分析|对比|评估|判断|推理|逻辑|数学|计算|政治|经济|法律|敏感|安全|不良|违规",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex SensitiveContentAutoTriggerRegex();

    /// <summary>
    /// 音频输出自动触发检测
    /// </summary>
    [GeneratedRegex("你(能|会)(做|干)什么|你(能|会)干什么|介绍一下你自己|你是(谁|什么)|你有什么功能|你能帮我什么|what\\s+can\\s+you\\s+do|what\\s+do\\s+you\\s+do|what\\s+are\\s+your\\s+capabilities|tell\\s+me\\s+about\\s+yourself|who\\s+are\\s+you|what\\s+are\\s+you",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex AudioOutputAutoTriggerRegex();

    /// <summary>
    /// 身份询问检测
    /// </summary>
    [GeneratedRegex("你是谁|你是什么|介绍一下你(自己)?(?!\\s*叫)|who\\s+are\\s+you|what\\s+are\\s+you",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex SelfIntroductionQueryRegex();

    #region 能力扩展标签正则表达式

    /// <summary>
    /// 代码或数学符号检测
    /// </summary>
    [GeneratedRegex("```|[{}\\[\\]=<>+*/^%∑∫√≠≤≥]|\\b(def|class|function|return)\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex CodeOrMathSymbolRegex();

    /// <summary>
    /// 代码生成检测
    /// </summary>
    [GeneratedRegex("写代码|编写代码|代码生成|编写程序|编程|写(.)*的函数|实现(.)*功能|code\\s*generation|coding",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex CodeGenerationRegex();

    /// <summary>
    /// 代码解释检测
    /// </summary>
    [GeneratedRegex("什么意思|代码解释|解释代码|这段代码|帮我看下代码|spec.?integration|代码片段",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex CodeExplanationRegex();

    /// <summary>
    /// 代码审查检测
    /// </summary>
    [GeneratedRegex("审查代码|代码审查|检查代码|重构|代码优化|代码评裁|bug修复",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex CodeReviewRegex();

    /// <summary>
    /// 代码调试检测
    /// </summary>
    [GeneratedRegex("调试|报错|异常|抛出异常|断点|单步|trace[-\\s]*back",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex CodeDebuggingRegex();

    // ==================== 工作场景能力 ====================

    /// <summary>
    /// 邮件写作检测
    /// </summary>
    [GeneratedRegex("写邮件|邮件写作|回复邮件|邮件模板|邮件格式",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex EmailWritingRegex();

    /// <summary>
    /// 报告写作检测
    /// </summary>
    [GeneratedRegex("写报告|报告生成|生成报告|工作汇报|例会|mid-?term",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex ReportWritingRegex();

    /// <summary>
    /// 文案创作检测
    /// </summary>
    [GeneratedRegex("广告文案|宣传口号|推销文案|文案策划|创意文案|营销文案",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex AdCopyRegex();

    /// <summary>
    /// 简历优化检测
    /// </summary>
    [GeneratedRegex("简历|求职简历|简历优化|简历模板|cv|resume",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex ResumeRegex();

    // ==================== 教育科研能力 ====================

    /// <summary>
    /// 论文辅助检测
    /// </summary>
    [GeneratedRegex("写论文|论文写作|论文摘要|论文修改|论文润色|毕业论文",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex PaperWritingRegex();

    /// <summary>
    /// 文献综述检测
    /// </summary>
    [GeneratedRegex("文献综述|文献整理|文献分析",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex LiteratureReviewRegex();

    /// <summary>
    /// 语法批改检测
    /// </summary>
    [GeneratedRegex("语法检查|语法批改|语言润色|描述优化|文章润色",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex GrammarCorrectionRegex();

    /// <summary>
    /// 概念解释检测
    /// </summary>
    [GeneratedRegex("什么是|概念解释|术语解释|定义解释|名词解释|概念说明",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex ConceptExplanationRegex();

    // ==================== 创意写作能力 ====================

    /// <summary>
    /// 小说创作检测
    /// </summary>
    [GeneratedRegex("写小说|小说创作|创作小说|故事写作|情节设计|续写",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex NovelCreationRegex();

    /// <summary>
    /// 诗歌创作检测
    /// </summary>
    [GeneratedRegex("写诗|诗歌创作|作曲|填词|创作歌词",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex PoemCreationRegex();

    /// <summary>
    /// 脚本创作检测
    /// </summary>
    [GeneratedRegex("剧本创作|脚本写作|角色设定|剧情构思|分镜头",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex ScriptCreationRegex();

    // ==================== 数据分析能力 ====================

    /// <summary>
    /// 数据分析检测
    /// </summary>
    [GeneratedRegex("数据分析|统计分析|趋势分析|相关性分析|数据可视化",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex DataAnalysisRegex();

    /// <summary>
    /// 数学计算检测
    /// </summary>
    [GeneratedRegex("数学计算|方程求解|积分|微分|矩阵|统计|概率",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex MathCalculationRegex();

    // ==================== 逻辑推理能力 ====================

    /// <summary>
    /// 逻辑分析检测
    /// </summary>
    [GeneratedRegex("分析.*逻辑|判断.*正误|推理.*结论|因果.*关系|前提.*结论|因果分析",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex LogicalAnalysisRegex();

    /// <summary>
    /// 定义解释检测
    /// </summary>
    [GeneratedRegex("定义|概念解释|定义说明|为什么叫|意味着什么",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex DefinitionExplanationRegex();

    /// <summary>
    /// 关系推断检测
    /// </summary>
    [GeneratedRegex("类比|相似|不同|区别|对比|比较|关系",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex RelationshipInferenceRegex();

    // ==================== 文档理解能力 ====================

    /// <summary>
    /// 文档理解检测
    /// </summary>
    [GeneratedRegex("文档理解|理解.*文献|分析.*资料|阅读.*资料|文档分析",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex DocumentUnderstandingRegex();

    /// <summary>
    /// 摘要生成检测
    /// </summary>
    [GeneratedRegex("生成摘要|写摘要|总结要点|提炼要点|全文总结|摘要",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex SummaryGenerationRegex();

    /// <summary>
    /// 信息提取检测
    /// </summary>
    [GeneratedRegex("提取.*关键信息|找出.*关键词|关键词提取|信息提取|数据抽取",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex InformationExtractionRegex();

    // ==================== RAG 检索增强 ====================

    /// <summary>
    /// 知识检索检测
    /// </summary>
    [GeneratedRegex("查询.*知识库|搜索.*资料|检索.*文档|知识检索|文档检索",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex KnowledgeRetrievalRegex();

    /// <summary>
    /// 问答系统检测
    /// </summary>
    [GeneratedRegex("基于.*知识回答|根据.*文档回答|基于检索回答|知识库问答|RAG问答|文档问答",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex KnowledgeQARegex();

    #endregion 能力扩展标签正则表达式

    /// <summary>
    /// 中文字符或标点符号分割正则表达式
    /// </summary>
    [GeneratedRegex(@"[\p{IsCJKUnifiedIdeographs}\p{P}\s]+")]
    public static partial Regex ChinesePunctuationRegex();
}
