/*
 * Answers executor requests with fixed fixture data and never contacts a live Tally instance.
 * ExecuteAsync first checks each request against OperationAllowList, then dispatches on the
 * operation name to a private builder. Every builder creates DTOs or an anonymous object,
 * serializes them with FrameJsonOptions.Default, parses the bytes into a JsonDocument and returns
 * a clone of the root element, so the result outlives the disposed document. The delta and report
 * builders read their inputs from the request's Params element through small extractor helpers,
 * which turn absent or mistyped values into defaults, nulls or INVALID_PARAMS errors. The class
 * holds no fields, and each call builds its fixtures afresh.
 */
using System.Globalization;
using System.Text.Json;
using Syrinix.TallyConnector.Shared.Models;
using Syrinix.TallyConnector.Shared.Operations;
using Syrinix.TallyConnector.Shared.Protocol;
using Syrinix.TallyConnector.Shared.Serialization;

namespace Syrinix.TallyConnector.Agent.Executors;

/// <summary>
/// Cross-platform stub executor used for round-trip testing.
/// Returns canned, deterministic responses for known operations and rejects
/// anything outside <see cref="OperationAllowList"/> with a catchable
/// <see cref="TallyExecutionException"/>. Safe to run on Linux/macOS dev
/// machines — never throws <see cref="PlatformNotSupportedException"/>.
/// </summary>
public sealed class StubTallyExecutor : ITallyExecutor
{
    /// <summary>
    /// The method is not async, so every exception below escapes directly from the call before any
    /// Task exists. Successful results come back as already-completed tasks from Task.FromResult.
    /// </summary>
    public Task<JsonElement> ExecuteAsync(RequestFrame request, CancellationToken cancellationToken)
    {
        // A null request fails here with ArgumentNullException, before the cancellation check or
        // the allow-list lookup.
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked only this once. All later fixture building is synchronous and
        // never looks at the token again.
        cancellationToken.ThrowIfCancellationRequested();

        // The allow-list check runs before dispatch, so an unknown name gets OP_NOT_ALLOWED rather
        // than reaching the INTERNAL fallback arm.
        if (!OperationAllowList.IsKnown(request.Operation))
        {
            throw new TallyExecutionException(
                code: "OP_NOT_ALLOWED",
                message: $"Operation '{request.Operation}' is not in the Agent allow-list.");
        }

        // The string switch matches names by exact, case-sensitive equality. Only the delta,
        // report and raw-XML builders receive the request, because only their output depends on
        // Params. An allow-listed name that has no arm here lands in the final INTERNAL error.
        return request.Operation switch
        {
            "GetCurrentAlterIds" => Task.FromResult(StubAlterIds()),
            "GetCompanies" => Task.FromResult(StubCompanies()),
            "GetGroups" => Task.FromResult(StubGroups()),
            "GetLedgers" => Task.FromResult(StubLedgers()),
            "GetVouchers" => Task.FromResult(StubVouchers()),
            "GetVoucherTypes" => Task.FromResult(StubVoucherTypes()),
            "GetCostCentres" => Task.FromResult(StubCostCentres()),
            "GetStockItems" => Task.FromResult(StubStockItems()),
            "GetLedgersChangedSince" => Task.FromResult(StubLedgersChangedSince(request)),
            "GetVouchersChangedSince" => Task.FromResult(StubVouchersChangedSince(request)),
            "GetReport" => Task.FromResult(StubReport(request)),
            "RawTallyXml" => Task.FromResult(StubRawTallyXml(request)),
            _ => throw new TallyExecutionException(
                code: "INTERNAL",
                message: $"Operation '{request.Operation}' is allow-listed but not implemented by the Phase 0 stub."),
        };
    }

