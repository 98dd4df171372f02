using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceCoachRunnerTests
{
	[Fact]
	public async Task Send_parses_the_turn_and_resumes_the_conversation_by_its_id()
	{
		var runner = new VoiceCoachRunner(new StandInAgentsClient(), new StandardErrorLogger());
		var context = new VoiceCoachContext
		{
			Profile = VoiceTestData.Profile(),
			Original = "hi can we meet",
			AIRewrite = "Can we meet Friday?",
			UserEdit = "Can we meet on Friday?",
			Applied = [new() { List = "styleRules", ID = "style_1", Note = "short" }, new() { List = "antiPatterns", ID = "anti_1" }]
		};

		var first = await runner.Send(context, VoiceCoachRunner.FirstMessage, null);
		Assert.Null(first.Error);
		Assert.Equal((VoiceCoachRunner.FirstMessage, true, "claude-sonnet-4-5"), (first.Text, first.HasFeedback, first.Model));
		Assert.Equal([("styleRules", "style_1", "working"), ("antiPatterns", "anti_1", "working")], first.PatternFeedback.Select(f => (f.List, f.ID, f.Verdict)));
		Assert.Equal([VoiceCoachRunner.FirstMessage], first.ProposedUpdates);
		Assert.NotEqual(Guid.Empty, first.ConversationID);

		// The first turn's ID is passed in and must come back unchanged, and the surrounding
		// spaces reach neither the text nor the proposed update.
		var second = await runner.Send(context, " Keep it shorter. ", first.ConversationID);
		Assert.Equal((first.ConversationID, "Keep it shorter."), (second.ConversationID, second.Text));
		Assert.Equal(["Keep it shorter."], second.ProposedUpdates);
	}

	[Fact]
	public void Parse_ignores_a_bad_machine_section_and_bad_entries()
	{
		Assert.Equal(("Just talk.", false), (VoiceCoachRunner.Parse("Just talk. ").Text, VoiceCoachRunner.Parse("Just talk.").HasFeedback));

		// Unparseable JSON drops the feedback but still removes the fenced block from the text.
		var unparseable = VoiceCoachRunner.Parse("Sure.\n\n```voice-feedback\nnot json\n```");
		Assert.Equal(("Sure.", false), (unparseable.Text, unparseable.HasFeedback));

		// The fence is never closed yet is still read; only the first pattern entry survives,
		// since the second's verdict differs in case, the third has no list and the fourth isn't
		// an object, and only non-blank strings are kept as proposed updates, trimmed.
		var reply = VoiceCoachRunner.Parse("""
			Noted.
			```voice-feedback
			{"patternFeedback": [{"list": "styleRules", "id": "style_1", "verdict": "not_working"}, {"list": "styleRules", "id": "x", "verdict": "Working"},
			  {"id": "y", "verdict": "working"}, 7], "proposedUpdates": ["  Shorter.  ", " ", 3]}
			""");
		Assert.Equal(("Noted.", true), (reply.Text, reply.HasFeedback));
		Assert.Equal(["style_1"], reply.PatternFeedback.Select(f => f.ID));
		Assert.Equal(["Shorter."], reply.ProposedUpdates);
	}
}
