// Replacement for the TallyConnector package, which NuGet does not serve here: its cost centre.
using System.Xml.Serialization;
using TallyConnector.Core.Models;

namespace TallyConnector.Core.Models.Masters.CostCenter;

public class CostCentre : TallyBaseObject
{
    [XmlElement("NAME")] public string? Name { get; set; }
    [XmlElement("ALIAS")] public string? Alias { get; set; }
    [XmlElement("CATEGORY")] public string? Category { get; set; }
    [XmlElement("CATEGORYID")] public string? CategoryId { get; set; }
    [XmlElement("PARENT")] public string? Parent { get; set; }
    [XmlElement("PARENTID")] public string? ParentId { get; set; }
    [XmlElement("EMAILID")] public string? EmailId { get; set; }
}
