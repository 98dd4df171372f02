using System.Text.Json;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// What survives between visits for one profile: the text in the Check/Rewrite box, the latest
/// rewrite on it — and the coach's dialogue. The rewrite's Original/AIRewrite pair rides along so
/// the diff panel comes back too, and the rule cards applied so they still show as chips. Saved
/// as JSON, with a Lifetime so an abandoned session doesn't resume much later.
/// </summary>
public class VoiceRewriteSession
{
	/// <summary>How long a session stays worth resuming.</summary>
	public static readonly TimeSpan Lifetime = TimeSpan.FromHours(6);

	/// <summary>
	/// ToJson and FromJson share these options, so property names round-trip as written.
	/// </summary>
	private static readonly JsonSerializerOptions SerializerOptions = new()
	{
		WriteIndented = false
	};

	/// <summary>Which voice this belongs to. A session for another profile is never offered back.</summary>
	public int ProfileID { get; set; }

	/// <summary>The text in the box when it was saved — kept even with no rewrite, so a reload finds it again.</summary>
	public string Text { get; set; } = "";

	/// <summary>The rewrite's diff inputs (the text before, and the AI's output), for the resumed diff panel.</summary>
	public string Original { get; set; } = "";
	public string AIRewrite { get; set; } = "";

	/// <summary>The saved rewrite's edit — set only when there is a rewrite to resume.</summary>
	public string Edit { get; set; }
	public List<VoicePatternUse> Applied { get; set; } = new();

	/// <summary>The coach's dialogue.</summary>
	public VoiceCoachSession Coach { get; set; }

	public DateTime SavedAtUTC { get; set; }

	/// <summary>
	/// Whether a rewrite exists is decided by Edit, not by AIRewrite.
	/// </summary>
	public bool HasRewrite => Edit != null;

	/// <summary>No text and no rewrite — nothing worth restoring.</summary>
	public bool IsEmpty => Text.Trim().Length == 0 && Edit == null;

	/// <summary>For the staleness banner.</summary>
	public DateTime ExpiresAtUTC => SavedAtUTC + Lifetime;

	/// <summary>
	/// The comparison is inclusive: a session saved exactly six hours earlier is already expired.
	/// nowUTC must be UTC like SavedAtUTC.
	/// </summary>
	public bool IsExpired(DateTime nowUTC) => nowUTC - SavedAtUTC >= Lifetime;

	public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

	/// <summary>
	/// Boundary: a session missing, unreadable, for another profile, empty or expired comes back
	/// null — the page then just starts clean.
	/// </summary>
	public static VoiceRewriteSession FromJson(string? json, int profileID, DateTime nowUTC)
	{
		if (string.IsNullOrWhiteSpace(json)) return null;

		try
		{
			var session = JsonSerializer.Deserialize<VoiceRewriteSession>(json, SerializerOptions);
			// Each failed check yields null rather than a partial session.
			return session != null && session.ProfileID == profileID && !session.IsEmpty && !session.IsExpired(nowUTC) ? session : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
