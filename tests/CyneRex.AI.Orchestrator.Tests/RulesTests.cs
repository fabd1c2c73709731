/*
 * Unit tests that pin down the small rules the orchestrator's jobs depend on. They cover secret
 * redaction and previews in progress text, MCP result unwrapping, and pruning old tool results
 * from chat history. They also cover instance pinning, read-only tool filtering, iteration caps
 * read from kernel data, and redaction of logged tool failures. The rest check event-log rotation
 * and retention, token-usage accounting, model endpoint normalization, verdict-line handling and
 * loopback-only ingress. Each test builds its own kernel, history, temp directory or channel, so
 * no state is shared between tests.
 */
using System.Net;
using CyneRex.AI.McpHosting;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Tests;

/// <summary>The rules the jobs rest on, grouped by the class that holds them.</summary>
public class RulesTests
{
    [Fact]
    public void AgentProgressTextRedactsElidesAndCuts()
    {
        // The JSON value holds an escaped quote, yet the whole string value is replaced and the
        // following "count" pair survives intact.
        Assert.Equal("""{"apiToken": "***REDACTED***", "count": 3}""", AgentProgressText.RedactSecrets("""{"apiToken": "a\"b", "count": 3}"""));
        // In query-string form only the secret value is replaced; the "&" separator and the next
        // pair are kept.
        Assert.Equal("session_token=***REDACTED***&page=2", AgentProgressText.RedactSecrets("session_token=abc&page=2"));
        // The "Bearer" scheme word stays; the token is replaced even though it contains a dot.
        Assert.Equal("Authorization: Bearer ***REDACTED***", AgentProgressText.RedactSecrets("Authorization: Bearer abc.def"));

        // A null secret is still shown as redacted. The URL keeps its scheme, host, path and "?"
        // but loses the query and fragment. The number is printed as is, and free text collapses
        // to "…".
        var arguments = new KernelArguments { ["password"] = null, ["url"] = "https://a.test/p?q=1#f", ["instance_id"] = 5, ["query"] = "private text" };
        Assert.Equal("password=***REDACTED***, url=https://a.test/p?…, instance_id=5, query=…", AgentProgressText.DescribeArguments(arguments));

        // Runs of whitespace collapse to one space and the ends are trimmed; the limit of 10 is
        // not reached, so no ellipsis is added.
        Assert.Equal("a b", AgentProgressText.Preview("  a \n\t b  ", 10));
        // At a limit of 3, "abcdef" keeps "abc" and gains an ellipsis.
        Assert.Equal("abc…", AgentProgressText.Preview("abcdef", 3));
        // A zero limit yields an empty string, with no ellipsis.
        Assert.Equal("", AgentProgressText.Preview("abc", 0));
    }

    [Fact]
    public void McpToolResultUnwrapsOnlyTextEnvelopes()
    {
        // Text items are joined with no separator, and the image item in between is dropped.
        Assert.Equal("ab", McpToolResult.Unwrap("""{"content":[{"type":"text","text":"a"},{"type":"image","data":"x"},{"type":"text","text":"b"}]}"""));
        const string noText = """{"content":[{"type":"image","data":"x"}]}""";
        // An envelope with no text items is returned unchanged rather than as an empty string.
        Assert.Equal(noText, McpToolResult.Unwrap(noText));
        // JSON that is not an object and plain text both pass through untouched.
        Assert.Equal("[1,2]", McpToolResult.Unwrap("[1,2]"));
        Assert.Equal("plain text", McpToolResult.Unwrap("plain text"));
    }

    [Fact]
    public void ToolResultHistoryPrunerReplacesLargeResultsOnce()
    {
        string Text(int n) => new('x', n);
        // The constructor adds a system message at index 0, so the tool messages below sit at
        // indexes 1 to 4.
        var history = new ChatHistory("system");
        history.Add(new ChatMessageContent(AuthorRole.Tool, [new FunctionResultContent("GetBig", "p", "1", Text(2000))]));
        // The function result and the text item are both 1800 chars, yet the expected freed total
        // counts 1800 only once for this message.
        history.Add(new ChatMessageContent(AuthorRole.Tool, [new FunctionResultContent("GetMirror", "p", "2", Text(1800)), new TextContent(Text(1800))]));
        history.Add(new ChatMessageContent(AuthorRole.Tool, [new TextContent(Text(1600))]));
        history.Add(new ChatMessageContent(AuthorRole.Tool, [new FunctionResultContent("GetSmall", "p", "3", Text(100))]));

        // With a threshold of 1500, the 2000-, 1800- and 1600-char results are replaced and the
        // 100-char one is kept: 3 pruned, 5400 chars freed.
        var report = ToolResultHistoryPruner.Prune(history, 1500);

        Assert.Equal(3, report.PrunedCount);
        Assert.Equal(2000 + 1800 + 1600, report.FreedChars);
        Assert.StartsWith("[Result of GetBig omitted from history (2000 chars)", ((FunctionResultContent)history[1].Items[0]).Result as string);
        // The placeholder in the message text names the function from the message's result item.
        Assert.StartsWith("[Result of GetMirror omitted", history[2].Content);
        // A message with only text has no function name, so the placeholder falls back to "a tool
        // call".
        Assert.StartsWith("[Result of a tool call omitted", history[3].Content);
        Assert.Equal(Text(100), ((FunctionResultContent)history[4].Items[0]).Result);
        // At a threshold of 50, only the 100-char GetSmall result is newly pruned; the earlier
        // placeholders are not replaced again.
        Assert.Equal(1, ToolResultHistoryPruner.Prune(history, 50).PrunedCount);
        // Once everything is replaced, even a zero threshold prunes nothing.
        Assert.Equal(0, ToolResultHistoryPruner.Prune(history, 0).PrunedCount);
    }

