/*
 * Feeds lists of VoiceProfileEdit to VoiceProfileEdits.Apply on one fixed profile, checking that
 * the ops run in order over the markdown and the rule lists and that the first edit that can't be
 * placed is reported by position and op.
 */
using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.Infrastructure.Tests;

public class VoiceProfileEditsTests
{
	/// <summary>
	/// The repeated line gives a test an ambiguous anchor, and the unreadable style rules come back
	/// as an empty array.
	/// </summary>
	private static readonly VoiceProfileRecord Profile = new()
	{
		Content = "# Pat\n## Openings\nStart with the point.\nStart with the point.\n",
		AntiPatterns = """[{"id": "anti_1", "rule": "No emojis."}, {"id": "anti_3", "rule": "No jargon."}]""",
		StyleRules = "not json"
	};

	private static VoiceProfileEditResult Apply(params VoiceProfileEdit[] edits) => VoiceProfileEdits.Apply(Profile, edits);
	private static string? Error(VoiceProfileEdit edit) => Apply(edit).Error;

	[Fact]
	public void Apply_runs_the_ops_in_order()
	{
		// Anchors are trimmed, the inserted line goes after the anchor's line, appended text is
		// trimmed and set off by a blank line, and list names ignore case.
		var result = Apply(
			new() { Op = "replace", Anchor = "# Pat\n", Text = "# Pat Doe\n" },
			new() { Op = "insert_after", Anchor = " ## Openings ", Text = "Say hi first.\n" },
			new() { Op = "append", Text = "  ## Closings  " },
			new() { Op = "add_rule", List = "ANTIPATTERNS", Text = "No filler." },
			new() { Op = "add_rule", List = "antiPatterns", ID = "anti_3", Text = "No hype." },
			new() { Op = "add_rule", List = "corePatterns", Name = "Ask", Text = "Lead with the ask." },
			new() { Op = "update_rule", List = "antiPatterns", ID = " anti_1 ", Text = "No emojis, ever." },
			new() { Op = "remove_rule", List = "antiPatterns", ID = "anti_3" });

		Assert.Null(result.Error);
		Assert.Equal("# Pat Doe\n## Openings\nSay hi first.\nStart with the point.\nStart with the point.\n\n## Closings\n", result.Content);
		// The unnamed rule gets anti_3_2 and the one asking for the taken id anti_3 gets anti_3_3;
		// update_rule trims its id and remove_rule deletes the original anti_3.
		Assert.Equal([("anti_1", "No emojis, ever."), ("anti_3_2", "No filler."), ("anti_3_3", "No hype.")],
			JsonNode.Parse(result.AntiPatterns)!.AsArray().Select(r => (r!["id"]!.ToString(), r["rule"]!.ToString())));
		Assert.Equal("""[{"id":"pattern_1","name":"Ask","description":"Lead with the ask."}]""", JsonNode.Parse(result.CorePatterns)!.ToJsonString());
		Assert.Equal("[]", JsonNode.Parse(result.StyleRules)!.ToJsonString());
	}

	[Fact]
	public void Apply_reports_the_first_change_that_cannot_be_placed()
	{
		// The position is one-based, so the valid append before the failing edit is passed over.
		Assert.Equal("Change 2 (replace): the anchor text isn't in the profile.",
			Apply(new VoiceProfileEdit { Op = "append", Text = "x" }, new VoiceProfileEdit { Op = "replace", Anchor = "## Closings", Text = "y" }).Error);
		Assert.Equal("Change 1 (replace): the anchor text appears 2 times in the profile, so the change can't be placed safely.",
			Error(new() { Op = "replace", Anchor = "Start with the point.", Text = "y" }));
		Assert.Equal("Change 1 (insert_after): no anchor text given.", Error(new() { Op = "insert_after", Text = "y" }));
		Assert.Equal("Change 1 (insert_after): no text to insert.", Error(new() { Op = "insert_after", Anchor = "# Pat", Text = " " }));
		Assert.Equal("Change 1 (append): no text to append.", Error(new() { Op = "append" }));
		Assert.Equal("Change 1 (add_rule): unknown rule list 'examples'.", Error(new() { Op = "add_rule", List = "examples", Text = "x" }));
		Assert.Equal("Change 1 (add_rule): no rule text given.", Error(new() { Op = "add_rule", List = "styleRules" }));
		// Rule ids are matched with exact case.
		Assert.Equal("Change 1 (update_rule): no rule with id 'ANTI_1' in antiPatterns.", Error(new() { Op = "update_rule", List = "antiPatterns", ID = "ANTI_1", Text = "x" }));
		Assert.Equal("Change 1 (remove_rule): no rule with id 'anti_9' in antiPatterns.", Error(new() { Op = "remove_rule", List = "antiPatterns", ID = "anti_9" }));
		// Op names are case-sensitive, and an empty op is shown as empty parentheses.
		Assert.Equal("Change 1 (Append): unknown kind of change.", Error(new() { Op = "Append", Text = "x" }));
		Assert.Equal("Change 1 (): unknown kind of change.", Error(new() { Op = "" }));
	}
}
