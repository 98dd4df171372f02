/*
 * Builds the markdown voice print from the sample profile and checks its file name, fixed headings
 * and sections, then shows that empty or unreadable lists drop their sections and that malformed
 * rule items are skipped.
 */
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoicePrintDocumentTests
{
	[Fact]
	public void Build_writes_the_markdown_document_and_FileName_its_name()
	{
		var profile = VoiceTestData.Profile();
		// In the owner name, the apostrophe and the comma-and-space both become single hyphens,
		// and the name ends with the version.
		Assert.Equal("O-Brien-Pat-voice-print-v3.md", VoicePrintDocument.FileName(profile));

		var document = VoicePrintDocument.Build(profile);
		Assert.StartsWith("# O'Brien, Pat's Voice Print\n\nVersion 3, updated 2026-12-01 UTC.\n\n---\n\n## Your task\n\nRewrite the text I give you so it reads as if O'Brien, Pat wrote it.", document);
		Assert.Contains("## Voice Document\n\n# Pat\n\n## Openings\nStart with the point.\n\n## Closings\nEnd with a question.\n\n---", document);
		Assert.Contains("## Core Patterns (DO this)\n\n- **Opening line:** Lead with the ask.\n", document);
		Assert.Contains("## Anti-Patterns (NEVER)\n\n- No emojis.\n", document);
		Assert.Contains("## Style Rules\n\n- Short sentences.\n", document);
		Assert.Contains("## Examples\n\n### Example 1\n\n**before:** Hope you are well.\n\n**after:** Quick ask:\n\n### Example 2\n\nThanks, Pat\n", document);
		Assert.EndsWith("\n---\n\n" + VoicePrintDocument.TextToRewriteHeading + "\n\n", document);

		// An empty array and non-JSON text each remove their section entirely, leaving no bare
		// heading.
		profile.CorePatterns = "[]";
		profile.Examples = "not json";
		document = VoicePrintDocument.Build(profile);
		Assert.DoesNotContain("## Core Patterns", document);
		Assert.DoesNotContain("## Examples", document);

		// A bare value item or a non-string field is no rule text or name.
		profile.CorePatterns = """[{"name": 5, "description": "Lead with the ask."}]""";
		profile.StyleRules = """["Be brief.", {"rule": 7}, {"rule": "Short sentences."}]""";
		document = VoicePrintDocument.Build(profile);
		Assert.Contains("## Core Patterns (DO this)\n\n- Lead with the ask.\n", document);
		Assert.Contains("## Style Rules\n\n- Short sentences.\n", document);
	}
}
