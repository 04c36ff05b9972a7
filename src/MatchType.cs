/*
 * How values are matched; Keyword is the only choice.
 */
namespace TORDAREL.Core.ElasticSearch;

public enum MatchType
{
    Keyword
}
