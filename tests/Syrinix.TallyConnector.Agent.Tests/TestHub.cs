/*
 * Plays the hub side of agent tests. An HttpListener on a free loopback port accepts the agent's
 * WebSocket upgrade, and static helpers send text frames and read whole JSON messages. AcceptAsync
 * must return a socket before any send or receive.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Syrinix.TallyConnector.Agent.Tests;

/// <summary>The hub end of a test: takes the agent's WebSocket on a loopback port.</summary>
internal sealed class TestHub : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestHub()
    {
        // Port 0 makes the OS choose a free loopback port; the probe is stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
    }

    public int Port { get; }

    public string AgentUrl => $"ws://127.0.0.1:{Port}/agent";

    public async Task<(WebSocket Socket, NameValueCollection Headers)> AcceptAsync()
    {
        // WaitAsync turns a missing agent connection into a TimeoutException after 30 seconds
        // instead of a hung test.
        var context = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var accepted = await context.AcceptWebSocketAsync(null);
        return (accepted.WebSocket, context.Request.Headers);
    }

    public void Dispose() => _listener.Close();

    public static Task SendAsync(WebSocket socket, string json) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    public static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            // A message may arrive in several frames, so chunks are appended until EndOfMessage;
            // messages larger than 64 KiB still assemble whole.
            result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    /// <summary>The next <paramref name="count"/> response frames by id, passing over heartbeats.</summary>
    public static async Task<Dictionary<string, JsonElement>> ReceiveResponsesAsync(WebSocket socket, int count)
    {
        var responses = new Dictionary<string, JsonElement>();
        while (responses.Count < count)
        {
            var frame = await ReceiveAsync(socket);
            // Any other type, such as a heartbeat, is discarded. A repeated id overwrites the
            // earlier entry, so the loop continues until count distinct ids have arrived.
            if (frame.GetProperty("type").GetString() == "response")
            {
                responses[frame.GetProperty("id").GetString()!] = frame;
            }
        }
        return responses;
    }

    /// <summary>
    /// Each call makes a new temp subdirectory, so equal names never collide; the file itself is
    /// not created.
    /// </summary>
    public static string TempFile(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("agent-test").FullName, name);
}
