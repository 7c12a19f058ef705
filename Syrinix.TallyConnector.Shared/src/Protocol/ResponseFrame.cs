using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Protocol;

/// <summary>
/// Agent to hub: the outcome of the request with the same id; <see cref="Result"/> when
/// <see cref="Ok"/>, <see cref="Error"/> otherwise.
/// </summary>
public sealed record ResponseFrame
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = FrameTypes.Response;

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("result")]
    public JsonElement? Result { get; init; }

    [JsonPropertyName("error")]
    public ResponseError? Error { get; init; }
}

/// <summary>Why a request failed, and whether the hub may send it again.</summary>
public sealed record ResponseError
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }

    [JsonPropertyName("retryable")]
    public bool Retryable { get; init; }
}
