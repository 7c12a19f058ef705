/*
 * Runs one hub WebSocket session as two concurrent paths: a receive loop that reads whole text
 * messages, dispatches each one to the executor and sends its response, and a background task that
 * sends heartbeats on a timer. Both paths send through one shared semaphore, and requests are
 * handled strictly in arrival order. When the receive loop ends, the heartbeat task is stopped and
 * awaited before the close is sent.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Shared.Operations;
using Syrinix.TallyConnector.Shared.Protocol;
using Syrinix.TallyConnector.Shared.Serialization;
using Microsoft.Extensions.Logging;

namespace Syrinix.TallyConnector.Agent.Worker;

/// <summary>
/// The agent's side of one hub connection: answers each request frame with a response frame of the
/// same id and sends a heartbeat frame every interval, one send at a time. Returns when the hub
/// closes the connection; throws when the connection fails.
/// </summary>
public static class AgentFrameLoop
{
    public static async Task RunAsync(
        WebSocket socket,
        ITallyExecutor executor,
        ILogger logger,
        CancellationToken cancellationToken,
        TimeSpan heartbeatInterval)
    {
        // The heartbeat task and the receive loop both send, and a WebSocket takes only one send
        // in flight at a time; a single slot serialises them.
        using var sendLock = new SemaphoreSlim(1, 1);
        // Linking means host shutdown also stops the heartbeats, while cancelling this source when
        // the loop exits stops them without cancelling the caller's token.
        using var stopHeartbeats = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Started without awaiting so it runs alongside the receive loop; its failures surface
        // only when it is awaited in the finally block.
        var heartbeats = SendHeartbeatsAsync(socket, sendLock, heartbeatInterval, stopHeartbeats.Token, cancellationToken);
        try
        {
            // Each request is awaited before the next message is read, so a slow executor call
            // delays every later request; the loop ends when a close message yields null.
            while (await ReceiveTextAsync(socket, cancellationToken).ConfigureAwait(false) is { } text)
            {
                var response = await DispatchAsync(text, executor, logger, cancellationToken).ConfigureAwait(false);
                if (response is not null)
                {
                    await SendAsync(socket, sendLock, response, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Cancel and then await, so the heartbeat task cannot send after the loop ends or use
            // the semaphore after it is disposed; a heartbeat send failure other than cancellation
            // is rethrown by this await.
            stopHeartbeats.Cancel();
            try
            {
                await heartbeats.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The heartbeats stop with the loop.
            }
        }

        logger.LogInformation("Hub closed the connection");
        // Reached only when the hub sent a close; this answers it with a normal close of the
        // agent's side.
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by hub", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The response to one frame from the hub, or null when it is not a request that can be answered.
    /// An operation outside <see cref="OperationAllowList"/> never reaches the executor.
    /// </summary>
    private static async Task<ResponseFrame?> DispatchAsync(string text, ITallyExecutor executor, ILogger logger, CancellationToken ct)
    {
        RequestFrame? request;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A frame whose "type" is missing, not a string, or not "request" gets no response,
            // since heartbeats or other frames need no reply.
            if (!doc.RootElement.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
                || type.GetString() != FrameTypes.Request)
            {
                logger.LogDebug("Ignoring a frame that is not a request: {Frame}", text);
                return null;
            }
            // Missing required Id or Operation makes this throw JsonException, which lands below:
            // the frame is dropped because there is no id to answer.
            request = doc.RootElement.Deserialize<RequestFrame>(FrameJsonOptions.Default);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Ignoring an unreadable frame: {Frame}", text);
            return null;
        }
        if (request is null) return null;

        logger.LogInformation("Request {Id}: {Operation}", request.Id, request.Operation);
        // Unknown operations are answered with a non-retryable failure carrying the request id, so
        // the hub still gets a reply.
        if (!OperationAllowList.IsKnown(request.Operation))
        {
            return Failure(request.Id, "OP_NOT_ALLOWED", $"Operation '{request.Operation}' is not in the Agent allow-list.", false);
        }
        try
        {
            var result = await executor.ExecuteAsync(request, ct).ConfigureAwait(false);
            return new ResponseFrame { Id = request.Id, Ok = true, Result = result };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TallyExecutionException ex)
        {
            logger.LogWarning("Request {Id} failed: {Code} {Message}", request.Id, ex.Code, ex.Message);
            return Failure(request.Id, ex.Code, ex.Message, ex.Retryable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Request {Id} failed unexpectedly", request.Id);
            return Failure(request.Id, "INTERNAL", ex.Message, false);
        }
    }

    private static ResponseFrame Failure(string id, string code, string message, bool retryable) => new()
    {
        Id = id,
        Ok = false,
        Error = new ResponseError { Code = code, Message = message, Retryable = retryable },
    };

    private static async Task SendHeartbeatsAsync(
        WebSocket socket, SemaphoreSlim sendLock, TimeSpan interval, CancellationToken stop, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        // The first heartbeat goes out one full interval after start, not immediately; cancelling
        // stop ends the wait with OperationCanceledException, while the send itself uses the
        // caller's token.
        while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false))
        {
            await SendAsync(socket, sendLock, new HeartbeatFrame { SentAt = DateTimeOffset.UtcNow }, ct).ConfigureAwait(false);
        }
    }

    private static async Task SendAsync<T>(WebSocket socket, SemaphoreSlim sendLock, T frame, CancellationToken ct)
    {
        // Serialising before taking the lock keeps the lock held only for the socket send.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, FrameJsonOptions.Default);
        await sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>The next whole message as text; null when the hub closes the connection.</summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        // Reads 16 KB at a time; longer messages are assembled across several reads in the memory
        // stream until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            // A close arriving mid-message discards the partial data already gathered.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        // GetBuffer avoids a copy, and the stream's Length bounds the decode to the bytes actually
        // written.
        return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
    }
}
