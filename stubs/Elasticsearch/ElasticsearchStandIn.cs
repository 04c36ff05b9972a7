// A stand-in for an Elasticsearch 7 server, not Elasticsearch: an HTTP server that keeps indices and
// documents in memory and answers the requests that the library's NEST 7.17.5 client sends. Every
// answer is computed from what was stored and what was asked.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lucene.Net.QueryParsers.Classic;

namespace Elasticsearch.StandIn;

public static class ElasticsearchStandIn
{
    /// <summary>
    /// Builds the server with an empty store; its address comes from the arguments (--urls).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var store = new Store();
        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-elastic-product"] = "Elasticsearch";
            try
            {
                await next(context);
            }
            catch (Exception e) when (e is StandInException or ParseException)
            {
                var error = e as StandInException ?? new StandInException(400, "query_shard_exception", e.Message);
                var cause = new JsonObject { ["type"] = error.Type, ["reason"] = error.Message };
                var body = new JsonObject
                {
                    ["error"] = new JsonObject { ["root_cause"] = new JsonArray(cause.DeepClone()), ["type"] = error.Type, ["reason"] = error.Message },
                    ["status"] = error.Status
                };
                await Json(error.Status, body).ExecuteAsync(context);
            }
        });

        app.MapGet("/", () => Json(200, new JsonObject
        {
            ["name"] = "stand-in",
            ["cluster_name"] = "stand-in",
            ["version"] = new JsonObject { ["number"] = "7.17.5", ["build_flavor"] = "default" },
            ["tagline"] = "You Know, for Search"
        }));
        app.MapMethods("/{index}", ["HEAD"], (string index) => Results.StatusCode(store.Exists(index) ? 200 : 404));
        // The request body is not read, so settings and mappings sent with the create are dropped;
        // Elasticsearch applies them to the new index.
        app.MapPut("/{index}", (string index) => Json(200, store.CreateIndex(index)));
        app.MapDelete("/{index}", (string index) => Json(200, store.DeleteIndex(index)));
        // The mapping is acknowledged but neither kept nor checked, unlike Elasticsearch, where
        // mapped field types decide how values are indexed and matched.
        app.MapPut("/{index}/_mapping", (string index) => Json(200, store.PutMapping(index)));
        app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) => Json(store.Put(index, id, await Body(request), false)));
        app.MapPost("/{index}/_doc", async (string index, HttpRequest request) => Json(store.Put(index, null, await Body(request), false)));
        app.MapPut("/{index}/_create/{id}", async (string index, string id, HttpRequest request) => Json(store.Put(index, id, await Body(request), true)));
        app.MapPost("/{index}/_update/{id}", async (string index, string id, HttpRequest request) => Json(store.Update(index, id, await Body(request))));
        app.MapDelete("/{index}/_doc/{id}", (string index, string id) => Json(store.Delete(index, id)));
        app.MapGet("/{index}/_doc/{id}", (string index, string id) => Json(store.Get(index, id)));
        // A doc naming an index that does not exist fails the whole request with 404 here;
        // Elasticsearch reports it as an error inside that doc's entry.
        app.MapPost("/_mget", async (HttpRequest request) => Json(200, new JsonObject
        {
            ["docs"] = new JsonArray((await Body(request))["docs"].AsArray()
                .Select(doc => (JsonNode)store.Get(doc["_index"].ToString(), doc["_id"].ToString()).Body).ToArray())
        }));
        app.MapPost("/_bulk", async (HttpRequest request) => Json(200, store.Bulk(await new StreamReader(request.Body).ReadToEndAsync())));
        app.MapPost("/{index}/_search", async (string index, HttpRequest request) => Json(200, store.Search(index, await Body(request))));
        app.MapPost("/{index}/_update_by_query", async (string index, HttpRequest request) => Json(200, store.UpdateByQuery(index, await Body(request))));
        return app;
    }

    private static IResult Json(int status, JsonNode body) => Results.Text(body.ToJsonString(), "application/json", statusCode: status);

    private static IResult Json((int Status, JsonObject Body) answer) => Json(answer.Status, answer.Body);

    private static async Task<JsonObject> Body(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
    }
}

/// <summary>
/// An Elasticsearch error: its HTTP status, type and reason.
/// </summary>
public class StandInException(int status, string type, string reason) : Exception(reason)
{
    public int Status { get; } = status;
    public string Type { get; } = type;
}

/// <summary>
/// The indices and their documents. Every call holds the store's lock.
/// </summary>
internal class Store
{
    private class Index
    {
        public readonly Dictionary<string, Doc> Docs = new();
        public long SeqNo;
    }

