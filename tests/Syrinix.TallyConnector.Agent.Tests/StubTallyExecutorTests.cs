/*
 * Calls StubTallyExecutor directly, with no socket or host, to check how its fixed sample data is
 * filtered and how bad params are refused. Run wraps an operation name and its JSON params in a
 * RequestFrame with a fixed id.
 */
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Shared.Protocol;

namespace Syrinix.TallyConnector.Agent.Tests;

public class StubTallyExecutorTests
{
    private static Task<JsonElement> Run(string operation, string parameters) =>
        new StubTallyExecutor().ExecuteAsync(
            new RequestFrame { Id = "1", Operation = operation, Params = JsonDocument.Parse(parameters).RootElement },
            CancellationToken.None);

    [Fact]
    public async Task Voucher_delta_keeps_vouchers_inside_the_inclusive_date_window_and_past_the_alter_id()
    {
        // A window from 2026-05-01 to 2026-06-15 keeps only SI/2026/0042. Across the whole of
        // 2026, adding sinceAlterId 100 leaves only PYMT/0007.
        var inWindow = await Run("GetVouchersChangedSince", """{"fromDate":"2026-05-01","toDate":"2026-06-15"}""");
        Assert.Equal("SI/2026/0042", Assert.Single(inWindow.EnumerateArray()).GetProperty("voucherNumber").GetString());

        var pastSale = await Run("GetVouchersChangedSince", """{"fromDate":"2026-01-01","toDate":"2026-12-31","sinceAlterId":100}""");
        Assert.Equal("PYMT/0007", Assert.Single(pastSale.EnumerateArray()).GetProperty("voucherNumber").GetString());
    }

    [Fact]
    public async Task Report_requires_a_known_name_and_only_the_trial_balance_has_rows()
    {
        // Both a missing reportName and a name that differs only in case, trialbalance, are
        // refused with INVALID_PARAMS.
        var missing = await Assert.ThrowsAsync<TallyExecutionException>(() => Run("GetReport", "{}"));
        Assert.Equal("INVALID_PARAMS", missing.Code);
        var unknown = await Assert.ThrowsAsync<TallyExecutionException>(() => Run("GetReport", """{"reportName":"trialbalance"}"""));
        Assert.Equal("INVALID_PARAMS", unknown.Code);

        // DayBook is a known name but gives no rows; it echoes the company that was asked for and
        // marks the live implementation as planned.
        var dayBook = await Run("GetReport", """{"reportName":"DayBook","company":"Beta Holdings"}""");
        Assert.Equal(0, dayBook.GetProperty("rows").GetArrayLength());
        Assert.Equal("Beta Holdings", dayBook.GetProperty("company").GetString());
        Assert.Equal("planned", dayBook.GetProperty("metadata").GetProperty("liveImplementationStatus").GetString());
    }
}
