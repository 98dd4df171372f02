/*
 * Integration tests for VoiceProfileRepository against the database at Db.ConnectionString. Each
 * test builds its own profile through CreateProfile, which first calls EnsureTablesAsync and gives
 * the profile a unique owner name. The tests check optimistic versioning: an update succeeds only
 * when the caller's version matches the stored one, and a successful update raises the version by
 * one. They also cover correction and refinement status changes, refinement expiry, and the change
 * log that merges corrections and refinements.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceProfileRepositoryTests
{
	private readonly VoiceProfileRepository _repository = new(Db.ConnectionString);

	private async Task<int> CreateProfile(string examples = "[]")
	{
		await _repository.EnsureTablesAsync();
		// The Version of 7 is not kept: the read-back check below expects 1. The owner name is
		// unique, so GetByOwnerAsync can only find this test's profile.
		return await _repository.CreateAsync(new VoiceProfileRecord { OwnerName = Db.Unique("owner"), Content = "# Voice", Examples = examples, Version = 7 });
	}

	[Fact]
	public async Task Profiles_are_created_read_back_and_a_stale_update_is_refused()
	{
		var id = await CreateProfile();
		var profile = (await _repository.GetByIdAsync(id))!;
		Assert.Equal(("# Voice", 1), (profile.Content, profile.Version));
		Assert.Equal(id, (await _repository.GetByOwnerAsync(profile.OwnerName))!.Id);
		Assert.Contains(await _repository.GetAllAsync(), p => p.Id == id);

		// A second copy is read before any update, so it still holds version 1 when it is written
		// back later.
		var stale = (await _repository.GetByIdAsync(id))!;
		profile.Content = "# Voice, again";
		// On success UpdateAsync also writes the new version back into the object it was given,
		// taking it from 1 to 2.
		Assert.True(await _repository.UpdateAsync(profile));
		Assert.Equal(2, profile.Version);
		stale.Content = "lost";
		// The stale copy sends version 1 while the stored row is at 2, so it is refused, and its
		// Version is left at 1. The read below shows that "lost" was never stored.
		Assert.False(await _repository.UpdateAsync(stale));
		Assert.Equal(1, stale.Version);

		var stored = (await _repository.GetByIdAsync(id))!;
		Assert.Equal(("# Voice, again", 2), (stored.Content, stored.Version));
	}

	[Fact]
	public async Task Content_updates_check_the_version_and_MarkAnalyzed_leaves_it()
	{
		var id = await CreateProfile("[\"kept\"]");
		// The last argument is the expected stored version. The profile is at 1, so 2 is refused
		// and 1 is accepted, which moves the stored version to 2.
		Assert.False(await _repository.UpdateContentAsync(id, "stale", 2));
		Assert.True(await _repository.UpdateContentAsync(id, "second", 1));

		var profile = (await _repository.GetByIdAsync(id))!;
		profile.Content = "third";
		profile.StyleRules = "[{\"id\": \"style_1\", \"rule\": \"Short sentences.\"}]";
		profile.Examples = "[]";
		// The expected version is passed explicitly rather than read from profile.Version: 1 is
		// stale, while 2 succeeds and brings the stored version to 3.
		Assert.False(await _repository.UpdateContentAndRules(profile, 1));
		Assert.True(await _repository.UpdateContentAndRules(profile, 2));
		await _repository.MarkAnalyzedAsync(id);

		var stored = (await _repository.GetByIdAsync(id))!;
		// Examples keeps its created value although the object was set to "[]", so
		// UpdateContentAndRules does not write Examples. MarkAnalyzedAsync sets LastAnalyzedAt
		// without raising the version past 3.
		Assert.Equal(("third", 3, profile.StyleRules, "[\"kept\"]"), (stored.Content, stored.Version, stored.StyleRules, stored.Examples));
		Assert.NotNull(stored.LastAnalyzedAt);
	}

	[Fact]
	public async Task Corrections_and_refinements_by_status_expiry_and_change_log()
	{
		var id = await CreateProfile();
		// The 250-character original draft shows truncation: the change log detail below keeps
		// only its first 200 characters.
		var pendingCorrection = await _repository.AddCorrectionAsync(new VoiceCorrectionRecord
			{ VoiceProfileId = id, OriginalDraft = new string('o', 250), CorrectedDraft = "edited", ExtractedDelta = "shorter" });
		var appliedCorrection = await _repository.AddCorrectionAsync(new VoiceCorrectionRecord { VoiceProfileId = id, OriginalDraft = "o", CorrectedDraft = "e" });
		await _repository.UpdateCorrectionStatusAsync(appliedCorrection, "Applied");
		// Setting the second correction to Applied takes it out of the pending list, yet both
		// corrections still appear in the full list.
		Assert.Equal([pendingCorrection], (await _repository.GetPendingCorrectionsAsync(id)).Select(c => c.Id));
		Assert.Equal(2, (await _repository.GetCorrectionsAsync(id)).Count);

		var pending = await _repository.AddRefinementAsync(new VoiceRefinementRecord { VoiceProfileId = id, Source = "distiller", ProposedChange = "p", Evidence = "e", Confidence = 0.5 });
		var dismissed = await _repository.AddRefinementAsync(new VoiceRefinementRecord { VoiceProfileId = id, Source = "distiller", ProposedChange = "d", Evidence = "e" });
		await _repository.UpdateRefinementStatusAsync(dismissed, "Dismissed");
		// Called without a second argument, the expiry leaves the just-added refinement alone.
		// With 0, it expires the one still Pending; the Dismissed one is untouched.
		Assert.Equal(0, await _repository.ExpirePendingRefinementsAsync(id));
		Assert.Equal(1, await _repository.ExpirePendingRefinementsAsync(id, 0));

		var refinements = await _repository.GetRefinementsAsync(id);
		Assert.Equal([(dismissed, "Dismissed"), (pending, "Expired")], refinements.Select(r => (r.Id, r.Status)));
		// Every refinement now has ResolvedAt set, whether it was dismissed or expired.
		Assert.All(refinements, r => Assert.NotNull(r.ResolvedAt));
		Assert.Empty(await _repository.GetRefinementsAsync(id, "Pending"));

		var log = await _repository.GetChangeLogAsync(id);
		// Four entries: two corrections plus two refinements.
		Assert.Equal(4, log.Count);
		var correction = log.Single(e => e.EntryType == "correction" && e.Id == pendingCorrection);
		// A correction entry takes Source "draft_edit" and takes its Summary from ExtractedDelta.
		// It has no ResolvedAt.
		Assert.Equal(("draft_edit", "shorter", null), (correction.Source, correction.Summary, correction.ResolvedAt));
		Assert.Equal("Original: " + new string('o', 200) + "\n---\nEdited: edited", correction.Detail);
		Assert.Equal(2, log.Count(e => e.EntryType == "refinement" && e.ResolvedAt != null));
		// The second argument caps how many entries are returned.
		Assert.Equal(3, (await _repository.GetChangeLogAsync(id, 3)).Count);
	}

	[Fact]
	public async Task Refinement_status_sets_ResolvedAt_only_when_applied_or_dismissed()
	{
		var id = await CreateProfile();
		var refinement = await _repository.AddRefinementAsync(new VoiceRefinementRecord { VoiceProfileId = id, Source = "manual", ProposedChange = "p", Evidence = "e" });

		// ResolvedAt is set on Applied and cleared again when the status goes back to Pending.
		await _repository.UpdateRefinementStatusAsync(refinement, "Applied");
		Assert.NotNull((await _repository.GetRefinementsAsync(id, "Applied")).Single().ResolvedAt);
		await _repository.UpdateRefinementStatusAsync(refinement, "Pending");
		Assert.Null((await _repository.GetRefinementsAsync(id, "Pending")).Single().ResolvedAt);
	}
}
