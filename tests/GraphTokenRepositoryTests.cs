using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

/// <summary>
/// Drives one GraphTokenRepository through two emails to show that an upsert for a known email
/// updates that row in place, keeping its Id and DateConnected, and that the active token is the
/// most recently updated row not yet disconnected.
/// </summary>
public class GraphTokenRepositoryTests
{
	[Fact]
	public async Task Upsert_inserts_then_updates_by_email_and_the_newest_row_is_active()
	{
		var repository = new GraphTokenRepository(Db.ConnectionString);
		await repository.EnsureTableAsync();
		var first = Db.Unique("first") + "@example.com";
		var second = Db.Unique("second") + "@example.com";

		await repository.UpsertAsync(new GraphTokenRecord { UserEmail = first, AccessToken = "a1", RefreshToken = "r1", ExpiresUTC = DateTime.UtcNow });
		var connected = (await repository.GetActiveTokenAsync())!;
		Assert.Equal(first, connected.UserEmail);

		// DateUpdated is stored to the second, so each newer row waits for the next second.
		await Task.Delay(1100);
		await repository.UpsertAsync(new GraphTokenRecord { UserEmail = second, AccessToken = "b1", RefreshToken = "r2", ExpiresUTC = DateTime.UtcNow });
		Assert.Equal(second, (await repository.GetActiveTokenAsync())!.UserEmail);

		await Task.Delay(1100);
		await repository.UpsertAsync(new GraphTokenRecord { UserEmail = first, AccessToken = "a2", RefreshToken = "r3", ExpiresUTC = DateTime.UtcNow });
		var updated = (await repository.GetActiveTokenAsync())!;
		// Upserting the first email again keeps its Id and connection time but takes the new
		// access token, and as the newest row it becomes active.
		Assert.Equal((first, connected.Id, "a2", connected.DateConnected), (updated.UserEmail, updated.Id, updated.AccessToken, updated.DateConnected));
		Assert.True(updated.DateUpdated > connected.DateUpdated);

		await repository.DisconnectAsync(first);
		Assert.Equal(second, (await repository.GetActiveTokenAsync())!.UserEmail);
		// Disconnects the second address too, so neither stays connected after the test.
		await repository.DisconnectAsync(second);
	}
}
