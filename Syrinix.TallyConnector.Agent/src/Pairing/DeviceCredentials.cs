using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Agent.Pairing;

/// <summary>
/// Long-lived credentials issued by the Connector Hub during device pairing.
/// </summary>
public sealed record DeviceCredentials
{
    /// <summary>Credentials schema version.</summary>
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    /// <summary>
    /// Because of the required members, System.Text.Json deserialization throws if this key or any
    /// other required key is missing.
    /// </summary>
    [JsonPropertyName("tenantId")]
    public required string TenantId { get; init; }

    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    /// <summary>
    /// Opaque device token.
    /// </summary>
    [JsonPropertyName("deviceToken")]
    public required string DeviceToken { get; init; }

    [JsonPropertyName("hubWebSocketUrl")]
    public required string HubWebSocketUrl { get; init; }

    [JsonPropertyName("installationId")]
    public string? InstallationId { get; init; }

    /// <summary>
    /// When pairedAt is absent, this falls back to the current UTC time, so such a record reports
    /// its load time instead of its pairing time.
    /// </summary>
    [JsonPropertyName("pairedAt")]
    public DateTimeOffset PairedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; init; }
}