    /// <summary>
    /// Creates a kernel function from a delegate under a chosen name, since the filters below
    /// decide by tool name and parameters.
    /// </summary>
    private static KernelFunction Tool(string name, Delegate method) => KernelFunctionFactory.CreateFromMethod(method, name);

    [Fact]
    public void InstanceBindingFilterPinsAndReadsStartedInstances()
    {
        var kernel = new Kernel();
        var domText = Tool("GetDomText", (int instanceId) => "");
        // The model passes the instance id as a string; TryPin must parse it to report it as
        // rejected.
        var arguments = new KernelArguments { ["instanceId"] = "9" };
        // With no bound instance in kernel data there is nothing to pin, so TryPin returns false.
        Assert.False(InstanceBindingFilter.TryPin(kernel, domText, arguments, out _, out _));

        kernel.Data[AIOrchestrator.InstanceIdDataKey] = 5;
        // The argument is overwritten with the bound id 5, and the requested 9 is reported as
        // rejected.
        Assert.True(InstanceBindingFilter.TryPin(kernel, domText, arguments, out var bound, out var rejected));
        Assert.Equal((5, 9), (bound, rejected));
        Assert.Equal(5, arguments["instanceId"]);
        // A requested id of 0 is still pinned, but it is not reported as rejected.
        Assert.True(InstanceBindingFilter.TryPin(kernel, domText, new KernelArguments { ["instanceId"] = 0 }, out _, out rejected));
        Assert.Null(rejected);
        // A tool without an instanceId parameter is not pinned, even with an instance bound.
        Assert.False(InstanceBindingFilter.TryPin(kernel, Tool("GetProjectStructure", () => ""), [], out _, out _));

        Assert.Equal(101, InstanceBindingFilter.ParseStartedInstanceId("""{"success":true,"body":{"id":101}}"""));
        // An id is read only when "success" is true; a failed start with an id still yields null.
        Assert.Null(InstanceBindingFilter.ParseStartedInstanceId("""{"success":false,"body":{"id":101}}"""));
        // Text that is not JSON yields null instead of throwing.
        Assert.Null(InstanceBindingFilter.ParseStartedInstanceId("not json"));
        // The current id is read from the bracketed currentInstanceId marker in the failure
        // message.
        Assert.Equal(7, InstanceBindingFilter.ParseFailedStartCurrentInstanceId("Browser already runs [currentInstanceId=7]"));
        Assert.Null(InstanceBindingFilter.ParseFailedStartCurrentInstanceId("Browser failed"));
    }

    [Fact]
    public void AssistantReadOnlyFilterAllowsReadingNamesOnly()
    {
        Assert.True(AssistantReadOnlyFilter.IsAllowed("GetProjectStructure"));
        // Allowed names are matched regardless of case, as the lower-case regexMatch passes; a
        // write name like AddAction and an empty name fail.
        Assert.True(AssistantReadOnlyFilter.IsAllowed("regexMatch"));
        Assert.False(AssistantReadOnlyFilter.IsAllowed("AddAction"));
        Assert.False(AssistantReadOnlyFilter.IsAllowed(""));
    }

