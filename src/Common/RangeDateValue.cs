/*
 * A date range; either end may be left unset as null.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class RangeDateValue
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
