/*
 * Tests VoicePatternCatalog.Resolve on the sample profile: list names and headings are matched
 * loosely, long rule text is cut down to a label, element IDs are slugged from list and id, and
 * anything not in the profile resolves to null.
 */
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoicePatternCatalogTests
{
	[Fact]
	public void Resolve_gives_label_full_text_and_anchor_or_null_when_not_in_the_profile()
	{
		var profile = VoiceTestData.Profile();
		profile.StyleRules = """[{"id": "No Emojis!", "rule": "Never use emojis, not even a single smiley in a friendly note to a client."}]""";

		// The list name's case is ignored and the heading is trimmed; the label and full text are
		// the heading without its hashes.
		var section = VoicePatternCatalog.Resolve(profile, "Section", " ## Openings ")!;
		Assert.Equal(("section", "## Openings", "Openings", "Openings", "voice-section-openings", true),
			(section.List, section.ID, section.Label, section.FullText, section.ElementID, section.IsSection));

		var core = VoicePatternCatalog.Resolve(profile, "corepatterns", "opening")!;
		Assert.Equal(("corePatterns", "Opening line", "Opening line: Lead with the ask.", "voice-rule-corePatterns-opening"), (core.List, core.Label, core.FullText, core.ElementID));
		var anti = VoicePatternCatalog.Resolve(profile, "antiPatterns", "anti_1")!;
		Assert.Equal(("No emojis.", "No emojis.", "voice-rule-antiPatterns-anti-1"), (anti.Label, anti.FullText, anti.ElementID));

		// A rule with no name takes its label from the start of its text, cut with an ellipsis,
		// and its id becomes a lowercase hyphenated slug.
		var style = VoicePatternCatalog.Resolve(profile, "styleRules", "No Emojis!")!;
		Assert.Equal(("Never use emojis, not even a single smiley in a…", "voice-rule-styleRules-no-emojis"), (style.Label, style.ElementID));
		Assert.True(VoicePatternCatalog.IsRuleElementID(style.ElementID));
		Assert.False(VoicePatternCatalog.IsSectionElementID(style.ElementID));
		Assert.Equal("voice-section-openings-2", VoicePatternCatalog.SectionElementID("## Openings", 2));

		Assert.Null(VoicePatternCatalog.Resolve(profile, "section", "## Greetings"));
		Assert.Null(VoicePatternCatalog.Resolve(profile, "antiPatterns", "opening"));
		Assert.Null(VoicePatternCatalog.Resolve(profile, "examples", "anti_1"));
		Assert.Null(VoicePatternCatalog.Resolve(profile, "section", " "));
	}
}
