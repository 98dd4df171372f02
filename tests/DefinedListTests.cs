/*
 * Seeds four DefinedList rows under a type name made for each test instance, then reads them
 * through DefinedListRepository and through DefinedListQuery over MySqlDataListQuery, checking
 * order, labels and lookups by external system ID.
 */
using Dapper;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRUD.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class DefinedListTests
{
	/// <summary>
	/// xUnit creates a new instance for each test, so each test seeds and reads its own type; the
	/// fourth seed row uses a related type that every read must leave out.
	/// </summary>
	private readonly string _type = Db.Unique("list");

	public DefinedListTests()
	{
		Db.EnsureDefinedListTable();
		using var conn = Db.Open();
		// Two rows share Sort 1, so the expected b-before-O'Brien order rests on the secondary
		// ordering by value; the apostrophe and backslash exercise quoting in the queries.
		conn.Execute(@"INSERT INTO DefinedList (DefinedListType, DefinedListValue, DefinedListDescription, ExternalSystemID, DefinedListSort)
			VALUES (@Type, @Value, @Description, @External, @Sort)", new[]
		{
			new { Type = _type, Value = "b", Description = (string?)"Bee", External = (string?)"EXT-1", Sort = 1 },
			new { Type = _type, Value = "O'Brien", Description = (string?)null, External = (string?)@"HR\7", Sort = 1 },
			new { Type = _type, Value = "c", Description = (string?)"Cee", External = (string?)null, Sort = 0 },
			new { Type = _type + "-other", Value = "a", Description = (string?)"Other", External = (string?)"EXT-1", Sort = 0 }
		});
	}

	[Fact]
	public async Task Repository_orders_by_sort_then_value_and_maps_labels()
	{
		var repository = new DefinedListRepository(Db.ConnectionString);

		Assert.Equal(["c", "b", "O'Brien"], (await repository.GetByTypeAsync(_type)).Select(i => i.DefinedListValue));
		var labels = await repository.GetLabelMapAsync(_type);
		Assert.Equal(3, labels.Count);
		Assert.Equal("Bee", labels["b"]);
		// A row with a null description is labelled with its own value.
		Assert.Equal("O'Brien", labels["O'Brien"]);
	}

	[Fact]
	public async Task Query_reads_the_same_table_through_the_data_list_query()
	{
		var query = new DefinedListQuery(new MySqlDataListQuery(new Dictionary<string, string> { ["crm"] = Db.ConnectionString }), "crm");

		var items = (await query.GetDefinedListItems(_type)).OrderBy(i => i.Value).ToList();
		Assert.Equal(["b", "c", "O'Brien"], items.Select(i => i.Value));
		// Through the query path, the same null description comes back as empty text.
		Assert.Equal(["Bee", "Cee", ""], items.Select(i => i.Text));

		Assert.Equal("O'Brien", (await query.GetByExternalSystemID(_type, @"HR\7"))?.Value);
		// EXT-1 is also on the -other row, so Bee comes back only because the lookup stays within
		// the given type.
		Assert.Equal("Bee", (await query.GetByExternalSystemID(_type, "EXT-1"))?.Text);
		Assert.Null(await query.GetByExternalSystemID(_type, "EXT-9"));

		Assert.Equal(@"HR\7", await query.GetExternalSystemIDForValue(_type, "O'Brien"));
		Assert.Null(await query.GetExternalSystemIDForValue(_type, "c"));
	}
}
