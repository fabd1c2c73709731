using System.Net;
using System.Text;

namespace CyneRex.AI.Orchestrator.Tests;

public class HttpServerTests
{
    [Fact]
    public async Task BadRequests()
    {
        await using var host = new ProgramHost();

        // Cancelling a session that is not running still answers 200.
        var cancel = await host.Client.PostAsync("cancel", new StringContent("""{"sessionId":"nobody"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);

        // The chat path answers POST only, so a GET gets 404, the same as an unknown path.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("agent/chat")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync("nope", new StringContent("{}"))).StatusCode);

        // A JSON body of null fails the turn, and the server answers 500 with success false in its
        // body.
        var failed = await host.Client.PostAsync("agent/chat", new StringContent("null"));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("\"success\":false", await failed.Content.ReadAsStringAsync());
    }
}
