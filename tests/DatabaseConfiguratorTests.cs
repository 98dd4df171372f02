/*
 * Checks, against a live MariaDB, that DatabaseConfigurator.Configure makes Dapper store a string
 * list as JSON text and read it back, carry the three enum types through TEXT columns both ways,
 * and map an entity type to a table name.
 */
using Dapper;
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;
using TELTATRO.CRM.Core.Domain.Commitment.Model.CommitmentParts;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.Data.Core.DapperContrib;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class DatabaseConfiguratorTests
{
	public class Row
	{
		public List<string> Tags { get; set; } = new();
		public AccountStatus Status { get; set; }
		public AccountUrgency Urgency { get; set; }
		public CommitmentStatus Commitment { get; set; }
	}

	[Fact]
	public void Configure_stores_lists_as_json_and_maps_enums_and_table_names()
	{
		DatabaseConfigurator.Configure();
		using var conn = Db.Open();
		// A temporary table belongs to this one connection, so the test needs no cleanup and can't
		// collide with another run's table.
		conn.Execute("CREATE TEMPORARY TABLE ConfiguredRow (Tags TEXT, Status TEXT, Urgency TEXT, Commitment TEXT)");
		conn.Execute("INSERT INTO ConfiguredRow VALUES (@Tags, @Status, @Urgency, @Commitment)",
			new Row { Tags = ["first", "O'Brien"], Status = (AccountStatus)2, Urgency = (AccountUrgency)1, Commitment = (CommitmentStatus)3 });

		// The apostrophe shows the list reaches the column as parameter data and is read back
		// exactly as JSON text.
		Assert.Equal("[\"first\",\"O'Brien\"]", conn.QuerySingle<string>("SELECT Tags FROM ConfiguredRow"));
		var row = conn.QuerySingle<Row>("SELECT * FROM ConfiguredRow");
		Assert.Equal(["first", "O'Brien"], row.Tags);
		Assert.Equal((AccountStatus)2, row.Status);
		Assert.Equal((AccountUrgency)1, row.Urgency);
		Assert.Equal((CommitmentStatus)3, row.Commitment);

		Assert.Equal("DefinedListItems", SqlMapperExtensions.TableNameMapper!(typeof(DefinedListItem)));
	}
}
