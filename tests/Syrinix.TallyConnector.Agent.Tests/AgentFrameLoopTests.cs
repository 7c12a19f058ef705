/*
 * Drives AgentFrameLoop.RunAsync over a real WebSocket, with the test playing the hub. A TestHub
 * accepts the agent's ClientWebSocket, the test writes raw JSON frames to the hub-side socket, and
 * then reads back the responses keyed by request id. ScriptedExecutor takes the place of Tally so
 * that each kind of failure can be forced by operation name. Its Seen list shows which operations
 * actually reached it. The heartbeat interval is passed in: five minutes in the request test and
 * 50 ms in the heartbeat test.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Agent.Worker;
using Syrinix.TallyConnector.Shared.Protocol;
using Microsoft.Extensions.Logging.Abstractions;

namespace Syrinix.TallyConnector.Agent.Tests;

public class AgentFrameLoopTests
{
    /// <summary>Answers by operation: GetGroups fails with a wire error, GetLedgers with a plain exception.</summary>
    private sealed class ScriptedExecutor : ITallyExecutor
    {
        /// <summary>
        /// Holds every operation the loop handed to the executor, so a test can prove that a
        /// rejected operation never got this far.
        /// </summary>
        public List<string> Seen { get; } = [];

        public Task<JsonElement> ExecuteAsync(RequestFrame request, CancellationToken cancellationToken)
        {
            Seen.Add(request.Operation);
            // The throwing arms run when ExecuteAsync is called, not inside a returned task,
            // because the method is not async; so the loop must handle an exception thrown by the
            // call itself. Any other operation echoes its params back as the result.
            return request.Operation switch
            {
                "GetGroups" => throw new TallyExecutionException("TALLY_UNREACHABLE", "down", true),
                "GetLedgers" => throw new InvalidOperationException("boom"),
                _ => Task.FromResult(request.Params),
            };
        }
    }

    private static async Task<(WebSocket Hub, Task Loop)> StartLoopAsync(TestHub hub, ITallyExecutor executor, TimeSpan heartbeat)
    {
        var agent = new ClientWebSocket();
        // Accepting starts before ConnectAsync and is awaited after it; awaiting it first would
        // wait for a connection that has not been made yet.
        var accepting = hub.AcceptAsync();
        await agent.ConnectAsync(new Uri(hub.AgentUrl), CancellationToken.None);
        var (socket, _) = await accepting;
        // The loop task is returned unawaited so the test can exchange frames with it and later
        // wait for it to end.
        return (socket, AgentFrameLoop.RunAsync(agent, executor, NullLogger.Instance, CancellationToken.None, heartbeat));
    }

    [Fact]
    public async Task Loop_answers_every_request_by_id_and_turns_failures_into_error_objects()
    {
        using var hub = new TestHub();
        var executor = new ScriptedExecutor();
        var (socket, _) = await StartLoopAsync(hub, executor, TimeSpan.FromMinutes(5));

        // The malformed frame and the heartbeat come first, so the test also shows that neither
        // stops the loop; only the four requests are expected to answer.
        await TestHub.SendAsync(socket, "not json");
        await TestHub.SendAsync(socket, """{"type":"heartbeat"}""");
        await TestHub.SendAsync(socket, """{"type":"request","id":"a","operation":"DeleteCompany","params":{}}""");
        await TestHub.SendAsync(socket, """{"type":"request","id":"b","operation":"GetGroups","params":{}}""");
        await TestHub.SendAsync(socket, """{"type":"request","id":"c","operation":"GetLedgers","params":{}}""");
        await TestHub.SendAsync(socket, """{"type":"request","id":"d","operation":"GetCompanies","params":{"x":1}}""");
        // The responses are read by id, so the test does not depend on the order in which the loop
        // answers.
        var responses = await TestHub.ReceiveResponsesAsync(socket, 4);

        // DeleteCompany is refused with a non-retryable OP_NOT_ALLOWED error before it reaches the
        // executor.
        var notAllowed = responses["a"].GetProperty("error");
        Assert.Equal("OP_NOT_ALLOWED", notAllowed.GetProperty("code").GetString());
        Assert.False(notAllowed.GetProperty("retryable").GetBoolean());
        Assert.DoesNotContain("DeleteCompany", executor.Seen);
        // The code, message and retryable flag of a TallyExecutionException are carried onto the
        // wire unchanged.
        var unreachable = responses["b"].GetProperty("error");
        Assert.Equal("TALLY_UNREACHABLE", unreachable.GetProperty("code").GetString());
        Assert.Equal("down", unreachable.GetProperty("message").GetString());
        Assert.True(unreachable.GetProperty("retryable").GetBoolean());
        // Any other exception becomes the generic INTERNAL code.
        Assert.Equal("INTERNAL", responses["c"].GetProperty("error").GetProperty("code").GetString());
        Assert.True(responses["d"].GetProperty("ok").GetBoolean());
        Assert.Equal(1, responses["d"].GetProperty("result").GetProperty("x").GetInt32());
        Assert.False(responses["d"].TryGetProperty("error", out _));
    }

    [Fact]
    public async Task Loop_sends_heartbeats_and_ends_normally_when_the_hub_closes()
    {
        using var hub = new TestHub();
        var (socket, loop) = await StartLoopAsync(hub, new ScriptedExecutor(), TimeSpan.FromMilliseconds(50));

        // With a 50 ms interval, two heartbeats arrive quickly; each must carry a sentAt timestamp
        // that parses.
        for (var i = 0; i < 2; i++)
        {
            var frame = await TestHub.ReceiveAsync(socket);
            Assert.Equal("heartbeat", frame.GetProperty("type").GetString());
            Assert.True(frame.GetProperty("sentAt").TryGetDateTimeOffset(out _));
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);

        // Closing the hub's output must end the loop. Awaiting the task rethrows any fault, and
        // WaitAsync throws if the loop is still running after 10 seconds.
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
