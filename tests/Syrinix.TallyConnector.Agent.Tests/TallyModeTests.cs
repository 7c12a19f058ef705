using System.Text.Json;
using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Shared.Protocol;
using Syrinix.TallyConnector.Stubs.Tally;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;

namespace Syrinix.TallyConnector.Agent.Tests;

/// <summary>The Tally stand-in with its data file, on a loopback port.</summary>
public sealed class TallyStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS choose; the real address is read from App.Urls after StartAsync has run.
    /// </summary>
    public WebApplication App { get; } = TallyStandIn.Create(["--urls", "http://127.0.0.1:0"]);

    /// <summary>
    /// xUnit calls this once before the first test of the class, and DisposeAsync after the last,
    /// so all tests share one server.
    /// </summary>
    public Task InitializeAsync() => App.StartAsync();

    public Task DisposeAsync() => App.DisposeAsync().AsTask();
}

/// <summary>Each operation through TallyConnectorExecutor, as Program builds it, against the Tally stand-in.</summary>
public class TallyModeTests(TallyStandInFixture tally) : IClassFixture<TallyStandInFixture>
{
    /// <summary>
    /// This overload takes the URL so that the unreachable test can aim at a port where nothing is
    /// listening.
    /// </summary>
    private static Task<JsonElement> Run(string tallyUrl, string operation, string parameters = "{}") =>
        new TallyConnectorExecutor(Options.Create(new AgentOptions { TallyUrl = tallyUrl })).ExecuteAsync(
            new RequestFrame { Id = "1", Operation = operation, Params = JsonDocument.Parse(parameters).RootElement },
            CancellationToken.None);

    private Task<JsonElement> Run(string operation, string parameters = "{}") => Run(tally.App.Urls.First(), operation, parameters);

    /// <summary>
    /// Collects one string member from each element of an array result, by default the name.
    /// </summary>
    private static string[] Names(JsonElement result, string member = "name") =>
        result.EnumerateArray().Select(e => e.GetProperty(member).GetString()!).ToArray();

    [Fact]
    public async Task GetCompanies_lists_the_loaded_companies()
    {
        var companies = await Run("GetCompanies");
        Assert.Equal(["Acme Pvt Ltd", "Beta Holdings"], Names(companies));
        // Dates come out as ISO text with a +00:00 offset, and Beta Holdings has no formalName
        // member because the value is unset.
        Assert.Equal("2024-04-01T00:00:00+00:00", companies[0].GetProperty("startingFrom").GetString());
        Assert.False(companies[1].TryGetProperty("formalName", out _));
    }

    [Fact]
    public async Task GetGroups_reads_the_first_companys_groups()
    {
        // With no company param, the groups are those of the first loaded company.
        var groups = await Run("GetGroups");
        Assert.Equal(["Bank Accounts", "Sundry Debtors", "Sales Accounts"], Names(groups));
        Assert.True(groups[2].GetProperty("isRevenue").GetBoolean());
        Assert.False(groups[2].TryGetProperty("parent", out _));
    }

    [Fact]
    public async Task GetLedgers_maps_address_lines_balances_and_registration_types()
    {
        var ledgers = await Run("GetLedgers");
        Assert.Equal(["Cash", "Acme Customer Co.", "Sales - Local", "SBI Bank A/c"], Names(ledgers));
        // The address lines are joined with a newline, the opening balance keeps its sign, and the
        // registration type is written as its enum name.
        Assert.Equal("Plot 42, MG Road\nIndiranagar", ledgers[1].GetProperty("address").GetString());
        Assert.Equal(-125000.50m, ledgers[1].GetProperty("openingBalance").GetDecimal());
        Assert.Equal("Regular", ledgers[1].GetProperty("gstRegistrationType").GetString());
        // A ledger without a registration type or an alter id has no member for it at all.
        Assert.False(ledgers[3].TryGetProperty("gstRegistrationType", out _));
        Assert.False(ledgers[2].TryGetProperty("alterId", out _));
    }

    [Fact]
    public async Task GetLedgersChangedSince_keeps_ledgers_altered_after_the_id()
    {
        // Only the ledgers whose alter id is above 10 are kept.
        Assert.Equal(["Acme Customer Co.", "SBI Bank A/c"], Names(await Run("GetLedgersChangedSince", """{"sinceAlterId":10}""")));
    }

