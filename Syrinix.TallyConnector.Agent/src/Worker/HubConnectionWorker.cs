using System.Net.WebSockets;
using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Agent.Pairing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syrinix.TallyConnector.Agent.Worker;

/// <summary>
/// The agent's <see cref="BackgroundService"/>: holds a resilient outbound WebSocket connection
/// to the Hub and runs the shared <see cref="AgentFrameLoop"/> over it. The whole lifecycle lives
/// here — one transport attempt driven by the shared frame loop, wrapped in the reconnect loop —
/// and a failure on one attempt is logged and retried, never allowed to escape and stop the host.
/// Auth uses paired credentials when present, development stub headers otherwise.
/// </summary>
public sealed class HubConnectionWorker : BackgroundService
{
    private readonly IOptionsMonitor<AgentOptions> _options;
    private readonly ITallyExecutor _executor;
    private readonly ICredentialStore _credentialStore;
    private readonly InstallationIdentityStore _installationIdentityStore;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<HubConnectionWorker> _logger;

    public HubConnectionWorker(
        IOptionsMonitor<AgentOptions> options,
        ITallyExecutor executor,
        ICredentialStore credentialStore,
        InstallationIdentityStore installationIdentityStore,
        ILoggerFactory loggerFactory)
    {
        _options = options;
        _executor = executor;
        _credentialStore = credentialStore;
        _installationIdentityStore = installationIdentityStore;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<HubConnectionWorker>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Agent starting");
        // Options are read once for the retry loop, so backoff bounds changed later take effect
        // only after the worker restarts, unlike the per-attempt settings below.
        var opts = _options.CurrentValue;
        var backoffMs = opts.ReconnectInitialBackoffMs;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ConnectAndPumpAsync(stoppingToken);

                // A clean close (e.g. graceful shutdown) resets the backoff.
                backoffMs = opts.ReconnectInitialBackoffMs;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // shutting down — exit the retry loop.
            }
            catch (Exception ex)
            {
                // No credentials, refused connection, socket error, hub restart, … all land
                // here. Log and retry; never let one bad attempt stop the host.
                _logger.LogWarning(ex, "Hub connection failed; reconnecting in {Backoff}ms", backoffMs);
            }

            // Yield before retrying: delay the JITTERED backoff (up to ±25%) so a whole fleet
            // that just lost the Hub — a restart, a network drop, or every paired agent
            // reconnecting at once after a deploy — doesn't hammer /ws in lockstep.
            try
            {
                await Task.Delay(JitterMs(backoffMs), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay means shutdown, so the loop exits without another
                // attempt.
                break;
            }

            // Doubling applies after both clean and failed attempts, so after a clean close the
            // next delay is twice the initial value, not the initial value itself. The cap keeps
            // doubling from overflowing int; e.g. 1000 → 2000 → 4000 → … → ReconnectMaxBackoffMs.
            backoffMs = Math.Min(backoffMs * 2, opts.ReconnectMaxBackoffMs);
        }

