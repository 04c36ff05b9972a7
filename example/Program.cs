// The library in use: one service for a small entity, a few documents, one search.
// Usage: dotnet run --project example [server address]
using Nest;
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Models;
using TORDAREL.Core.ElasticSearch.Services;

// Takes the first argument, else ELASTICSEARCH_URL, else a server on this machine.
var address = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("ELASTICSEARCH_URL") ?? "http://localhost:9200";
// NEST sends Book requests that name no index to books.
var settings = new ConnectionSettings(new Uri(address)).DefaultMappingFor<Book>(m => m.IndexName("books"));
using var books = new BookService(new ElasticClient(settings));

// Elasticsearch refuses to create an index that already exists, and a second run of this program
// meets one.
await books.CreateIndexAsync();
await books.BulkAsync(new[]
{
    new Book { Id = "1", Title = "The Hobbit", Author = "J. R. R. Tolkien", Year = 1937 },
    new Book { Id = "2", Title = "Dune", Author = "Frank Herbert", Year = 1965 },
    new Book { Id = "3", Title = "The Left Hand of Darkness", Author = "Ursula K. Le Guin", Year = 1969 },
    new Book { Id = "4", Title = "Neuromancer", Author = "William Gibson", Year = 1984 },
    new Book { Id = "5", Title = "The Road", Author = "Cormac McCarthy", Year = 2006 }
});

// Books of the twentieth century, newest first, three a page.
var page = await books.GetPagingAsync(new EsPagingRequest
{
    PageInfo = new PageInfo { PageIndex = 1, PageSize = 3 },
    GroupConditionParam = new GroupConditionParam
    {
        Logic = LogicType.And,
        ConditionParams = new List<ConditionParam>
        {
            new() { Field = "Year", Operator = OperatorType.InRange, Value = new RangeValue { Start = 1900, End = 1999 } }
        }
    },
    Sorts = new List<Sort> { new() { Field = "Year", OrderDirection = OrderDirection.DESC } }
});

// Four books fall between 1900 and 1999 (1937, 1965, 1969, 1984); newest first, a page of three
// holds 1984, 1969 and 1965, leaving 1937 for page two.
Console.WriteLine($"{page.TotalFilter} found, page {page.PageIndex} of {page.TotalPages}:");
foreach (var book in page.Data)
{
    Console.WriteLine($"  {book.Year}  {book.Title}, {book.Author}");
}

/// <summary>
/// NEST names these fields in camel case by default, such as year, and takes Id as the document id.
/// </summary>
public class Book
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string Author { get; set; }
    public int Year { get; set; }
}

/// <summary>
/// Only fixes T to Book and hands the client to the generic base, which holds all the behaviour.
/// </summary>
public class BookService(IElasticClient elasticClient) : ElasticSearchServices<Book>(elasticClient);
