// Replacement for the TallyConnector package, which NuGet does not serve here: its paging types.
namespace TallyConnector.Core.Models.Pagination;

/// <summary>A request for one page of RecordsPerPage objects; PageNum counts from 1.</summary>
public class PaginatedRequestOptions : RequestOptions
{
    public int PageNum { get; set; } = 1;
    public int RecordsPerPage { get; set; }
    public bool DisableCountRequest { get; set; }
}

/// <summary>One page of objects and the number of pages there are.</summary>
public class PaginatedResponse<T>
{
    public List<T> Data { get; init; } = [];
    public int TotalPages { get; init; }
}