    [Fact]
    public async Task GetCostCentres_reads_parents_and_emails()
    {
        var centres = await Run("GetCostCentres");
        Assert.Equal(["Bangalore", "Project Atlas"], Names(centres));
        Assert.Equal("blr@acme.example", centres[0].GetProperty("email").GetString());
        // A cost centre's parent is given by id as well as by name.
        Assert.Equal("acme-cc-blr", centres[1].GetProperty("parentId").GetString());
    }

    [Fact]
    public async Task GetStockItems_takes_the_first_hsn_code()
    {
        var items = await Run("GetStockItems");
        Assert.Equal(["Widget Pro 5kg", "Miscellaneous"], Names(items));
        // An item with no HSN details has no hsnCode member.
        Assert.Equal("84671100", items[0].GetProperty("hsnCode").GetString());
        Assert.False(items[1].TryGetProperty("hsnCode", out _));
    }

    [Fact]
    public async Task GetVoucherTypes_reads_category_and_stock_flag()
    {
        var types = await Run("GetVoucherTypes");
        Assert.Equal(["Sales", "Receipt"], Names(types));
        Assert.Equal("Sales", types[0].GetProperty("category").GetString());
        // AffectsStock false is written out, not dropped.
        Assert.False(types[1].GetProperty("affectsStock").GetBoolean());
    }

    [Fact]
    public async Task GetVouchers_reads_the_date_range_with_unsigned_ledger_amounts()
    {
        // Both dates are needed; the ledger amounts come out unsigned, with the party line marked
        // as such.
        var vouchers = await Run("GetVouchers", """{"fromDate":"2026-04-01","toDate":"2026-06-30"}""");
        Assert.Equal(["SI/0001", "RCPT/0007"], Names(vouchers, "voucherNumber"));
        var saleLines = vouchers[0].GetProperty("ledgers");
        Assert.Equal(118000m, saleLines[0].GetProperty("amount").GetDecimal());
        Assert.True(saleLines[0].GetProperty("isPartyLedger").GetBoolean());
        Assert.Equal(2, vouchers[1].GetProperty("ledgers").GetArrayLength());
        Assert.Equal("2026-04-15T00:00:00+00:00", vouchers[0].GetProperty("date").GetString());

        // A missing toDate fails with INVALID_PARAMS.
        var missingTo = await Assert.ThrowsAsync<TallyExecutionException>(() => Run("GetVouchers", """{"fromDate":"2026-04-01"}"""));
        Assert.Equal("INVALID_PARAMS", missingTo.Code);
    }

    [Fact]
    public async Task GetVouchersChangedSince_filters_the_range_by_alter_id()
    {
        // The alter-id filter is applied inside the date range, so only the vouchers past id 110
        // are kept.
        var vouchers = await Run("GetVouchersChangedSince", """{"fromDate":"2026-04-01","toDate":"2026-12-31","sinceAlterId":110}""");
        Assert.Equal(["RCPT/0007", "SI/0002"], Names(vouchers, "voucherNumber"));
    }

    [Fact]
    public async Task GetCurrentAlterIds_gives_the_companys_highest_master_and_voucher_ids()
    {
        // With no company param, the ids are those of the first company: 57 for masters and 130
        // for vouchers; Beta Holdings gives 12 and 16.
        var first = await Run("GetCurrentAlterIds");
        Assert.Equal(57, first.GetProperty("mastersLastAlterId").GetInt32());
        Assert.Equal(130, first.GetProperty("vouchersLastAlterId").GetInt32());
        var beta = await Run("GetCurrentAlterIds", """{"company":"Beta Holdings"}""");
        Assert.Equal(12, beta.GetProperty("mastersLastAlterId").GetInt32());
        Assert.Equal(16, beta.GetProperty("vouchersLastAlterId").GetInt32());
    }

    [Fact]
    public async Task GetReport_answers_the_planned_envelope()
    {
        // The report is the planned envelope: it names the report and marks the live
        // implementation as planned.
        var report = await Run("GetReport", """{"reportName":"BalanceSheet","company":"Acme Pvt Ltd"}""");
        Assert.Equal("BalanceSheet", report.GetProperty("reportName").GetString());
        Assert.Equal("planned", report.GetProperty("metadata").GetProperty("liveImplementationStatus").GetString());
    }

