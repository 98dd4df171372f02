/*
 * Shared fixtures for the voice tests. Profile builds a version-3 record whose content has
 * Openings and Closings sections, with one card in each rule list and an Examples array mixing a
 * full pair, a blank pair and a bare string. ScriptedAgents and RecordingLogger are in-memory
 * doubles that record every message they receive, so tests can assert on what was sent and logged.
 */
using TELTATRO.Agents.Client;
using TELTATRO.Common.Logging;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

public static class VoiceTestData
{
	/// <summary>
	/// Each call returns a new record, so a test can change it freely. The content uses CRLF line
	/// endings, and "## Openings" is the anchor that the review tests place edits after.
	/// </summary>
	public static VoiceProfileRecord Profile() => new()
	{
		OwnerName = "O'Brien, Pat",
		Version = 3,
		UpdatedAt = new DateTime(2026, 12, 1),
		Content = "# Pat\r\n\r\n## Openings\r\nStart with the point.\r\n\r\n## Closings\r\nEnd with a question.\r\n",
		CorePatterns = """[{"id": "opening", "name": "Opening line", "description": "Lead with the ask."}]""",
		AntiPatterns = """[{"id": "anti_1", "rule": "No emojis."}]""",
		StyleRules = """[{"id": "style_1", "rule": "Short sentences."}]""",
		Examples = """[{"before": "Hope you are well.", "after": "Quick ask:"}, {"before": " "}, "Thanks, Pat"]"""
	};
}

/// <summary>A test's own agents client: answers with the given replies in turn, and is unreachable once they run out.</summary>
public class ScriptedAgents(params string[] replies) : IAgentsAPIClient
{
	/// <summary>
	/// Replies are dequeued in order, one per Chat call.
	/// </summary>
	private readonly Queue<string> _replies = new(replies);
	public List<string> Messages { get; } = new();

	public Task<ChatTurnResponse> Chat(string agentCode, string message, Guid? conversationID = null, string? surfaceType = null,
		string? source = null, string? systemContext = null, string? foundation = null, CancellationToken ct = default)
	{
		// The message is recorded before the empty-queue check, so calls that fail still show up
		// in Messages.
		Messages.Add(message);
		if (_replies.Count == 0) throw new HttpRequestException("The agents service is down.");
		// The given conversation ID is echoed back, or a new one is made when none was given.
		return Task.FromResult(new ChatTurnResponse { Reply = _replies.Dequeue(), ConversationID = conversationID ?? Guid.NewGuid(), Model = "scripted" });
	}

	/// <summary>
	/// GetAgent always throws, so a runner asking for the agent's model sees the service as down.
	/// </summary>
	public Task<Agent?> GetAgent(string agentCode, CancellationToken ct = default) => throw new HttpRequestException("The agents service is down.");
}

public class RecordingLogger : IErrorLogger
{
	public List<string> Messages { get; } = new();
	/// <summary>
	/// Only the message text is kept; the exception and the metadata are discarded.
	/// </summary>
	public void AddToErrorLog(Exception exception, string message, LogMetaData metaData = LogMetaData.None) => Messages.Add(message);
}
