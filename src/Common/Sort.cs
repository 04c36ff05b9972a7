/*
 * One sort key: a field name and its direction.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class Sort
{
    public string Field { get; set; }
    public OrderDirection OrderDirection { get; set; }
}
