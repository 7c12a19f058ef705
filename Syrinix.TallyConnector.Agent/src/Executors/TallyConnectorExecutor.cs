using System.Text;
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Shared.Models;
using Syrinix.TallyConnector.Shared.Operations;
using Syrinix.TallyConnector.Shared.Protocol;
using Syrinix.TallyConnector.Shared.Serialization;
using Microsoft.Extensions.Options;
using TallyConnector.Core.Exceptions;
using TallyConnector.Core.Models;
using TallyConnector.Core.Models.Masters;
using TallyConnector.Core.Models.Masters.CostCenter;
using TallyConnector.Core.Models.Masters.Inventory;
using TallyConnector.Core.Models.Pagination;
using TallyConnector.Services;

namespace Syrinix.TallyConnector.Agent.Executors;

/// <summary>
/// Production executor — talks directly to local Tally's XML interface
/// (default <c>http://localhost:9000/</c>) via the bundled
/// <see href="https://github.com/TallyHelp/tally-connector-dotnet">
/// TallyHelp/tally-connector-dotnet</see> library.
///
/// <para>What this file does (each operation):</para>
/// <list type="number">
/// <item><description>Validates the op is in the frozen allow-list.</description></item>
/// <item><description>Optionally honours a per-request <c>params.company</c> override by
/// checking that the company is loaded in Tally before the data fetch — see
/// <see cref="EnsureCompanyOpenAsync(string?, CancellationToken)"/>.</description></item>
/// <item><description>Calls the corresponding <c>TallyService</c> method.</description></item>
/// <item><description>Maps library types (<c>Group</c>, <c>Ledger</c>,
/// <c>Voucher</c>, <c>VoucherType</c>, <c>CostCentre</c>, <c>StockItem</c>) →
/// shared DTOs (<see cref="GroupDto"/>, <see cref="LedgerDto"/>,
/// <see cref="VoucherDto"/>, <see cref="VoucherTypeDto"/>,
/// <see cref="CostCentreDto"/>, <see cref="StockItemDto"/>).</description></item>
/// <item><description>Serialises the DTO array to a <see cref="JsonElement"/> for the
/// <see cref="ResponseFrame.Result"/> field.</description></item>
/// </list>
///
/// <para><b>Errors.</b> Library exceptions are translated to
/// <see cref="TallyExecutionException"/> with the wire-protocol error
/// code:</para>
/// <list type="bullet">
/// <item><description><see cref="TallyConnectivityException"/>, or the raw-XML POST's
/// <see cref="HttpRequestException"/> (HTTP-level transport
/// failure reaching Tally on localhost) → <c>TALLY_UNREACHABLE</c>
/// retryable.</description></item>
/// <item><description>Anything else → <c>TALLY_ERROR</c> not retryable.</description></item>
/// </list>
/// </summary>
public sealed class TallyConnectorExecutor : ITallyExecutor
{
    /// <summary>
    /// Dedicated <see cref="System.Net.Http.HttpClient"/> for <c>RawTallyXml</c>. The
    /// <see href="https://github.com/TallyHelp/tally-connector-dotnet">tally-connector-dotnet</see>
    /// library does not expose a method for posting a caller-built TDL request XML verbatim, so
    /// <see cref="SendRawXmlAsync"/> issues its own POST to Tally's XML interface on the
    /// configured host/port.
    /// </summary>
    private static readonly HttpClient s_rawHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    private readonly TallyService _tally;

    /// <summary>Tally host and port (e.g. <c>localhost:9000</c>), used in error
    /// messages and to build the raw-XML endpoint.</summary>
    private readonly string _tallyHostAndPort;

    /// <summary>Bare host extracted from <c>TallyUrl</c> (no scheme, no port).</summary>
    private readonly string _tallyHost;

    /// <summary>Tally port extracted from <c>TallyUrl</c>.</summary>
    private readonly int _tallyPort;

