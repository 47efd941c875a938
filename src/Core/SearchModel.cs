/*
 * Holds a page number and a page size for paged searches.
 */
namespace Core.Model;

public class SearchModel
{
    public int Page { get; set; }
    public int RecordPerPage { get; set; }
}