    /// <summary>
    /// Builds the alter-id watermark payload with its two counters, mastersLastAlterId and
    /// vouchersLastAlterId, straight from a literal JSON string instead of from a DTO.
    /// </summary>
    private static JsonElement StubAlterIds()
    {
        const string json = "{\"mastersLastAlterId\":42,\"vouchersLastAlterId\":1234}";

        // The using declaration disposes the document when the method returns, and that releases
        // the memory behind RootElement.
        using var doc = JsonDocument.Parse(json);
        // Clone copies the element into storage that survives the document's disposal. Returning
        // RootElement directly would hand back an element that is unusable once the document is
        // disposed.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns a small but realistic companies fixture. Real Tally usually
    /// has exactly one entry here; the stub returns two so EPP developers
    /// can eyeball both single-row and multi-row response shapes during
    /// integration tests.
    /// </summary>
    private static JsonElement StubCompanies()
    {
        // The second company sets only a few properties and leaves formal name, dates, PAN and
        // contact fields unset. This shows consumers a sparse record next to a full one.
        var companies = new[]
        {
            new CompanyDto
            {
                TallyGuid = "acme-0000-1111-2222-333333333333",
                Name = "Acme Pvt Ltd",
                FormalName = "Acme Private Limited",
                StartingFrom = new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.Zero),
                BooksFrom = new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.Zero),
                IsGroupCompany = false,
                Pan = "AAAPA0000A",
                State = "Karnataka",
                Country = "India",
                Email = "books@acme.example",
                PhoneNumber = "+91 80 12345678",
            },
            new CompanyDto
            {
                TallyGuid = "beta-4444-5555-6666-777777777777",
                Name = "Beta Holdings",
                IsGroupCompany = true,
                State = "Maharashtra",
                Country = "India",
            },
        };

