/*
 * Covers the routing library's rules for a chat turn, from reading the model's decision and
 * enriching it, through shell risk, rename parsing, profile publishing and time normalization, to
 * interrupts, caching, output language and model routing. Each piece is built directly with only a
 * TestLogger or an in-memory cache, so no container or database is involved.
 */
using Microsoft.Extensions.Caching.Memory;
using Sydario.IntelligentRouting;
using Sydario.IntelligentRouting.Brain;
using Sydario.IntelligentRouting.Concurrency;
using Sydario.IntelligentRouting.Core.Models;
using Sydario.IntelligentRouting.Memory;
using Sydario.IntelligentRouting.Profile;
using Sydario.IntelligentRouting.Shell;
using Sydario.IntelligentRouting.Utils;
using Xunit;

namespace Sydario.Tests.Routing;

/// <summary>The rules a chat turn rests on: reading the model's decision, shell risk, names and profile publishing.</summary>
public sealed class RoutingRuleTests
{
    [Fact]
    public async Task Decision_is_read_from_a_fenced_block_and_free_or_cut_text_is_incomplete()
    {
        var parser = new RouterDecisionParser(new TestLogger());

        // The JSON sits inside a json code fence, so the parser must strip the fence before
        // reading the object.
        var tool = await parser.ParseAsync("```json\n{\"next_action\": \"call_tool\", \"tool_calls\": [{\"tool\": \"date_resolve\", \"params\": {\"offset\": -1}, \"reason\": \"yesterday\"}]}\n```");
        Assert.Equal("call_tool", tool.NextAction);
        Assert.Equal("date_resolve", Assert.Single(tool.ToolCalls!).Tool);

        var asked = await parser.ParseAsync("{\"next_action\":\"ask_user\",\"ask_user\":\"哪一天？\"}");
        Assert.Equal(("ask_user", "哪一天？"), (asked.NextAction, asked.AskUser));
        // A link and a \u escape inside an answer are text, not a comment or a broken escape.
        var answer = await parser.ParseAsync("{\"next_action\":\"direct_answer\",\"direct_answer\":\"见 https://example.com \\u4f60\\u597d\"}");
        Assert.Equal("见 https://example.com 你好", answer.DirectAnswer);

        // Full-width quotes around keys and values are read; one inside the answer stays.
        var curly = await parser.ParseAsync("{\u201Cnext_action\u201D: \u201Cdirect_answer\u201D, \u201Cdirect_answer\u201D: \u201C他说\u201C你好\u201D。\u201D}");
        // The curly quotes around keys and values act as JSON quotes, while the pair nested in the
        // answer is kept literally.
        Assert.Equal(("direct_answer", "他说\u201C你好\u201D。"), (curly.NextAction, curly.DirectAnswer));

        // Plain prose and JSON cut off mid-token both come back as an "incomplete" decision rather
        // than an exception.
        Assert.Equal("incomplete", (await parser.ParseAsync("just some words")).NextAction);
        Assert.Equal("incomplete", (await parser.ParseAsync("{\"next_action\": \"call_tool\", \"tool_calls\": [{\"tool\": \"date_")).NextAction);
    }

    [Fact]
    public void A_tool_decision_without_calls_stores_a_plan_and_retrieves_for_a_question_about_one()
    {
        var plan = new RouterDecision { NextAction = "call_tool" };
        // A call_tool decision with no tool calls gets exactly one call. A reminder request gets
        // memory_storage, and a question about tomorrow gets memory_retrieval.
        RoutingDecisionEnricher.Enrich(plan, "提醒我明天查看邮件");
        Assert.Equal("memory_storage", Assert.Single(plan.ToolCalls!).Tool);

        var question = new RouterDecision { NextAction = "call_tool" };
        RoutingDecisionEnricher.Enrich(question, "明天有什么安排");
        Assert.Equal("memory_retrieval", Assert.Single(question.ToolCalls!).Tool);
    }

    [Fact]
    public void Shell_risk_is_safe_for_reading_high_for_destroying_and_medium_otherwise()
    {
        var classifier = new ShellRiskClassifier();

        // The working directory is the same in every case, so only the command decides: listing is
        // Safe, recursive delete and format are High, and creating a folder is Medium.
        Assert.Equal(ShellRiskLevel.Safe, classifier.Classify("dir", "/tmp"));
        Assert.Equal(ShellRiskLevel.High, classifier.Classify("rd /s /q C:\\data", "/tmp"));
        Assert.Equal(ShellRiskLevel.High, classifier.Classify("format D:", "/tmp"));
        Assert.Equal(ShellRiskLevel.Medium, classifier.Classify("mkdir build", "/tmp"));
    }

