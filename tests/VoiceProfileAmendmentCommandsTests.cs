using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceProfileAmendmentCommandsTests
{
	[Fact]
	public async Task Apply_saves_the_reviewed_edits_at_the_next_version_and_refuses_a_changed_profile()
	{
		var repository = new VoiceProfileRepository(Db.ConnectionString);
		await repository.EnsureTablesAsync();
		var id = await repository.CreateAsync(new VoiceProfileRecord { OwnerName = Db.Unique("owner"), Content = "## Openings\nStart with the point." });
		var reviewer = new VoiceUpdateReviewRunner(new StandInAgentsClient(), new StandardErrorLogger());
		var commands = new VoiceProfileAmendmentCommands(repository);

		var review = await reviewer.Review((await repository.GetByIdAsync(id))!, "Sign off with a question.");
		Assert.Equal(2, (await commands.Apply(id, "Sign off with a question.", review)).NewVersion);

		var saved = (await repository.GetByIdAsync(id))!;
		Assert.Equal(("## Openings\nStart with the point.\n\nSign off with a question.\n", 2), (saved.Content, saved.Version));
		var refinement = (await repository.GetRefinementsAsync(id)).Single();
		Assert.Equal(("manual", "Applied", "Sign off with a question.", "Submitted update: Sign off with a question.", 1.0),
			(refinement.Source, refinement.Status, refinement.ProposedChange, refinement.Evidence, refinement.Confidence));
		Assert.NotNull(refinement.ResolvedAt);

		// The reused review still carries version 1 while the profile is now at 2, so it is
		// refused as stale.
		var stale = await commands.Apply(id, "Sign off with a question.", review);
		Assert.Equal(("The profile changed since this update was checked. Check it again.", 0), (stale.Error, stale.NewVersion));
		// A review matching the current version but holding no edits fails for having nothing to
		// apply.
		Assert.Equal("This update has nothing to apply.", (await commands.Apply(id, "x", new VoiceUpdateReview { ProfileVersion = 2 })).Error);
		Assert.Equal(2, (await repository.GetByIdAsync(id))!.Version);
		Assert.Single(await repository.GetRefinementsAsync(id));
	}

	[Fact]
	public void Evidence_lists_the_conflicts_only_when_applied_despite_them()
	{
		var review = new VoiceUpdateReview { Verdict = VoiceUpdateVerdict.Conflict, Conflicts = [new() { ExistingText = "No emojis.", Reason = "contradicts the update" }] };
		// The update is trimmed, and each conflict is quoted with its reason, but only under a
		// Conflict verdict.
		Assert.Equal("Submitted update: Use emojis.\n\nApplied despite conflicts with:\n- \"No emojis.\" — contradicts the update",
			VoiceProfileAmendmentCommands.BuildEvidence(" Use emojis. ", review));
		review.Verdict = VoiceUpdateVerdict.Approved;
		Assert.Equal("Submitted update: Use emojis.", VoiceProfileAmendmentCommands.BuildEvidence("Use emojis.", review));
	}
}
