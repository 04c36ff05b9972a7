/*
 * One filter: a field, a comparison operator and the value it compares against.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class ConditionParam
{
    public string Field { get; set; }
    public OperatorType Operator { get; set; }
    public object Value { get; set; }
}
