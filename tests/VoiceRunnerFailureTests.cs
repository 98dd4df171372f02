/*
 * Failure handling shared by the rewrite, update review and coach runners. A ScriptedAgents built
 * with no replies throws HttpRequestException on every call, which plays an unreachable service.
 * Blank input must be answered before the agent is called. Agent failures must be logged and
 * turned into a one-line error, while cancellation by the caller must still surface as an
 * exception.
 */
using TELTATRO.Agents.Client;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceRunnerFailureTests
{
	[Fact]
	public async Task Blank_input_is_answered_without_the_agent()
	{
		var agents = new ScriptedAgents();
		var logger = new RecordingLogger();
		var conversation = Guid.NewGuid();

		Assert.Equal("Paste some text to rewrite first.", (await new VoiceRewriteRunner(agents, logger).Rewrite(VoiceTestData.Profile(), " ")).Error);
		var review = await new VoiceUpdateReviewRunner(agents, logger).Review(VoiceTestData.Profile(), "\n");
		// The review error still carries the profile's version, 3, from the test profile.
		Assert.Equal(("Write the update first.", 3), (review.Error, review.ProfileVersion));
		var coach = await new VoiceCoachRunner(agents, logger).Send(new VoiceCoachContext(), "", conversation);
		// The coach echoes the conversation ID it was given, even when it returns an error.
		Assert.Equal(("Write a message first.", conversation), (coach.Error, coach.ConversationID));

		// No message reached the agent and nothing was logged, so the blank check comes before any
		// agent call.
		Assert.Empty(agents.Messages);
		Assert.Empty(logger.Messages);
	}

	[Fact]
	public async Task An_unreachable_agent_is_logged_and_answered_with_a_one_liner()
	{
		var agents = new ScriptedAgents();
		var logger = new RecordingLogger();
		var conversation = Guid.NewGuid();

		Assert.Equal("The rewriter couldn't be reached just now. Try again in a moment.",
			(await new VoiceRewriteRunner(agents, logger).Rewrite(VoiceTestData.Profile(), "text")).Error);
		var reviewer = new VoiceUpdateReviewRunner(agents, logger);
		Assert.Equal("The voice editor couldn't be reached just now. Try again in a moment.", (await reviewer.Review(VoiceTestData.Profile(), "update")).Error);
		// AgentModel gives null when GetAgent throws.
		Assert.Null(await reviewer.AgentModel());
		var coach = await new VoiceCoachRunner(agents, logger).Send(new VoiceCoachContext(), "hello", conversation);
		Assert.Equal(("The voice coach couldn't be reached just now. Try again in a moment.", conversation), (coach.Error, coach.ConversationID));

		// Four log messages in total across the four failed calls above.
		Assert.Equal(4, logger.Messages.Count);
	}

	[Fact]
	public async Task A_cancellation_by_the_caller_is_not_swallowed()
	{
		var runner = new VoiceRewriteRunner(new StandInAgentsClient(), new RecordingLogger());
		// The token is already cancelled, and the OperationCanceledException must propagate rather
		// than becoming an Error reply.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.Rewrite(VoiceTestData.Profile(), "text", new CancellationToken(true)));
	}
}
