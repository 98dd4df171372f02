/*
 * Tests for VoiceRewriteRunner. Rewrite, run through StandInAgentsClient, returns trimmed text
 * plus the rule cards it reports as applied. The static Parse turns raw reply text into a result
 * with either a rewrite or a fixed shape error.
 */
using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceRewriteRunnerTests
{
	[Fact]
	public async Task Rewrite_returns_the_rewrite_and_the_rule_cards_applied()
	{
		var runner = new VoiceRewriteRunner(new StandInAgentsClient(), new StandardErrorLogger());

		var reply = await runner.Rewrite(VoiceTestData.Profile(), "  Can we meet on Friday?  ");

		Assert.Null(reply.Error);
		Assert.Equal("Can we meet on Friday?", reply.Rewrite);
		// Cards come back in list order: corePatterns, then antiPatterns, then styleRules. The
		// core pattern's note is its description, while the other cards' note is their rule.
		Assert.Equal([("corePatterns", "opening", "Lead with the ask."), ("antiPatterns", "anti_1", "No emojis."), ("styleRules", "style_1", "Short sentences.")],
			reply.Applied.Select(a => (a.List, a.ID, a.Note)));
	}

	[Fact]
	public void Parse_turns_a_bad_shape_into_an_error_and_drops_bad_cards()
	{
		const string badShape = "The rewriter's answer wasn't in the expected shape. Try again.";
		// A null reply, text with no JSON, a JSON array, a non-string rewrite and a blank rewrite
		// all give the same error.
		foreach (var reply in new[] { null, "no json here", "[1]", """{"rewrite": 3}""", """{"rewrite": "   "}""" })
			Assert.Equal(badShape, VoiceRewriteRunner.Parse(reply).Error);

		// The JSON object is found after leading prose. Applied entries with an empty or null
		// list, a null id, or that are not objects at all are dropped, which leaves only "s".
		var parsed = VoiceRewriteRunner.Parse("""Here: {"rewrite": " Done. ", "applied": [{"list": "styleRules", "id": "s"}, {"list": "", "id": "x"}, {"list": null, "id": "y"}, {"list": "styleRules", "id": null}, 5, null]}""");
		Assert.Equal(("Done.", null), (parsed.Rewrite, parsed.Error));
		Assert.Equal(["s"], parsed.Applied.Select(a => a.ID));
		// An applied value that is not an array gives an empty list rather than an error.
		Assert.Empty(VoiceRewriteRunner.Parse("""{"rewrite": "Done.", "applied": "all"}""").Applied);
	}
}