    /// <summary>
    /// Construct the production executor.
    /// </summary>
    /// <param name="options">Strongly-typed agent options with a populated <see cref="AgentOptions.TallyUrl"/>.</param>
    /// <exception cref="ArgumentNullException">If <paramref name="options"/> is null.</exception>
    /// <exception cref="ArgumentException">If <c>TallyUrl</c> is null or whitespace. We don't validate reachability in the constructor — Tally might not even be running at agent start-up, and we want to keep the process alive in that case so the user can fix Tally without restarting the agent.</exception>
    public TallyConnectorExecutor(IOptions<AgentOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var (host, port) = ParseTallyUrl(options.Value.TallyUrl);
        _tallyHost = host;
        _tallyPort = port;
        _tallyHostAndPort = $"{host}:{port}";
        _tally = new TallyService();
        _tally.Setup(host, port);
    }

    public async Task<JsonElement> ExecuteAsync(RequestFrame request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        if (!OperationAllowList.IsKnown(request.Operation))
        {
            // Defence-in-depth: the dispatcher already checks the allow-list.
            throw new TallyExecutionException(
                "OP_NOT_ALLOWED",
                $"Operation '{request.Operation}' is not in the Agent allow-list.");
        }

        try
        {
            return request.Operation switch
            {
                "GetCurrentAlterIds"      => await GetCurrentAlterIdsAsync(request, cancellationToken).ConfigureAwait(false),
                "GetCompanies"            => await GetCompaniesAsync(cancellationToken).ConfigureAwait(false),
                "GetGroups"               => await GetGroupsAsync(request, cancellationToken).ConfigureAwait(false),
                "GetLedgers"              => await GetLedgersAsync(request, cancellationToken).ConfigureAwait(false),
                "GetVouchers"             => await GetVouchersAsync(request, cancellationToken).ConfigureAwait(false),
                "GetVoucherTypes"         => await GetVoucherTypesAsync(request, cancellationToken).ConfigureAwait(false),
                "GetCostCentres"          => await GetCostCentresAsync(request, cancellationToken).ConfigureAwait(false),
                "GetStockItems"           => await GetStockItemsAsync(request, cancellationToken).ConfigureAwait(false),
                "GetLedgersChangedSince"  => await GetLedgersChangedSinceAsync(request, cancellationToken).ConfigureAwait(false),
                "GetVouchersChangedSince" => await GetVouchersChangedSinceAsync(request, cancellationToken).ConfigureAwait(false),
                "GetReport"               => await GetReportAsync(request, cancellationToken).ConfigureAwait(false),
                "RawTallyXml"             => await SendRawXmlAsync(request, cancellationToken).ConfigureAwait(false),
                // Should be unreachable given the IsKnown check above.
                _ => throw new TallyExecutionException(
                        "INTERNAL",
                        $"Operation '{request.Operation}' is allow-listed but not yet implemented by the Phase 0.5 executor.")
            };
        }
        catch (Exception ex) when (ex is TallyConnectivityException or HttpRequestException)
        {
            throw new TallyExecutionException(
                "TALLY_UNREACHABLE",
                $"Tally is not responding at {_tallyHostAndPort}: {ex.Message}",
                true,
                ex);
        }
        catch (OperationCanceledException)
        {
            // Let cancellation propagate unchanged so the dispatcher
            // can distinguish caller-cancellation from real failures.
            throw;
        }
        catch (TallyExecutionException)
        {
            // Don't re-wrap — already shaped for wire emission.
            throw;
        }
        catch (Exception ex)
        {
            // Anything else (Tally's error answer, XML parse, etc.) — bucket as TALLY_ERROR.
            throw new TallyExecutionException(
                "TALLY_ERROR",
                $"Tally returned an error executing '{request.Operation}': {ex.Message}",
                false,
                ex);
        }
    }

