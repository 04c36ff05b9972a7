/*
 * The bounds of a range, each of any type, such as two years.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class RangeValue
{
    public object Start { get; set; }
    public object End { get; set; }
}
