/*
 * Immutable record for one ledger line of a voucher, mapped to JSON under the camelCase keys in
 * its attributes; only LedgerName must be set when the record is created.
 */
using System.Text.Json.Serialization;

namespace Syrinix.TallyConnector.Shared.Models;

public sealed record VoucherLedgerEntryDto
{
    [JsonPropertyName("ledgerName")]
    public required string LedgerName { get; init; }

    [JsonPropertyName("ledgerId")]
    public string? LedgerId { get; init; }

    /// <summary>
    /// Amount is a decimal, so the number keeps exact base-10 digits through JSON instead of binary
    /// floating-point rounding.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; init; }

    [JsonPropertyName("isDeemedPositive")]
    public bool IsDeemedPositive { get; init; }

    [JsonPropertyName("isPartyLedger")]
    public bool IsPartyLedger { get; init; }
}
