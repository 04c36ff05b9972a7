/*
 * Wraps an Elasticsearch client (NEST) for one document type T, giving single and bulk writes,
 * lookups by id and paged search against the index the client infers for T. Most public methods
 * first await CreateIndexIfNotExist, so the index is created with auto-mapping and fixed settings
 * on first use, and several writes then send an empty put-mapping before indexing. Paged search
 * either passes a raw query string or builds a bool query tree from a GroupConditionParam through
 * GenerateQueryContainer, with sorting from GenerateSort. Responses are reduced to booleans, keys
 * or source documents.
 */
using Newtonsoft.Json;
using Nest;
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Interfaces;

namespace TORDAREL.Core.ElasticSearch.Services;

public abstract partial class ElasticSearchServices<T> : Disposable, IElasticSearchServices<T>
    where T : class
{
    protected readonly IElasticClient _elasticClient;
    /// <summary>
    /// Resolved once in the constructor from the client's inference for T, so every call in this
    /// class targets the same index.
    /// </summary>
    protected readonly string _indexName;

    private const int Slop = 3;

    protected ElasticSearchServices(IElasticClient elasticClient)
    {
        _elasticClient = elasticClient;
        _indexName = elasticClient.Infer.IndexName<T>();
    }

    /// <summary>
    /// Create Index Async
    /// </summary>
    /// <returns>true or false</returns>
    public virtual async Task<bool> CreateIndexAsync()
    {
        // True only when the index was missing and was created just now; an index that already
        // exists gives false, the same as a failed create.
        return await CreateIndexIfNotExist();
    }

    /// <summary>
    /// Delete Index Async
    /// </summary>
    /// <returns>true or false</returns>
    public virtual async Task<bool> DeleteIndexAsync()
    {
        // Checking existence first means a missing index returns false instead of issuing a delete
        // that would fail.
        var isExistsRs = await _elasticClient.Indices.ExistsAsync(_indexName);
        if (isExistsRs.Exists)
        {
            var result = await _elasticClient.Indices.DeleteAsync(_indexName);
            return result.IsValid;
        }
        return false;
    }
	/// <summary>
	/// Writes one value into the same source field, through an update-by-query Painless script, on
	/// every document when ids is null or empty, or only on documents whose _id is in ids. The
	/// value travels as a script parameter while fieldName is written into the script text itself.
	/// </summary>
	public async Task<bool> UpsertFieldToIndexAsync(string fieldName = null, object value = null, string format = "dd/MM/yyyy", List<object> ids = null)
	{
		UpdateByQueryResponse updateByQueryResponse = null;

		if (ids == null || ids.Count == 0)
		{
			// Numbers are passed as numbers; any other value is first tried as a date, parsed with
			// the current culture, and if that works it is stored as text in format, which by
			// default is day/month/year.
			if (ESUtils.IsNumericType(value))
			{
				updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
					.Query(q => q.Bool(bq => bq.Must(m => m.MatchAll())))
					.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", value))));
			}
			else
			{
				// Values that are neither numeric nor parseable as dates are stored as their
				// ToString text, so a bool becomes "True" or "False".
				if (DateTime.TryParse(value.ToString(), out var valueDateTime))
				{
					updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
						.Query(q => q.Bool(bq => bq.Must(m => m.MatchAll())))
						.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", valueDateTime.ToString(format)))));
				}
				else
				{
					updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
						.Query(q => q.Bool(bq => bq.Must(m => m.MatchAll())))
						.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", value.ToString()))));
				}
			}
		}
		else
		{
			// Ids are compared as strings, so an id of any type matches only when its ToString
			// equals the stored _id; they go to ESUtils.GetValuesQueryContainerParam on _id with
			// keyword matching.
			var lstId = ids.Select(id => id.ToString());
			if (ESUtils.IsNumericType(value))
			{
				updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
					.Query(q => Common.ESUtils.GetValuesQueryContainerParam("_id", lstId, MatchType.Keyword))
					.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", value))));
			}
			else
			{
				if (DateTime.TryParse(value.ToString(), out var valueDateTime))
				{
					updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
						.Query(q => Common.ESUtils.GetValuesQueryContainerParam("_id", lstId, MatchType.Keyword))
						.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", valueDateTime.ToString(format)))));
				}
				else
				{
					updateByQueryResponse = await _elasticClient.UpdateByQueryAsync<T>(b => b
						.Query(q => Common.ESUtils.GetValuesQueryContainerParam("_id", lstId, MatchType.Keyword))
						.Script(ss => ss.Source($"ctx._source.{fieldName} = params.value").Params(p => p.Add("value", value.ToString()))));
				}
			}
		}

		// Only the transport-level ApiCall.Success is checked here, whereas the other write
		// methods also require IsValid.
		return updateByQueryResponse != null && updateByQueryResponse.ApiCall.Success;
	}

    /// <summary>
    /// Add object to Index (insert a new if not exist)
    /// </summary>
    /// <param name="entity">object entity</param>
    /// <returns>Id added or null</returns>
    public virtual async Task<object> AddAsync(T entity)
    {
        // Ensures the index exists and sends an empty put-mapping before indexing; the document id
        // is inferred from the entity by the client.
        await CreateIndexIfNotExist();

        await _elasticClient.MapAsync<T>(m => m);

        var result = await _elasticClient.IndexDocumentAsync(entity);
        // Null signals failure; on success the id string from the response is passed through
        // ConvertToKey.
        return result.IsValid && result.ApiCall.Success ? ConvertToKey(result.Id) : null;
    }

    public virtual async Task<object> AddAsync(object id, T entity)
    {
        await CreateIndexIfNotExist();

        await _elasticClient.MapAsync<T>(m => m);

        // Uses the create operation, so if a document with this id already exists the call fails
        // and null is returned instead of overwriting it.
        var result = await _elasticClient.CreateAsync(entity, d => d.Id(id.ToString()));
        return result.IsValid && result.ApiCall.Success ? ConvertToKey(result.Id) : null;
    }

    /// <summary>
    /// Update an entity by Id
    /// </summary>
    /// <param name="id">id of object</param>
    /// <param name="entity">object need update</param>
    /// <returns>true or false</returns>
    public virtual async Task<bool> UpdateAsync(object id, T entity)
    {
        await CreateIndexIfNotExist();
        // Partial update: the serialized entity is merged into the stored document, so stored
        // fields that the serialized entity leaves out keep their values, and an id with no
        // document makes the call invalid and returns false.
        var result = await _elasticClient.UpdateAsync(new DocumentPath<T>(id.ToString()),
            u => u.Doc(entity));
        return result.IsValid && result.ApiCall.Success;
    }

    /// <summary>
    /// Delete object by Id
    /// </summary>
    /// <param name="id">Id of object</param>
    /// <returns>true or false</returns>
    public virtual async Task<bool> DeleteAsync(object id)
    {
        await CreateIndexIfNotExist();
        // Deleting an id that has no document returns a not-found response, which counts as
        // failure here.
        var result = await _elasticClient.DeleteAsync(new DocumentPath<T>(id.ToString()));
        return result.IsValid && result.ApiCall.Success;
    }

    public virtual async Task<bool> ReplaceAsync(object id, T entity)
    {
        await CreateIndexIfNotExist();
        // Replacement is a delete followed by a create under the same id, not a single index call;
        // if the delete call does not succeed nothing is created, and between the two calls the
        // document is absent.
        var rsDelete = await _elasticClient.DeleteAsync(new DocumentPath<T>(id.ToString()));
        if (rsDelete.ApiCall.Success)
        {
            await _elasticClient.MapAsync<T>(m => m);
            var result = await _elasticClient.CreateAsync(entity, d => d.Id(id.ToString()));
            return result.IsValid && result.ApiCall.Success;
        }
        return false;
    }

    /// <summary>
    /// Bulk de-serialized object for bulk insert to index
    /// </summary>
    /// <param name="entities">list object need bulk</param>
    /// <returns>true or false</returns>
    public virtual async Task<bool> BulkAsync(IEnumerable<T> entities)
    {
        await CreateIndexIfNotExist();

        await _elasticClient.MapAsync<T>(m => m);

        // IndexMany uses each entity's inferred id, so documents with matching ids are
        // overwritten; a bulk response with any failed item is not valid, so one bad item makes
        // the method return false even though the others were written.
        var result = await _elasticClient.BulkAsync(b => b.IndexMany(entities));
        return result.IsValid && result.ApiCall.Success;
    }

    /// <summary>
    /// Bulk remove all data exists in Search Engine and insert new entities
    /// </summary>
    /// <param name="entities">List entity</param>
    /// <param name="ids">List id need delete</param>
    /// <returns>true or false</returns>
    public virtual async Task<bool> BulkReplaceAsync(IEnumerable<T> entities, string ids)
    {
        // ids is a JSON array of id strings, for example ["a","b"] becomes two delete operations,
        // and a JSON null becomes an empty list. Entities are indexed in a second bulk call only
        // after the delete bulk is valid and successful.
        await CreateIndexIfNotExist();
        var rsDelete = await _elasticClient.BulkAsync(new BulkRequest
        {
            Operations = (JsonConvert.DeserializeObject<List<string>>(ids) ?? new List<string>())
                .Select(x => new BulkDeleteOperation<T>(x))
                .Cast<IBulkOperation>()
                .ToList()
        });

        if (rsDelete.IsValid && rsDelete.ApiCall.Success)
        {
            await _elasticClient.MapAsync<T>(m => m);
            var result = await _elasticClient.BulkAsync(qd => qd.IndexMany(entities));
            return result.IsValid && result.ApiCall.Success;
        }
        return false;
    }

    /// <summary>
    /// Bulk update items entities
    /// </summary>
    /// <param name="entities">entities need update</param>
    /// <returns>true or false</returns>
    public virtual async Task<bool> UpdateMultiAsync(IEnumerable<T> entities)
    {
        await CreateIndexIfNotExist();
        // Each entity becomes a bulk index operation, so the stored document with its inferred id
        // is replaced whole, or created if absent, rather than merged. Unlike BulkAsync, no
        // put-mapping is sent first, and the empty operations list set here is replaced below
        // before sending.
        var bulkRequest = new BulkRequest
        {
            Operations = new List<IBulkOperation>()
        };

        var bulkOperations = entities
            .Select(doc => new BulkIndexOperation<T>(doc))
            .Cast<IBulkOperation>()
            .ToList();

        bulkRequest.Operations = bulkOperations;

        var result = await _elasticClient.BulkAsync(bulkRequest);
        return result.IsValid && result.ApiCall.Success;
    }

    public virtual async Task<bool> DeleteMultiAsync(string ids)
    {
        await CreateIndexIfNotExist();
        // ids uses the same JSON array format as BulkReplaceAsync.
        var result = await _elasticClient.BulkAsync(new BulkRequest
        {
            Operations = (JsonConvert.DeserializeObject<List<string>>(ids) ?? new List<string>())
                .Select(x => new BulkDeleteOperation<T>(x))
                .Cast<IBulkOperation>()
                .ToList()
        });

        return result.IsValid && result.ApiCall.Success;
    }

    /// <summary>
    /// Get an object by id
    /// </summary>
    public virtual async Task<T> GetByIdAsync(object id)
    {
        await CreateIndexIfNotExist();
        // Source is null when no document has this id, so callers get null rather than an
        // exception for a missing document.
        var response = await _elasticClient.GetAsync(new DocumentPath<T>(id.ToString()));
        return response.Source;
    }

    /// <summary>
    /// Get all document match lstId param
    /// </summary>
    public virtual async Task<IEnumerable<T>> GetByIdsAsync(string ids)
    {
        await CreateIndexIfNotExist();
        // GetMany returns one hit per requested id in request order, and hits for missing ids
        // carry a null Source, so the sequence can contain nulls.
        var lstIds = JsonConvert.DeserializeObject<List<string>>(ids);
        var result = await _elasticClient.GetManyAsync<T>(lstIds);
        return result.Select(x => x.Source);
    }

    /// <summary>
    /// Get all document
    /// </summary>
    public virtual async Task<IEnumerable<T>> GetAllAsync()
    {
        await CreateIndexIfNotExist();
        // No size is set, so only Elasticsearch's default first page of hits (10) comes back, not
        // the whole index.
        var result = await _elasticClient.SearchAsync<T>(s => s.MatchAll());
        return result.Documents;
    }

    /// <summary>
    /// Get Paing by query
    /// </summary>
    /// <param name="query">first, need get default query string Generate Front Page</param>
    /// <param name="index">Page index</param>
    /// <param name="size">Size of page</param>
    public virtual async Task<ESPagedList<T>> GetPagingAsync(string query, int index = 1, int size = 10)
    {
        await CreateIndexIfNotExist();
        // The query string selects the documents; index and size pick the page.
        var data = await _elasticClient.SearchAsync<T>(s => s
            .Query(q => q.QueryString(qs => qs.Query(query)))
            .From((index - 1) * size)
            .Size(size)
        );
        var totalfilter = data.Total;
        // Pages are one-based: index 3 with size 10 gives From 20, and 45 hits give 45/10 = 4.5,
        // rounded up to 5 pages. TrackTotalHits is not set here, so Total follows Elasticsearch's
        // default hit counting, unlike the request-based overload.
        var totalPages = (int)Math.Ceiling(totalfilter / (decimal)size);
        return new ESPagedList<T>
        {
            Data = data.Documents.ToList(),
            PageIndex = index,
            PageSize = size,
            TotalFilter = (int)totalfilter,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Get paging using mustStatement and general filter
    /// </summary>
    public virtual async Task<ESPagedList<T>> GetPagingAsync(EsPagingRequest request)
    {
        await CreateIndexIfNotExist();
        int index = request.PageInfo.PageIndex;
        int size = request.PageInfo.PageSize;
        // TrackTotalHits makes Total exact for large result sets; max_result_window is raised to
        // int.MaxValue when this class creates the index, so deep From values are accepted there.
        var searchRequest = new SearchRequest(_indexName)
        {
            Query = GenerateQueryContainer(request.GroupConditionParam),
            Sort = GenerateSort(request.Sorts),
            From = (index - 1) * size,
            Size = size,
            TrackTotalHits = true
        };
        var data = await _elasticClient.SearchAsync<T>(searchRequest);
        var totalfilter = data.Total;
        var totalPages = (int)Math.Ceiling(totalfilter / (decimal)size);
        return new ESPagedList<T>
        {
            Data = data.Documents.ToList(),
            PageIndex = index,
            PageSize = size,
            TotalFilter = (int)totalfilter,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Create index if not exist
    /// </summary>
    private async Task<bool> CreateIndexIfNotExist()
    {
        // Returns true only when it created the index now. Creation auto-maps T's properties, sets
        // zero replicas and sets the field-count, depth and nested limits listed below.
        var isExistsRs = await _elasticClient.Indices.ExistsAsync(_indexName);
        if (isExistsRs.Exists == false)
        {
            var result = await _elasticClient.Indices.CreateAsync(_indexName, i => i
                .Map<T>(x => x.AutoMap())
                .Settings(settings =>
                    settings.Setting("max_result_window", int.MaxValue)
                        .Setting("number_of_replicas", 0)
                        .Setting("index.mapping.total_fields.limit", 1000)
                        .Setting("index.mapping.depth.limit", 1000)
                        .Setting("index.mapping.nested_fields.limit", 1000)
                        .Setting("index.mapping.nested_objects.limit", 10000)));
            return result.IsValid;
        }
        return false;
    }

    #region [Private Methods]

    /// <summary>
    /// Returns null for null or empty sorts, so the request carries no sort clause. Otherwise
    /// _score descending comes first, so the field sorts only order hits with equal relevance. A
    /// Field may list several names separated by comma or semicolon: "name;code" with DESC adds two
    /// descending sorts, each mapped through GetFieldName, with Missing "-1" and UnmappedType None.
    /// </summary>
    protected List<ISort> GenerateSort(List<Common.Sort> sorts)
    {
        if (sorts != null && sorts.Any())
        {
            List<ISort> lstSort = new() { new FieldSort { Field = "_score", Order = SortOrder.Descending } };
            foreach (var item in sorts)
            {
                var lstSortField = item.Field.Split([',', ';']);
                if (lstSortField.Length > 0)
                {
					foreach (string s1 in lstSortField)
					{
						lstSort.Add(new FieldSort 
                        { 
                            Field = new Field(GetFieldName(s1)), 
                            Order = item.OrderDirection == Common.OrderDirection.ASC ? SortOrder.Ascending : SortOrder.Descending, 
                            UnmappedType = FieldType.None, 
                            Missing = "-1" 
                        });
					}
                }
            }
            return lstSort;
        }
        return null;
    }

    /// <summary>
    /// Generate QueryContainer for GroupConditionParam
    /// </summary>
    protected QueryContainer GenerateQueryContainer(GroupConditionParam groupConditionParam)
    {
        // A null group yields null, and the recursive callers below skip null containers.
        if (groupConditionParam != null)
        {
            List<QueryContainer> lstMustQuery = new();
            //tach 
            int numberNestedField = 0;
            if (groupConditionParam.ConditionParams != null && groupConditionParam.ConditionParams.Any())
            {
				foreach (var conditionParam in groupConditionParam.ConditionParams)
				{
					// Each condition's Field may list several names; every name IsNestedField
					// accepts is counted, so one condition naming two nested fields is enough to
					// reach the threshold below. With one or none, every condition, even a nested
					// one, is built directly by BuildConditionParam.
					string[] esField = conditionParam.Field.Split([',', ';']);
					numberNestedField += esField.Count(x => IsNestedField(x));
				}

				var conditionParams = groupConditionParam.ConditionParams;
				if (numberNestedField > 1)
				{
					// Each condition is split into up to two copies with the same operator and
					// value: one with its nested field names and one with its plain names, each
					// rejoined with commas. For example "items.sku;title", where only items.sku is
					// nested, gives a nested copy "items.sku" and a plain copy "title".
					var lstParam = new List<ConditionParam>();
					List<ConditionParam> lstNestedParam = new();

					foreach (var conditionParam in groupConditionParam.ConditionParams)
					{
						string[] esField = conditionParam.Field.Split([',', ';']);
						List<string> lstNestedField = new List<string>();
						List<string> lstNotNestedField = new List<string>();

						foreach (string s in esField)
						{
							if (IsNestedField(s))
							{
								lstNestedField.Add(s);
							}
							else
							{
								lstNotNestedField.Add(s);
							}
						}

						if (lstNestedField.Count > 0)
						{
							lstNestedParam.Add(new ConditionParam() { Field = string.Join(',', lstNestedField), Operator = conditionParam.Operator, Value = conditionParam.Value });
						}

						if (lstNotNestedField.Count > 0)
						{
							lstParam.Add(new ConditionParam() { Field = string.Join(',', lstNotNestedField), Operator = conditionParam.Operator, Value = conditionParam.Value });
						}
					}

					// Only the plain-field conditions are left for the loop below; the caller's
					// group keeps all of its conditions.
					conditionParams = lstParam;

					//gom nhóm theo pathNested
					var groupedNestedConditions = lstNestedParam
						.Select(x => new { Path = GetNestedPath(x.Field.Split(',')[0]), ConditionParam = x })
						.GroupBy(g => g.Path)
						.ToDictionary(grp => grp.Key, grp => grp.Select(c => c.ConditionParam).ToList());

					// Nested conditions are grouped by GetNestedPath of each one's first field
					// name; every group becomes one container from BuildNestedConditionParam using
					// this group's Logic, and it joins the plain conditions in lstMustQuery.
					foreach (var group in groupedNestedConditions)
					{
						var container = BuildNestedConditionParam(group.Key, group.Value, groupConditionParam.Logic);
						lstMustQuery.Add(container);
					}
				}
                // Conditions for which BuildConditionParam returns null add nothing.
                foreach (var conditionParam in conditionParams)
                {
					var container = BuildConditionParam(conditionParam);
					if (container != null)
					{
						lstMustQuery.Add(container);
					}
				}
			}

            // Logic decides which bool clause holds both this group's own conditions and its child
            // groups, each child built by recursion: And uses must, Or uses should, Not uses
            // must_not. A Logic value not handled here falls through and returns null.
            switch (groupConditionParam.Logic)
            {
                case Common.LogicType.And:
                    var lstMustAndQuery = new List<QueryContainer>();

                    if (lstMustQuery.Any())
                    {
                        lstMustAndQuery.AddRange(lstMustQuery);
                    }

                    if (groupConditionParam.GroupConditionParams != null &&
                        groupConditionParam.GroupConditionParams.Any())
                    {
                        foreach (var conditionParam in groupConditionParam.GroupConditionParams)
                        {
                            var container = GenerateQueryContainer(conditionParam);
                            if (container != null)
                            {
                                lstMustAndQuery.Add(container);
                            }
                        }
                    }

                    // Every listed condition and child group must match.
                    return new QueryContainer(new BoolQuery { Must = lstMustAndQuery });

                case Common.LogicType.Or:
                    var lstMustOrQuery = new List<QueryContainer>();
                    if (lstMustQuery.Any())
                    {
                        lstMustOrQuery.AddRange(lstMustQuery);
                    }

                    if (groupConditionParam.GroupConditionParams != null &&
                        groupConditionParam.GroupConditionParams.Any())
                    {
                        foreach (var conditionParam in groupConditionParam.GroupConditionParams)
                        {
                            var container = GenerateQueryContainer(conditionParam);
                            if (container != null)
                            {
                                lstMustOrQuery.Add(container);
                            }
                        }
                    }

                    // With only should clauses and no must, at least one should clause has to
                    // match, so a document passes when any condition or child group matches.
                    return new QueryContainer(new BoolQuery { Should = lstMustOrQuery });

                case Common.LogicType.Not:
                    var mustNotQuery = new List<QueryContainer>();

                    if (lstMustQuery.Any())
                    {
                        mustNotQuery.AddRange(lstMustQuery);
                    }

                    if (groupConditionParam.GroupConditionParams != null &&
                        groupConditionParam.GroupConditionParams.Any())
                    {
                        foreach (var conditionParam in groupConditionParam.GroupConditionParams)
                        {
                            var container = GenerateQueryContainer(conditionParam);
                            if (container != null)
                            {
                                mustNotQuery.Add(container);
                            }
                        }
                    }

                    // A document is excluded if it matches any one of the conditions or child
                    // groups, so a Not group with A and B keeps only documents matching neither.
                    return new QueryContainer(new BoolQuery { MustNot = mustNotQuery });
            }
        }
        return null;
    }
    #endregion
}
