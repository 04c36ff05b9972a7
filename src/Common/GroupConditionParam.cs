/*
 * A filter tree node: conditions and nested groups joined by one logic.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public class GroupConditionParam
{
    public List<ConditionParam> ConditionParams { get; set; }
    public List<GroupConditionParam> GroupConditionParams { get; set; }
    public LogicType Logic { get; set; }
}
