using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;

namespace CyneRex.AI.Orchestrator.Tests;

/// <summary>One test per job of ../shared/JOBS.md, through the running program and the stand-ins.</summary>
[Collection("Jobs")]
public class JobTests(JobsFixture jobs)
{
    /// <summary>
    /// Each helper reads one field of an NDJSON event; GetProperty throws if the event lacks that
    /// field.
    /// </summary>
    private static string? Stage(JsonElement e) => e.GetProperty("stage").GetString();
    private static string? Function(JsonElement e) => e.GetProperty("functionName").GetString();
    private static string? Message(JsonElement e) => e.GetProperty("message").GetString();

    [Fact]
    public async Task AssistantChat()
    {
        var reply = await jobs.ReplyAsync("assistant/chat", jobs.Request("assistant-1",
            "[think] Checking the project before any change.\nCALL GetProjectStructure\nCALL AddAction {\"action\":\"assistant-refused\"}\nHere is the project."));

        Assert.StartsWith("Here is the project.", reply);
        Assert.DoesNotContain("[think]", reply);
        Assert.DoesNotContain("Checking the project", reply);
        Assert.Contains("GetProjectStructure: ", reply);
        Assert.Contains("not available in read-only Assistant mode", reply);
        Assert.DoesNotContain("assistant-refused", jobs.StandIns.Project.Actions);
    }

    [Fact]
    public async Task AgentChat()
    {
        // Three CALL lines mean three model rounds. GetDomText lives on the Browser server and the
        // other two tools on the Project server, which gives two plugin names because the name is
        // built from host and port. The final message contains agent-navigate through the
        // GetProjectStructure result, which lists the project's actions.
        var events = await jobs.StreamAsync("agent/chat/stream", jobs.Request("agent-1",
            "CALL AddAction {\"action\":\"agent-navigate\"}\nCALL GetProjectStructure\nCALL GetDomText {\"instanceId\":1,\"tagFilter\":\"h1\"}"));

        var tools = events.Where(e => Stage(e) is "tool_call" or "tool_result").ToList();
        Assert.Equal(["tool_call", "tool_result", "tool_call", "tool_result", "tool_call", "tool_result"], tools.Select(Stage));
        Assert.Equal(["AddAction", "GetProjectStructure", "GetDomText"], tools.Where(e => Stage(e) == "tool_call").Select(Function));
        Assert.Equal(2, tools.Select(e => e.GetProperty("pluginName").GetString()).Distinct().Count());
        Assert.Contains(events, e => Stage(e) == "usage" && e.GetProperty("totalTokens").GetInt64() > 0);
        Assert.Equal("final", events[^1].GetProperty("type").GetString());
        Assert.Contains("agent-navigate", Message(events[^1]));
        Assert.Contains("agent-navigate", jobs.StandIns.Project.Actions);

        // This second turn on the same session reuses the cached history. The model sees the
        // default agent prompt first, the earlier scripted message somewhere after it, and the new
        // question last.
        await jobs.ReplyAsync("agent/chat", jobs.Request("agent-1", "What did I ask?"));
        var seen = jobs.StandIns.Model.LastMessages;
        Assert.Equal(("system", new PromptOptions().Agent), seen[0]);
        Assert.Contains(seen, m => m.Role == "user" && m.Text.Contains("agent-navigate"));
        Assert.Equal(("user", "What did I ask?"), seen[^1]);
    }

    [Fact]
    public async Task AgentGuards()
    {
        var capped = await jobs.ReplyAsync("agent/chat", jobs.Request("agent-cap",
            "CALL GetProjectStructure\nCALL GetProjectStructure\nCALL GetProjectStructure", new { maxSteps = 2 }));
        Assert.Equal(AIOrchestrator.IterationCapFallbackReplyEn, capped);

        // Five identical DOM reads in a row must produce exactly one hint line in the reply, and
        // that hint must not point to AddAction.
        var domReads = string.Join("\n", Enumerable.Repeat("CALL GetDomText {\"instanceId\":1,\"tagFilter\":\"p\"}", 5));
        var hinted = await jobs.ReplyAsync("agent/chat", jobs.Request("agent-dom", domReads));
        var hint = Assert.Single(hinted.Split('\n'), line => line.Contains("[orchestrator hint: 5 GetDomText calls in a row"));
        Assert.DoesNotContain("AddAction with the selectors", hint);

        // Every model request replaces LastMessages with a new list. Assert.Same therefore proves
        // that the fixed StaleContinuationReplyRu answer came without any model request.
        var before = jobs.StandIns.Model.LastMessages;
        var stale = await jobs.ReplyAsync("agent/chat", jobs.Request("agent-stale", "продолжай"));
        Assert.Equal(AIOrchestrator.StaleContinuationReplyRu, stale);
        Assert.Same(before, jobs.StandIns.Model.LastMessages);
    }

    [Fact]
    public async Task DiagramImagePass()
    {
        var reply = await jobs.ReplyAsync("agent/chat", jobs.Request("diagram-1", "CALL GetDiagramImage {\"mode\":\"Full\"}"));

        Assert.Equal("Received 1 image(s): image/png", reply);
        var toolResult = Assert.Single(jobs.StandIns.Model.LastMessages, m => m.Role == "tool");
        Assert.Contains(DiagramImageFilter.StrippedPlaceholder, toolResult.Text);
        Assert.DoesNotContain("iVBOR", toolResult.Text);
    }

