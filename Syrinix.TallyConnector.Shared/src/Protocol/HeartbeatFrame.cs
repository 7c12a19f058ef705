using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Protocol;

/// <summary>Agent to hub, every heartbeat interval while connected.</summary>
public sealed record HeartbeatFrame
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = FrameTypes.Heartbeat;

    [JsonPropertyName("sentAt")]
    public DateTimeOffset SentAt { get; init; }
}