        _logger.LogInformation("Agent stopping");
    }

    /// <summary>One full connect → authenticate → read/work/write lifetime; throws on failure.</summary>
    private async Task ConnectAndPumpAsync(CancellationToken ct)
    {
        var opts = _options.CurrentValue; // re-read so /configure-driven changes take effect on the next attempt
        using var socket = new ClientWebSocket();

        // If the agent is paired we have explicit credentials at a known path — use them.
        // Otherwise fall back to the development stub headers so the agent keeps working on
        // days where dev-mode is what we want (no credentials file present, no env vars set).
        var credentials = await _credentialStore.LoadAsync(ct).ConfigureAwait(false);
        string wsUrl;
        if (credentials is not null)
        {
            // Paired credentials take priority; the dev headers are never sent when a credentials
            // file loads.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + credentials.DeviceToken);
            // Stable per-installation id (unchanged by re-pairing): the hub keys per-TallyCompany rows off it
            // (multi-company) and recovers a re-pair that lost its stored device id.
            var installationId = await _installationIdentityStore.GetOrCreateAsync(ct).ConfigureAwait(false);
            socket.Options.SetRequestHeader("X-Syrinix-Installation-Id", installationId);
            // A blank URL in the credentials falls back to the configured URL, so pairing need not
            // record one.
            wsUrl = string.IsNullOrWhiteSpace(credentials.HubWebSocketUrl)
                ? opts.HubWebSocketUrl
                : credentials.HubWebSocketUrl;
            _logger.LogDebug("Connecting with paired credentials (tenant={Tenant} device={Device} url={Url})",
                credentials.TenantId, credentials.DeviceId, wsUrl);
        }
        else if (!string.IsNullOrWhiteSpace(opts.DevTenantId) && !string.IsNullOrWhiteSpace(opts.DevDeviceId))
        {
            // Development stub header path.
            _logger.LogWarning(
                "No paired credentials at {Path} — falling back to dev stub headers. This will stop working in Phase 1.5; run 'Agent.exe pair <code> --hub-url <url>' to pair properly.",
                _credentialStore.FilePath);
            socket.Options.SetRequestHeader("X-Dev-Tenant-Id", opts.DevTenantId);
            socket.Options.SetRequestHeader("X-Dev-Device-Id", opts.DevDeviceId);
            wsUrl = opts.HubWebSocketUrl;
        }
        else
        {
            _logger.LogError(
                "Agent is not paired and no dev stub headers are configured. Run 'Agent.exe pair <code> --hub-url <url>' to pair this device. Will keep retrying every {Backoff}ms until credentials appear at {Path}.",
                opts.ReconnectMaxBackoffMs, _credentialStore.FilePath);
            // This path still attempts a connection with no auth headers, so the failure surfaces
            // as an exception and goes through the normal backoff. The log reports
            // ReconnectMaxBackoffMs, not the current delay.
            wsUrl = opts.HubWebSocketUrl;
        }

        _logger.LogInformation("Connecting to Hub at {Url}", wsUrl);
        // Any exception here, including an invalid URL from new Uri, escapes to ExecuteAsync and
        // is retried with backoff.
        await socket.ConnectAsync(new Uri(wsUrl), ct);
        _logger.LogInformation("Connected to Hub");

        try
        {
            await PumpAsync(socket, ct);
        }
        finally
        {
            // Close is only valid on an open socket; after the hub closes or the connection
            // faults, the state is no longer Open and the close is skipped.
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    // CancellationToken.None is used because ct may already be cancelled during
                    // shutdown, which would abort the close handshake.
                    await socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "shutting down",
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A close failure is swallowed so it cannot replace the exception from
                    // PumpAsync that is already propagating.
                    _logger.LogDebug(ex, "Error while closing socket (ignored)");
                }
            }
        }
    }

    /// <summary>
    /// The steady-state loop: shared <see cref="AgentFrameLoop"/> reading frames from the
    /// socket, writing executor responses, with a heartbeat timer that pings the Hub.
    /// </summary>
    private async Task PumpAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var loopLogger = _loggerFactory.CreateLogger(typeof(AgentFrameLoop));
        var opts = _options.CurrentValue; // re-read so /configure-driven changes take effect on the next attempt
        var heartbeat = TimeSpan.FromSeconds(opts.HeartbeatIntervalSeconds);
        // RunAsync returning normally counts as a clean close in ExecuteAsync. Any exception it
        // throws ends this attempt.
        await AgentFrameLoop.RunAsync(socket, _executor, loopLogger, ct, heartbeat);
    }

    /// <summary>
    /// Returns <paramref name="baseMs"/> with a random offset of up to ±25% (e.g. 3000ms →
    /// 2250–3750ms) for the reconnect delay, so a whole fleet that dropped at once doesn't
    /// retry in lockstep and re-spike the Hub.
    /// </summary>
    private static int JitterMs(int baseMs)
    {
        var band = baseMs / 4; // ±25%
        // Next's upper bound is exclusive, hence band + 1 so +band itself can be drawn. Integer
        // division means a baseMs below 4 gives band 0 and no jitter at all.
        return baseMs + Random.Shared.Next(-band, band + 1);
    }
}