    [Fact]
    public async Task RawTallyXml_returns_the_status_and_body_of_tallys_answer()
    {
        const string xml = "<ENVELOPE><HEADER><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>C</ID></HEADER>"
            + "<BODY><DESC><TDL><TDLMESSAGE><COLLECTION NAME='C'><TYPE>CostCentre</TYPE></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        var raw = await Run("RawTallyXml", JsonSerializer.Serialize(new { xml }));
        Assert.Equal(200, raw.GetProperty("statusCode").GetInt32());
        Assert.Contains("Project Atlas", raw.GetProperty("body").GetString());
    }

    [Fact]
    public async Task Company_param_selects_a_loaded_company_and_rejects_any_other()
    {
        // A loaded company other than the first can be chosen by name, while a company that is not
        // loaded fails with COMPANY_NOT_OPEN.
        Assert.Equal(["Petty Cash", "Office Rent"], Names(await Run("GetLedgers", """{"company":"Beta Holdings"}""")));
        var notOpen = await Assert.ThrowsAsync<TallyExecutionException>(() => Run("GetGroups", """{"company":"Gamma"}"""));
        Assert.Equal("COMPANY_NOT_OPEN", notOpen.Code);
    }

    [Fact]
    public async Task Tally_not_running_is_unreachable_and_retryable_for_library_and_raw_requests()
    {
        // The TestHub is disposed at once, which leaves a port number with nothing listening on
        // it.
        var closedPort = new TestHub();
        closedPort.Dispose();
        var url = $"http://127.0.0.1:{closedPort.Port}";
        // The library path and the raw XML path must both map a refused connection to
        // TALLY_UNREACHABLE and mark it retryable.
        foreach (var (operation, parameters) in new[] { ("GetLedgers", "{}"), ("RawTallyXml", """{"xml":"<ENVELOPE/>"}""") })
        {
            var error = await Assert.ThrowsAsync<TallyExecutionException>(() => Run(url, operation, parameters));
            Assert.Equal("TALLY_UNREACHABLE", error.Code);
            Assert.True(error.Retryable);
        }
    }

    [Fact]
    public void ParseTallyUrl_splits_host_and_port_with_9000_as_the_default()
    {
        // The scheme is optional and the port defaults to 9000 when none is given.
        Assert.Equal(("localhost", 9100), TallyConnectorExecutor.ParseTallyUrl("http://localhost:9100"));
        Assert.Equal(("tally.local", 9000), TallyConnectorExecutor.ParseTallyUrl("http://tally.local"));
        Assert.Equal(("tally.local", 9200), TallyConnectorExecutor.ParseTallyUrl("tally.local:9200"));
        Assert.Equal(("tally.local", 9000), TallyConnectorExecutor.ParseTallyUrl("tally.local"));
    }

    [Fact]
    public async Task CollectAllPagesAsync_counts_on_the_first_page_only_and_stops_at_the_total()
    {
        var calls = new List<(int Page, bool DisableCount)>();
        // The fake pager gives two values per page, page*10 and page*10+1, and reports 3 pages
        // only when counting is not disabled.
        var all = await TallyConnectorExecutor.CollectAllPagesAsync<int>((page, disableCount, _) =>
        {
            calls.Add((page, disableCount));
            return Task.FromResult<(IEnumerable<int>?, int)?>(([page * 10, page * 10 + 1], disableCount ? 0 : 3));
        }, CancellationToken.None);

        Assert.Equal([10, 11, 20, 21, 30, 31], all);
        // Only page 1 asks for the count; pages 2 and 3 turn counting off, and collection stops
        // once the third page, the reported total, is read.
        Assert.Equal([(1, false), (2, true), (3, true)], calls);
        // A null first page gives an empty result, not an exception.
        Assert.Empty(await TallyConnectorExecutor.CollectAllPagesAsync<int>((_, _, _) => Task.FromResult<(IEnumerable<int>?, int)?>(null), CancellationToken.None));
    }
}
