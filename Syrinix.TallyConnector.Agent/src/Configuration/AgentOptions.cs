/*
 * Holds the agent's settings for the "Agent" configuration section: hub and Tally endpoints,
 * heartbeat and reconnect timing, the local queue file, the credential path, and switches for
 * writes and a stub executor. Properties are init-only, so values stay fixed once the object is
 * built, and the annotations set required strings and numeric ranges.
 */
using System.ComponentModel.DataAnnotations;

namespace Syrinix.TallyConnector.Agent.Configuration;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    [Required(AllowEmptyStrings = false)]
    public string HubWebSocketUrl { get; init; } = "ws://localhost:5080/agent";

    [Required(AllowEmptyStrings = false)]
    public string TallyUrl { get; init; } = "http://localhost:9000";

    [Range(5, 300)]
    public int HeartbeatIntervalSeconds { get; init; } = 20;

    [Range(100, 60000)]
    public int ReconnectInitialBackoffMs { get; init; } = 1000;

    /// <summary>
    /// Each range is checked for its own property only, so nothing here keeps the initial backoff
    /// at or below this maximum.
    /// </summary>
    [Range(1000, 600000)]
    public int ReconnectMaxBackoffMs { get; init; } = 60000;

    [Required(AllowEmptyStrings = false)]
    public string LocalQueueDbPath { get; init; } = "agent-queue.db";

    public bool EnableWrites { get; init; } = false;

    public string? CredentialFilePath { get; init; }

    /// <summary>
    /// Dev-only header values for the stub enrollment flow.
    /// </summary>
    [Obsolete("Use the pairing flow (Agent.exe pair <code> --hub-url ...) instead. Dev stub headers will be removed in Phase 1.5.")]
    public string? DevTenantId { get; init; }

    [Obsolete("Use the pairing flow (Agent.exe pair <code> --hub-url ...) instead. Dev stub headers will be removed in Phase 1.5.")]
    public string? DevDeviceId { get; init; }

    public bool UseStubExecutor { get; init; }
}