    [Fact]
    public async Task AiCubeRun()
    {
        // The request's instanceId 5 overrides the instance id the model names. The first
        // navigation lands on 5 and nothing lands on 9. After StartBrowser, the second navigation
        // goes to the newly started instance. With maxSteps 3 the limit is reached, so the final
        // message ends in FAILURE although the script says SUCCESS.
        var events = await jobs.StreamAsync("aicube/chat/stream", jobs.Request("aicube-1",
            "CALL NavigateToUrl {\"instanceId\":9,\"url\":\"https://first.test/\"}\nCALL StartBrowser {}\n" +
            "CALL NavigateToUrl {\"instanceId\":9,\"url\":\"https://second.test/\"}\nCALL GetDomText {\"instanceId\":9,\"tagFilter\":\"a\"}\nRESULT: SUCCESS",
            new { instanceId = 5, taskId = "task-7", uowId = "uow-7", maxSteps = 3 }));

        Assert.Equal("https://first.test/", jobs.StandIns.Browser.Urls[5]);
        var started = Assert.Single(jobs.StandIns.Browser.Urls, u => u.Value == "https://second.test/").Key;
        Assert.NotEqual(5, started);
        Assert.False(jobs.StandIns.Browser.Urls.ContainsKey(9));
        // The taskId must appear in the system prompt, which is the first message.
        Assert.Contains("Your task id: task-7.", jobs.StandIns.Model.LastMessages[0].Text);
        var stages = events.Select(Stage).ToList();
        Assert.Contains(AIOrchestrator.AgentStartStage, stages);
        Assert.Contains(AIOrchestrator.AgentStepStage, stages);
        Assert.Contains(AIOrchestrator.LimitReachedStage, stages);
        Assert.EndsWith("\nRESULT: FAILURE", Message(events[^1]));

        // A new aicube turn on the same session starts over, so the model sees only the system
        // prompt and the new message.
        await jobs.ReplyAsync("aicube/chat", jobs.Request("aicube-1", "Fresh run."));
        Assert.Equal(2, jobs.StandIns.Model.LastMessages.Count);
    }

    [Fact]
    public async Task CancelRunningTurn()
    {
        // The 30-second Pause outlasts the 20-second bound checked at the end, so finishing in
        // time shows that both cancels cut the tool call short.
        var clock = Stopwatch.StartNew();
        var single = jobs.Host.Client.PostAsJsonAsync("agent/chat", jobs.Request("cancel-1", "CALL Pause {\"ms\":30000}"));
        // This waits until the turn is running so that the cancel has something to stop; the
        // single request is awaited only after the cancel, and it must come back as 499.
        while (jobs.Host.Orchestrator.ActiveSessionCount == 0)
            await Task.Delay(20);
        await jobs.Host.Client.PostAsJsonAsync("cancel", new { sessionId = "cancel-1" });
        Assert.Equal((HttpStatusCode)499, (await single).StatusCode);

        using var request = new HttpRequestMessage(HttpMethod.Post, "agent/chat/stream")
        {
            Content = JsonContent.Create(jobs.Request("cancel-2", "CALL Pause {\"ms\":30000}")),
        };
        using var response = await jobs.Host.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        using var stream = new StreamReader(await response.Content.ReadAsStreamAsync());
        var stages = new List<string?>();
        // Events arrive one JSON object per line as they happen. Cancelling right after tool_call
        // means the Pause is underway, and no done stage may follow it.
        while (await stream.ReadLineAsync() is { } line)
        {
            stages.Add(Stage(JsonDocument.Parse(line).RootElement));
            if (stages[^1] == "tool_call")
                await jobs.Host.Client.PostAsJsonAsync("cancel", new { sessionId = "cancel-2" });
        }
        Assert.Contains("tool_call", stages);
        Assert.DoesNotContain("done", stages);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), clock.Elapsed.ToString());
    }

    [Fact]
    public async Task SeededHistory()
    {
        var seeds = new[] { new { role = "user", content = "seed question" }, new { role = "assistant", content = "seed answer" } };
        var events = await jobs.StreamAsync("assistant/chat/stream", jobs.Request("seed-1", "new question", new { seedMessages = seeds }));

        Assert.Equal("new question", Message(events[^1]));
        Assert.Equal([("user", "seed question"), ("assistant", "seed answer"), ("user", "new question")], jobs.StandIns.Model.LastMessages.Skip(1));
    }

    [Fact]
    public async Task EventLog()
    {
        // The event log writes one file per session, named after the session id, in the directory
        // the fixture set. FileShare.ReadWrite lets the test read the file while the program may
        // still hold it open.
        await jobs.ReplyAsync("agent/chat", jobs.Request("log-1", "CALL GetProjectStructure"));

        using var file = new StreamReader(new FileStream(Path.Combine(jobs.LogDirectory, "log-1.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var log = await file.ReadToEndAsync();
        Assert.Contains("kind: turn_start", log);
        Assert.Contains("eventType: tool_call", log);
        Assert.Contains("kind: turn_end", log);
    }

    [Fact]
    public async Task DropSession()
    {
        // CleanupSessionAsync drops the cached history, so the next turn sends only the system
        // prompt and "second words", which makes two messages.
        await jobs.ReplyAsync("agent/chat", jobs.Request("drop-1", "first words"));
        await jobs.Host.Orchestrator.CleanupSessionAsync("drop-1");
        await jobs.ReplyAsync("agent/chat", jobs.Request("drop-1", "second words"));

        Assert.Equal(2, jobs.StandIns.Model.LastMessages.Count);
    }
}
