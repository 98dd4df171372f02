/*
 * Drops the table, lets the first read seed a row of column defaults, then checks that an update
 * is returned with the caller recorded as unknown when none is given, and reads back the same.
 */
using Dapper;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class SchedulingPreferencesRepositoryTests
{
	[Fact]
	public async Task First_read_seeds_the_column_defaults_and_an_update_is_read_back()
	{
		// Dropping first makes the seeded row come from the current column defaults, not from a
		// row an earlier run left behind.
		using (var conn = Db.Open()) conn.Execute("DROP TABLE IF EXISTS SchedulingPreferences");
		var repository = new SchedulingPreferencesRepository(Db.ConnectionString);
		await repository.EnsureTableAsync();

		var seeded = await repository.GetAsync();
		var defaults = new SchedulingPreferencesRecord { UpdatedAt = seeded.UpdatedAt, UpdatedBy = "system" };
		Assert.Equivalent(defaults, seeded, strict: true);

		seeded.SaturdayOK = true;
		seeded.TimeZone = "Europe/Paris";
		seeded.LatestEndMinute = 1080;
		var updated = await repository.UpdateAsync(seeded, null);
		Assert.Equivalent(new { SaturdayOK = true, TimeZone = "Europe/Paris", LatestEndMinute = 1080, MondayOK = true, UpdatedBy = "unknown" }, updated);
		Assert.Equivalent(updated, await repository.GetAsync(), strict: true);
	}
}
