/*
 * Drives GetPagingAsync with condition groups to check each OperatorType, several-field
 * conditions, conditions on nested items, And/Or/Not groups, sorting and paging. Seed stores p1 to
 * p4 with quantities 5, 12, 0 and 20 and prices 120.5, 300, 80 and 15. Their creation dates, codes
 * (one null) and items are chosen so that each operator splits the four differently. Find wraps
 * one group in page 1 of size 10 and returns the matching ids sorted, so results compare without
 * depending on engine order. Condition and Group only build the request objects that Find sends.
 */
using TORDAREL.Core.ElasticSearch.Common;
using TORDAREL.Core.ElasticSearch.Models;
using Xunit;
using static Tests.StandIn;

namespace Tests;

public class SearchTests
{
    private readonly ProductService _service = NewService();

    /// <summary>
    /// Fills NameFulltext from name.NonUnicode() alongside Name; the several-field tests query both
    /// fields together.
    /// </summary>
    private static Product NewProduct(string id, string name, string code, int quantity, double price, DateTime createdDate, params Item[] items)
    {
        return new Product
        {
            Id = id, Name = name, NameFulltext = name.NonUnicode(), Code = code, Quantity = quantity, Price = price,
            CreatedDate = createdDate, Items = items.ToList()
        };
    }

    private static ConditionParam Condition(string field, OperatorType operatorType, object value)
    {
        return new ConditionParam { Field = field, Operator = operatorType, Value = value };
    }

    private static GroupConditionParam Group(LogicType logic, params ConditionParam[] conditions)
    {
        return new GroupConditionParam { Logic = logic, ConditionParams = conditions.ToList() };
    }

    private async Task Seed()
    {
        // The data separates empty from null from absent. p3 has a null Code and no items. p4 has
        // an empty Name and an item with an empty Note. p1 has two items, and only its A1 item has
        // a Note.
        await _service.BulkAsync([
            NewProduct("p1", "Ghế văn phòng", "GVP-01", 5, 120.5, new DateTime(2024, 1, 10), new Item { Sku = "A1", Qty = 2, Note = "giòn", NoteFulltext = "gion" }, new Item { Sku = "B2", Qty = 9 }),
            NewProduct("p2", "Bàn gỗ", "BG-02", 12, 300, new DateTime(2024, 2, 20), new Item { Sku = "A1", Qty = 7 }),
            NewProduct("p3", "Office Chair", null, 0, 80, new DateTime(2024, 3, 5)),
            NewProduct("p4", "", "OF-4", 20, 15, new DateTime(2023, 12, 31), new Item { Sku = "C3", Qty = 1, Note = "" })
        ]);
    }

    /// <summary>
    /// The page size of 10 exceeds the seeded count, so every match comes back.
    /// </summary>
    private async Task<string[]> Find(GroupConditionParam group)
    {
        var page = await _service.GetPagingAsync(new EsPagingRequest
        {
            PageInfo = new PageInfo { PageIndex = 1, PageSize = 10 },
            GroupConditionParam = group
        });
        return page.Data.Select(p => p.Id).Order().ToArray();
    }

    private Task<string[]> Find(string field, OperatorType operatorType, object value)
    {
        return Find(Group(LogicType.And, Condition(field, operatorType, value)));
    }

    [Fact]
    public async Task SearchFiltersSortsAndPages()
    {
        await Seed();
        // Price of 50 or more keeps p1 (120.5), p2 (300) and p3 (80). Sorted by Price descending
        // they run p2, p1, p3, so page 2 of size 2 holds only p3, and there are ceil(3 / 2) = 2
        // pages.
        var page = await _service.GetPagingAsync(new EsPagingRequest
        {
            PageInfo = new PageInfo { PageIndex = 2, PageSize = 2 },
            GroupConditionParam = Group(LogicType.And, Condition("Price", OperatorType.GreaterThanEqual, 50)),
            Sorts = [new Sort { Field = "Price", OrderDirection = OrderDirection.DESC }]
        });
        Assert.Equal(["p3"], page.Data.Select(p => p.Id));
        Assert.Equal((3, 2, 2), (page.TotalFilter, page.TotalPages, page.PageIndex));
    }

