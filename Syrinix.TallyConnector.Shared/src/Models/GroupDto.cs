using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

/// <summary>
/// An account group. A top-level group has no Parent; PrimaryGroup names the root of its chain.
/// </summary>
public sealed record GroupDto
{
    [JsonPropertyName("tallyGuid")] public required string TallyGuid { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("parent")] public string? Parent { get; init; }
    [JsonPropertyName("primaryGroup")] public string? PrimaryGroup { get; init; }
    [JsonPropertyName("isRevenue")] public bool IsRevenue { get; init; }
    [JsonPropertyName("isDeemedPositive")] public bool IsDeemedPositive { get; init; }
    [JsonPropertyName("isSubledger")] public bool IsSubledger { get; init; }
    [JsonPropertyName("alterId")] public long? AlterId { get; init; }
}
