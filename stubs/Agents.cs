// Stand-in for the maker's agents assemblies: the model lineup and the agents service client
// interface the voice runners call.
namespace TELTATRO.Agents.Core
{
	public static class ClaudeModels
	{
		/// <summary>The models a picker offers: code, display name, tier, and input and output price in USD per million tokens.</summary>
		public static readonly (string, string, string, decimal, decimal)[] PickerLineup =
		[
			("claude-opus-4-1", "Claude Opus 4.1", "Most capable", 15m, 75m),
			("claude-sonnet-4-5", "Claude Sonnet 4.5", "Balanced", 3m, 15m),
			("claude-haiku-4-5", "Claude Haiku 4.5", "Fastest", 1m, 5m)
		];
	}
}

namespace TELTATRO.Agents.Client
{
	public interface IAgentsAPIClient
	{
		/// <summary>One turn with an agent; a null conversationID starts a new conversation.</summary>
		Task<ChatTurnResponse> Chat(string agentCode, string message, Guid? conversationID = null, string? surfaceType = null,
			string? source = null, string? systemContext = null, string? foundation = null, CancellationToken ct = default);

		/// <summary>The agent with this code, or null when there is none.</summary>
		Task<Agent?> GetAgent(string agentCode, CancellationToken ct = default);
	}

	public class ChatTurnResponse
	{
		public string Reply { get; set; } = "";
		public Guid ConversationID { get; set; }
		public string Model { get; set; } = "";
	}

	public class Agent
	{
		public string DefaultModel { get; set; } = "";
	}
}
