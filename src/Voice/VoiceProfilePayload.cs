using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// The "profile" object the voice agents share: the content block plus the three rule
/// lists, with each rule list parsed from its JSON text so the agents see structured <c>{id, ...}</c>
/// entries rather than escaped strings.
/// </summary>
public static class VoiceProfilePayload
{
	/// <summary>
	/// Lists are parsed the same way Apply parses them, so the IDs the agents see are the IDs Apply
	/// resolves. Each call builds fresh nodes.
	/// </summary>
	public static JsonObject Build(VoiceProfileRecord profile) => new()
	{
		["content"] = profile.Content ?? "",
		["corePatterns"] = VoiceProfileEdits.ParseList(profile.CorePatterns),
		["antiPatterns"] = VoiceProfileEdits.ParseList(profile.AntiPatterns),
		["styleRules"] = VoiceProfileEdits.ParseList(profile.StyleRules)
	};
}
