using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.Agents.Client;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.Common.Logging;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// What the rewriter agent's run comes back as, unpacked and shape-checked: the profile applied to
/// the text — or a plain <see cref="Error"/> when the run failed (the agent couldn't be reached, or
/// answered in an unexpected shape), which the page shows directly.
/// </summary>
public class VoiceRewriteReply
{
	/// <summary>The text with the profile applied (markdown allowed).</summary>
	public string Rewrite { get; set; } = "";

	/// <summary>The rule cards the agent leaned on, each naming its list — empty when none applied.</summary>
	public List<VoicePatternUse> Applied { get; set; } = new();

	/// <summary>
	/// When this is set, Rewrite stays empty and Applied stays empty.
	/// </summary>
	public string? Error { get; set; }
}

/// <summary>
/// Runs the "voice-rewriter" agent over a profile + text and shape-checks its answer.
/// Boundary: a failure is reported as an <see cref="VoiceRewriteReply.Error"/> (logged to the
/// error log, with a plain one-liner the page shows), never thrown at the caller.
/// </summary>
public class VoiceRewriteRunner
{
	private const string AgentCode = "voice-rewriter";
	private const string BadShapeMessage = "The rewriter's answer wasn't in the expected shape. Try again.";

	private readonly IAgentsAPIClient _agents;
	private readonly IErrorLogger _errorLogger;

	public VoiceRewriteRunner(IAgentsAPIClient agents, IErrorLogger errorLogger)
	{
		_agents = agents;
		_errorLogger = errorLogger;
	}

	/// <summary>
	/// Boundary: ships the profile + text as the agent's input and shape-checks the reply.
	/// The profile object is built by the shape the voice agents share
	/// (<see cref="VoiceProfilePayload"/>).
	/// </summary>
	public async Task<VoiceRewriteReply> Rewrite(VoiceProfileRecord profile, string text, CancellationToken ct = default)
	{
		// Blank text is answered without calling the agent.
		if (string.IsNullOrWhiteSpace(text)) return new VoiceRewriteReply { Error = "Paste some text to rewrite first." };

		var payload = new JsonObject
		{
			["voiceName"] = profile.OwnerName,
			["text"] = text,
			["profile"] = VoiceProfilePayload.Build(profile)
		};

		// Cancellation through ct propagates to the caller. Any other exception, including a
		// cancellation not raised by ct, is logged and turned into Error.
		try
		{
			var run = await _agents.Chat(AgentCode, payload.ToJsonString(), conversationID: null,
				foundation: "ourcrm-voice-rewrite", ct: ct);
			// Parse never throws, so only the agent call can reach the catch.
			return Parse(run.Reply);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_errorLogger.AddToErrorLog(ex, "VoiceRewriteRunner: rewrite failed for voice profile " + profile.OwnerName, LogMetaData.None);
			return new VoiceRewriteReply { Error = "The rewriter couldn't be reached just now. Try again in a moment." };
		}
	}

	/// <summary>
	/// Unpacks the agent's JSON into the rewrite + the rule cards it applied. Boundary: any other
	/// shape — not an object, no non-empty <c>rewrite</c> string — comes back as a
	/// <see cref="VoiceRewriteReply.Error"/>, never a throw.
	/// </summary>
	public static VoiceRewriteReply Parse(string? reply)
	{
		// A null document from TryParseObject is treated as a bad shape.
		using var document = AgentJsonReply.TryParseObject(reply);
		if (document == null
			|| !document.RootElement.TryGetProperty("rewrite", out var rewriteElement)
			|| rewriteElement.ValueKind != JsonValueKind.String)
		{
			return new VoiceRewriteReply { Error = BadShapeMessage };
		}

		// The rewrite is trimmed, so a whitespace-only rewrite also counts as a bad shape.
		var rewrite = rewriteElement.GetString()?.Trim() ?? "";
		if (rewrite.Length == 0) return new VoiceRewriteReply { Error = BadShapeMessage };

		return new VoiceRewriteReply { Rewrite = rewrite, Applied = ReadApplied(document.RootElement) };
	}

	/// <summary>Each element must be an object with a non-empty list and id — anything else is dropped, not fatal.</summary>
	private static List<VoicePatternUse> ReadApplied(JsonElement root)
	{
		// A missing or non-array "applied" gives an empty list, and the rewrite is still returned.
		if (!root.TryGetProperty("applied", out var appliedElement) || appliedElement.ValueKind != JsonValueKind.Array) return new();

		var applied = new List<VoicePatternUse>();
		foreach (var item in appliedElement.EnumerateArray())
		{
			try
			{
				var use = JsonSerializer.Deserialize<VoicePatternUse>(item);
				// A JSON null element deserializes to null and is dropped, as is a null list or id.
				if (use != null && use.List?.Length > 0 && use.ID?.Length > 0) applied.Add(use);
			}
			catch (JsonException)
			{
				// Unknown shape — skip just the piece, keep the rewrite.
			}
		}
		return applied;
	}
}
