// Replacement for the TallyConnector package, which NuGet does not serve here: its Tally client.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using TallyConnector.Core.Exceptions;
using TallyConnector.Core.Models;
using TallyConnector.Core.Models.Pagination;

namespace TallyConnector.Services;

/// <summary>
/// Reads objects from Tally's XML interface: each call posts one export request for a collection
/// and reads the objects of the answer by their Tally tags.
/// </summary>
public class TallyService
{
    private static readonly HttpClient s_http = new();

    private Uri _url = new("http://localhost:9000/");

    private string? _company;

    /// <summary>Aims every later request at <c>http://host:port/</c>.</summary>
    public void Setup(string host, int port) => _url = new Uri($"http://{host}:{port}/");

    /// <summary>Names the company that later requests without one of their own read from.</summary>
    public void SetCompany(Company company) => _company = company.Name;

    /// <summary>Every company loaded in Tally.</summary>
    public async Task<List<Company>> GetCompaniesAsync(CancellationToken cancellationToken = default)
    {
        var objects = await ExportAsync(nameof(Company), null, new RequestOptions(), cancellationToken).ConfigureAwait(false);
        return objects.Select(o => (Company)Read(typeof(Company), o, null)).ToList();
    }

    /// <summary>The last master and voucher alter ids of the company; null when Tally has none open.</summary>
    public async Task<LastAlterIdsRoot?> GetLastAlterIdsAsync(CancellationToken cancellationToken = default)
    {
        var options = new RequestOptions { FetchList = ["ALTMSTID", "ALTVCHID"] };
        var objects = await ExportAsync(nameof(Company), _company, options, cancellationToken).ConfigureAwait(false);
        return objects.Count == 0 ? null : (LastAlterIdsRoot)Read(typeof(LastAlterIdsRoot), objects[0], null);
    }

    /// <summary>
    /// The page <see cref="PaginatedRequestOptions.PageNum"/> of the objects of type
    /// <typeparamref name="T"/>, <see cref="PaginatedRequestOptions.RecordsPerPage"/> to a page (all
    /// in one page when that is not set). TotalPages is left 0 when the count is not asked for.
    /// </summary>
    public async Task<PaginatedResponse<T>?> GetObjectsAsync<T>(PaginatedRequestOptions options, CancellationToken cancellationToken = default)
        where T : TallyBaseObject
    {
        var objects = await ExportAsync(typeof(T).Name, options.Company ?? _company, options, cancellationToken).ConfigureAwait(false);
        var size = options.RecordsPerPage > 0 ? options.RecordsPerPage : Math.Max(objects.Count, 1);
        return new PaginatedResponse<T>
        {
            Data = objects.Skip((options.PageNum - 1) * size).Take(size)
                .Select(o => (T)Read(typeof(T), o, options.XMLAttributeOverrides)).ToList(),
            TotalPages = options.DisableCountRequest ? 0 : (objects.Count + size - 1) / size,
        };
    }

    /// <summary>
    /// Posts an export of the collection of <paramref name="type"/>, read from
    /// <paramref name="company"/> when one is named, and gives back the objects of the answer. Throws <see cref="TallyConnectivityException"/> when Tally can't be reached and
    /// <see cref="InvalidOperationException"/> when Tally answers with an error.
    /// </summary>
    private async Task<List<XElement>> ExportAsync(string type, string? company, RequestOptions options, CancellationToken ct)
    {
        var id = "Syrinix" + type;
        var variables = new XElement("STATICVARIABLES", new XElement("SVEXPORTFORMAT", "$$SysName:XML"));
        if (company is not null) variables.Add(new XElement("SVCURRENTCOMPANY", company));
        if (options.FromDate is { } from) variables.Add(new XElement("SVFROMDATE", TallyDate(from)));
        if (options.ToDate is { } to) variables.Add(new XElement("SVTODATE", TallyDate(to)));
        var collection = new XElement("COLLECTION", new XAttribute("NAME", id),
            new XElement("TYPE", type),
            new XElement("FETCH", string.Join(", ", options.FetchList ?? ["*"])),
            options.Filters?.Select(f => new XElement("FILTER", f)),
            options.Compute?.Select(c => new XElement("COMPUTE", c)),
            options.ComputeVar?.Select(c => new XElement("COMPUTEVAR", c)));
        var envelope = new XElement("ENVELOPE",
            new XElement("HEADER",
                new XElement("VERSION", 1),
                new XElement("TALLYREQUEST", "Export"),
                new XElement("TYPE", "Collection"),
                new XElement("ID", id)),
            new XElement("BODY", new XElement("DESC", variables, new XElement("TDL", new XElement("TDLMESSAGE", collection)))));

        string body;
        try
        {
            using var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
            using var response = await s_http.PostAsync(_url, content, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new TallyConnectivityException(ex.Message, ex);
        }

        var answer = XElement.Parse(body);
        var error = answer.Descendants("LINEERROR").FirstOrDefault();
        if (error is not null || (string?)answer.Element("HEADER")?.Element("STATUS") == "0")
        {
            throw new InvalidOperationException(error?.Value ?? "Tally answered with an error status.");
        }
        return answer.Descendants("COLLECTION").Elements(type.ToUpperInvariant()).ToList();
    }

    private static string TallyDate(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads an object of <paramref name="type"/> from <paramref name="element"/>: each property
    /// from the child elements its tags name (an attribute of that name when there is none), a
    /// list property from one nested object per child, any other from the child's text or, for a
    /// <c>.LIST</c> child, the lines of its children.
    /// </summary>
    private static object Read(Type type, XElement element, XmlAttributeOverrides? overrides)
    {
        var result = Activator.CreateInstance(type)!;
        foreach (var property in type.GetProperties())
        {
            var tags = (overrides?[type, property.Name]?.XmlElements.Cast<XmlElementAttribute>()
                        ?? property.GetCustomAttributes<XmlElementAttribute>())
                .Select(a => a.ElementName).ToList();
            if (tags.Count == 0) continue;
            var children = element.Elements().Where(e => tags.Contains(e.Name.LocalName)).ToList();
            if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(property.PropertyType)!;
                foreach (var child in children)
                {
                    list.Add(Read(property.PropertyType.GetGenericArguments()[0], child, overrides));
                }
                property.SetValue(result, list);
                continue;
            }
            var text = children.Count > 0
                ? string.Join("\n", children.SelectMany(c => c.HasElements ? c.Elements() : [c]).Select(c => c.Value.Trim()))
                : element.Attribute(tags[0])?.Value;
            if (!string.IsNullOrWhiteSpace(text)) property.SetValue(result, Parse(text.Trim(), property.PropertyType));
        }
        return result;
    }

    /// <summary>Yes/No flags, yyyyMMdd dates, amounts, enum names and numbers, as Tally writes them.</summary>
    private static object Parse(string text, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string)) return text;
        if (t == typeof(bool)) return text.Equals("Yes", StringComparison.OrdinalIgnoreCase);
        if (t == typeof(DateTime)) return DateTime.ParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture);
        if (t.IsEnum) return Enum.TryParse(t, text.Replace(" ", ""), true, out var value) ? value! : Activator.CreateInstance(t)!;
        return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
    }
}
