using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.Agents.Client;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.Common.Logging;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// What the voice-profile-editor agent's run comes back as, unpacked and shape-checked: a
/// <see cref="Verdict"/> with its plan of <see cref="Edits"/>, or a plain <see cref="Error"/> when
/// the run failed (the agent couldn't be reached, or answered in an unexpected shape) — the edit
/// panel shows that one-liner directly. A plan that still couldn't be placed after its repair
/// run carries that reason in <see cref="Error"/> alongside its verdict and summary.
/// </summary>
public class VoiceUpdateReview
{
	public VoiceUpdateVerdict Verdict { get; set; }
	public string Summary { get; set; } = "";
	public List<VoiceProfileConflict> Conflicts { get; set; } = new();
	public List<VoiceProfileEdit> Edits { get; set; } = new();

	/// <summary>The profile version the agent actually reviewed.</summary>
	public int ProfileVersion { get; set; }

	/// <summary>The model the run used, for the review transcript.</summary>
	public string Model { get; set; } = "";

	/// <summary>
	/// This can be set alongside a verdict and edits when the repair run still could not be placed.
	/// </summary>
	public string? Error { get; set; }
}

/// <summary>
/// Runs the "voice-profile-editor" agent over a profile + an update and shape-checks its
/// answer. Boundary: a failure is reported as an <see cref="VoiceUpdateReview.Error"/> (logged to
/// the error log, with a plain one-liner the page shows), never thrown at the caller.
///
/// The shape-check reuses <see cref="VoiceProfileEdits.Apply(VoiceProfileRecord, IReadOnlyList{VoiceProfileEdit})"/>
/// rather than a checker of its own: an apply-ready plan is one that RESOLVES. A plan naming an
/// unknown op, a missing rule list, or an anchor that matches nothing (or more than once) is
/// malformed — and if Apply rejects it, that reason is fed back to the agent for ONE repaired
/// retry. There is never a second retry: a plan that fails twice is reported.
/// </summary>
public class VoiceUpdateReviewRunner
{
	private const string AgentCode = "voice-profile-editor";
	private const string UnavailableMessage = "The voice editor couldn't be reached just now. Try again in a moment.";
	private const string BadShapeMessage = "The voice editor's answer wasn't in the expected shape. Try again.";

	private readonly IAgentsAPIClient _agents;
	private readonly IErrorLogger _errorLogger;

	public VoiceUpdateReviewRunner(IAgentsAPIClient agents, IErrorLogger errorLogger)
	{
		_agents = agents;
		_errorLogger = errorLogger;
	}

	/// <summary>
	/// Boundary: ships the profile + update, then vets the plan by applying it (in memory) to the
	/// profile. One repair run is allowed on the apply failure; after that the last review goes back
	/// with its error attached — the verdict and summary still show.
	/// </summary>
	public async Task<VoiceUpdateReview> Review(VoiceProfileRecord profile, string update, CancellationToken ct = default)
	{
		// A blank update is answered without calling the agent.
		if (string.IsNullOrWhiteSpace(update)) return new VoiceUpdateReview { ProfileVersion = profile.Version, Error = "Write the update first." };

		string? previousError = null;
		var review = new VoiceUpdateReview();

		// At most two runs: the first, and one repair that is told why the first failed.
		for (var attempt = 1; attempt <= 2; attempt++)
		{
			review = await AskAgent(profile, update.Trim(), previousError, ct);

			// Run or shape failures, and a rejected update, are final there and then.
			if (review.Error != null || review.Verdict == VoiceUpdateVerdict.Rejected) return review;

			// An empty plan counts as a failure. Apply runs against the unchanged profile, and
			// only its Error is used here.
			previousError = review.Edits.Count == 0 ? "You returned no edits." : VoiceProfileEdits.Apply(profile, review.Edits).Error;
			if (previousError == null) return review;
		}

		// previousError here is the second run's reason. Verdict, summary and edits of that run
		// stay on the review.
		review.Error = "The voice editor couldn't place this update in the profile (" + previousError + "). Try rewording it.";
		return review;
	}

