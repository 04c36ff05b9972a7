/*
 * The operations a service offers for one document type: creating and deleting its index, writing
 * one or many documents, reading by id or all at once, and paged search, either from a query
 * string or from an EsPagingRequest. The methods that act on many ids take them as one string
 * rather than a list.
 */
using TORDAREL.Core.ElasticSearch.Common;

namespace TORDAREL.Core.ElasticSearch.Interfaces;

public interface IElasticSearchServices<T> where T : class
{
    Task<bool> CreateIndexAsync();
    Task<bool> DeleteIndexAsync();
    Task<bool> UpsertFieldToIndexAsync(string fieldName = null, object value = null, string format = "dd/MM/yyyy", List<object> ids = null);
    Task<object> AddAsync(T entity);
    Task<object> AddAsync(object id, T entity);
    Task<bool> UpdateAsync(object id, T entity);
    Task<bool> DeleteAsync(object id);
    Task<bool> ReplaceAsync(object id, T entity);
    Task<bool> BulkAsync(IEnumerable<T> entities);
    Task<bool> BulkReplaceAsync(IEnumerable<T> entities, string ids);
    Task<bool> UpdateMultiAsync(IEnumerable<T> entities);
    Task<bool> DeleteMultiAsync(string ids);
    Task<T> GetByIdAsync(object id);
    Task<IEnumerable<T>> GetByIdsAsync(string ids);
    Task<IEnumerable<T>> GetAllAsync();
    Task<ESPagedList<T>> GetPagingAsync(string query, int index = 1, int size = 10);
    Task<ESPagedList<T>> GetPagingAsync(EsPagingRequest request);
}
