/*
 * Which page to fetch and how many items it holds.
 */
namespace TORDAREL.Core.ElasticSearch.Models;

public class PageInfo
{
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
