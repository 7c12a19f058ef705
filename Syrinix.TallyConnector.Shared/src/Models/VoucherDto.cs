/*
 * Carries one voucher header and its ledger lines as an immutable record under camelCase JSON
 * keys; the identifier, voucher type and date must be set, while the flags fall back to false when
 * not supplied.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record VoucherDto
{
    [JsonPropertyName("tallyGuid")] public required string TallyGuid { get; init; }
    [JsonPropertyName("voucherNumber")] public string? VoucherNumber { get; init; }
    [JsonPropertyName("voucherType")] public required string VoucherType { get; init; }
    [JsonPropertyName("voucherTypeId")] public string? VoucherTypeId { get; init; }
    /// <summary>
    /// Typed int? here, so a JSON number outside the 32-bit range fails to deserialize instead of
    /// being narrowed.
    /// </summary>
    [JsonPropertyName("masterId")] public int? MasterId { get; init; }
    [JsonPropertyName("alterId")] public long? AlterId { get; init; }
    [JsonPropertyName("date")] public required DateTimeOffset Date { get; init; }
    [JsonPropertyName("effectiveDate")] public DateTimeOffset? EffectiveDate { get; init; }
    [JsonPropertyName("referenceDate")] public DateTimeOffset? ReferenceDate { get; init; }
    [JsonPropertyName("isCancelled")] public bool IsCancelled { get; init; }
    [JsonPropertyName("isOptional")] public bool IsOptional { get; init; }
    [JsonPropertyName("isInvoice")] public bool IsInvoice { get; init; }
    [JsonPropertyName("narration")] public string? Narration { get; init; }
    [JsonPropertyName("partyName")] public string? PartyName { get; init; }
    [JsonPropertyName("partyLedgerId")] public string? PartyLedgerId { get; init; }
    [JsonPropertyName("partyMailingName")] public string? PartyMailingName { get; init; }
    [JsonPropertyName("partyGstin")] public string? PartyGstin { get; init; }
    [JsonPropertyName("placeOfSupply")] public string? PlaceOfSupply { get; init; }
    [JsonPropertyName("reference")] public string? Reference { get; init; }
    [JsonPropertyName("orderReference")] public string? OrderReference { get; init; }
    /// <summary>
    /// Defaults to an empty array so an absent key still enumerates without a null check; record
    /// equality compares this list by reference, so vouchers whose entries match but sit in
    /// separate lists are unequal.
    /// </summary>
    [JsonPropertyName("ledgers")] public IReadOnlyList<VoucherLedgerEntryDto> Ledgers { get; init; } = Array.Empty<VoucherLedgerEntryDto>();
}