    [Fact]
    public async Task EqualMatchesAPhraseTheAccentFreeFormNullAndEmpty()
    {
        await Seed();
        // Equal on Name matches regardless of case and on the accent-free spelling. Equal null
        // picks the document whose Code is null (p3), and Equal with empty text picks the one
        // whose Name is empty (p4), so null and empty stay distinct.
        Assert.Equal(["p3"], await Find("Name", OperatorType.Equal, "office chair"));
        Assert.Equal(["p1"], await Find("Name", OperatorType.Equal, "Ghe van phong"));
        Assert.Equal(["p3"], await Find("Code", OperatorType.Equal, null));
        Assert.Equal(["p4"], await Find("Name", OperatorType.Equal, ""));
    }

    [Fact]
    public async Task NotEqualExcludesAPhraseNullAndEmpty()
    {
        await Seed();
        // NotEqual inverts each case: the phrase drops p3, null drops only p3, and empty text
        // drops only p4.
        Assert.Equal(["p1", "p2", "p4"], await Find("Name", OperatorType.NotEqual, "Office Chair"));
        Assert.Equal(["p1", "p2", "p4"], await Find("Code", OperatorType.NotEqual, null));
        Assert.Equal(["p1", "p2", "p3"], await Find("Name", OperatorType.NotEqual, ""));
    }

    [Fact]
    public async Task StartWithEndWithAndContainMatchPartOfAWord()
    {
        await Seed();
        // StartWith and EndWith match code prefixes and suffixes, and Contain on Name finds "phò"
        // with or without its accent.
        Assert.Equal(["p1"], await Find("Code", OperatorType.StartWith, "GV"));
        Assert.Equal(["p2"], await Find("Code", OperatorType.EndWith, "02"));
        Assert.Equal(["p1"], await Find("Name", OperatorType.Contain, "phò"));
        Assert.Equal(["p1"], await Find("Name", OperatorType.Contain, "pho"));
    }

    [Fact]
    public async Task ComparisonsOnANumberAndOnADate()
    {
        await Seed();
        // With quantities of 5, 12, 0 and 20, the bound 5 is included only by the ThanEqual
        // operators; the date checks below do the same around p1's own creation date.
        Assert.Equal(["p2", "p4"], await Find("Quantity", OperatorType.Greater, 5));
        Assert.Equal(["p1", "p2", "p4"], await Find("Quantity", OperatorType.GreaterThanEqual, 5));
        Assert.Equal(["p3"], await Find("Quantity", OperatorType.Lower, 5));
        Assert.Equal(["p1", "p3"], await Find("Quantity", OperatorType.LowerThanEqual, 5));
        var date = new DateTime(2024, 1, 10);
        Assert.Equal(["p2", "p3"], await Find("CreatedDate", OperatorType.Greater, date));
        Assert.Equal(["p1", "p2", "p3"], await Find("CreatedDate", OperatorType.GreaterThanEqual, date));
        Assert.Equal(["p4"], await Find("CreatedDate", OperatorType.Lower, date));
        Assert.Equal(["p1", "p4"], await Find("CreatedDate", OperatorType.LowerThanEqual, date));
    }

