/*
 * Holds one ledger record as an immutable sealed record. Each init-only property is bound to a
 * fixed camelCase JSON key through JsonPropertyName, so the wire format follows those keys and not
 * the C# names. Because it is a record, two instances are equal when every property value matches.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record LedgerDto
{
    /// <summary>
    /// Marked required, like Name, so object initializers must set it and System.Text.Json
    /// deserialization throws when the JSON lacks this key.
    /// </summary>
    [JsonPropertyName("tallyGuid")]
    public required string TallyGuid { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("alias")]
    public string Alias { get; init; }

    /// <summary>
    /// Nullable, like AlterId, so a missing or null JSON value stays null instead of turning into
    /// 0.
    /// </summary>
    [JsonPropertyName("masterId")]
    public int? MasterId { get; init; }

    [JsonPropertyName("alterId")]
    public int? AlterId { get; init; }

    [JsonPropertyName("group")]
    public string Group { get; init; }

    /// <summary>
    /// This and the other flags are plain bools, so an absent key leaves false and can't be told
    /// apart from an explicit false.
    /// </summary>
    [JsonPropertyName("isRevenue")]
    public bool IsRevenue { get; init; }

    [JsonPropertyName("isDeemedPositive")]
    public bool IsDeemedPositive { get; init; }

    [JsonPropertyName("isBillwise")]
    public bool IsBillwise { get; init; }

    [JsonPropertyName("isCostCenter")]
    public bool IsCostCenter { get; init; }

    /// <summary>
    /// A missing key leaves 0m.
    /// </summary>
    [JsonPropertyName("openingBalance")]
    public decimal OpeningBalance { get; init; }

    [JsonPropertyName("currency")]
    public string Currency { get; init; }

    [JsonPropertyName("gstin")]
    public string Gstin { get; init; }

    [JsonPropertyName("gstRegistrationType")]
    public string GstRegistrationType { get; init; }

    [JsonPropertyName("panNumber")]
    public string PanNumber { get; init; }

    [JsonPropertyName("mailingName")]
    public string MailingName { get; init; }

    [JsonPropertyName("address")]
    public string Address { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; }

    [JsonPropertyName("country")]
    public string Country { get; init; }

    [JsonPropertyName("pinCode")]
    public string PinCode { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; }

    [JsonPropertyName("mobileNo")]
    public string MobileNo { get; init; }

    [JsonPropertyName("landlineNo")]
    public string LandlineNo { get; init; }

    [JsonPropertyName("website")]
    public string Website { get; init; }

    [JsonPropertyName("contactPerson")]
    public string ContactPerson { get; init; }
}
