/*
 * Checks that VoiceRewriteSession survives ToJson and FromJson. FromJson takes the expected
 * profile ID and the current UTC time, and returns null for another profile, an expired session,
 * blank text, malformed JSON or null input.
 */
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceRewriteSessionTests
{
	[Fact]
	public void A_session_round_trips_and_another_profiles_empty_or_expired_one_is_null()
	{
		var saved = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
		var session = new VoiceRewriteSession
		{
			ProfileID = 7, Text = "hi", Original = "hi", AIRewrite = "Hello.", Edit = "Hello!", SavedAtUTC = saved,
			Applied = [new() { List = "styleRules", ID = "style_1" }],
			Coach = new VoiceCoachSession { ConversationID = Guid.NewGuid(), Turns = [new() { FromUser = true, Text = "Why?" }] }
		};
		var json = session.ToJson();

		var resumed = VoiceRewriteSession.FromJson(json, 7, saved.AddHours(5))!;
		// Serializing again gives identical JSON, so the applied cards and the coach turns survive
		// the round trip.
		Assert.Equal(json, resumed.ToJson());
		Assert.True(resumed.HasRewrite);

		Assert.Null(VoiceRewriteSession.FromJson(json, 8, saved));
		// Exactly one Lifetime after saving already counts as expired, while five hours in,
		// checked above, does not.
		Assert.Null(VoiceRewriteSession.FromJson(json, 7, saved + VoiceRewriteSession.Lifetime));
		// A session whose Text is only whitespace is treated as nothing to resume.
		Assert.Null(VoiceRewriteSession.FromJson(new VoiceRewriteSession { ProfileID = 7, Text = " ", SavedAtUTC = saved }.ToJson(), 7, saved));
		Assert.Null(VoiceRewriteSession.FromJson("{broken", 7, saved));
		Assert.Null(VoiceRewriteSession.FromJson(null, 7, saved));
	}
}
