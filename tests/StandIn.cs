using Elasticsearch.StandIn;
using Nest;
using TORDAREL.Core.ElasticSearch.Services;

namespace Tests;

public class Item
{
    public string Sku { get; set; }
    [Text(Fielddata = true)]
    public string Note { get; set; }
    public string NoteFulltext { get; set; }
    public int Qty { get; set; }
}

public class Product
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string NameFulltext { get; set; }
    public string Code { get; set; }
    public int Quantity { get; set; }
    public double Price { get; set; }
    public DateTime CreatedDate { get; set; }
    /// <summary>
    /// Nested indexes each item as its own object, so a query can match fields within one item
    /// instead of across the flattened list.
    /// </summary>
    [Nested]
    public List<Item> Items { get; set; }
}

public class ProductService(IElasticClient elasticClient) : ElasticSearchServices<Product>(elasticClient);

/// <summary>
/// The Elasticsearch stand-in, started once in-process on a free loopback port; each service gets
/// an index of its own.
/// </summary>
public static class StandIn
{
    private static readonly Lazy<Uri> Address = new(() =>
    {
        // Port 0 lets the OS pick a free port, and app.Urls then reports the address actually
        // bound.
        var app = ElasticsearchStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return new Uri(app.Urls.First());
    });

    public static ProductService NewService()
    {
        // The GUID "N" format is lowercase hex without hyphens, which keeps index names distinct
        // so tests never see each other's documents.
        var index = "products-" + Guid.NewGuid().ToString("N");
        var settings = new ConnectionSettings(Address.Value).DefaultMappingFor<Product>(m => m.IndexName(index));
        return new ProductService(new ElasticClient(settings));
    }

    public static Product NewProduct(string id, string name = "Chair", int quantity = 1)
    {
        return new Product { Id = id, Name = name, Quantity = quantity, CreatedDate = new DateTime(2024, 1, 1) };
    }
}
