// Replacement for the TallyConnector package, which NuGet does not serve here: its stock item.
using System.Xml.Serialization;
using TallyConnector.Core.Models;

namespace TallyConnector.Core.Models.Masters.Inventory;

public class StockItem : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("ALIAS")] public string? Alias { get; set; }
    [XmlElement("PARENT")] public string? StockGroup { get; set; }
    [XmlElement("PARENTID")] public string? StockGroupId { get; set; }
    [XmlElement("CATEGORY")] public string? Category { get; set; }
    [XmlElement("CATEGORYID")] public string? CategoryId { get; set; }
    [XmlElement("BASEUNITS")] public string? BaseUnit { get; set; }
    [XmlElement("ADDITIONALUNITS")] public string? AdditionalUnits { get; set; }
    [XmlElement("GSTAPPLICABLE")] public string? GSTApplicable { get; set; }
    [XmlElement("GSTTYPEOFSUPPLY")] public string? GSTTypeOfSupply { get; set; }
    [XmlElement("HSNDETAILS.LIST")] public List<HSNDetail>? HSNDetails { get; set; }
    [XmlElement("DESCRIPTION")] public string? Description { get; set; }
    [XmlElement("COSTINGMETHOD")] public string? ValuationMethod { get; set; }
}

/// <summary>One HSN code of a stock item.</summary>
public class HSNDetail
{
    [XmlElement("HSNCODE")] public string? HSNCode { get; set; }
}
