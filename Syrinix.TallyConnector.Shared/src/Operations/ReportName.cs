namespace Syrinix.TallyConnector.Shared.Operations;

/// <summary>
/// Well-known report names. Closed list by design — adding new
/// reports requires editing this file.
/// </summary>
public static class ReportName
{
    /// <summary>
    /// These values are the exact strings accepted. A new constant must also be added to All, or
    /// IsKnown will reject it.
    /// </summary>
    public const string TrialBalance = "TrialBalance";
    public const string ProfitAndLoss = "ProfitAndLoss";
    public const string BalanceSheet = "BalanceSheet";
    public const string OutstandingReceivables = "OutstandingReceivables";
    public const string OutstandingPayables = "OutstandingPayables";
    public const string StockSummary = "StockSummary";
    public const string DayBook = "DayBook";

    /// <summary>All supported report names, in declaration order.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        TrialBalance,
        ProfitAndLoss,
        BalanceSheet,
        OutstandingReceivables,
        OutstandingPayables,
        StockSummary,
        DayBook,
    ];

    /// <summary>
    /// Must stay below All, because static fields initialize in textual order and All would still
    /// be null here. The ordinal comparer makes matching case-sensitive, so "trialbalance" is
    /// rejected.
    /// </summary>
    private static readonly HashSet<string> _allSet = new(All, StringComparer.Ordinal);

    /// <summary>True iff <paramref name="reportName"/> matches one of the constants,
    /// case-sensitively.</summary>
    public static bool IsKnown(string reportName)
        => reportName is not null && _allSet.Contains(reportName);
}
