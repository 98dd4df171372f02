using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// Applies a voice-profile-editor agent run's <c>edits</c> to a profile's content + rule cards,
/// all in memory: <c>Apply</c> hands back the new profile fields for the caller to persist.
/// </summary>
public static class VoiceProfileEdits
{
	private static readonly JsonSerializerOptions _indented = new()
	{
		WriteIndented = true
	};

	/// <summary>
	/// Applies ops in order to the profile: content ops edit the markdown block, the rule ops edit
	/// the <c>corePatterns</c> / <c>antiPatterns</c> / <c>styleRules</c> JSON arrays. Boundary:
	/// returns an <see cref="VoiceProfileEditResult.Error"/> instead of throwing when an anchor
	/// matches nothing or more than once, or a rule id is unknown.
	/// </summary>
	public static VoiceProfileEditResult Apply(VoiceProfileRecord profile, IReadOnlyList<VoiceProfileEdit> edits)
	{
		// A null Content is edited as empty text, so anchor ops on it report the anchor as
		// missing, while append still works.
		var content = profile.Content ?? "";

		// The three rule lists, parsed into mutable nodes, keyed the way the agent names them.
		var lists = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase)
		{
			["corePatterns"] = ParseList(profile.CorePatterns),
			["antiPatterns"] = ParseList(profile.AntiPatterns),
			["styleRules"] = ParseList(profile.StyleRules)
		};

		// Ops run in order, and each one sees the result of the ones before it. The first failure
		// returns only its error, so a plan is applied whole or not at all. The record itself is
		// never modified.
		for (var i = 0; i < edits.Count; i++)
		{
			var edit = edits[i];
			// The label is 1-based, e.g. "Change 2 (replace)" for the second edit.
			var label = $"Change {i + 1} ({edit.Op})";

			// Op names are matched case-sensitively. A null or differently cased op falls to the
			// unknown case.
			var error = edit.Op switch
			{
				"replace"     => Replace(ref content, edit, label),
				"insert_after" => InsertAfter(ref content, edit, label),
				"append"      => Append(ref content, edit, label),
				"add_rule"    => AddRule(lists, edit, label),
				"update_rule" => UpdateRule(lists, edit, label),
				"remove_rule" => RemoveRule(lists, edit, label),
				_             => label + ": unknown kind of change."
			};

			if (error != null) return new VoiceProfileEditResult { Error = error };
		}