    [Fact]
    public async Task InAndNotInOnTheKeyAnIntegerAndAString()
    {
        await Seed();
        Assert.Equal(["p1", "p3"], await Find("Id", OperatorType.In, new[] { "p1", "p3" }));
        Assert.Equal(["p2", "p4"], await Find("Id", OperatorType.NotIn, new[] { "p1", "p3" }));
        // In accepts mixed values: the string "12" still matches p2's integer Quantity.
        Assert.Equal(["p1", "p2"], await Find("Quantity", OperatorType.In, new object[] { 5, "12" }));
        Assert.Equal(["p3", "p4"], await Find("Quantity", OperatorType.NotIn, new[] { 5, 12 }));
        Assert.Equal(["p1", "p4"], await Find("Code", OperatorType.In, new[] { "GVP-01", "OF-4" }));
        Assert.Equal(["p2", "p3"], await Find("Code", OperatorType.NotIn, new[] { "GVP-01", "OF-4" }));
        // A null in a NotIn list excludes p3, whose Code is null, along with p4.
        Assert.Equal(["p1", "p2"], await Find("Code", OperatorType.NotIn, new[] { null, "OF-4" }));
        // NotIn with empty text drops only p4, whose Name is empty.
        Assert.Equal(["p1", "p2", "p3"], await Find("Name", OperatorType.NotIn, new[] { "" }));
    }

