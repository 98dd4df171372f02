/*
 * Tests for VoiceUpdateReviewRunner. Review sends the update and the profile to the agent as a
 * JSON message and parses the verdict, summary, conflicts and edits. It checks each edit's anchor
 * against the profile content, and when the plan cannot be placed it makes one repair run that
 * carries previousAttemptError. Parse maps a reply to a review, or to a fixed shape error that
 * still keeps the profile version it was given.
 */
using System.Text.Json;
using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceUpdateReviewRunnerTests
{
	/// <summary>
	/// "## Greetings" is not in the test profile, so this replace edit cannot be placed. The
	/// lowercase verdict shows that verdicts are matched without regard to case.
	/// </summary>
	private const string MissingAnchor = """{"verdict": "approved", "summary": "s", "edits": [{"op": "replace", "anchor": "## Greetings", "text": "x"}]}""";
	/// <summary>
	/// "## Openings" does exist in the test profile, so this insert_after plan applies.
	/// </summary>
	private const string Placeable = """{"verdict": "Approved", "summary": "fixed", "edits": [{"op": "insert_after", "anchor": "## Openings", "text": "Say hi."}]}""";

	[Fact]
	public async Task Review_gives_the_verdict_summary_and_edits_and_AgentModel_the_agents_model()
	{
		var runner = new VoiceUpdateReviewRunner(new StandInAgentsClient(), new StandardErrorLogger());

		var review = await runner.Review(VoiceTestData.Profile(), " Use more humour. ");

		Assert.Null(review.Error);
		// With StandInAgentsClient, the trimmed update comes back both as the summary and as a
		// single append edit.
		Assert.Equal((VoiceUpdateVerdict.Approved, "Use more humour.", 3), (review.Verdict, review.Summary, review.ProfileVersion));
		Assert.Equal([("append", "Use more humour.")], review.Edits.Select(e => (e.Op, e.Text)));
		Assert.Equal("claude-opus-4-1", review.Model);
		Assert.Equal("claude-opus-4-1", await runner.AgentModel());
	}

	[Fact]
	public async Task A_plan_that_does_not_apply_gets_one_repair_run_then_its_error()
	{
		var repaired = new ScriptedAgents(MissingAnchor, Placeable);
		var review = await new VoiceUpdateReviewRunner(repaired, new RecordingLogger()).Review(VoiceTestData.Profile(), "Say hi.");
		Assert.Equal((null, "fixed"), (review.Error, review.Summary));
		// Only the repair message carries previousAttemptError. Its text numbers the change from 1
		// and names its op.
		Assert.False(JsonDocument.Parse(repaired.Messages[0]).RootElement.TryGetProperty("previousAttemptError", out _));
		Assert.Equal("Change 1 (replace): the anchor text isn't in the profile.",
			JsonDocument.Parse(repaired.Messages[1]).RootElement.GetProperty("previousAttemptError").GetString());

		// A Conflict reply with no edits triggers the repair run with "You returned no edits.".
		// The repair answer also fails to place, and with only two messages sent, the third
		// scripted reply is never used. The final error wraps the repair run's failure, and the
		// summary and edits come from that run.
		var failing = new ScriptedAgents("""{"verdict": "Conflict", "summary": "none"}""", MissingAnchor, Placeable);
		review = await new VoiceUpdateReviewRunner(failing, new RecordingLogger()).Review(VoiceTestData.Profile(), "Say hi.");
		Assert.Equal(2, failing.Messages.Count);
		Assert.Equal("You returned no edits.", JsonDocument.Parse(failing.Messages[1]).RootElement.GetProperty("previousAttemptError").GetString());
		Assert.Equal("The voice editor couldn't place this update in the profile (Change 1 (replace): the anchor text isn't in the profile.). Try rewording it.", review.Error);
		Assert.Equal(("s", 1), (review.Summary, review.Edits.Count));

		// A Rejected verdict with no edits is neither retried nor treated as an error.
		var rejecting = new ScriptedAgents("""{"verdict": "Rejected", "summary": "no"}""");
		review = await new VoiceUpdateReviewRunner(rejecting, new RecordingLogger()).Review(VoiceTestData.Profile(), "Say hi.");
		Assert.Equal((VoiceUpdateVerdict.Rejected, null, 1), (review.Verdict, review.Error, rejecting.Messages.Count));
	}

	[Fact]
	public void Parse_turns_a_bad_shape_into_an_error()
	{
		const string badShape = "The voice editor's answer wasn't in the expected shape. Try again.";
		// Invalid JSON, a missing verdict, an unknown verdict, and an edit whose op is not a
		// string all give the shape error with version 4 kept.
		foreach (var reply in new[] { "not json", """{"summary": "no verdict"}""", """{"verdict": "Maybe"}""", """{"verdict": "Approved", "edits": [{"op": 1}]}""" })
		{
			var bad = VoiceUpdateReviewRunner.Parse(reply, 4);
			Assert.Equal((badShape, 4), (bad.Error, bad.ProfileVersion));
		}

		var review = VoiceUpdateReviewRunner.Parse("""{"verdict": "conflict", "conflicts": [{"existingText": "No emojis.", "reason": "clashes"}], "edits": "none"}""", 4);
		// A non-array edits value gives an empty list, and a missing summary becomes an empty
		// string.
		Assert.Equal((VoiceUpdateVerdict.Conflict, null, "", 0), (review.Verdict, review.Error, review.Summary, review.Edits.Count));
		Assert.Equal("No emojis.", review.Conflicts.Single().ExistingText);
	}
}