		// Every list is re-serialized indented, even if it was not touched. A stored blob that
		// failed to parse comes back as an empty array.
		return new VoiceProfileEditResult
		{
			Content = content,
			CorePatterns = lists["corePatterns"].ToJsonString(_indented),
			AntiPatterns = lists["antiPatterns"].ToJsonString(_indented),
			StyleRules = lists["styleRules"].ToJsonString(_indented)
		};
	}

	/// <summary>
	/// The stored list as an EDITABLE node, always a fresh instance that is safe to mutate — an
	/// empty, missing or unparseable blob yields a new empty array.
	/// </summary>
	public static JsonArray ParseList(string? json)
	{
		if (string.IsNullOrWhiteSpace(json)) return new JsonArray();
		// Valid JSON that is not an array, such as an object, also yields a new empty array.
		try { return JsonNode.Parse(json) as JsonArray ?? new JsonArray(); }
		catch (JsonException) { return new JsonArray(); }
	}

	// ----- content ops -----

	private static string? Replace(ref string content, VoiceProfileEdit edit, string label)
	{
		var (index, match, problem) = FindAnchor(content, edit.Anchor, label);
		if (problem != null) return problem;

		// Text is not checked here, so an empty or null Text deletes the matched anchor.
		content = content[..index] + edit.Text + content[(index + match.Length)..];
		return null;
	}

	private static string? InsertAfter(ref string content, VoiceProfileEdit edit, string label)
	{
		if (string.IsNullOrWhiteSpace(edit.Text)) return label + ": no text to insert.";

		var (index, match, problem) = FindAnchor(content, edit.Anchor, label);
		if (problem != null) return problem;

		// Insert at the end of the anchor's line so the new text lands as its own line.
		var matchEnd = index + match.Length;
		// If the matched anchor ends in a newline, that newline ends the line. Otherwise the next
		// newline after the match does. Example: in "a\nb\n" with anchor "a", the text X gives
		// "a\nX\nb\n".
		var lineEnd = match.EndsWith('\n') ? matchEnd - 1 : content.IndexOf('\n', matchEnd);
		if (lineEnd < 0) lineEnd = content.Length;

		// Trailing line breaks are trimmed because the existing newline at lineEnd already follows
		// the inserted text.
		content = content[..lineEnd] + "\n" + edit.Text.TrimEnd('\n', '\r') + content[lineEnd..];
		return null;
	}

	private static string? Append(ref string content, VoiceProfileEdit edit, string label)
	{
		if (string.IsNullOrWhiteSpace(edit.Text)) return label + ": no text to append.";

		// Appended text always sits after exactly one blank line and ends with a single newline,
		// whatever whitespace was there before.
		content = content.TrimEnd() + "\n\n" + edit.Text.Trim() + "\n";
		return null;
	}

	/// <summary>
	/// The exact-text anchor, verbatim first and trimmed second: one occurrence anchors, zero is
	/// "not in the profile", several means the change can't be placed safely.
	/// </summary>
	private static (int Index, string Match, string? Problem) FindAnchor(string content, string? anchor, string label)
	{
		if (string.IsNullOrEmpty(anchor)) return (-1, "", label + ": no anchor text given.");

		// Distinct stops the trimmed form from being tried again when the anchor has no outer
		// whitespace. A verbatim anchor that matches several times fails at once, without trying
		// the trimmed form.
		foreach (var candidate in new[] { anchor, anchor.Trim() }.Distinct())
		{
			// A whitespace-only anchor trims to nothing and is skipped.
			if (candidate.Length == 0) continue;

			var hits = CountOccurrences(content, candidate);
			// The form that actually matched is returned, so Replace cuts out exactly that many
			// characters.
			if (hits == 1) return (content.IndexOf(candidate, StringComparison.Ordinal), candidate, null);
			if (hits > 1) return (-1, "", $"{label}: the anchor text appears {hits} times in the profile, so the change can't be placed safely.");
		}

		return (-1, "", label + ": the anchor text isn't in the profile.");
	}

	private static int CountOccurrences(string content, string value)
	{
		var count = 0;
		// Restarting at index + 1 counts overlapping hits: "aa" occurs twice in "aaa".
		for (var index = content.IndexOf(value, StringComparison.Ordinal);
		     index >= 0;
		     index = content.IndexOf(value, index + 1, StringComparison.Ordinal))
		{
			count++;
		}
		return count;
	}

	// ----- rule ops -----

	private static string? AddRule(Dictionary<string, JsonArray> lists, VoiceProfileEdit edit, string label)
	{
		if (!TryGetList(lists, edit.List, out var list, out var listName)) return label + ": unknown rule list '" + edit.List + "'.";
		if (string.IsNullOrWhiteSpace(edit.Text)) return label + ": no rule text given.";

		// With no ID given, the next number is used: a list of 3 antiPatterns gets "anti_4".
		var baseID = string.IsNullOrWhiteSpace(edit.ID) ? DefaultRuleID(listName, list.Count + 1) : edit.ID.Trim();
		var id = baseID;
		// A taken ID gets a numeric suffix, e.g. "anti_4", then "anti_4_2", then "anti_4_3", so
		// IDs stay unique within the list.
		for (var suffix = 2; FindRule(list, id) != null; suffix++) id = $"{baseID}_{suffix}";

		var rule = IsCorePatterns(listName)
			? new JsonObject { ["id"] = id, ["name"] = edit.Name ?? "", ["description"] = edit.Text }
			: new JsonObject { ["id"] = id, ["rule"] = edit.Text };

		list.Add(rule);
		return null;
	}

	private static string? UpdateRule(Dictionary<string, JsonArray> lists, VoiceProfileEdit edit, string label)
	{
		if (!TryGetList(lists, edit.List, out var list, out var listName)) return label + ": unknown rule list '" + edit.List + "'.";

		var existing = FindRule(list, edit.ID) as JsonObject;
		if (existing == null) return $"{label}: no rule with id '{edit.ID}' in {listName}.";
		if (string.IsNullOrWhiteSpace(edit.Text)) return label + ": no rule text given.";

		if (IsCorePatterns(listName))
		{
			existing["description"] = edit.Text;
			// A blank Name keeps the existing name. Only the description is required.
			if (!string.IsNullOrWhiteSpace(edit.Name)) existing["name"] = edit.Name;
		}
		else
		{
			existing["rule"] = edit.Text;
		}
		return null;
	}

	private static string? RemoveRule(Dictionary<string, JsonArray> lists, VoiceProfileEdit edit, string label)
	{
		if (!TryGetList(lists, edit.List, out var list, out var listName)) return label + ": unknown rule list '" + edit.List + "'.";

		var existing = FindRule(list, edit.ID);
		if (existing is not JsonObject rule) return $"{label}: no rule with id '{edit.ID}' in {listName}.";

		list.Remove(rule);
		return null;
	}

	/// <summary>Case-insensitive list lookup that hands back the canonical key too — the caller
	/// branches on the rule shape, which is fixed by the canonical name.</summary>
	private static bool TryGetList(Dictionary<string, JsonArray> lists, string name, out JsonArray list, out string canonicalName)
	{
		// The list name is matched ignoring case, and the stored key spelling is handed back. A
		// null name matches no key.
		canonicalName = lists.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? "";
		// The out parameter must be assigned, so a miss gets a throwaway array.
		list = canonicalName.Length > 0 ? lists[canonicalName] : new JsonArray();
		return canonicalName.Length > 0;
	}

	private static JsonNode? FindRule(JsonArray list, string? ruleID)
	{
		if (string.IsNullOrWhiteSpace(ruleID)) return null;

		// The ID is trimmed and compared ordinally, case-sensitively. Only string IDs match, and
		// the first match wins.
		return list.FirstOrDefault(n => n is JsonObject obj
			&& obj["id"] is { } id && id.GetValueKind() == JsonValueKind.String
			&& id.GetValue<string>() == ruleID.Trim());
	}

	/// <summary>corePatterns rules carry a name + description; the other two lists carry a bare rule.</summary>
	private static bool IsCorePatterns(string listName) => listName == "corePatterns";

	/// <summary>
	/// Any list other than corePatterns and antiPatterns gets the style_ prefix.
	/// </summary>
	private static string DefaultRuleID(string listName, int number) => listName switch
	{
		"corePatterns" => $"pattern_{number}",
		"antiPatterns" => $"anti_{number}",
		_ => $"style_{number}"
	};
}