    [Fact]
    public async Task Names_and_profile_layers_follow_the_rename_and_publish_rules()
    {
        // A short name is accepted, while the same name with a question mark, or a 32-character
        // name, is rejected.
        Assert.True(IdentityNameValidation.IsValidRenameCandidate("小阳"));
        Assert.False(IdentityNameValidation.IsValidRenameCandidate("小阳？"));
        Assert.False(IdentityNameValidation.IsValidRenameCandidate(new string('a', 32)));

        // A "call me" phrase yields a UserAddress rename with the name, while a question asking
        // the name is not a rename.
        Assert.True(IdentityRenameUtteranceParser.TryParse("叫我小明", out var kind, out var name));
        Assert.Equal((IdentityRenameKind.UserAddress, "小明"), (kind, name));
        Assert.False(IdentityRenameUtteranceParser.TryParse("你叫什么", out _, out _));

        var gate = new TocProfilePublishGate();
        // The identity key is refused even at 0.99, and the style key is refused at 0.5 but
        // allowed at 0.9.
        Assert.False(await gate.CanAutoPublishAsync("identity.agent_name", 0.99));
        Assert.False(await gate.CanAutoPublishAsync("style.reply", 0.5));
        Assert.True(await gate.CanAutoPublishAsync("style.reply", 0.9));
    }

    [Fact]
    public async Task Each_time_expression_keeps_its_own_date()
    {
        // The reference time is a Thursday. Tomorrow becomes the 6th and "next Wednesday" becomes
        // the 11th, six days on. Each phrase is replaced in the text separately, and the time of
        // day is dropped.
        var result = await new TemporalNormalizer().NormalizeAsync("明天交报告，下周三开会", new DateTime(2026, 3, 5, 9, 30, 0));

        Assert.Equal("2026-03-06交报告，2026-03-11开会", result.NormalizedText);
        Assert.Equal(2, result.AbsoluteTimes.Count);
        Assert.Equal(new DateTime(2026, 3, 6), result.AbsoluteTimes["明天"]);
        Assert.Equal(new DateTime(2026, 3, 11), result.AbsoluteTimes["下周三"]);
    }

    [Fact]
    public async Task A_cancelled_turn_that_ends_late_leaves_the_turn_that_replaced_it_tracked()
    {
        var interrupts = new RouterInterruptManager(new TestLogger());
        var first = interrupts.StartTask("u:s", new UserInput { Content = "去北京" });
        await interrupts.ExecuteInterruptAsync("u:s", InterruptAction.CancelAndStart);
        var second = interrupts.StartTask("u:s", new UserInput { Content = "不对，去上海" });

        // The first turn completes late with its own token after a second turn took the same key.
        // It must not untrack the second turn, so the count stays 1 and a later Cancel still
        // reaches the second turn's token.
        interrupts.CompleteTask("u:s", false, first);

        Assert.Equal(1, interrupts.GetActiveTaskCount());
        Assert.True(await interrupts.ExecuteInterruptAsync("u:s", InterruptAction.Cancel));
        Assert.True(second.IsCancellationRequested);
    }

    [Fact]
    public async Task Cache_counts_a_concurrent_warmup_and_removes_by_the_key_it_was_set_with()
    {
        var cache = new CacheManager(new MemoryCache(new MemoryCacheOptions()), new TestLogger());
        // The 2000 loaders each await a delay, so they overlap. A MissCount of exactly 2000 shows
        // that no concurrent increment was lost.
        await cache.WarmupAsync(Enumerable.Range(0, 2000).ToDictionary(i => "k" + i,
            i => (Func<Task<string>>)(async () => { await Task.Delay(1); return "v" + i; })));
        Assert.Equal(2000, cache.GetStatistics().MissCount);

        cache.Set("user", "old");
        cache.Remove("user");
        // The factory's "new" is returned only if Remove cleared the entry stored under the same
        // key.
        Assert.Equal("new", await cache.GetAsync("user", () => Task.FromResult("new")));
    }

    [Fact]
    public void Output_language_is_the_translation_target_and_rules_steer_the_routing_engine()
    {
        // TryGet returns the target language of a translation request, or the language an answer
        // is asked in.
        Assert.Equal("zh", ExplicitOutputLanguage.TryGet("把这句英文翻译成中文：Good morning"));
        Assert.True(LanguageRouter.LooksLikeExplicitOutputAlreadySatisfied("Translate this English sentence into Chinese: Good morning", "早上好"));
        Assert.Equal("en", ExplicitOutputLanguage.TryGet("用英文回答"));

        // Both models have the same ModelType, so the request text alone decides: a code-debugging
        // request goes to CodeLlama and an email request goes to Mistral.
        var engine = new IntelligentRoutingEngine();
        engine.RegisterModels([
            new ModelCapability { Name = "Mistral", Type = ModelType.Chat },
            new ModelCapability { Name = "CodeLlama", Type = ModelType.Chat }]);
        Assert.Equal("CodeLlama", engine.Route(new RoutingRequest { Content = "帮我 debug 这段 Python 代码" }).SelectedModel);
        Assert.Equal("Mistral", engine.Route(new RoutingRequest { Content = "帮我写一封邮件" }).SelectedModel);
    }
}
