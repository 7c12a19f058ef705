/*
 * Immutable record for a voucher type, mapped to JSON under the camelCase keys in its attributes;
 * TallyGuid and Name must be set when the record is created, and the other strings may be null.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record VoucherTypeDto
{
    [JsonPropertyName("tallyGuid")]
    public required string TallyGuid { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("alias")]
    public string? Alias { get; init; }

    [JsonPropertyName("parent")]
    public string? Parent { get; init; }

    [JsonPropertyName("parentId")]
    public string? ParentId { get; init; }

    [JsonPropertyName("numberingMethod")]
    public string? NumberingMethod { get; init; }

    /// <summary>
    /// A boolean key missing from the JSON leaves its property at false, the bool default.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool IsActive { get; init; }

    [JsonPropertyName("isOptional")]
    public bool IsOptional { get; init; }

    [JsonPropertyName("affectsStock")]
    public bool AffectsStock { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    /// <summary>
    /// MasterId and AlterId are nullable longs, so a missing or null JSON value stays null instead
    /// of turning into zero.
    /// </summary>
    [JsonPropertyName("masterId")]
    public long? MasterId { get; init; }

    [JsonPropertyName("alterId")]
    public long? AlterId { get; init; }
}
