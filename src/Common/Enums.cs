/*
 * Choices for filters and sorts: how a condition compares its value, how a group joins its
 * conditions, and which way a sort runs.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public enum OperatorType
{
    None,
    Equal,
    NotEqual,
    StartWith,
    EndWith,
    Contain,
    Greater,
    GreaterThanEqual,
    Lower,
    LowerThanEqual,
    In,
    NotIn,
    InRange,
    InRangeDate,
    OutRange,
    ExistsProp,
    NotExistsProp
}

public enum LogicType
{
    And,
    Or,
    Not
}

public enum OrderDirection
{
    ASC,
    DESC
}
