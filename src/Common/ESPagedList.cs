/*
 * One page of results, with its index, size, total matches and page count.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class ESPagedList<T>
{
    public List<T> Data { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public int TotalFilter { get; set; }
    public int TotalPages { get; set; }
}
