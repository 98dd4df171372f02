// Stand-in for the agents service (an AI agent server, which can't be had here): a plain
// in-process IAgentsAPIClient that answers the three voice agents from their input.
using System.Text.Json.Nodes;
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Client;

public class StandInAgentsClient : IAgentsAPIClient
{
	private static readonly string[] RuleLists = ["corePatterns", "antiPatterns", "styleRules"];

	/// <summary>The agents it knows, each with its default model from the picker lineup.</summary>
	private static readonly Dictionary<string, string> DefaultModels = new()
	{
		["voice-rewriter"] = ClaudeModels.PickerLineup[1].Item1,
		["voice-profile-editor"] = ClaudeModels.PickerLineup[0].Item1,
		["voice-coach"] = ClaudeModels.PickerLineup[1].Item1
	};

	public Task<ChatTurnResponse> Chat(string agentCode, string message, Guid? conversationID = null, string? surfaceType = null,
		string? source = null, string? systemContext = null, string? foundation = null, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		var reply = agentCode switch
		{
			"voice-rewriter" => Rewrite(JsonNode.Parse(message)!),
			"voice-profile-editor" => Review(JsonNode.Parse(message)!),
			"voice-coach" => Coach(message, systemContext),
			_ => throw new InvalidOperationException($"There is no agent '{agentCode}'.")
		};
		return Task.FromResult(new ChatTurnResponse { Reply = reply, ConversationID = conversationID ?? Guid.NewGuid(), Model = DefaultModels[agentCode] });
	}

	public Task<Agent?> GetAgent(string agentCode, CancellationToken ct = default)
		=> Task.FromResult(DefaultModels.TryGetValue(agentCode, out var model) ? new Agent { DefaultModel = model } : null);

	/// <summary>The text as it came, with every rule of the profile's three lists as applied.</summary>
	private static string Rewrite(JsonNode payload)
	{
		var applied = new JsonArray();
		foreach (var list in RuleLists)
			foreach (var rule in payload["profile"]?[list]?.AsArray() ?? new JsonArray())
				applied.Add(new JsonObject { ["list"] = list, ["id"] = rule?["id"]?.DeepClone(), ["note"] = (rule?["description"] ?? rule?["rule"])?.ToString() ?? "" });
		return new JsonObject { ["rewrite"] = payload["text"]?.DeepClone(), ["applied"] = applied }.ToJsonString();
	}

	/// <summary>Approves the update and plans it as one paragraph appended to the content.</summary>
	private static string Review(JsonNode payload)
	{
		var update = payload["update"]?.ToString() ?? "";
		return new JsonObject
		{
			["verdict"] = "Approved",
			["summary"] = update,
			["conflicts"] = new JsonArray(),
			["edits"] = new JsonArray(new JsonObject { ["op"] = "append", ["text"] = update })
		}.ToJsonString();
	}

	/// <summary>Echoes the message, finds each applied pattern working and proposes the message as an update.</summary>
	private static string Coach(string message, string? systemContext)
	{
		var start = systemContext?.IndexOf('{') ?? -1;
		var context = start < 0 ? null : JsonNode.Parse(systemContext![start..]);
		var feedback = new JsonArray();
		foreach (var use in context?["applied"]?.AsArray() ?? new JsonArray())
			feedback.Add(new JsonObject { ["list"] = use?["list"]?.DeepClone(), ["id"] = use?["id"]?.DeepClone(), ["verdict"] = "working" });
		var section = new JsonObject { ["patternFeedback"] = feedback, ["proposedUpdates"] = new JsonArray(message) };
		return message + "\n\n```voice-feedback\n" + section.ToJsonString() + "\n```";
	}
}
