// Replacement for the TallyConnector package, which NuGet does not serve here: its account masters.
using System.Xml.Serialization;
using TallyConnector.Core.Models;

namespace TallyConnector.Core.Models.Masters;

public class Group : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("PARENT")] public string? Parent { get; set; }
    [XmlElement("_PRIMARYGROUP")] public string? PrimaryGroup { get; set; }
    [XmlElement("ISREVENUE")] public bool? IsRevenue { get; set; }
    [XmlElement("ISDEEMEDPOSITIVE")] public bool? IsDeemedPositive { get; set; }
    [XmlElement("ISSUBLEDGER")] public bool? IsSubledger { get; set; }
}

public class Ledger : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("ALIAS")] public string? Alias { get; set; }
    [XmlElement("PARENT")] public string? Group { get; set; }
    [XmlElement("ISREVENUE")] public bool? IsRevenue { get; set; }
    [XmlElement("ISDEEMEDPOSITIVE")] public bool? IsDeemedPositive { get; set; }
    [XmlElement("ISBILLWISEON")] public bool? IsBillwise { get; set; }
    [XmlElement("ISCOSTCENTRESON")] public bool? IsCostCenter { get; set; }
    [XmlElement("OPENINGBALANCE")] public decimal? OpeningBal { get; set; }
    [XmlElement("CURRENCYNAME")] public string? Currency { get; set; }
    [XmlElement("PARTYGSTIN")] public string? GSTIN { get; set; }
    [XmlElement("GSTREGISTRATIONTYPE")] public GSTRegistrationType GSTRegistrationType { get; set; }
    [XmlElement("INCOMETAXNUMBER")] public string? PANNumber { get; set; }
    [XmlElement("MAILINGNAME")] public string? MailingName { get; set; }
    /// <summary>The lines of ADDRESS.LIST, joined by newlines.</summary>
    [XmlElement("ADDRESS.LIST")] public string? Address { get; set; }
    [XmlElement("LEDSTATENAME")] public string? State { get; set; }
    [XmlElement("COUNTRYNAME")] public string? Country { get; set; }
    [XmlElement("PINCODE")] public string? PinCode { get; set; }
    [XmlElement("EMAIL")] public string? Email { get; set; }
    [XmlElement("LEDGERMOBILE")] public string? MobileNo { get; set; }
    [XmlElement("LEDGERPHONE")] public string? LandlineNo { get; set; }
    [XmlElement("WEBSITE")] public string? Website { get; set; }
    [XmlElement("LEDGERCONTACT")] public string? ContactPerson { get; set; }
}

public class VoucherType : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("ALIAS")] public string? Alias { get; set; }
    [XmlElement("PARENT")] public string? Parent { get; set; }
    [XmlElement("PARENTID")] public string? ParentId { get; set; }
    [XmlElement("NUMBERINGMETHOD")] public string? NumberingMethod { get; set; }
    [XmlElement("ISACTIVE")] public bool? IsActive { get; set; }
    [XmlElement("ISOPTIONAL")] public bool? IsOptional { get; set; }
    [XmlElement("AFFECTSSTOCK")] public bool? EffectStock { get; set; }
    [XmlElement("VOUCHERCATEGORY")] public string? DefaultVoucherCategory { get; set; }
}
