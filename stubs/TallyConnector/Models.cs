// Replacement for the TallyConnector package, which NuGet does not serve here: its shared models.
using System.Xml.Serialization;

namespace TallyConnector.Core.Models;

/// <summary>
/// An object read from a Tally export. Each property's <see cref="XmlElementAttribute"/> names the
/// Tally tag it is read from; the class name is the Tally object type asked for.
/// </summary>
public abstract class TallyBaseObject
{
    [XmlElement("GUID")] public string? GUID { get; set; }
    [XmlElement("MASTERID")] public int? MasterId { get; set; }
    [XmlElement("ALTERID")] public int? AlterId { get; set; }
}

public class Company : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("BASICCOMPANYFORMALNAME")] public string? FormalName { get; set; }
    [XmlElement("STARTINGFROM")] public DateTime? StartingFrom { get; set; }
    [XmlElement("BOOKSFROM")] public DateTime? BooksFrom { get; set; }
    [XmlElement("STATENAME")] public string? State { get; set; }
    [XmlElement("COUNTRYNAME")] public string? Country { get; set; }
    [XmlElement("EMAIL")] public string? Email { get; set; }
    [XmlElement("PHONENUMBER")] public string? PhoneNumber { get; set; }
}

/// <summary>The last master and voucher alter ids of a company.</summary>
public class LastAlterIdsRoot
{
    [XmlElement("ALTMSTID")] public int MastersLastAlterId { get; set; }
    [XmlElement("ALTVCHID")] public int VouchersLastAlterId { get; set; }
}

public class Voucher : TallyBaseObject
{
    [XmlElement("VOUCHERNUMBER")] public string? VoucherNumber { get; set; }
    [XmlElement("VOUCHERTYPENAME")] public string? VoucherType { get; set; }
    [XmlElement("VOUCHERTYPEID")] public string? VoucherTypeId { get; set; }
    [XmlElement("DATE")] public DateTime? Date { get; set; }
    [XmlElement("EFFECTIVEDATE")] public DateTime? EffectiveDate { get; set; }
    [XmlElement("REFERENCEDATE")] public DateTime? ReferenceDate { get; set; }
    [XmlElement("ISCANCELLED")] public bool? IsCancelled { get; set; }
    [XmlElement("ISOPTIONAL")] public bool? IsOptional { get; set; }
    [XmlElement("ISINVOICE")] public bool? IsInvoice { get; set; }
    [XmlElement("NARRATION")] public string? Narration { get; set; }
    [XmlElement("PARTYLEDGERNAME")] public string? PartyName { get; set; }
    [XmlElement("PARTYLEDGERID")] public string? PartyLedgerId { get; set; }
    [XmlElement("PARTYMAILINGNAME")] public string? PartyMailingName { get; set; }
    [XmlElement("PARTYGSTIN")] public string? PartyGSTIN { get; set; }
    [XmlElement("PLACEOFSUPPLY")] public string? PlaceOfSupply { get; set; }
    [XmlElement("REFERENCE")] public string? Reference { get; set; }
    [XmlElement("ORDERREFERENCE")] public string? OrderReference { get; set; }

    /// <summary>Accounting vouchers list their lines as ALLLEDGERENTRIES, invoices as LEDGERENTRIES.</summary>
    [XmlElement("ALLLEDGERENTRIES.LIST")]
    [XmlElement("LEDGERENTRIES.LIST")]
    public List<VoucherLedger>? Ledgers { get; set; }
}

public class VoucherLedger
{
    [XmlElement("LEDGERNAME")] public string? LedgerName { get; set; }
    [XmlElement("LEDGERID")] public string? LedgerId { get; set; }
    /// <summary>Signed as Tally writes it: negative for a debit.</summary>
    [XmlElement("AMOUNT")] public decimal? Amount { get; set; }
    [XmlElement("ISDEEMEDPOSITIVE")] public bool? IsDeemedPositive { get; set; }
    [XmlElement("ISPARTYLEDGER")] public bool? IsPartyLedger { get; set; }
}

/// <summary>A party's GST registration; the members after the first two are named as Tally writes them.</summary>
public enum GSTRegistrationType
{
    Default = 0,
    Unregistered = 1,
    Regular,
    Composition,
    Consumer,
    Unknown,
}

/// <summary>What to ask Tally for; a null member leaves Tally's default.</summary>
public class RequestOptions
{
    /// <summary>The company to read from; null reads the company Tally has active.</summary>
    public string? Company { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public List<string>? FetchList { get; set; }
    public List<string>? Filters { get; set; }
    public List<string>? Compute { get; set; }
    public List<string>? ComputeVar { get; set; }
    public List<string>? Objects { get; set; }
    /// <summary>Reads a property from other tags than its own attributes name.</summary>
    public XmlAttributeOverrides? XMLAttributeOverrides { get; set; }
    public bool? IsInitialize { get; set; }
}