    [Fact]
    public async Task IterationLimitFilterTakesItsLimitFromKernelData()
    {
        // The constructor limit of 3 applies only while kernel data holds no step cap.
        var filter = new IterationLimitFilter(3, NullLogger.Instance);
        var kernel = new Kernel();
        var function = Tool("GetProjectStructure", () => "structure");
        async Task<AutoFunctionInvocationContext> Invoke(int index)
        {
            // RequestSequenceIndex is the only input that varies between calls; the stub below
            // supplies a normal result.
            var context = new AutoFunctionInvocationContext(kernel, function, new FunctionResult(function), new ChatHistory(), new ChatMessageContent()) { RequestSequenceIndex = index };
            await filter.OnAutoFunctionInvocationAsync(context, c => { c.Result = new FunctionResult(function, "structure"); return Task.CompletedTask; });
            return context;
        }

        Assert.False((await Invoke(1)).Terminate);
        // With a limit of 3, index 1 continues and index 2 terminates the loop.
        Assert.True((await Invoke(2)).Terminate);

        // The earlier capped call left the hit flag in kernel data, so it is removed to start the
        // next case fresh.
        kernel.Data.Remove(AIOrchestrator.IterationCapHitDataKey);
        // A step cap of 2 in kernel data overrides the constructor's 3, so index 1 is now capped.
        kernel.Data[AIOrchestrator.MaxStepsDataKey] = 2;
        kernel.Data[AIOrchestrator.IterationCapFallbackReplyDataKey] = "cap reply";
        var capped = await Invoke(1);
        Assert.True(capped.Terminate);
        // On capping, the function result is replaced by the fallback reply taken from kernel
        // data.
        Assert.Equal("cap reply", capped.Result.ToString());
        Assert.Equal(true, kernel.Data[AIOrchestrator.IterationCapHitDataKey]);
    }

    [Fact]
    public async Task ToolInvocationLoggingFilterRedactsFailures()
    {
        var channel = System.Threading.Channels.Channel.CreateUnbounded<ProgressEvent>();
        // The holder's current sink writes every progress event into the channel, so the test can
        // read them back.
        var filter = new ToolInvocationLoggingFilter(NullLogger.Instance, new ProgressChannelHolder { Current = new ChannelProgressSink(channel.Writer) });
        var function = Tool("GetTables", () => "");
        var context = new AutoFunctionInvocationContext(new Kernel(), function, new FunctionResult(function), new ChatHistory(), new ChatMessageContent()) { Arguments = [] };

        // The filter rethrows the original exception type after reporting it.
        await Assert.ThrowsAsync<TimeoutException>(() => filter.OnAutoFunctionInvocationAsync(context,
            _ => throw new TimeoutException("Connect failed: password=hunter2")));

        // Completing the writer lets ReadAllAsync end instead of waiting for more events.
        channel.Writer.Complete();
        // Exactly one event has the "error" stage, and neither its message nor its detail may
        // carry the password.
        var failure = Assert.Single(await channel.Reader.ReadAllAsync().ToListAsync(), e => e.Stage == "error");
        Assert.DoesNotContain("hunter2", failure.Message);
        Assert.DoesNotContain("hunter2", failure.Detail);
    }

    [Fact]
    public void OrchestratorEventLogRotatesToArchives()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        using var log = new OrchestratorEventLog(new EventLogOptions { Directory = directory, MaxFileSizeMB = 1, MaxFileCount = 1 });
        // Each record is about 600 KB, so two records exceed the 1 MB file limit and force a
        // rotation.
        var record = new { kind = "big", text = new string('x', 600 * 1024) };

        for (var i = 0; i < 4; i++)
            log.Log("s/1", record);

        // After four writes, only the live file and one numbered archive remain, since
        // MaxFileCount is 1. The "/" in the session id becomes "_" in the file name.
        Assert.Equal(["s_1.1.log", "s_1.log"], Directory.GetFiles(directory).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void OrchestratorEventLogRetentionByAgeAndSize()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Writes a zero-filled file of the given size and backdates its write time by the given
        // number of days.
        void File(string name, int kilobytes, int daysOld)
        {
            var path = Path.Combine(directory, name);
            System.IO.File.WriteAllBytes(path, new byte[kilobytes * 1024]);
            System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        }
        // At 30 days old, this file is past the 14-day retention and is removed by age.
        File("old.log", 1, 30);
        File("older-big.log", 700, 3);
        // The two 700 KB files total 1400 KB, above the 1 MB cap, so the older one is removed.
        File("newer-big.log", 700, 1);

        // Retention runs when the log is constructed; no record has to be written.
        using var _ = new OrchestratorEventLog(new EventLogOptions { Directory = directory, RetentionDays = 14, MaxTotalMB = 1 });

        Assert.Equal(["newer-big.log"], Directory.GetFiles(directory).Select(Path.GetFileName));
    }

