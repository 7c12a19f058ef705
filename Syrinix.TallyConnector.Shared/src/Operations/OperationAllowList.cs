using System.Collections.Frozen;

namespace Syrinix.TallyConnector.Shared.Operations;

/// <summary>
/// Frozen list of every operation name that either side is allowed to invoke.
/// Unknown op names are not part of either bucket.
///
/// Adding a new operation requires editing this file — there is no runtime
/// extensibility by design.
///
/// Two buckets:
///   Read  — no state mutation in Tally
///   Write — mutates Tally state
/// </summary>
public static class OperationAllowList
{
    // --- Read operations ---

    public static readonly FrozenSet<string> Read = new[]
    {
        "GetCompanies",
        "GetGroups",
        "GetLedgers",
        "GetLedgersChangedSince",
        "GetCostCentres",
        "GetStockItems",
        "GetVoucherTypes",
        "GetVouchers",
        "GetVouchersChangedSince",
        "GetReport",
        "GetCurrentAlterIds",
        "RawTallyXml",
    }.ToFrozenSet(StringComparer.Ordinal);

    // --- Write operations ---

    public static readonly FrozenSet<string> Write = new[]
    {
        "UpsertLedger",
        "PostVoucher",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>True iff op is in either Read or Write.</summary>
    public static bool IsKnown(string operation)
        => Read.Contains(operation) || Write.Contains(operation);

    /// <summary>True iff op is in the Write bucket.</summary>
    public static bool IsWrite(string operation)
        => Write.Contains(operation);
}
