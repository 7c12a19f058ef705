using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Protocol;

/// <summary>
/// Hub to agent: one operation to run, answered by a <see cref="ResponseFrame"/> with the same id.
/// </summary>
public sealed record RequestFrame
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = FrameTypes.Request;

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("operation")]
    public required string Operation { get; init; }

    [JsonPropertyName("params")]
    public JsonElement Params { get; init; }
}