    [Fact]
    public void OrchestratorEventLogDisabledWritesNothing()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var log = new OrchestratorEventLog(new EventLogOptions { Enabled = false, Directory = directory });
        log.Log("s1", new { kind = "turn_start" });
        // A disabled log does not even create its directory.
        Assert.False(Directory.Exists(directory));
    }

    [Fact]
    public void TokenUsageAccumulatorKeepsTheLastReportOfEachRound()
    {
        var usage = new TokenUsageAccumulator();
        // Totals stay null until any usage is recorded.
        Assert.Null(usage.TotalTokens);

        usage.RecordChunkUsage(10, 2, 12);
        usage.RecordChunkUsage(null, null, 99);
        usage.RecordChunkUsage(11, 3, 14);
        // Within a round, the last report replaces earlier ones, so the 12 and the 99 are dropped
        // and 11/3/14 is committed.
        Assert.Equal((11L, 3L, 14L), usage.CommitRound());
        usage.RecordChunkUsage(5, null, 5);

        // The uncommitted round still counts: input 11+5=16, output 3 plus null stays 3, total
        // 14+5=19.
        Assert.Equal((16L, 3L, 19L), (usage.InputTokens, usage.OutputTokens, usage.TotalTokens));
    }

    [Fact]
    public void KernelFactoryEndpointRules()
    {
        // An empty endpoint or a bare api.openai.com host counts as standard OpenAI.
        Assert.True(OrchestratorKernelFactory.IsStandardOpenAi(""));
        Assert.True(OrchestratorKernelFactory.IsStandardOpenAi("api.openai.com"));
        // The OpenAI host appearing only in the path of another host does not count.
        Assert.False(OrchestratorKernelFactory.IsStandardOpenAi("https://proxy.test/api.openai.com"));
        Assert.True(OrchestratorKernelFactory.IsGeminiApi("http://generativelanguage.googleapis.com/v1beta"));
        Assert.False(OrchestratorKernelFactory.IsGeminiApi(""));
        // Whitespace is trimmed, https is assumed when no scheme is given, and "/v1/" is appended.
        Assert.Equal(new Uri("https://models.test:6110/v1/"), OrchestratorKernelFactory.NormalizeCustomEndpoint(" models.test:6110/ "));
        // An explicit http scheme is kept, and an existing "/v1" only gains its trailing slash.
        Assert.Equal(new Uri("http://127.0.0.1:6110/v1/"), OrchestratorKernelFactory.NormalizeCustomEndpoint("http://127.0.0.1:6110/v1"));
    }

    [Fact]
    public void VerdictAndRunContextHelpers()
    {
        // A trailing verdict line is stripped together with its newline.
        Assert.Equal("Done.", AIOrchestrator.StripVerdictLine("Done.\nRESULT: SUCCESS\n"));
        // A verdict line followed by more text is not the last line, so it stays.
        Assert.Equal("RESULT: SUCCESS\nthen more", AIOrchestrator.StripVerdictLine("RESULT: SUCCESS\nthen more"));

        // The English notice goes first, followed by a blank line, and SUCCESS is turned into
        // FAILURE.
        Assert.Equal(AIOrchestrator.StepLimitNoticeEn + "\n\npartial\nRESULT: FAILURE", AIOrchestrator.ApplyStepLimitVerdict("partial\nRESULT: SUCCESS", "do it"));
        // A Cyrillic task selects the Russian notice; an empty reply leaves just the notice and
        // the failure line.
        Assert.Equal(AIOrchestrator.StepLimitNoticeRu + "\nRESULT: FAILURE", AIOrchestrator.ApplyStepLimitVerdict("", "сделай"));

        // With no task id and no instance, the run context is empty.
        Assert.Equal("", AIOrchestrator.BuildAiCubeRunContext("", 0));
        var bound = AIOrchestrator.BuildAiCubeRunContext("t-1", 5);
        Assert.Contains("Your task id: t-1.", bound);
        Assert.Contains("Pass instanceId=5 to every tool", bound);
        // Instance 0 means no instance is bound, so the context says so instead of asking for an
        // instanceId.
        Assert.Contains("No browser instance is bound", AIOrchestrator.BuildAiCubeRunContext("t-1", 0));
    }

    [Fact]
    public void SidecarIngressServesLoopbackOnly()
    {
        Assert.True(SidecarIngress.IsLoopbackAddress(IPAddress.Loopback));
        Assert.True(SidecarIngress.IsLoopbackAddress(IPAddress.IPv6Loopback));
        // An IPv4 loopback address mapped into IPv6 still counts as loopback.
        Assert.True(SidecarIngress.IsLoopbackAddress(IPAddress.Parse("::ffff:127.0.0.1")));
        Assert.False(SidecarIngress.IsLoopbackAddress(IPAddress.Parse("10.1.2.3")));
        // A private address and a null address are both refused.
        Assert.False(SidecarIngress.IsLoopbackAddress(null));
    }
}