        // Serializing with the shared FrameJsonOptions.Default gives these fixtures whatever
        // property naming and null handling those options define. The bytes are then parsed back,
        // because the executor contract returns a JsonElement rather than typed DTOs.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(companies, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Groups fixture mirrors a typical Acme chart: the standard Assets tree
    /// (so EPP devs see a non-trivial parent chain) plus one Sales Accounts
    /// sub-group with revenue flag set. Lets EPP eyeball both single-level
    /// ("Assets") and nested ("Sundry Debtors → Assets") shapes.
    /// </summary>
    private static JsonElement StubGroups()
    {
        // Only the root Assets group leaves Parent unset. Sundry Debtors carries AlterId 42, and
        // the Sales Accounts group carries no AlterId at all.
        var groups = new[]
        {
            new GroupDto
            {
                TallyGuid = "grp-assets-0000-0000-000000000001",
                Name = "Assets",
                PrimaryGroup = "Assets",
                IsRevenue = false,
                IsDeemedPositive = true,
                IsSubledger = false,
                AlterId = 1L,
            },
            new GroupDto
            {
                TallyGuid = "grp-debtors-1111-1111-111111111111",
                Name = "Sundry Debtors",
                Parent = "Current Assets",
                PrimaryGroup = "Assets",
                IsRevenue = false,
                IsDeemedPositive = true,
                IsSubledger = true,
                AlterId = 42L,
            },
            new GroupDto
            {
                TallyGuid = "grp-sales-2222-2222-222222222222",
                Name = "Sales Accounts",
                Parent = "Income",
                PrimaryGroup = "Income",
                IsRevenue = true,
                IsDeemedPositive = false,
                IsSubledger = false,
            },
        };

        // This uses the same serialize, parse and clone sequence as StubCompanies, so the returned
        // element is independent of the disposed document.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(groups, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Canned ledger fixture used for round-trip tests. Returns a
    /// representative slice of a simple B2B accounting estate:
    /// <list type="bullet">
    /// <item>A cash ledger (no GSTIN, no contact info).</item>
    /// <item>A debtor ledger with GSTIN, full contact block, and a non-zero
    /// opening balance.</item>
    /// <item>A revenue ledger to exercise the <c>IsRevenue</c> + the
    /// <c>IsCostCenter</c> boolean shapes.</item>
    /// </list>
    /// </summary>
    private static JsonElement StubLedgers()
    {
        // The rows come from CanonicalLedgers, which the delta variant also uses, so full and
        // delta responses always describe the same ledgers.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(CanonicalLedgers(), FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A new array is built on every call, so filtering in one request cannot affect the next. The
    /// AlterIds are 5 for Cash and 1042 for the debtor, and the sales ledger has none, which keeps
    /// it out of every delta response.
    /// </summary>
    private static LedgerDto[] CanonicalLedgers() => new[]
    {
        new LedgerDto
        {
            TallyGuid = "led-cash-0000-0000-000000000001",
            Name = "Cash",
            MasterId = 100,
            AlterId = 5,
            Group = "Cash-in-Hand",
            IsRevenue = false,
            IsDeemedPositive = true,
            IsBillwise = false,
            IsCostCenter = false,
            OpeningBalance = 0m,
        },
        new LedgerDto
        {
            TallyGuid = "led-acme-1111-1111-111111111111",
            Name = "Acme Customer Co.",
            Alias = "Acme",
            MasterId = 250,
            AlterId = 1042,
            Group = "Sundry Debtors",
            IsRevenue = false,
            IsDeemedPositive = true,
            IsBillwise = true,
            IsCostCenter = false,
            OpeningBalance = 125000.50m,
            Currency = "₹",
            Gstin = "29ABCDE1234F1Z5",
            GstRegistrationType = "Regular",
            PanNumber = "ABCDE1234F",
            MailingName = "Acme Customer Company Private Limited",
            Address = "Plot 42, MG Road\nIndiranagar",
            State = "Karnataka",
            Country = "India",
            PinCode = "560038",
            Email = "ap@acmecustomer.example",
            MobileNo = "+91 98765 43210",
            LandlineNo = "+91 80 12345678",
            Website = "https://acmecustomer.example",
            ContactPerson = "Priya Rao",
        },
        new LedgerDto
        {
            TallyGuid = "led-sales-2222-2222-222222222222",
            Name = "Sales - Local",
            MasterId = 310,
            Group = "Sales Accounts",
            IsRevenue = true,
            IsDeemedPositive = false,
            IsBillwise = false,
            IsCostCenter = true,
            OpeningBalance = 0m,
        },
    };

    /// <summary>
    /// Delta variant: returns the canned ledger slice filtered to
    /// <c>AlterId &gt; sinceAlterId</c>. Without a <c>sinceAlterId</c>
    /// parameter every ledger carrying an AlterId is returned.
    /// </summary>
    private static JsonElement StubLedgersChangedSince(RequestFrame request)
    {
        // If the request has no usable sinceAlterId, the value here is 0.
        var sinceAlterId = ExtractSinceAlterId(request);

        // The comparison is strict, and rows without an AlterId are always dropped. With
        // sinceAlterId 0 the result is Cash (5) and the debtor (1042). With 5 it is only the
        // debtor. With 1042 or higher the result is an empty JSON array.
        var filtered = CanonicalLedgers()
            .Where(l => l.AlterId.HasValue && l.AlterId.Value > sinceAlterId)
            .ToArray();

        // The filtered array may be empty, in which case it serializes to an empty JSON array
        // rather than null.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(filtered, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns a realistic cross-section of vouchers covering the common cases
    /// EPP tests against:
    /// <list type="bullet">
    /// <item>A Sales invoice (the canonical <c>IsInvoice = true</c> case).</item>
    /// <item>A Payment through a bank ledger.</item>
    /// <item>A cancelled voucher (Tally keeps cancelled rows; <c>IsCancelled = true</c>).</item>
    /// </list>
    /// </summary>
    private static JsonElement StubVouchers()
    {
        // Delegates to CanonicalVouchers, so this full listing and the delta variant share one set
        // of rows.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(CanonicalVouchers(), FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A fresh array is built per call. The AlterIds are 100 on the sales invoice and 250 on the
    /// payment, and the cancelled journal has none, so only the first two can ever appear in a
    /// delta.
    /// </summary>
    private static VoucherDto[] CanonicalVouchers() => new[]
    {
        new VoucherDto
        {
            // The party ledger id and GSTIN repeat those of the debtor in CanonicalLedgers, so
            // consumers can join a voucher to its ledger by id.
            TallyGuid = "vch-sale-0001-0001-000000000001",
            VoucherNumber = "SI/2026/0042",
            VoucherType = "Sales",
            VoucherTypeId = "vt-sales-0000-0000-000000000010",
            MasterId = 9001,
            AlterId = 100,
            Date = new DateTimeOffset(2026, 6, 15, 0, 0, 0, TimeSpan.Zero),
            EffectiveDate = new DateTimeOffset(2026, 6, 15, 0, 0, 0, TimeSpan.Zero),
            ReferenceDate = new DateTimeOffset(2026, 6, 10, 0, 0, 0, TimeSpan.Zero),
            IsCancelled = false,
            IsOptional = false,
            IsInvoice = true,
            Narration = "Sale of 10 units of Widget Pro to Acme Customer Co.",
            PartyName = "Acme Customer Co.",
            PartyLedgerId = "led-acme-1111-1111-111111111111",
            PartyMailingName = "Acme Customer Company Private Limited",
            PartyGstin = "29ABCDE1234F1Z5",
            PlaceOfSupply = "Karnataka",
            Reference = "PO-2026-Q2-018",
            OrderReference = "SO/2026/0042",
            Ledgers = new[]
            {
                new VoucherLedgerEntryDto
                {
                    // The entries balance. The party debit of 118000 equals the credits of 100000
                    // to sales plus 18000 to tax, and 18000 is 18% of 100000.
                    LedgerName = "Acme Customer Co.",
                    LedgerId = "led-acme-1111-1111-111111111111",
                    Amount = 118000m,
                    IsDeemedPositive = true,
                    IsPartyLedger = true,
                },
                new VoucherLedgerEntryDto
                {
                    LedgerName = "Sales - Local",
                    LedgerId = "led-sales-2222-2222-222222222222",
                    Amount = 100000m,
                    IsDeemedPositive = false,
                    IsPartyLedger = false,
                },
                new VoucherLedgerEntryDto
                {
                    LedgerName = "Output IGST @ 18%",
                    LedgerId = "led-igst-3333-3333-333333333333",
                    Amount = 18000m,
                    IsDeemedPositive = false,
                    IsPartyLedger = false,
                },
            },
        },
        new VoucherDto
        {
            TallyGuid = "vch-pymt-0002-0002-000000000002",
            VoucherNumber = "PYMT/0007",
            VoucherType = "Payment",
            VoucherTypeId = "vt-pymt-0000-0000-000000000020",
            MasterId = 9002,
            AlterId = 250,
            Date = new DateTimeOffset(2026, 6, 17, 0, 0, 0, TimeSpan.Zero),
            ReferenceDate = new DateTimeOffset(2026, 6, 15, 0, 0, 0, TimeSpan.Zero),
            IsCancelled = false,
            IsOptional = false,
            IsInvoice = false,
            Narration = "Being part payment received against invoice SI/2026/0042",
            PartyName = "Acme Customer Co.",
            PartyLedgerId = "led-acme-1111-1111-111111111111",
            Reference = "SBI/CHQ/445218",
            Ledgers = new[]
            {
                new VoucherLedgerEntryDto
                {
                    // The payment moves 50000 from the party ledger into the bank ledger. Both
                    // sides carry the same amount and opposite IsDeemedPositive flags.
                    LedgerName = "SBI Bank A/c",
                    LedgerId = "led-sbi-4444-4444-444444444444",
                    Amount = 50000m,
                    IsDeemedPositive = true,
                    IsPartyLedger = false,
                },
                new VoucherLedgerEntryDto
                {
                    LedgerName = "Acme Customer Co.",
                    LedgerId = "led-acme-1111-1111-111111111111",
                    Amount = 50000m,
                    IsDeemedPositive = false,
                    IsPartyLedger = true,
                },
            },
        },
        // Cancelled voucher - Tally keeps cancelled rows; this fixture lets EPP
        // verify it filters them out of active revenue queries.
        new VoucherDto
        {
            TallyGuid = "vch-jrnl-0003-0003-000000000003",
            VoucherNumber = "JRNL/0019",
            VoucherType = "Journal",
            Date = new DateTimeOffset(2026, 5, 20, 0, 0, 0, TimeSpan.Zero),
            IsCancelled = true,
            IsOptional = true,
            IsInvoice = false,
            Ledgers = new[]
            {
                new VoucherLedgerEntryDto
                {
                    // Both lines of the cancelled, optional journal carry 0.5, so it balances too.
                    // It has no AlterId, so delta queries never return it.
                    LedgerName = "Rounding Off",
                    LedgerId = "led-round-5555-5555-555555555555",
                    Amount = 0.5m,
                    IsDeemedPositive = true,
                    IsPartyLedger = false,
                },
                new VoucherLedgerEntryDto
                {
                    LedgerName = "Sales - Local",
                    LedgerId = "led-sales-2222-2222-222222222222",
                    Amount = 0.5m,
                    IsDeemedPositive = false,
                    IsPartyLedger = false,
                },
            },
        },
    };

    /// <summary>
    /// Delta variant for vouchers. Returns the same fixture as
    /// <see cref="StubVouchers"/> filtered by <c>AlterId &gt; sinceAlterId</c>
    /// and the required <c>fromDate</c>/<c>toDate</c> window.
    /// </summary>
    private static JsonElement StubVouchersChangedSince(RequestFrame request)
    {
        // sinceAlterId is optional here, just as in the ledger delta, and it falls back to 0.
        var sinceAlterId = ExtractSinceAlterId(request);
        // ExtractDateRange yields null for any bound that is missing, not a string, blank or
        // unparseable. It also yields null for both bounds when Params is not a JSON object.
        var (fromDate, toDate) = ExtractDateRange(request);

        // Either bound being null produces INVALID_PARAMS, so a malformed date is reported the
        // same way as a missing one. No check is made that fromDate is on or before toDate; a
        // reversed window simply matches nothing.
        if (fromDate is null || toDate is null)
        {
            // This error is raised before any filtering, so no partial result is ever returned.
            throw new TallyExecutionException(
                code: "INVALID_PARAMS",
                message: "GetVouchersChangedSince requires 'fromDate' and 'toDate' parameters (ISO-8601 date form).");
        }

        // Both filters must pass, and the date bounds are inclusive at day precision. Example:
        // sinceAlterId 100 with a window that covers both voucher days returns only the payment,
        // because 250 > 100 while the invoice's 100 is not strictly greater. The fixture dates
        // have zero offset, so their UTC calendar day equals the fixture day.
        var filtered = CanonicalVouchers()
            .Where(v => v.AlterId.HasValue && v.AlterId.Value > sinceAlterId)
            .Where(v => v.Date.UtcDateTime.Date >= fromDate.Value.Date
                        && v.Date.UtcDateTime.Date <= toDate.Value.Date)
            .ToArray();

        // An empty match serializes to an empty JSON array rather than raising an error.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(filtered, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Reads the optional <c>sinceAlterId</c> property off the request's
    /// parameter bag. Missing or malformed values default to <c>0</c>
    /// (cold sync).
    /// </summary>
    private static long ExtractSinceAlterId(RequestFrame request)
    {
        // All four conditions must hold, in this order. Params must be an object, which keeps
        // TryGetProperty from throwing. The property must exist and be a JSON number. TryGetInt64
        // then rejects fractional or out-of-range values. So 12.5, a quoted "100" or a missing
        // property all fall through to 0.
        if (request.Params.ValueKind == JsonValueKind.Object
            && request.Params.TryGetProperty("sinceAlterId", out var since)
            && since.ValueKind == JsonValueKind.Number
            && since.TryGetInt64(out var value))
        {
            // A negative number passes through unchanged. It filters like 0, because every fixture
            // AlterId is positive.
            return value;
        }

        // Returning 0 means every row that has an AlterId is included, which is the cold-sync
        // case.
        return 0;
    }

    /// <summary>
    /// Returns each bound as a calendar date with time cleared and Kind Unspecified. Either element
    /// may be null, and the caller decides whether that is an error.
    /// </summary>
    private static (DateTime? From, DateTime? To) ExtractDateRange(RequestFrame request)
    {
        // This local helper assumes obj is a JSON object. The ValueKind guard below ensures that
        // before it is called, because TryGetProperty throws on other kinds.
        static DateTime? ParseDate(JsonElement obj, string name)
        {
            // A number, boolean or null JSON value is treated exactly like an absent property.
            if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var raw = prop.GetString();
            // Empty or whitespace-only strings count as missing, so they become null rather than a
            // parse failure.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // Invariant culture makes parsing independent of the machine's locale. AssumeUniversal
            // treats input without an offset as UTC, and AdjustToUniversal converts input with an
            // offset to UTC. For example, 02:00 at +05:30 becomes 20:30 UTC on the previous
            // calendar day, and that earlier day becomes the bound.
            if (!DateTime.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                // Unparseable text yields null, so the caller reports it as a missing parameter.
                return null;
            }
            // Only the date part is kept. The Kind is reset to Unspecified so later comparisons
            // use the bare calendar day.
            return DateTime.SpecifyKind(parsed.Date, DateTimeKind.Unspecified);
        }

        // This guard is required because ParseDate calls TryGetProperty, which throws when Params
        // is an array, string, number or undefined.
        if (request.Params.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }

        // The two bounds are parsed independently, so one can be valid while the other is null.
        return (
            ParseDate(request.Params, "fromDate"),
            ParseDate(request.Params, "toDate"));
    }

    /// <summary>
    /// Canned voucher-type fixture: a Sales-derived "Tax Invoice" type, the
    /// Payment type and an inactive, optional Stock Journal type.
    /// </summary>
    private static JsonElement StubVoucherTypes()
    {
        // The Tax Invoice and Payment types use the same TallyGuid values as the VoucherTypeId on
        // the sales and payment vouchers, which lets consumers join vouchers to their types.
        var voucherTypes = new[]
        {
            new VoucherTypeDto
            {
                // Only this type sets both Alias and ParentId. The Payment type has neither ids
                // nor alias, and Stock Journal has a MasterId but no AlterId.
                TallyGuid = "vt-sales-0000-0000-000000000010",
                Name = "Tax Invoice",
                Alias = "TI",
                Parent = "Sales",
                ParentId = "vt-builtin-sales-0000-000000000001",
                NumberingMethod = "Automatic",
                IsActive = true,
                IsOptional = false,
                AffectsStock = true,
                Category = "Sales",
                MasterId = 4101,
                AlterId = 220,
            },
            new VoucherTypeDto
            {
                TallyGuid = "vt-pymt-0000-0000-000000000020",
                Name = "Payment",
                Parent = "Payment",
                NumberingMethod = "Automatic",
                IsActive = true,
                IsOptional = false,
                AffectsStock = false,
                Category = "Payment",
            },
            new VoucherTypeDto
            {
                TallyGuid = "vt-stkjrnl-0000-0000-000000000030",
                Name = "Stock Journal",
                Parent = "Stock Journal",
                NumberingMethod = "Manual",
                IsActive = false,
                IsOptional = true,
                AffectsStock = true,
                Category = "StockJournal",
                MasterId = 4500,
            },
        };

        // Same serialize, parse and clone sequence as the other builders.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(voucherTypes, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Cost-centre fixture: a child department (with explicit Category/Parent
    /// + Email), a top-level project cost centre, and the always-present
    /// <c>Primary Cost Centre</c> row Tally ships with every company.
    /// </summary>
    private static JsonElement StubCostCentres()
    {
        // The three rows go from fully populated to nearly empty, so consumers meet every level of
        // optional-field presence in one response.
        var costCentres = new[]
        {
            new CostCentreDto
            {
                // The parent is given both by name and by ParentId, and the category both by name
                // and by CategoryId.
                TallyGuid = "cc-bangalore-0000-0000-000000000001",
                Name = "Sales - North - Bangalore",
                Alias = "BLR",
                Category = "Department",
                CategoryId = "ccat-dept-0000-0000-000000000001",
                Parent = "Sales - North",
                ParentId = "cc-north-0000-0000-000000000002",
                Email = "blr-sales@acme.example",
                MasterId = 5101,
                AlterId = 88,
            },
            new CostCentreDto
            {
                TallyGuid = "cc-atlas-0000-0000-000000000003",
                Name = "Project Atlas",
                Alias = "ATLAS",
                Category = "Project",
                CategoryId = "ccat-project-0000-0000-000000000002",
                MasterId = 5200,
            },
            new CostCentreDto
            {
                TallyGuid = "cc-primary-0000-0000-000000000004",
                Name = "Primary Cost Centre",
                // Tally's always-present default. No category, no parent,
                // no master id - the row exists by design so EPP can verify
                // the "fresh company" code path.
            },
        };

        // Same serialize, parse and clone sequence as the other builders.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(costCentres, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Stock-item fixture covering the three common Tally inventory shapes:
    /// a finished-good with base + additional unit, a service item (different
    /// unit baseline), and a minimal-defaults bare-bones item with no GST /
    /// HSN / valuation, so EPP can validate its null-handling up front.
    /// </summary>
    private static JsonElement StubStockItems()
    {
        // The rows step down in completeness. The first sets every shown field, the second omits
        // alias, category, additional units and valuation, and the third keeps only guid, name,
        // stock group and base unit.
        var stockItems = new[]
        {
            new StockItemDto
            {
                // This is the only item that sets both AdditionalUnits and ValuationMethod, and
                // the only one that carries an AlterId.
                TallyGuid = "si-widgetpro-0000-0000-000000000001",
                Name = "Widget Pro 5kg",
                Alias = "WP-5K",
                StockGroup = "Finished Goods",
                StockGroupId = "sg-finished-0000-0000-000000000001",
                Category = "Premium",
                CategoryId = "sc-premium-0000-0000-000000000001",
                BaseUnit = "Nos",
                AdditionalUnits = "Box of 12 Nos",
                GstApplicable = "Applicable",
                GstTypeOfSupply = "Goods",
                HsnCode = "84671100",
                Description = "Widget Pro with 5kg max-load gear assembly",
                ValuationMethod = "FIFO",
                MasterId = 7101,
                AlterId = 415,
            },
            new StockItemDto
            {
                TallyGuid = "si-consulting-0000-0000-000000000002",
                Name = "Installation Consulting (hourly)",
                StockGroup = "Services",
                StockGroupId = "sg-services-0000-0000-000000000002",
                BaseUnit = "Hrs",
                GstApplicable = "Applicable",
                GstTypeOfSupply = "Services",
                HsnCode = "998719",
                Description = "On-site installation consulting, billed hourly.",
                MasterId = 7202,
            },
            new StockItemDto
            {
                TallyGuid = "si-misc-0000-0000-000000000003",
                Name = "Miscellaneous",
                StockGroup = "Primary",
                BaseUnit = "Nos",
                // No GST / HSN / valuation - mirrors a real "lazy entry" the
                // EPP consumer needs to tolerate without throwing.
            },
        };

        // Same serialize, parse and clone sequence as the other builders.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(stockItems, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Generic Tally report. The stub returns a populated Trial Balance; every
    /// other allow-listed report ships with empty Columns/Rows arrays and
    /// metadata marking it as planned.
    /// </summary>
    private static JsonElement StubReport(RequestFrame request)
    {
        // ExtractReportName throws INVALID_PARAMS when the name is missing or empty, so nothing
        // else is read in that case.
        var reportName = ExtractReportName(request);
        // The error message lists every entry of ReportName.All, so the caller sees the accepted
        // names in the response.
        if (!ReportName.IsKnown(reportName))
        {
            throw new TallyExecutionException(
                code: "INVALID_PARAMS",
                message: $"Report '{reportName}' is not in the allow-list. Use one of: {string.Join(", ", ReportName.All)}");
        }

        // These bounds are returned as raw strings and are never parsed as dates, unlike the
        // voucher delta. Whatever text the caller sends is echoed back in the report.
        var (fromDate, toDate) = ExtractReportDateWindow(request);
        // A non-empty company string from Params replaces the default company name in both
        // branches below.
        var companyOverride = ExtractCompanyOverride(request);
        var defaultCompany = "Acme Pvt Ltd";

        // Trial Balance is the only report with a populated stub body.
        ReportDto dto;
        // Ordinal comparison means only the exact TrialBalance constant gets the populated body.
        // Every other accepted name takes the empty branch.
        if (string.Equals(reportName, ReportName.TrialBalance, StringComparison.Ordinal))
        {
            // Default bounds fill in only when the caller omits them. GeneratedAt is fixed, so
            // identical requests produce identical output. The totals agree with the rows: debits
            // of 125000 + 118000 = 243000 match the single credit of 243000, and rowCount 3
            // matches the three rows.
            dto = new ReportDto
            {
                ReportName = ReportName.TrialBalance,
                Company = companyOverride ?? defaultCompany,
                FromDate = fromDate ?? "2026-04-01",
                ToDate = toDate ?? "2026-06-30",
                GeneratedAt = new DateTime(2026, 6, 30, 23, 59, 59, DateTimeKind.Utc),
                Columns = new[] { "LedgerName", "Group", "Debit", "Credit" },
                Rows = new Dictionary<string, string>[]
                {
                    new()
                    {
                        // Each row dictionary is keyed by exactly the names listed in Columns.
                        // Amounts are strings with two decimals rather than numbers.
                        ["LedgerName"] = "Cash",
                        ["Group"] = "Cash-in-Hand",
                        ["Debit"] = "125000.00",
                        ["Credit"] = "0.00",
                    },
                    new()
                    {
                        ["LedgerName"] = "Acme Customer Co.",
                        ["Group"] = "Sundry Debtors",
                        ["Debit"] = "118000.00",
                        ["Credit"] = "0.00",
                    },
                    new()
                    {
                        ["LedgerName"] = "Sales - Local",
                        ["Group"] = "Sales Accounts",
                        ["Debit"] = "0.00",
                        ["Credit"] = "243000.00",
                    },
                },
                Metadata = new Dictionary<string, string>
                {
                    ["currency"] = "INR",
                    ["currencySymbol"] = "₹",
                    ["rowCount"] = "3",
                    ["totalDebit"] = "243000.00",
                    ["totalCredit"] = "243000.00",
                },
            };
        }
        else
        {
            // Other reports return an envelope with empty Columns/Rows and
            // metadata marking them as planned.
            dto = new ReportDto
            {
                ReportName = reportName,
                Company = companyOverride ?? defaultCompany,
                FromDate = fromDate,
                ToDate = toDate,
                GeneratedAt = new DateTime(2026, 6, 30, 23, 59, 59, DateTimeKind.Utc),
                Columns = Array.Empty<string>(),
                Rows = Array.Empty<IReadOnlyDictionary<string, string>>(),
                Metadata = new Dictionary<string, string>
                {
                    ["stubOnly"] = "true",
                    ["liveImplementationStatus"] = "planned",
                },
            };
        }

        // Same serialize, parse and clone sequence as the other builders.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(dto, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// This method either returns a non-empty string or throws. It never returns null.
    /// </summary>
    private static string ExtractReportName(RequestFrame request)
    {
        // Only a string value in an object counts. A number or other kind, or params that are not
        // an object, fail the same way as a missing property.
        if (request.Params.ValueKind == JsonValueKind.Object
            && request.Params.TryGetProperty("reportName", out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            var raw = prop.GetString();
            // An empty string is rejected here in the same way as a missing property.
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }
        }
        // Every failing path, including wrong kind, non-object Params, an absent key or an empty
        // value, ends in this single INVALID_PARAMS error.
        throw new TallyExecutionException(
            code: "INVALID_PARAMS",
            message: "GetReport requires a non-empty 'reportName' parameter.");
    }

    /// <summary>
    /// Either bound may come back null. Non-empty strings pass through untouched, with no format
    /// check.
    /// </summary>
    private static (string? From, string? To) ExtractReportDateWindow(RequestFrame request)
    {
        static string? Read(JsonElement obj, string key)
        {
            // A value that is not a string, or that is missing, yields null for that bound.
            if (obj.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String)
            {
                var raw = prop.GetString();
                // An empty string counts as absent, so the report falls back to its default or
                // null date.
                if (!string.IsNullOrEmpty(raw))
                {
                    return raw;
                }
            }
            return null;
        }

        // The two keys are read independently, so one bound can be present without the other.
        return (Read(request.Params, "fromDate"), Read(request.Params, "toDate"));
    }

    /// <summary>
    /// Returns null when there is no usable company name, which makes StubReport use its default.
    /// </summary>
    private static string? ExtractCompanyOverride(RequestFrame request)
    {
        if (request.Params.TryGetProperty("company", out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            var raw = prop.GetString();
            // An empty company string is ignored instead of producing a blank Company field.
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }
        }
        return null;
    }

    /// <summary>
    /// RawTallyXml stub response. Returns a small, structurally valid
    /// Tally envelope the EPP developers can parse end-to-end during
    /// integration testing.
    /// </summary>
    private static JsonElement StubRawTallyXml(RequestFrame request)
    {
        // The request is not read at all. Every call returns status code 200 and the same minimal
        // envelope XML, passed as a plain string inside the body property.
        var envelope = new
        {
            statusCode = 200,
            body = "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY></BODY></ENVELOPE>",
        };

        // Same serialize, parse and clone sequence as the other builders, applied to an anonymous
        // object whose property names are already camelCase.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(envelope, FrameJsonOptions.Default);
        using var doc = JsonDocument.Parse(serialized);
        return doc.RootElement.Clone();
    }
}
