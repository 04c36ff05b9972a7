/*
 * A base whose Dispose does nothing unless a subclass overrides it.
 */
namespace TORDAREL.Core.ElasticSearch.Common;

public abstract class Disposable : IDisposable
{
    public virtual void Dispose()
    {
    }
}