    // GetLastAlterIdsAsync() returns a LastAlterIdsRoot whose
    // MastersLastAlterId / VouchersLastAlterId are the v1 wire contract.
    private async Task<JsonElement> GetCurrentAlterIdsAsync(RequestFrame request, CancellationToken ct)
    {
        var company = ExtractCompanyOverrideOrNull(request);
        await EnsureCompanyOpenAsync(company, ct).ConfigureAwait(false);

        var tally = new TallyService();
        tally.Setup(_tallyHost, _tallyPort);
        if (company is not null)
        {
            tally.SetCompany(new Company { Name = company });
        }
        var result = await tally.GetLastAlterIdsAsync(ct).ConfigureAwait(false);
        if (result is null)
        {
            throw new TallyExecutionException(
                "TALLY_ERROR",
                "Tally returned no AlterID data — is a (non-group) company open?");
        }

        // Build a tiny anonymous shape and serialize so we get
        // camelCase keys without depending on the library's PascalCase
        // property naming.
        var dto = new { mastersLastAlterId = result.MastersLastAlterId, vouchersLastAlterId = result.VouchersLastAlterId };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dto, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    // GetCompaniesAsync returns loaded companies with detailed metadata.
    // StartingFrom / BooksFrom are projected onto UTC instants.
    // IsGroupCompany is always false at the wire layer.
    private async Task<JsonElement> GetCompaniesAsync(CancellationToken ct)
    {
        var companies = await _tally.GetCompaniesAsync(ct).ConfigureAwait(false);
        var dtos = (companies ?? new List<Company>()).Select(MapCompanyToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static CompanyDto MapCompanyToDto(Company c)
    {
        return new CompanyDto
        {
            TallyGuid = c.GUID ?? string.Empty,
            Name = c.Name ?? string.Empty,
            FormalName = NormalizeOptional(c.FormalName),
            StartingFrom = ToUtc(c.StartingFrom),
            BooksFrom = ToUtc(c.BooksFrom),
            IsGroupCompany = false,
            Pan = null,
            State = NormalizeOptional(c.State),
            Country = NormalizeOptional(c.Country),
            Email = NormalizeOptional(c.Email),
            PhoneNumber = NormalizeOptional(c.PhoneNumber),
        };
    }

    private static DateTimeOffset? ToUtc(DateTime? value)
    {
        if (value is null) return null;
        // Library gives naive DateTime; assume UTC since Tally returns
        // SQL date values that the agent has been treating as UTC.
        return new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc));
    }

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private async Task<JsonElement> GetGroupsAsync(RequestFrame request, CancellationToken ct)
    {
        var opts = BuildRequestOptions(request);
        var groups = await GetAllObjectsForRequestAsync<Group>(opts, ct).ConfigureAwait(false);
        var dtos = (groups ?? new List<Group>()).Select(MapGroupToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static GroupDto MapGroupToDto(Group g) => new()
    {
        TallyGuid = g.GUID ?? string.Empty,
        Name = g.Name ?? string.Empty,
        Parent = NormalizeOptional(g.Parent),
        PrimaryGroup = NormalizeOptional(g.PrimaryGroup),
        IsRevenue = g.IsRevenue ?? false,
        IsDeemedPositive = g.IsDeemedPositive ?? false,
        IsSubledger = g.IsSubledger ?? false,
        AlterId = g.AlterId is { } aid and > 0 ? aid : null,
    };

    private async Task<JsonElement> GetLedgersAsync(RequestFrame request, CancellationToken ct)
    {
        var opts = BuildRequestOptions(request);
        var ledgers = await GetAllObjectsForRequestAsync<Ledger>(opts, ct).ConfigureAwait(false);
        var dtos = (ledgers ?? new List<Ledger>()).Select(MapLedgerToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static LedgerDto MapLedgerToDto(Ledger l) => new()
    {
        TallyGuid = l.GUID ?? string.Empty,
        Name = l.Name ?? string.Empty,
        Alias = NormalizeOptional(l.Alias),
        MasterId = l.MasterId,
        AlterId = l.AlterId,
        Group = NormalizeOptional(l.Group),
        IsRevenue = l.IsRevenue ?? false,
        IsDeemedPositive = l.IsDeemedPositive ?? false,
        IsBillwise = l.IsBillwise ?? false,
        IsCostCenter = l.IsCostCenter ?? false,
        OpeningBalance = l.OpeningBal ?? 0m,
        Currency = NormalizeOptional(l.Currency),
        Gstin = NormalizeOptional(l.GSTIN),
        GstRegistrationType = NormalizeRegistrationType(l.GSTRegistrationType),
        PanNumber = NormalizeOptional(l.PANNumber),
        MailingName = NormalizeOptional(l.MailingName),
        Address = NormalizeOptional(l.Address),
        State = NormalizeOptional(l.State),
        Country = NormalizeOptional(l.Country),
        PinCode = NormalizeOptional(l.PinCode),
        Email = NormalizeOptional(l.Email),
        MobileNo = NormalizeOptional(l.MobileNo),
        LandlineNo = NormalizeOptional(l.LandlineNo),
        Website = NormalizeOptional(l.Website),
        ContactPerson = NormalizeOptional(l.ContactPerson),
    };

    /// <summary>
    /// Library's <see cref="GSTRegistrationType"/> enum has <c>Default = 0</c>
    /// and <c>Unregistered = 1</c>, with the remaining members named after
    /// their Tally XML strings. Both <see cref="GSTRegistrationType.Default"/>
    /// and <see cref="GSTRegistrationType.Unregistered"/> are normalised to a
    /// null wire value; every other member passes through by name.
    /// </summary>
    private static string? NormalizeRegistrationType(GSTRegistrationType value) => value switch
    {
        GSTRegistrationType.Default => null,
        GSTRegistrationType.Unregistered => null,
        _ => value.ToString(),
    };

    private async Task<JsonElement> GetVouchersAsync(RequestFrame request, CancellationToken ct)
    {
        // Both dates are required; the bridge passes them via the
        // fromDate / toDate Params fields.
        var opts = BuildVoucherRequestOptions(request);
        var (fromDate, toDate) = ExtractDateRange(request);
        if (fromDate is null || toDate is null)
        {
            throw new TallyExecutionException(
                "INVALID_PARAMS",
                "GetVouchers requires both 'fromDate' and 'toDate' parameters in ISO-8601 date " +
                "form (e.g. \"2026-04-01\").");
        }
        opts.FromDate = fromDate;
        opts.ToDate = toDate;

        var vouchers = await GetAllObjectsForRequestAsync<Voucher>(opts, ct).ConfigureAwait(false);
        var dtos = (vouchers ?? new List<Voucher>()).Select(MapVoucherToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static VoucherDto MapVoucherToDto(Voucher v) => new()
    {
        TallyGuid = v.GUID ?? string.Empty,
        VoucherNumber = NormalizeOptional(v.VoucherNumber),
        VoucherType = v.VoucherType ?? string.Empty,
        VoucherTypeId = NormalizeOptional(v.VoucherTypeId),
        MasterId = v.MasterId,
        AlterId = v.AlterId is { } aid and > 0 ? aid : null,
        Date = ToUtc(v.Date) ?? DateTimeOffset.UnixEpoch,
        EffectiveDate = ToUtc(v.EffectiveDate),
        ReferenceDate = ToUtc(v.ReferenceDate),
        IsCancelled = v.IsCancelled ?? false,
        IsOptional = v.IsOptional ?? false,
        IsInvoice = v.IsInvoice ?? false,
        Narration = NormalizeOptional(v.Narration),
        PartyName = NormalizeOptional(v.PartyName),
        PartyLedgerId = NormalizeOptional(v.PartyLedgerId),
        PartyMailingName = NormalizeOptional(v.PartyMailingName),
        PartyGstin = NormalizeOptional(v.PartyGSTIN),
        PlaceOfSupply = NormalizeOptional(v.PlaceOfSupply),
        Reference = NormalizeOptional(v.Reference),
        OrderReference = NormalizeOptional(v.OrderReference),
        Ledgers = (v.Ledgers ?? new List<VoucherLedger>()).Select(MapVoucherLedgerToEntry).ToArray(),
    };

    private static VoucherLedgerEntryDto MapVoucherLedgerToEntry(VoucherLedger l) => new()
    {
        LedgerName = l.LedgerName ?? string.Empty,
        LedgerId = NormalizeOptional(l.LedgerId),
        // Wire contract is the UNSIGNED ABSOLUTE value, with the sign carried in IsDeemedPositive.
        // In a Tally LEDGERENTRIES block the raw sign is convention-dependent, so IsDeemedPositive
        // (carried as-is) is the authoritative sign source.
        Amount = l.Amount is null ? 0m : Math.Abs(l.Amount.Value),
        IsDeemedPositive = l.IsDeemedPositive ?? false,
        IsPartyLedger = l.IsPartyLedger ?? false,
    };

    private async Task<JsonElement> GetVoucherTypesAsync(RequestFrame request, CancellationToken ct)
    {
        var opts = BuildRequestOptions(request);
        var types = await GetAllObjectsForRequestAsync<VoucherType>(opts, ct).ConfigureAwait(false);
        var dtos = (types ?? new List<VoucherType>()).Select(MapVoucherTypeToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static VoucherTypeDto MapVoucherTypeToDto(VoucherType v) => new()
    {
        TallyGuid = v.GUID ?? string.Empty,
        Name = v.Name ?? string.Empty,
        Alias = NormalizeOptional(v.Alias),
        Parent = NormalizeOptional(v.Parent),
        ParentId = NormalizeOptional(v.ParentId),
        NumberingMethod = NormalizeOptional(v.NumberingMethod),
        IsActive = v.IsActive ?? false,
        IsOptional = v.IsOptional ?? false,
        // Library field is EffectStock; wire-contract field is AffectsStock.
        AffectsStock = v.EffectStock ?? false,
        Category = v.DefaultVoucherCategory?.ToString(),
        MasterId = v.MasterId,
        AlterId = v.AlterId is { } aid and > 0 ? aid : null,
    };

    private async Task<JsonElement> GetCostCentresAsync(RequestFrame request, CancellationToken ct)
    {
        var opts = BuildRequestOptions(request);
        var ccs = await GetAllObjectsForRequestAsync<CostCentre>(opts, ct).ConfigureAwait(false);
        var dtos = (ccs ?? new List<CostCentre>()).Select(MapCostCentreToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static CostCentreDto MapCostCentreToDto(CostCentre c) => new()
    {
        TallyGuid = c.GUID ?? string.Empty,
        Name = c.Name ?? string.Empty,
        Alias = NormalizeOptional(c.Alias),
        Category = NormalizeOptional(c.Category),
        CategoryId = NormalizeOptional(c.CategoryId),
        Parent = NormalizeOptional(c.Parent),
        ParentId = NormalizeOptional(c.ParentId),
        // Library property is EmailId; wire-contract field is Email.
        Email = NormalizeOptional(c.EmailId),
        MasterId = c.MasterId,
        AlterId = c.AlterId is { } aid and > 0 ? aid : null,
    };

    private async Task<JsonElement> GetStockItemsAsync(RequestFrame request, CancellationToken ct)
    {
        var opts = BuildRequestOptions(request);
        var items = await GetAllObjectsForRequestAsync<StockItem>(opts, ct).ConfigureAwait(false);
        var dtos = (items ?? new List<StockItem>()).Select(MapStockItemToDto).ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static StockItemDto MapStockItemToDto(StockItem s) => new()
    {
        TallyGuid = s.GUID ?? string.Empty,
        Name = s.Name ?? string.Empty,
        Alias = NormalizeOptional(s.Alias),
        StockGroup = NormalizeOptional(s.StockGroup),
        StockGroupId = NormalizeOptional(s.StockGroupId),
        Category = NormalizeOptional(s.Category),
        CategoryId = NormalizeOptional(s.CategoryId),
        BaseUnit = NormalizeOptional(s.BaseUnit),
        AdditionalUnits = NormalizeOptional(s.AdditionalUnits),
        GstApplicable = NormalizeOptional(s.GSTApplicable),
        GstTypeOfSupply = NormalizeOptional(s.GSTTypeOfSupply),
        // Library stores HSN as a list (each with a date range); the
        // shared StockItemDto carries a single HsnCode. Take the first
        // entry.
        HsnCode = NormalizeOptional(s.HSNDetails?.FirstOrDefault()?.HSNCode),
        Description = NormalizeOptional(s.Description),
        ValuationMethod = NormalizeOptional(s.ValuationMethod),
        MasterId = s.MasterId,
        AlterId = s.AlterId is { } aid and > 0 ? aid : null,
    };

    /// <summary>
    /// Returns the (from, to) date pair from
    /// <paramref name="request"/>.<c>Params</c>. A bound that is absent,
    /// empty or not parseable as a date comes back as null.
    /// </summary>
    private static (DateTime? FromDate, DateTime? ToDate) ExtractDateRange(RequestFrame request)
    {
        static DateTime? ParseDate(JsonElement obj, string name)
        {
            if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
                return null;
            var raw = v.GetString();
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (!DateTime.TryParse(
                    raw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt))
                return null;
            // Treat the date as a calendar day (Unspecified Kind, date component only).
            return DateTime.SpecifyKind(dt.Date, DateTimeKind.Unspecified);
        }
        if (request.Params.ValueKind != JsonValueKind.Object)
            return (null, null);
        return (ParseDate(request.Params, "fromDate"), ParseDate(request.Params, "toDate"));
    }

    /// <summary>
    /// Reads <c>params.sinceAlterId</c> from the request frame. Returns
    /// 0 when the field is absent — the filter then becomes
    /// "AlterId &gt; 0", which keeps every Tally-emitted record with a
    /// positive AlterId. A negative value is returned as-is and has the
    /// same effect.
    /// </summary>
    private static long ExtractSinceAlterId(RequestFrame request)
    {
        if (request.Params.ValueKind == JsonValueKind.Object &&
            request.Params.TryGetProperty("sinceAlterId", out var v) &&
            v.ValueKind == JsonValueKind.Number &&
            v.TryGetInt64(out var asInt64))
        {
            return asInt64;
        }
        return 0;
    }

    private async Task<JsonElement> GetLedgersChangedSinceAsync(RequestFrame request, CancellationToken ct)
    {
        // Compose the full Tally ledger list (same path as GetLedgers) and
        // filter on AlterId &gt; sinceAlterId before serialising. Records
        // with AlterId == null are skipped.
        var sinceAlterId = ExtractSinceAlterId(request);
        var opts = BuildRequestOptions(request);
        var ledgers = await GetAllObjectsForRequestAsync<Ledger>(opts, ct).ConfigureAwait(false);
        var dtos = (ledgers ?? new List<Ledger>())
            .Select(MapLedgerToDto)
            .Where(l => l.AlterId.HasValue && l.AlterId.Value > sinceAlterId)
            .ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private async Task<JsonElement> GetVouchersChangedSinceAsync(RequestFrame request, CancellationToken ct)
    {
        // Compose the full Tally voucher list (same path as GetVouchers),
        // requiring the date range, then filter on AlterId &gt; sinceAlterId.
        // Vouchers without an AlterId are skipped.
        var sinceAlterId = ExtractSinceAlterId(request);
        var opts = BuildVoucherRequestOptions(request);
        var (fromDate, toDate) = ExtractDateRange(request);
        if (fromDate is null || toDate is null)
        {
            throw new TallyExecutionException(
                "INVALID_PARAMS",
                "GetVouchersChangedSince requires both 'fromDate' and 'toDate' parameters in ISO-8601 date " +
                "form (e.g. \"2026-04-01\").");
        }
        opts.FromDate = fromDate;
        opts.ToDate = toDate;
        var vouchers = await GetAllObjectsForRequestAsync<Voucher>(opts, ct).ConfigureAwait(false);
        var dtos = (vouchers ?? new List<Voucher>())
            .Select(MapVoucherToDto)
            .Where(v => v.AlterId.HasValue && v.AlterId.Value > sinceAlterId)
            .ToArray();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dtos, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }

    private static Task<JsonElement> GetReportAsync(RequestFrame request, CancellationToken ct)
    {
        // Wire stub: return a structured ReportDto with empty Columns / Rows so
        // callers can pivot on metadata.liveImplementationStatus.
        ct.ThrowIfCancellationRequested();
        var reportName = ExtractReportName(request);
        if (!ReportName.IsKnown(reportName))
        {
            throw new TallyExecutionException(
                "INVALID_PARAMS",
                $"Report '{reportName}' is not in the allow-list. Use one of: {string.Join(", ", ReportName.All)}");
        }

        var (fromDate, toDate) = ExtractReportDateWindow(request);
        var companyOverride = ExtractCompanyOverrideOrNull(request);
        var dto = new ReportDto
        {
            ReportName = reportName,
            Company = companyOverride,
            FromDate = fromDate,
            ToDate = toDate,
            GeneratedAt = DateTime.UtcNow,
            Columns = Array.Empty<string>(),
            Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
            Metadata = new Dictionary<string, string>
            {
                ["liveImplementationStatus"] = "planned",
                ["liveImplementationNote"] = "Wire contract is final. Per-report TDL templates land in a follow-up release; use StubTallyExecutor against canonical fixtures for development today.",
            }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(dto, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return Task.FromResult(doc.RootElement.Clone());
    }

    private static string ExtractReportName(RequestFrame request)
    {
        var root = request.Params;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("reportName", out var name) && name.ValueKind == JsonValueKind.String)
        {
            var s = name.GetString();
            if (!string.IsNullOrEmpty(s))
                return s;
        }
        throw new TallyExecutionException(
            "INVALID_PARAMS",
            "GetReport requires a non-empty 'reportName' parameter.");
    }

    private static (string? from, string? to) ExtractReportDateWindow(RequestFrame request)
    {
        var root = request.Params;
        string? Read(string key)
        {
            if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return null;
        }
        return (Read("fromDate"), Read("toDate"));
    }

    private static string? ExtractCompanyOverrideOrNull(RequestFrame request)
    {
        var root = request.Params;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.String)
        {
            var s = c.GetString();
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return null;
    }

    /// <summary>
    /// Collects all objects across ALL pages of a Tally GetObjectsAsync response,
    /// 1000 records per page. See <see cref="CollectAllPagesAsync{T}"/>.
    /// </summary>
    private async Task<List<T>> GetAllObjectsForRequestAsync<T>(RequestOptions objectOptions, CancellationToken ct) where T : TallyBaseObject
    {
        await EnsureCompanyOpenAsync(objectOptions.Company, ct).ConfigureAwait(false);
        return await CollectAllPagesAsync<T>(async (pageNumber, disableCountRequest, token) =>
        {
            var paginated = await _tally.GetObjectsAsync<T>(
                new PaginatedRequestOptions
                {
                    Company = objectOptions.Company,
                    FromDate = objectOptions.FromDate,
                    ToDate = objectOptions.ToDate,
                    FetchList = objectOptions.FetchList,
                    Filters = objectOptions.Filters,
                    Compute = objectOptions.Compute,
                    ComputeVar = objectOptions.ComputeVar,
                    Objects = objectOptions.Objects,
                    PageNum = pageNumber,
                    RecordsPerPage = 1000,
                    XMLAttributeOverrides = objectOptions.XMLAttributeOverrides,
                    IsInitialize = objectOptions.IsInitialize,
                    DisableCountRequest = disableCountRequest,
                },
                token).ConfigureAwait(false);
            if (paginated is null) return null;
            return (paginated.Data, paginated.TotalPages);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Iterates a paginated Tally fetch until it has drained every page, returning the flat list of objects.
    /// <para>
    /// Page 1 is fetched with DisableCountRequest = false so Tally tells us the total page count.
    /// Pages 2..N are fetched with DisableCountRequest = true, since the count is already known.
    /// A null page result ends the iteration.
    /// </para>
    /// </summary>
    internal static async Task<List<T>> CollectAllPagesAsync<T>(
        Func<int, bool, CancellationToken, Task<(IEnumerable<T>? Data, int TotalPages)?>> getPage,
        CancellationToken ct)
    {
        var objects = new List<T>();
        int pageNumber = 1;
        int? totalPages = null;
        while (true)
        {
            var page = await getPage(pageNumber, pageNumber != 1, ct).ConfigureAwait(false);
            if (page is null) break;
            totalPages ??= page.Value.TotalPages;
            if (page.Value.Data != null) objects.AddRange(page.Value.Data);
            if (pageNumber >= totalPages.Value) break;
            pageNumber++;
        }
        return objects;
    }

    /// <summary>
    /// If <paramref name="company"/> is non-null, verify that a company with
    /// exactly that name is loaded in Tally. Throws
    /// <see cref="TallyExecutionException"/> with <c>COMPANY_NOT_OPEN</c>
    /// if no loaded company matches.
    /// </summary>
    private async Task EnsureCompanyOpenAsync(string? company, CancellationToken ct)
    {
        if (company is null) return;

        var companies = await _tally.GetCompaniesAsync(ct).ConfigureAwait(false);
        if (companies is null || !companies.Any(c =>
                string.Equals(c.Name, company, StringComparison.Ordinal)))
        {
            throw new TallyExecutionException(
                "COMPANY_NOT_OPEN",
                $"Requested Tally company '{company}' is not open.");
        }
    }

    /// <summary>
    /// Build a <see cref="RequestOptions"/> from the request's
    /// <c>params</c> JSON, applying any recognized overrides.
    /// Currently honours only <c>company</c>; everything else passes
    /// through to the library's defaults.
    /// </summary>
    private static RequestOptions BuildRequestOptions(RequestFrame request)
    {
        var opts = new RequestOptions();
        if (request.Params.ValueKind == JsonValueKind.Object)
        {
            if (request.Params.TryGetProperty("company", out var c)
                && c.ValueKind == JsonValueKind.String)
            {
                var name = c.GetString();
                if (!string.IsNullOrWhiteSpace(name)) opts.Company = name;
            }
        }
        return opts;
    }

    /// <summary>
    /// Builds library request options for voucher fetches. The FetchList is set explicitly
    /// to <c>*, ALLLEDGERENTRIES.*, LEDGERENTRIES.*</c> so voucher-line detail is included
    /// regardless of the library's default. The request's <c>params</c> JSON element is not
    /// mutated.
    /// </summary>
    internal static RequestOptions BuildVoucherRequestOptions(RequestFrame request)
    {
        var opts = BuildRequestOptions(request);
        opts.FetchList = new List<string>
        {
            "*",
            "ALLLEDGERENTRIES.*",
            "LEDGERENTRIES.*",
        };
        return opts;
    }

    /// <summary>
    /// Splits <c>TallyUrl</c> (e.g. <c>http://localhost:9000</c>) into a
    /// bare hostname + port pair the library's <c>Setup</c> method
    /// accepts. Defaults to <c>9000</c> when no port is present, matching
    /// Tally Prime's default XML interface port. Falls back to
    /// <c>9000</c> as the port and the raw input as the host if the URI
    /// can't be parsed by either <see cref="Uri"/> or the trailing-port
    /// branch.
    /// </summary>
    internal static (string Host, int Port) ParseTallyUrl(string tallyUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tallyUrl);

        // Try Uri parsing first — handles scheme + optional port cleanly.
        if (Uri.TryCreate(tallyUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var port = uri.IsDefaultPort ? 9000 : uri.Port;
            return (uri.Host, port);
        }

        // Fallback: raw "host:port" or "host".
        var colon = tallyUrl.LastIndexOf(':');
        if (colon > 0 && int.TryParse(tallyUrl.AsSpan(colon + 1), out var parsedPort))
        {
            return (tallyUrl[..colon], parsedPort);
        }
        return (tallyUrl, 9000);
    }

    private async Task<JsonElement> SendRawXmlAsync(RequestFrame request, CancellationToken ct)
    {
        // The tally-connector-dotnet library does not expose a raw-TDL entry point, so we POST the
        // caller's pre-built Tally request XML straight to Tally's XML interface with a dedicated
        // HttpClient.
        ct.ThrowIfCancellationRequested();

        var root = request.Params;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("xml", out var xmlEl) ||
            xmlEl.ValueKind != JsonValueKind.String ||
            string.IsNullOrEmpty(xmlEl.GetString()))
        {
            throw new TallyExecutionException(
                "INVALID_PARAMS",
                "RawTallyXml requires params.xml to be a non-empty Tally request XML string.");
        }

        var xml = xmlEl.GetString()!;
        using var content = new StringContent(xml, Encoding.UTF8, "text/xml");
        using var resp = await s_rawHttp.PostAsync("http://" + _tallyHostAndPort + "/", content, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        var result = new { statusCode = (int)resp.StatusCode, body };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.Clone();
    }
}
