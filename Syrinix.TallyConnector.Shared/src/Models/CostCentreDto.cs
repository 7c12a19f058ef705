/*
 * Wire shape of one cost centre sent to the hub; TallyGuid and Name must be set, every other
 * member is optional, and the names are pinned by attributes.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

/// <summary>
/// A cost centre, with its category and parent by name and by id.
/// </summary>
public sealed record CostCentreDto
{
    [JsonPropertyName("tallyGuid")] public required string TallyGuid { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("alias")] public string? Alias { get; init; }
    [JsonPropertyName("category")] public string? Category { get; init; }
    [JsonPropertyName("categoryId")] public string? CategoryId { get; init; }
    [JsonPropertyName("parent")] public string? Parent { get; init; }
    [JsonPropertyName("parentId")] public string? ParentId { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    /// <summary>
    /// Nullable, so an unknown id stays absent on the wire instead of being sent as 0.
    /// </summary>
    [JsonPropertyName("masterId")] public long? MasterId { get; init; }
    [JsonPropertyName("alterId")] public long? AlterId { get; init; }
}
