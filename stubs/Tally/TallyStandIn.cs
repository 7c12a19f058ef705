// Stand-in for the Tally XML server, which is a host program that can't run here. It answers
// collection export requests from the companies in tally-data.xml, written in Tally's own tags.
using System.Xml.Linq;

namespace Syrinix.TallyConnector.Stubs.Tally;

/// <summary>
/// Answers each export request posted to <c>/</c> with the objects of the collection's type for the
/// company SVCURRENTCOMPANY names (the first company when none is), vouchers limited to
/// SVFROMDATE..SVTODATE. A company object also carries ALTMSTID and ALTVCHID, its highest master and
/// voucher ALTERID. A request it cannot read gets an error envelope.
/// </summary>
public static class TallyStandIn
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var data = XElement.Load(Path.Combine(AppContext.BaseDirectory, "tally-data.xml"));
        app.MapPost("/", async (HttpRequest request) =>
        {
            var xml = await new StreamReader(request.Body).ReadToEndAsync();
            return Results.Content(Answer(data, xml).ToString(), "text/xml");
        });
        return app;
    }

    private static XElement Answer(XElement data, string xml)
    {
        try
        {
            var request = XElement.Parse(xml);
            var header = request.Element("HEADER");
            var id = (string?)header?.Element("ID");
            if (!"Export".Equals((string?)header?.Element("TALLYREQUEST"), StringComparison.OrdinalIgnoreCase)
                || !"Collection".Equals((string?)header?.Element("TYPE"), StringComparison.OrdinalIgnoreCase))
            {
                return Error("Unknown Request, cannot be processed");
            }
            var type = (string?)request.Descendants("COLLECTION").FirstOrDefault(c => (string?)c.Attribute("NAME") == id)?.Element("TYPE");
            if (type is null) return Error($"Could not find Collection '{id}'");

            var variables = request.Descendants("STATICVARIABLES").FirstOrDefault();
            var companyName = (string?)variables?.Element("SVCURRENTCOMPANY");
            var companies = data.Elements("COMPANY").ToList();
            var company = companies.FirstOrDefault(c => companyName is null || (string?)c.Attribute("NAME") == companyName);
            if (company is null) return Error($"Could not set 'SVCurrentCompany' to '{companyName}'");

            IEnumerable<XElement> objects;
            if (type.Equals("Company", StringComparison.OrdinalIgnoreCase))
            {
                objects = (companyName is null ? companies : [company]).Select(CompanyObject);
            }
            else
            {
                objects = company.Elements(type.ToUpperInvariant());
                var from = TallyDate(variables?.Element("SVFROMDATE"));
                var to = TallyDate(variables?.Element("SVTODATE"));
                if (type.Equals("Voucher", StringComparison.OrdinalIgnoreCase))
                {
                    objects = objects.Where(v => TallyDate(v.Element("DATE")) is { } date
                        && (from is null || date >= from) && (to is null || date <= to));
                }
            }
            return new XElement("ENVELOPE",
                new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", 1)),
                new XElement("BODY", new XElement("DESC"), new XElement("DATA", new XElement("COLLECTION", objects))));
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    /// <summary>A company's own fields (the children that are not objects) and its last alter ids.</summary>
    private static XElement CompanyObject(XElement company)
    {
        var objects = company.Elements().Where(e => e.Element("GUID") is not null).ToList();
        return new XElement("COMPANY", company.Attributes(),
            company.Elements().Except(objects),
            new XElement("ALTMSTID", MaxAlterId(objects.Where(o => o.Name != "VOUCHER"))),
            new XElement("ALTVCHID", MaxAlterId(objects.Where(o => o.Name == "VOUCHER"))));
    }

    private static long MaxAlterId(IEnumerable<XElement> objects) =>
        objects.Select(o => (long?)o.Element("ALTERID") ?? 0).DefaultIfEmpty().Max();

    private static DateTime? TallyDate(XElement? element) => element is null
        ? null
        : DateTime.ParseExact(element.Value.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

    private static XElement Error(string message) => new("ENVELOPE",
        new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", 0)),
        new XElement("BODY", new XElement("DATA", new XElement("LINEERROR", message))));
}
