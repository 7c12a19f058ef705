// Stand-in for the Connector Hub, a server that can't be had here. It pairs agents with the one
// pairing code it is started with, takes their WebSockets, sends them the request frames of a file
// and prints what they answer.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Syrinix.TallyConnector.Stubs.Hub;

/// <summary>
/// <c>POST /pair</c> answers the code given as <c>--pairing-code</c> with new device credentials;
/// <c>GET /agent</c> takes the WebSocket of an agent that sends both dev headers or a bearer token
/// this hub issued (anything else gets 401), sends it every line of the JSON-lines file given as
/// <c>--requests</c>, and prints each frame it receives, one line each.
/// </summary>
public static class HubStandIn
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var pairingCode = app.Configuration["pairing-code"];
        var requestsFile = app.Configuration["requests"];
        var issuedTokens = new ConcurrentDictionary<string, string>(); // token -> device id
        app.UseWebSockets();

        app.MapPost("/pair", (PairRequest pair, HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(pairingCode) || pair.Code != pairingCode)
            {
                Console.WriteLine($"pairing refused: code '{pair.Code}'");
                return Results.Text($"Pairing code '{pair.Code}' is not valid.", statusCode: 400);
            }
            var deviceId = "device-" + Guid.NewGuid().ToString("N")[..12];
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            issuedTokens[token] = deviceId;
            Console.WriteLine($"paired {deviceId} (installation id {pair.InstallationId}, device name {pair.DeviceName})");
            return Results.Json(new
            {
                version = 1,
                tenantId = "stub-tenant",
                deviceId,
                deviceToken = token,
                hubWebSocketUrl = $"ws://{request.Host}/agent",
                installationId = pair.InstallationId,
                pairedAt = DateTimeOffset.UtcNow,
                deviceName = pair.DeviceName,
            });
        });

        app.Map("/agent", async (HttpContext context) =>
        {
            var headers = context.Request.Headers;
            var authorization = headers.Authorization.ToString();
            string? auth = null;
            if (authorization.StartsWith("Bearer ", StringComparison.Ordinal) && issuedTokens.TryGetValue(authorization[7..], out var device))
            {
                auth = $"bearer token issued to {device}";
            }
            else if (!string.IsNullOrEmpty(headers["X-Dev-Tenant-Id"]) && !string.IsNullOrEmpty(headers["X-Dev-Device-Id"]))
            {
                auth = $"dev headers (tenant {headers["X-Dev-Tenant-Id"]}, device {headers["X-Dev-Device-Id"]})";
            }
            if (auth is null || !context.WebSockets.IsWebSocketRequest)
            {
                Console.WriteLine("agent refused: no dev headers and no issued bearer token");
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            Console.WriteLine($"agent connected: auth={auth}, installation id={headers["X-Syrinix-Installation-Id"]}");

            using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            var ct = stopping.Token;
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var requests = requestsFile is null ? [] : File.ReadAllLines(requestsFile).Where(l => l.Trim().Length > 0);
            foreach (var line in requests)
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(line.Trim()), WebSocketMessageType.Text, true, ct);
            }
            var buffer = new byte[16 * 1024];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                try
                {
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, ct);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                {
                    Console.WriteLine($"agent disconnected: {ex.Message}");
                    return;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("agent closed the connection");
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                    return;
                }
                Console.WriteLine("received: " + Encoding.UTF8.GetString(message.ToArray()));
            }
        });
        return app;
    }

    private sealed record PairRequest(string? Code, string? InstallationId, string? DeviceName);
}