    private record Doc(string Id, long Version, long SeqNo, JsonObject Source);

    private readonly Dictionary<string, Index> _indices = new();

    public bool Exists(string index)
    {
        lock (this) return _indices.ContainsKey(index);
    }

    public JsonObject CreateIndex(string index)
    {
        lock (this)
        {
            if (!_indices.TryAdd(index, new Index()))
                throw new StandInException(400, "resource_already_exists_exception", $"index [{index}] already exists");
            return new JsonObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = index };
        }
    }

    public JsonObject DeleteIndex(string index)
    {
        lock (this)
        {
            Find(index);
            _indices.Remove(index);
            return new JsonObject { ["acknowledged"] = true };
        }
    }

    public JsonObject PutMapping(string index)
    {
        lock (this)
        {
            Find(index);
            return new JsonObject { ["acknowledged"] = true };
        }
    }

    /// <summary>
    /// Stores the document under id, a new one when id is null; create refuses an id that exists.
    /// An index that does not exist is created, as Elasticsearch does on a write.
    /// </summary>
    public (int Status, JsonObject Body) Put(string index, string id, JsonObject source, bool create)
    {
        lock (this)
        {
            if (!_indices.TryGetValue(index, out var idx))
                _indices[index] = idx = new Index();
            id ??= Guid.NewGuid().ToString("N");
            idx.Docs.TryGetValue(id, out var old);
            if (old != null && create)
                throw new StandInException(409, "version_conflict_engine_exception", $"[{id}]: version conflict, document already exists (current version [{old.Version}])");
            var doc = Write(idx, id, source, (old?.Version ?? 0) + 1);
            return old == null ? (201, Answer(index, doc, "created")) : (200, Answer(index, doc, "updated"));
        }
    }

    /// <summary>
    /// Merges doc into the stored source, objects key by key.
    /// </summary>
    public (int Status, JsonObject Body) Update(string index, string id, JsonObject body)
    {
        lock (this)
        {
            var idx = Find(index);
            if (!idx.Docs.TryGetValue(id, out var old))
                throw new StandInException(404, "document_missing_exception", $"[_doc][{id}]: document missing");
            var source = old.Source.DeepClone().AsObject();
            // Only doc is read: a script or upsert in the body is ignored and a body without doc
            // gives noop, where Elasticsearch runs the script or upsert and rejects a body with
            // neither.
            Merge(source, body["doc"]?.AsObject() ?? new JsonObject());
            if (JsonNode.DeepEquals(source, old.Source))
                return (200, Answer(index, old, "noop"));
            return (200, Answer(index, Write(idx, id, source, old.Version + 1), "updated"));
        }
    }

    public (int Status, JsonObject Body) Delete(string index, string id)
    {
        lock (this)
        {
            var idx = Find(index);
            // The document is dropped outright, so writing the id again starts over at version 1;
            // Elasticsearch keeps the deleted version for a while and carries on from it.
            if (!idx.Docs.Remove(id, out var old))
                return (404, Answer(index, new Doc(id, 1, idx.SeqNo++, null), "not_found"));
            return (200, Answer(index, new Doc(id, old.Version + 1, idx.SeqNo++, null), "deleted"));
        }
    }

    public (int Status, JsonObject Body) Get(string index, string id)
    {
        lock (this)
        {
            var answer = new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id };
            if (!Find(index).Docs.TryGetValue(id, out var doc))
            {
                answer["found"] = false;
                return (404, answer);
            }
            answer["_version"] = doc.Version;
            answer["_seq_no"] = doc.SeqNo;
            answer["_primary_term"] = 1;
            answer["found"] = true;
            answer["_source"] = doc.Source.DeepClone();
            return (200, answer);
        }
    }

    /// <summary>
    /// Runs the NDJSON actions in order: index (followed by its source line) and delete.
    /// </summary>
    public JsonObject Bulk(string body)
    {
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
            throw new StandInException(400, "action_request_validation_exception", "Validation Failed: 1: no requests added;");
        lock (this)
        {
            var items = new JsonArray();
            var errors = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var (action, meta) = JsonNode.Parse(lines[i]).AsObject().First();
                var index = meta["_index"].ToString();
                var id = meta["_id"]?.ToString();
                // Only index and delete are run; create and update lines, which Elasticsearch
                // accepts, fail the request.
                var (status, answer) = action switch
                {
                    "index" => Put(index, id, JsonNode.Parse(lines[++i]).AsObject(), false),
                    "delete" => Delete(index, id),
                    _ => throw new StandInException(400, "illegal_argument_exception", $"Malformed action/metadata line [{i + 1}], expected one of [delete, index] but found [{action}]")
                };
                answer["status"] = status;
                errors |= status >= 300 && status != 404;
                items.Add(new JsonObject { [action] = answer });
            }
            return new JsonObject { ["took"] = 1, ["errors"] = errors, ["items"] = items };
        }
    }

    /// <summary>
    /// The hits of query, sorted, then cut by from and size; the total counts every hit.
    /// </summary>
    public JsonObject Search(string index, JsonObject body)
    {
        lock (this)
        {
            var hits = Matching(Find(index), body["query"]);
            // Without sort the hits stay in write order and every score is 1.0; Elasticsearch
            // ranks them by computed relevance.
            var sorted = hits.OrderBy(doc => doc.Source, QueryDsl.Sorting(body["sort"]));
            // from and size have no ceiling here, while Elasticsearch by default rejects a from
            // plus size above 10,000.
            var page = sorted.Skip((int?)body["from"] ?? 0).Take((int?)body["size"] ?? 10);
            // Only false drops the source; include or exclude filters are ignored and the whole
            // source comes back, unlike Elasticsearch.
            var withSource = body["_source"]?.GetValueKind() != System.Text.Json.JsonValueKind.False;
            var pageHits = new JsonArray();
            foreach (var doc in page)
            {
                var hit = new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = doc.Id, ["_score"] = 1.0 };
                if (withSource)
                    hit["_source"] = doc.Source.DeepClone();
                pageHits.Add(hit);
            }
            return new JsonObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
                ["hits"] = new JsonObject
                {
                    ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" },
                    ["max_score"] = hits.Count > 0 ? 1.0 : null,
                    ["hits"] = pageHits
                }
            };
        }
    }

    /// <summary>
    /// Runs the one script form the library sends, ctx._source.field = params.name, on each hit.
    /// </summary>
    public JsonObject UpdateByQuery(string index, JsonObject body)
    {
        // Only an assignment of one param to a source path is understood; any other Painless
        // script is a compile error here.
        var script = Regex.Match(body["script"]?["source"]?.ToString() ?? "", @"^\s*ctx\._source\.([\w.]+)\s*=\s*params\.(\w+)\s*;?\s*$");
        if (!script.Success)
            throw new StandInException(400, "script_exception", "compile error");
        var path = script.Groups[1].Value.Split('.');
        var value = body["script"]["params"]?[script.Groups[2].Value];
        lock (this)
        {
            var idx = Find(index);
            var hits = Matching(idx, body["query"]);
            foreach (var doc in hits)
            {
                var source = doc.Source.DeepClone().AsObject();
                var target = source;
                foreach (var step in path[..^1])
                    target = target[step] as JsonObject ?? throw new StandInException(400, "script_exception", $"runtime error: [{step}] is null");
                target[path[^1]] = value?.DeepClone();
                Write(idx, doc.Id, source, doc.Version + 1);
            }
            return new JsonObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["total"] = hits.Count,
                ["updated"] = hits.Count,
                ["deleted"] = 0,
                ["batches"] = 1,
                ["version_conflicts"] = 0,
                ["noops"] = 0,
                ["failures"] = new JsonArray()
            };
        }
    }

    private Index Find(string index)
    {
        return _indices.TryGetValue(index, out var idx)
            ? idx
            : throw new StandInException(404, "index_not_found_exception", $"no such index [{index}]");
    }

    /// <summary>
    /// The documents that query matches (all of them without one), in the order they were written.
    /// </summary>
    private static List<Doc> Matching(Index idx, JsonNode query)
    {
        return idx.Docs.Values.OrderBy(doc => doc.SeqNo)
            .Where(doc => query == null || QueryDsl.Matches(query, new Scope(doc.Source, "", doc.Id)))
            .ToList();
    }

    private static Doc Write(Index idx, string id, JsonObject source, long version)
    {
        var doc = new Doc(id, version, idx.SeqNo++, source);
        idx.Docs[id] = doc;
        return doc;
    }

    private static void Merge(JsonObject target, JsonObject changes)
    {
        foreach (var (key, value) in changes)
        {
            if (value is JsonObject inner && target[key] is JsonObject existing)
                Merge(existing, inner);
            else
                target[key] = value?.DeepClone();
        }
    }

    private static JsonObject Answer(string index, Doc doc, string result)
    {
        return new JsonObject
        {
            ["_index"] = index,
            ["_type"] = "_doc",
            ["_id"] = doc.Id,
            ["_version"] = doc.Version,
            ["result"] = result,
            ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
            ["_seq_no"] = doc.SeqNo,
            ["_primary_term"] = 1
        };
    }
}