	/// <summary>
	/// One agent run: ships the profile + update (+ the reason a previous attempt failed, for a
	/// repair), boundary-catching a failed run and unpacking the shape-checked answer. Carries the
	/// model the run actually named back onto the review.
	/// </summary>
	private async Task<VoiceUpdateReview> AskAgent(VoiceProfileRecord profile, string update, string? previousAttemptError, CancellationToken ct)
	{
		var payload = new JsonObject
		{
			["ownerName"] = profile.OwnerName,
			["update"] = update,
			["profile"] = VoiceProfilePayload.Build(profile)
		};
		// The key is present only on a repair run.
		if (previousAttemptError != null) payload["previousAttemptError"] = previousAttemptError;

		ChatTurnResponse run;
		try
		{
			run = await _agents.Chat(AgentCode, payload.ToJsonString(), conversationID: null,
				foundation: "ourcrm-voice-update", ct: ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_errorLogger.AddToErrorLog(ex, "VoiceUpdateReviewRunner: review failed for voice profile " + profile.OwnerName, LogMetaData.None);
			return new VoiceUpdateReview { ProfileVersion = profile.Version, Error = UnavailableMessage };
		}

		// Parse never throws. Model is copied even onto a bad-shape review.
		var review = Parse(run.Reply, profile.Version);
		review.Model = run.Model;
		return review;
	}

	/// <summary>The model the voice-profile-editor agent calls today (its default) — for the transcript.</summary>
	public async Task<string?> AgentModel(CancellationToken ct = default)
	{
		// An unknown agent gives null, the same as a failed call.
		try { return (await _agents.GetAgent(AgentCode, ct))?.DefaultModel; }
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			_errorLogger.AddToErrorLog(ex, "VoiceUpdateReviewRunner: couldn't read the voice-profile-editor agent", LogMetaData.None);
			return null;
		}
	}

	/// <summary>
	/// Unpacks the agent's JSON (verdict, summary, conflicts, edits). Boundary: the reply is
	/// unpacked by SHAPE — malformed JSON, a non-object root, an unknown verdict or a wrongly-typed
	/// list all come back as a <see cref="VoiceUpdateReview.Error"/>, never a throw. The ops
	/// themselves are vetted by actually applying them, in <see cref="Review"/>.
	/// </summary>
	public static VoiceUpdateReview Parse(string? reply, int profileVersion)
	{
		using var document = AgentJsonReply.TryParseObject(reply);
		if (document == null) return new VoiceUpdateReview { ProfileVersion = profileVersion, Error = BadShapeMessage };

		var root = document.RootElement;
		var verdictText = root.TryGetProperty("verdict", out var verdictElement) && verdictElement.ValueKind == JsonValueKind.String ? verdictElement.GetString() : null;
		// Matching ignores case. A missing or non-string verdict fails, and Enum.TryParse also
		// accepts a numeric string.
		if (!Enum.TryParse<VoiceUpdateVerdict>(verdictText, true, out var verdict)) return new VoiceUpdateReview { ProfileVersion = profileVersion, Error = BadShapeMessage };

		// A mistyped element anywhere in conflicts or edits rejects the whole reply as a bad
		// shape, unlike the rewriter's per-item skip.
		try
		{
			return new VoiceUpdateReview
			{
				Verdict = verdict,
				ProfileVersion = profileVersion,
				Summary = root.TryGetProperty("summary", out var summaryElement) && summaryElement.ValueKind == JsonValueKind.String ? summaryElement.GetString() ?? "" : "",
				Conflicts = ReadArray<VoiceProfileConflict>(root, "conflicts"),
				Edits = ReadArray<VoiceProfileEdit>(root, "edits")
			};
		}
		catch (JsonException)
		{
			return new VoiceUpdateReview { ProfileVersion = profileVersion, Error = BadShapeMessage };
		}
	}

	private static List<T> ReadArray<T>(JsonElement root, string property)
	{
		if (!root.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array) return new();

		// The property is known to be an array here, so the null fallback applies only if
		// Deserialize itself returns null.
		return JsonSerializer.Deserialize<List<T>>(array) ?? new();
	}
}
