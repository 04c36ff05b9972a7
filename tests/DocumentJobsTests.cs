/*
 * Exercises ProductService's document and index operations: each test seeds data through BulkAsync
 * or AddAsync and reads it back with GetByIdAsync, GetByIdsAsync or GetAllAsync. The assertions
 * fix the return-value contract. Booleans report whether something was created, found or changed.
 * Ids come back on success and null on refusal. Id lists for the multi-document calls are passed
 * as JSON array text.
 */
using Xunit;
using static Tests.StandIn;

namespace Tests;

public class DocumentJobsTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own service from
    /// NewService; the index tests expect that service to start with no index and no documents.
    /// </summary>
    private readonly ProductService _service = NewService();

    [Fact]
    public async Task CreateIndexIsTrueOnlyWhenThisCallCreatedIt()
    {
        Assert.True(await _service.CreateIndexAsync());
        // The second call finds the index already there, so it reports false instead of failing.
        Assert.False(await _service.CreateIndexAsync());
    }

    [Fact]
    public async Task DeleteIndexIsTrueOnlyWhenTheIndexExisted()
    {
        // Before any create the index is absent, so delete reports false; once a delete has
        // succeeded, a further delete is false again.
        Assert.False(await _service.DeleteIndexAsync());
        await _service.CreateIndexAsync();
        Assert.True(await _service.DeleteIndexAsync());
        Assert.False(await _service.DeleteIndexAsync());
    }

    [Fact]
    public async Task AddIndexesUnderTheEntityIdAndReturnsIt()
    {
        // AddAsync with only an entity stores it under the entity's own Id and returns that id.
        Assert.Equal("p1", await _service.AddAsync(NewProduct("p1", "Chair")));
        Assert.Equal("p2", await _service.AddAsync(NewProduct("p2", "Table")));
        Assert.Equal("Table", (await _service.GetByIdAsync("p2")).Name);
    }

    [Fact]
    public async Task AddUnderAnIdRefusesAnIdThatExists()
    {
        // The overload taking an explicit id stores the document under that id, not the entity's
        // null Id.
        Assert.Equal("a", await _service.AddAsync("a", NewProduct(null, "Chair")));
        Assert.Equal("b", await _service.AddAsync("b", NewProduct(null, "Table")));
        // Adding again under an existing id returns null, and the check below shows the stored
        // Chair is untouched.
        Assert.Null(await _service.AddAsync("a", NewProduct(null, "Lamp")));
        Assert.Equal("Chair", (await _service.GetByIdAsync("a")).Name);
    }

    [Fact]
    public async Task UpdateMergesIntoAStoredDocumentOnly()
    {
        await _service.BulkAsync([NewProduct("p1", "Chair"), NewProduct("p2", "Table")]);
        // The third argument of NewProduct is the quantity, as the later check for a Quantity of 5
        // shows.
        var changed = NewProduct("p1", "Armchair", 5);
        Assert.True(await _service.UpdateAsync("p1", changed));
        var stored = await _service.GetByIdAsync("p1");
        Assert.Equal(("Armchair", 5), (stored.Name, stored.Quantity));
        Assert.Equal("Table", (await _service.GetByIdAsync("p2")).Name);
        // Updating an unknown id reports false, so an update never creates a document.
        Assert.False(await _service.UpdateAsync("missing", changed));
    }

    [Fact]
    public async Task DeleteIsTrueOnlyWhenTheDocumentWasThere()
    {
        await _service.BulkAsync([NewProduct("p1"), NewProduct("p2")]);
        Assert.True(await _service.DeleteAsync("p1"));
        // Deleting the same id a second time finds nothing and reports false.
        Assert.False(await _service.DeleteAsync("p1"));
        Assert.Null(await _service.GetByIdAsync("p1"));
        Assert.NotNull(await _service.GetByIdAsync("p2"));
    }

    [Fact]
    public async Task ReplaceRecreatesTheDocumentAndCreatesAMissingOne()
    {
        await _service.BulkAsync([NewProduct("p1", "Chair"), NewProduct("p2", "Table")]);
        Assert.True(await _service.ReplaceAsync("p1", NewProduct("p1", "Stool")));
        // Replacing the absent p3 still reports true and creates the document.
        Assert.True(await _service.ReplaceAsync("p3", NewProduct("p3", "Lamp")));
        Assert.Equal("Stool", (await _service.GetByIdAsync("p1")).Name);
        Assert.Equal("Lamp", (await _service.GetByIdAsync("p3")).Name);
    }

    [Fact]
    public async Task BulkIndexesEveryEntity()
    {
        Assert.True(await _service.BulkAsync([NewProduct("p1"), NewProduct("p2"), NewProduct("p3")]));
        // Ids are sorted before comparing so the assertion does not depend on the order
        // GetAllAsync returns.
        Assert.Equal(["p1", "p2", "p3"], (await _service.GetAllAsync()).Select(p => p.Id).Order());
    }

    [Fact]
    public async Task BulkReplaceDeletesTheIdsThenIndexesAndRefusesAnEmptyList()
    {
        await _service.BulkAsync([NewProduct("p1"), NewProduct("p2")]);
        // The ids to delete are JSON array text: p1 is removed and p3 and p4 are added, leaving
        // p2, p3 and p4.
        Assert.True(await _service.BulkReplaceAsync([NewProduct("p3"), NewProduct("p4")], "[\"p1\"]"));
        Assert.Equal(["p2", "p3", "p4"], (await _service.GetAllAsync()).Select(p => p.Id).Order());
        // An empty array or JSON null makes the call report false, and the p5 check shows nothing
        // was indexed in that case either.
        Assert.False(await _service.BulkReplaceAsync([NewProduct("p5")], "[]"));
        Assert.False(await _service.BulkReplaceAsync([NewProduct("p5")], "null"));
        Assert.Null(await _service.GetByIdAsync("p5"));
    }

    [Fact]
    public async Task UpdateMultiReindexesEachEntityWhole()
    {
        var first = NewProduct("p1", "Chair");
        // Code is set only on the stored copy so the whole-document replacement is visible: the
        // incoming p1 has no Code, and the stored Code ends up null.
        first.Code = "C1";
        await _service.BulkAsync([first, NewProduct("p2", "Table")]);
        Assert.True(await _service.UpdateMultiAsync([NewProduct("p1", "Stool"), NewProduct("p2", "Desk")]));
        var stored = await _service.GetByIdAsync("p1");
        Assert.Equal(("Stool", null), (stored.Name, stored.Code));
        Assert.Equal("Desk", (await _service.GetByIdAsync("p2")).Name);
    }

    [Fact]
    public async Task DeleteMultiDeletesTheIdsAndRefusesAnEmptyList()
    {
        await _service.BulkAsync([NewProduct("p1"), NewProduct("p2"), NewProduct("p3")]);
        // The unknown id among those to delete does not make the call report false; only p2
        // remains.
        Assert.True(await _service.DeleteMultiAsync("[\"p1\",\"p3\",\"missing\"]"));
        Assert.Equal(["p2"], (await _service.GetAllAsync()).Select(p => p.Id));
        Assert.False(await _service.DeleteMultiAsync("[]"));
    }

    [Fact]
    public async Task GetByIdIsNullForAMissingDocument()
    {
        await _service.BulkAsync([NewProduct("p1", "Chair"), NewProduct("p2", "Table")]);
        Assert.Equal("Chair", (await _service.GetByIdAsync("p1")).Name);
        Assert.Null(await _service.GetByIdAsync("missing"));
    }

    [Fact]
    public async Task GetByIdsGivesAnEntryPerIdAndNullForAMissingOne()
    {
        await _service.BulkAsync([NewProduct("p1", "Chair"), NewProduct("p2", "Table")]);
        // Results follow the order of the requested ids, with null in place of an id that is not
        // stored.
        var found = (await _service.GetByIdsAsync("[\"p2\",\"missing\",\"p1\"]")).ToList();
        Assert.Equal(["Table", null, "Chair"], found.Select(p => p?.Name));
    }

    [Fact]
    public async Task GetAllGivesTheEnginesDefaultPageOfTen()
    {
        await _service.BulkAsync(Enumerable.Range(1, 12).Select(i => NewProduct("p" + i)));
        // Twelve documents are stored but only ten come back, so GetAllAsync returns a single page
        // of ten.
        Assert.Equal(10, (await _service.GetAllAsync()).Count());
    }

    [Fact]
    public async Task PagingByQueryGivesThePageOfTheMatchingDocuments()
    {
        // NewProduct given only an id yields a product named Chair, as the Distinct check shows,
        // so 25 documents match "chair" and the extra Table does not.
        await _service.BulkAsync(Enumerable.Range(1, 25).Select(i => NewProduct("p" + i)).Append(NewProduct("t", "Table")));
        var page = await _service.GetPagingAsync("chair", 3, 10);
        // With 25 matches and a page size of 10 there are ceil(25 / 10) = 3 pages, and page 3
        // holds matches 21 to 25, hence the count of 5 below.
        Assert.Equal((25, 3, 3, 10), (page.TotalFilter, page.TotalPages, page.PageIndex, page.PageSize));
        Assert.Equal(["Chair"], page.Data.Select(p => p.Name).Distinct());
        Assert.Equal(5, page.Data.Count);
    }

    [Fact]
    public async Task UpsertFieldSetsNumbersDatesAndTextOnAllOrListedDocuments()
    {
        await _service.BulkAsync([NewProduct("p1", "Chair"), NewProduct("p2", "Table")]);
        // Without ids the field is written on every document; with ids, only the listed documents
        // change.
        Assert.True(await _service.UpsertFieldToIndexAsync("quantity", 7));
        Assert.True(await _service.UpsertFieldToIndexAsync("code", "2024-03-15", ids: ["p1"]));
        Assert.True(await _service.UpsertFieldToIndexAsync("name", "Desk", ids: ["p2"]));
        var (first, second) = (await _service.GetByIdAsync("p1"), await _service.GetByIdAsync("p2"));
        // The date-like text given for code on p1 comes back as day/month/year text. p2 keeps a
        // null Code, and p1 keeps its Chair name.
        Assert.Equal((7, "15/03/2024", "Chair"), (first.Quantity, first.Code, first.Name));
        Assert.Equal((7, null, "Desk"), (second.Quantity, second.Code, second.Name));
    }
}
