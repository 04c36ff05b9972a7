/*
 * A search request: which page, a tree of filters and the sort keys.
 */
using TORDAREL.Core.ElasticSearch.Models;

namespace TORDAREL.Core.ElasticSearch.Common;

public class EsPagingRequest
{
    public PageInfo PageInfo { get; set; }
    public GroupConditionParam GroupConditionParam { get; set; }
    public List<Sort> Sorts { get; set; }
}
