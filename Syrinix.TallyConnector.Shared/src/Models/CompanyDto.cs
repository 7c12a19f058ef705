/*
 * Wire shape of one Tally company sent to the hub; JSON names are pinned by attributes, so they
 * hold regardless of naming policy, and TallyGuid and Name must be set when constructing.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

/// <summary>
/// A company loaded in Tally. Dates are UTC instants; members left null are dropped from the wire.
/// </summary>
public sealed record CompanyDto
{
    [JsonPropertyName("tallyGuid")] public required string TallyGuid { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("formalName")] public string? FormalName { get; init; }
    [JsonPropertyName("startingFrom")] public DateTimeOffset? StartingFrom { get; init; }
    [JsonPropertyName("booksFrom")] public DateTimeOffset? BooksFrom { get; init; }
    /// <summary>
    /// Not nullable, so it is always written, as false when never set.
    /// </summary>
    [JsonPropertyName("isGroupCompany")] public bool IsGroupCompany { get; init; }
    [JsonPropertyName("pan")] public string? Pan { get; init; }
    [JsonPropertyName("state")] public string? State { get; init; }
    [JsonPropertyName("country")] public string? Country { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("phoneNumber")] public string? PhoneNumber { get; init; }
}