    [Fact]
    public async Task RangesOnANumberAndOnADate()
    {
        await Seed();
        // Range bounds are inclusive, so quantities 5 and 12 both match, and OutRange keeps 0 and
        // 20.
        Assert.Equal(["p1", "p2"], await Find("Quantity", OperatorType.InRange, new RangeValue { Start = 5, End = 12 }));
        Assert.Equal(["p1", "p3"], await Find("Price", OperatorType.InRange, new RangeValue { Start = 50, End = 150 }));
        Assert.Equal(["p3", "p4"], await Find("Quantity", OperatorType.OutRange, new RangeValue { Start = 5, End = 12 }));
        Assert.Equal(["p1", "p2"], await Find("CreatedDate", OperatorType.InRangeDate,
            new RangeDateValue { StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 2, 28) }));
        // With no EndDate the range stays open at the top and keeps every later date.
        Assert.Equal(["p2", "p3"], await Find("CreatedDate", OperatorType.InRangeDate,
            new RangeDateValue { StartDate = new DateTime(2024, 2, 1) }));
    }

    [Fact]
    public async Task ExistsPropAndNotExistsProp()
    {
        await Seed();
        // Only p3 lacks a Code, so ExistsProp and NotExistsProp split the set into p1, p2, p4 and
        // p3.
        Assert.Equal(["p1", "p2", "p4"], await Find("Code", OperatorType.ExistsProp, null));
        Assert.Equal(["p3"], await Find("Code", OperatorType.NotExistsProp, null));
    }

    [Fact]
    public async Task SeveralFieldsInOneConditionMatchOnAnyOfThem()
    {
        await Seed();
        // A comma-separated field list matches when any listed field does: "of" is found, ignoring
        // case, in p3's Name and p4's Code.
        Assert.Equal(["p3", "p4"], await Find("Name,Code", OperatorType.Contain, "of"));
        // p2 is dropped because both its Name and its accent-free NameFulltext equal "Ban go", so
        // no listed field differs.
        Assert.Equal(["p1", "p3", "p4"], await Find("Name,NameFulltext", OperatorType.NotEqual, "Ban go"));
        // The date-like text is compared with CreatedDate, and only p1 and p4 were created before
        // it.
        Assert.Equal(["p1", "p4"], await Find("Code,CreatedDate", OperatorType.Lower, "2024-02-01"));
        // p5 has an empty Name and a null Code. NotEqual null keeps it because its Name is not
        // null. NotEqual empty drops it because neither field holds non-empty text, while p4
        // survives on its Code.
        await _service.AddAsync(NewProduct("p5", "", null, 1, 1, DateTime.Today));
        Assert.Equal(["p1", "p2", "p3", "p4", "p5"], await Find("Code,Name", OperatorType.NotEqual, null));
        Assert.Equal(["p1", "p2", "p3", "p4"], await Find("Code,Name", OperatorType.NotEqual, ""));
    }

    [Fact]
    public async Task NestedConditionsHoldOnTheSameItem()
    {
        await Seed();
        // Fields prefixed with nested_ are matched inside Items and use the same accent-free Equal
        // as top-level fields.
        Assert.Equal(["p4"], await Find("nested_Items.Sku", OperatorType.Equal, "C3"));
        Assert.Equal(["p1"], await Find("nested_Items.Note", OperatorType.Equal, "gion"));
        // NotEqual on a nested field keeps documents without a matching item, including p3, which
        // has no items.
        Assert.Equal(["p2", "p3", "p4"], await Find("nested_Items.Note", OperatorType.NotEqual, "giòn"));
        // Both conditions must hold on the same item. p1 has an A1 item and an item with Qty 9,
        // but no single item with both, so only p2's A1 item with Qty 7 qualifies.
        var sameItem = Group(LogicType.And,
            Condition("nested_Items.Sku", OperatorType.Equal, "A1"),
            Condition("nested_Items.Qty", OperatorType.Greater, 5));
        Assert.Equal(["p2"], await Find(sameItem));
        // Passing the same group object again must give the same answer.
        Assert.Equal(["p2"], await Find(sameItem));
        // p1's A1 item has Qty 2, outside 3 to 8, while p2's A1 item has Qty 7, inside that range.
        Assert.Equal(["p1"], await Find(Group(LogicType.And,
            Condition("nested_Items.Sku", OperatorType.Equal, "A1"),
            Condition("nested_Items.Qty", OperatorType.OutRange, new RangeValue { Start = 3, End = 8 }))));
        Assert.Equal(["p2"], await Find(Group(LogicType.And,
            Condition("nested_Items.Qty", OperatorType.Equal, 7),
            Condition("nested_Items.Note,nested_Items.Sku", OperatorType.NotEqual, null))));
        Assert.Equal(["p1"], await Find(Group(LogicType.And,
            Condition("nested_Items.Qty", OperatorType.Equal, 2),
            Condition("nested_Items.Note,nested_Items.Sku", OperatorType.NotEqual, ""))));
        Assert.Equal(["p1"], await Find(Group(LogicType.And,
            Condition("nested_Items.Qty", OperatorType.Equal, 9),
            Condition("nested_Items.Note,nested_Items.Sku", OperatorType.Contain, "2"))));
        // p1's B2 item has Qty 9, and its Qty 2 item is A1, so no single item meets both
        // conditions and the result is empty.
        Assert.Empty(await Find(Group(LogicType.And,
            Condition("nested_Items.Sku", OperatorType.Equal, "B2"),
            Condition("nested_Items.Qty", OperatorType.StartWith, "2"))));
        Assert.Equal(["p2", "p4"], await Find(Group(LogicType.Or,
            Condition("nested_Items.Sku", OperatorType.Equal, "C3"),
            Condition("nested_Items.Qty", OperatorType.EndWith, "7"))));
        // Not drops a document when any condition matches. p1 and p2 carry A1 items, and p4's item
        // Qty 1 contains "1", which leaves p3.
        Assert.Equal(["p3"], await Find(Group(LogicType.Not,
            Condition("nested_Items.Sku", OperatorType.Equal, "A1"),
            Condition("nested_Items.Qty", OperatorType.Contain, "1"))));
        // Among items with Qty above zero, NotIn with a null rejects null notes, keeping p1's note
        // and p4's empty note; with empty text it instead rejects p4's empty note and keeps p2's
        // null one.
        Assert.Equal(["p1", "p4"], await Find(Group(LogicType.And,
            Condition("nested_Items.Qty", OperatorType.Greater, 0),
            Condition("nested_Items.Note", OperatorType.NotIn, new string[] { null }))));
        Assert.Equal(["p1", "p2"], await Find(Group(LogicType.And,
            Condition("nested_Items.Qty", OperatorType.Greater, 0),
            Condition("nested_Items.Note", OperatorType.NotIn, new[] { "" }))));
    }

    [Fact]
    public async Task AndOrAndNotGroupsWithAChildGroup()
    {
        await Seed();
        // Either branch is enough: Quantity above 15 gives p4, and the code gives p2.
        Assert.Equal(["p2", "p4"], await Find(Group(LogicType.Or,
            Condition("Quantity", OperatorType.Greater, 15),
            Condition("Code", OperatorType.Equal, "BG-02"))));
        Assert.Equal(["p1", "p2", "p4"], await Find(Group(LogicType.Not, Condition("Quantity", OperatorType.Lower, 5))));
        // A Not group on nested conditions drops p1 and p2 for their A1 items; p4's only item has
        // Qty 1, not 2.
        Assert.Equal(["p3", "p4"], await Find(Group(LogicType.Not,
            Condition("nested_Items.Sku", OperatorType.Equal, "A1"),
            Condition("nested_Items.Qty", OperatorType.Equal, 2))));
        var and = Group(LogicType.And, Condition("Price", OperatorType.Greater, 50));
        // A child group is combined under its parent's logic. Price above 50 (p1, p2, p3),
        // together with Quantity below 1 (p3) or a code starting GV (p1), leaves p1 and p3.
        and.GroupConditionParams = [Group(LogicType.Or,
            Condition("Quantity", OperatorType.Lower, 1),
            Condition("Code", OperatorType.StartWith, "GV"))];
        Assert.Equal(["p1", "p3"], await Find(and));
    }

    [Fact]
    public async Task SortsOnSeveralKeysAndPaging()
    {
        await _service.BulkAsync([
            NewProduct("a", "A", null, 1, 10, DateTime.Today),
            NewProduct("b", "B", null, 1, 20, DateTime.Today),
            NewProduct("c", "C", null, 2, 5, DateTime.Today),
            NewProduct("d", "D", null, 2, 30, DateTime.Today)
        ]);
        // Queries with an empty And group, which matches all four documents, and checks that
        // TotalPages is 4 divided by the page size, rounded up.
        async Task<string[]> Sorted(int pageIndex, int pageSize, params Sort[] sorts)
        {
            var page = await _service.GetPagingAsync(new EsPagingRequest
            {
                PageInfo = new PageInfo { PageIndex = pageIndex, PageSize = pageSize },
                GroupConditionParam = Group(LogicType.And),
                Sorts = sorts.ToList()
            });
            Assert.Equal((4, (4 + pageSize - 1) / pageSize), (page.TotalFilter, page.TotalPages));
            return page.Data.Select(p => p.Id).ToArray();
        }
        // A Field of "Quantity;Price" sorts on both keys in the one direction: Quantity 2 before
        // 1, then higher Price first, giving d, c, b, a.
        Assert.Equal(["d", "c", "b", "a"], await Sorted(1, 10, new Sort { Field = "Quantity;Price", OrderDirection = OrderDirection.DESC }));
        // Separate Sort entries apply in order, each with its own direction: Quantity ascending,
        // then Price descending within equal quantities.
        Assert.Equal(["b", "a", "d", "c"], await Sorted(1, 10,
            new Sort { Field = "Quantity", OrderDirection = OrderDirection.ASC },
            new Sort { Field = "Price", OrderDirection = OrderDirection.DESC }));
        // Page 2 of size 3 holds only the fourth id of b, a, d, c, and (4 + 3 - 1) / 3 = 2 pages.
        Assert.Equal(["c"], await Sorted(2, 3,
            new Sort { Field = "Quantity", OrderDirection = OrderDirection.ASC },
            new Sort { Field = "Price", OrderDirection = OrderDirection.DESC }));
    }

    [Fact]
    public async Task AConditionOnAnUnknownFieldOrWithANullContainIsDropped()
    {
        await Seed();
        // The condition on the unknown field Colour and the Contain with a null value are dropped
        // instead of matching nothing. Only Quantity above 15 applies, so p4 is returned.
        Assert.Equal(["p4"], await Find(Group(LogicType.And,
            Condition("Colour", OperatorType.Equal, "red"),
            Condition("Code", OperatorType.Contain, null),
            Condition("Quantity", OperatorType.Greater, 15))));
    }
}
