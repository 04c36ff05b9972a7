using System.Globalization;
using System.Text;
using Nest;

namespace TORDAREL.Core.ElasticSearch.Common;

public static class ESUtils
{
    /// <summary>
    /// The text without Vietnamese accents: "Đường phố" becomes "Duong pho".
    /// </summary>
    public static string NonUnicode(this string text)
    {
        var builder = new StringBuilder();
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }
        return builder.ToString().Normalize(NormalizationForm.FormC).Replace('đ', 'd').Replace('Đ', 'D');
    }

    /// <summary>
    /// The first letter lower-cased, as NEST names fields: "UnitPrice" becomes "unitPrice".
    /// </summary>
    public static string ToLowerFirstChar(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        return char.ToLowerInvariant(text[0]) + text.Substring(1);
    }

    public static bool IsNumericType(object value)
    {
        return value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
    }

    /// <summary>
    /// A query for documents whose field holds one of the values; Keyword matches them as exact terms.
    /// </summary>
    public static QueryContainer GetValuesQueryContainerParam(string field, IEnumerable<string> values, MatchType matchType)
    {
        return new TermsQuery { Field = field, Terms = values };
    }
}
