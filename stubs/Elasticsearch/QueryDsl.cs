// A stand-in for an Elasticsearch 7 server, not Elasticsearch: the query DSL and sorts that the
// library sends, evaluated on one stored document at a time; text matching is Lucene.Net's.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Index;
using Lucene.Net.Index.Memory;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Elasticsearch.StandIn;

/// <summary>
/// What a query sees: a document's source, or inside a nested query one object of the array at
/// Prefix, whose fields are named by full path.
/// </summary>
internal record Scope(JsonObject Source, string Prefix, string Id);

internal static class QueryDsl
{
    // Elasticsearch's standard analyzer has no stop words.
    private static readonly Analyzer Analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48, CharArraySet.Empty);

    public static bool Matches(JsonNode query, Scope scope)
    {
        var (type, body) = query.AsObject().Single();
        switch (type)
        {
            case "match_all":
                return true;
            case "bool":
                return Bool(body.AsObject(), scope);
            case "terms":
            {
                var (field, terms) = FieldOf(body);
                var wanted = terms.AsArray().Select(Text).ToHashSet();
                return Values(scope, field).Any(value => wanted.Contains(Text(value)));
            }
            case "ids":
                return body["values"].AsArray().Any(value => Text(value) == scope.Id);
            case "exists":
                return Values(scope, body["field"].ToString()).Any();
            case "match_phrase":
            {
                var (field, spec) = FieldOf(body);
                var phrase = new QueryBuilder(Analyzer).CreatePhraseQuery(field, Text(spec["query"]), (int?)spec["slop"] ?? 0);
                return phrase != null && TextMatches(scope, field, phrase);
            }
            case "query_string":
            {
                // Without default_field, as Elasticsearch's "*", every field is searched.
                var field = body["default_field"]?.ToString();
                var parser = new QueryParser(LuceneVersion.LUCENE_48, field ?? "*", Analyzer) { AllowLeadingWildcard = true };
                var parsed = parser.Parse(body["query"].ToString());
                return field != null ? TextMatches(scope, field, parsed) : AnyFieldMatches(scope, parsed);
            }
            case "wildcard":
            {
                var (field, spec) = FieldOf(body);
                return TextMatches(scope, field, new WildcardQuery(new Term(field, Text(spec["value"]))));
            }
            case "range":
            {
                var (field, bounds) = FieldOf(body);
                return Values(scope, field).Any(value => bounds.AsObject().All(bound => bound.Key switch
                {
                    "gt" => Compare(value, bound.Value) > 0,
                    "gte" => Compare(value, bound.Value) >= 0,
                    "lt" => Compare(value, bound.Value) < 0,
                    "lte" => Compare(value, bound.Value) <= 0,
                    _ => true
                }));
            }
            case "nested":
            {
                var path = body["path"].ToString();
                return Values(scope, path).OfType<JsonObject>()
                    .Any(item => Matches(body["query"], new Scope(item, path + ".", scope.Id)));
            }
            default:
                throw new StandInException(400, "parsing_exception", $"unknown query [{type}]");
        }
    }

    /// <summary>
    /// Orders sources by the sort keys: "_score" ties (every hit scores 1.0), a field sorts by its
    /// least value ascending and its greatest descending, and a source without it as if it held
    /// missing, or last when no missing is given.
    /// </summary>
    public static IComparer<JsonObject> Sorting(JsonNode sort)
    {
        var keys = new List<(string Field, bool Descending, JsonNode Missing)>();
        foreach (var key in sort as JsonArray ?? [])
        {
            var (field, spec) = key is JsonObject keyObject ? keyObject.First() : new(key.ToString(), null);
            if (field != "_score")
                keys.Add((field, (spec is JsonObject order ? order["order"] : spec)?.ToString() == "desc", (spec as JsonObject)?["missing"]));
        }
        return Comparer<JsonObject>.Create((x, y) =>
        {
            foreach (var (field, descending, missing) in keys)
            {
                JsonNode SortValue(JsonObject source)
                {
                    var values = Values(new Scope(source, "", null), field).ToList();
                    if (values.Count == 0)
                        return missing;
                    values.Sort(Compare);
                    return descending ? values[^1] : values[0];
                }
                var (a, b) = (SortValue(x), SortValue(y));
                var result = a == null || b == null
                    ? (a == null ? 1 : 0) - (b == null ? 1 : 0)
                    : Compare(a, b) * (descending ? -1 : 1);
                if (result != 0)
                    return result;
            }
            return 0;
        });
    }

    private static bool Bool(JsonObject body, Scope scope)
    {
        List<JsonNode> Clauses(string occur) => body[occur]?.AsArray().ToList() ?? [];
        var must = Clauses("must");
        var should = Clauses("should");
        return must.All(clause => Matches(clause, scope))
            && !Clauses("must_not").Any(clause => Matches(clause, scope))
            && (must.Count > 0 || should.Count == 0 || should.Any(clause => Matches(clause, scope)));
    }

    /// <summary>
    /// The one member of a leaf query that names its field, beside _name.
    /// </summary>
    private static (string Field, JsonNode Spec) FieldOf(JsonNode body)
    {
        var (field, spec) = body.AsObject().First(member => member.Key != "_name");
        return (field, spec);
    }

    /// <summary>
    /// The values at a dotted field path, each element of an array on the way; null is no value.
    /// </summary>
    private static IEnumerable<JsonNode> Values(Scope scope, string field)
    {
        if (field == "_id")
            return [JsonValue.Create(scope.Id)];
        if (!field.StartsWith(scope.Prefix))
            return [];
        IEnumerable<JsonNode> nodes = [scope.Source];
        foreach (var step in field[scope.Prefix.Length..].Split('.'))
            nodes = nodes.SelectMany(Flatten).OfType<JsonObject>().Select(node => node[step]);
        return nodes.SelectMany(Flatten).Where(node => node != null);
    }

    private static IEnumerable<JsonNode> Flatten(JsonNode node) => node is JsonArray array ? array.SelectMany(Flatten) : [node];

    /// <summary>
    /// Whether some value of the field, analysed alone, matches the Lucene query.
    /// </summary>
    private static bool TextMatches(Scope scope, string field, Query query)
    {
        return Values(scope, field).Any(value =>
        {
            var index = new MemoryIndex();
            index.AddField(field, Text(value), Analyzer);
            return index.Search(query) > 0;
        });
    }

    /// <summary>
    /// Whether the source matches the Lucene query, each field's values analysed under its path
    /// and all of them under "*".
    /// </summary>
    private static bool AnyFieldMatches(Scope scope, Query query)
    {
        var leaves = Leaves(scope.Source, scope.Prefix).ToList();
        var index = new MemoryIndex();
        foreach (var field in leaves.GroupBy(leaf => leaf.Path))
            index.AddField(field.Key, string.Join(" ", field.Select(leaf => Text(leaf.Value))), Analyzer);
        index.AddField("*", string.Join(" ", leaves.Select(leaf => Text(leaf.Value))), Analyzer);
        return index.Search(query) > 0;
    }

    private static IEnumerable<(string Path, JsonNode Value)> Leaves(JsonNode node, string prefix) => node switch
    {
        JsonObject source => source.SelectMany(member => Leaves(member.Value, prefix + member.Key + ".")),
        JsonArray array => array.SelectMany(item => Leaves(item, prefix)),
        null => [],
        _ => [(prefix.TrimEnd('.'), node)]
    };

    /// <summary>
    /// Compares as numbers beside a number, else as dates when both read as dates, else as text.
    /// </summary>
    private static int Compare(JsonNode x, JsonNode y)
    {
        string a = Text(x), b = Text(y);
        if ((x.GetValueKind() == JsonValueKind.Number || y.GetValueKind() == JsonValueKind.Number)
            && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberA)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberB))
            return numberA.CompareTo(numberB);
        if (Date(a) is { } dateA && Date(b) is { } dateB)
            return dateA.CompareTo(dateB);
        return string.CompareOrdinal(a, b);
    }

    private static DateTime? Date(string text)
    {
        text = text.Split("||")[0];
        return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}")
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : null;
    }

    private static string Text(JsonNode node) => node is JsonValue ? node.ToString() : node.ToJsonString();
}
