namespace TORDAREL.Core.ElasticSearch.Helpers;

public static class ElasicSearchHelper
{
    private const string ReservedCharacters = "+-=&|><!(){}[]^\"~*?:\\/";

    /// <summary>
    /// The text with a backslash before each character that query_string reserves.
    /// </summary>
    public static string EscapeTerm(this string value)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var c in value)
        {
            if (ReservedCharacters.Contains(c))
            {
                builder.Append('\\');
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// A query_string pattern: mode 1 (StartWith) "value*", 2 (EndWith) "*value", 3 (Contain) "*value*".
    /// </summary>
    public static string BuildQueryStringWithPrefixSuffix(string value, int mode)
    {
        return mode switch
        {
            1 => value + "*",
            2 => "*" + value,
            3 => "*" + value + "*",
            _ => value
        };
    }
}
