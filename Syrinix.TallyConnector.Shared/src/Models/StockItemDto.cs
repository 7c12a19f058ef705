/*
 * Carries one stock item as an immutable record whose properties map to camelCase JSON keys
 * through System.Text.Json attributes; only the identifier and name are required, so any other
 * field may be null when the source omits it.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record StockItemDto
{
    /// <summary>
    /// Declared required, so the compiler rejects any object initializer that leaves this or Name
    /// unset.
    /// </summary>
    [JsonPropertyName("tallyGuid")] public required string TallyGuid { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("alias")] public string? Alias { get; init; }
    [JsonPropertyName("stockGroup")] public string? StockGroup { get; init; }
    [JsonPropertyName("stockGroupId")] public string? StockGroupId { get; init; }
    [JsonPropertyName("category")] public string? Category { get; init; }
    [JsonPropertyName("categoryId")] public string? CategoryId { get; init; }
    [JsonPropertyName("baseUnit")] public string? BaseUnit { get; init; }
    [JsonPropertyName("additionalUnits")] public string? AdditionalUnits { get; init; }
    [JsonPropertyName("gstApplicable")] public string? GstApplicable { get; init; }
    [JsonPropertyName("gstTypeOfSupply")] public string? GstTypeOfSupply { get; init; }
    [JsonPropertyName("hsnCode")] public string? HsnCode { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("valuationMethod")] public string? ValuationMethod { get; init; }
    /// <summary>
    /// MasterId and AlterId are long? so absent JSON values stay null rather than becoming zero.
    /// </summary>
    [JsonPropertyName("masterId")] public long? MasterId { get; init; }
    [JsonPropertyName("alterId")] public long? AlterId { get; init; }
}
