using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// Turns a (list, id) citation into displayable, jumpable form against a voice profile version:
    /// a label for the chip, the rule's full words, and the scroll anchor for the Voice document.
    /// Section IDs are the heading's own text, so a jump lands on the rule as it is today.
    /// </summary>
    public static class VoicePatternCatalog
    {
        public const string SectionList = "section";
        public const string RuleElementPrefix = "voice-rule-";
        public const string SectionElementPrefix = "voice-section-";

        private const int LabelLength = 48;

        /// <summary>Resolves a citation against a profile version; null when the pattern is not there (deleted, or a model that cited something same-named in another list).</summary>
        public static VoicePatternRef Resolve(VoiceProfileRecord profile, string list, string ID)
        {
            if (string.IsNullOrWhiteSpace(list) || string.IsNullOrWhiteSpace(ID)) return null;
            var trimmedID = ID.Trim();

            // The list name matches in any case, but IDs compare exactly after trimming.
            if (string.Equals(list, SectionList, StringComparison.OrdinalIgnoreCase))
            {
                // A section ID is the whole trimmed heading line, hashes included, e.g.
                // "## Openings".
                var heading = HeadingLines(profile.Content).FirstOrDefault(h => h == trimmedID);
                if (heading is null) return null;
                var title = heading.TrimStart('#').Trim();
                return new VoicePatternRef
                {
                    List = SectionList,
                    ID = heading,
                    Label = Shorten(title),
                    FullText = title,
                    ElementID = SectionElementID(heading, 1)
                };
            }

            // Lowercased list names map to the profile's camelCase property. An unknown list
            // resolves to null.
            var (listProperty, json) = list.ToLowerInvariant() switch
            {
                "corepatterns" => ("corePatterns", profile.CorePatterns),
                "antipatterns" => ("antiPatterns", profile.AntiPatterns),
                "stylerules" => ("styleRules", profile.StyleRules),
                _ => ("", null)
            };
            if (json is null) return null;
            var item = VoiceProfileEdits.ParseList(json).OfType<JsonObject>()
                .FirstOrDefault(o => ReadString(o, "id") == trimmedID);
            if (item is null) return null;

            var text = listProperty == "corePatterns" ? ReadString(item, "description") : ReadString(item, "rule");
            var name = listProperty == "corePatterns" ? ReadString(item, "name") : "";
            return new VoicePatternRef
            {
                List = listProperty,
                ID = trimmedID,
                Label = Shorten(name.Length > 0 ? name : (text.Length > 0 ? text : trimmedID)),
                FullText = name.Length > 0 ? name + ": " + text : text,
                ElementID = RuleElementID(listProperty, trimmedID)
            };
        }

        /// <summary>
        /// The list is used as given and only the ID is slugged: ("styleRules", "No Emojis") →
        /// "voice-rule-styleRules-no-emojis".
        /// </summary>
        public static string RuleElementID(string list, string ruleID) => RuleElementPrefix + list + "-" + Slug(ruleID);

        /// <summary>occurrence: 1 for the first heading with this name; later duplicates get a -{occurrence} suffix.</summary>
        public static string SectionElementID(string headingLine, int occurrence) =>
            SectionElementPrefix + Slug(headingLine.TrimStart('#')) + (occurrence > 1 ? $"-{occurrence}" : "");

        public static bool IsRuleElementID(string elementID)
            => elementID?.StartsWith(RuleElementPrefix, StringComparison.Ordinal) == true;
        public static bool IsSectionElementID(string elementID)
            => elementID?.StartsWith(SectionElementPrefix, StringComparison.Ordinal) == true;

        /// <summary>A heading names a section only with a space after the hashes: "#Heading" is not one.</summary>
        public static bool IsHeadingLine(string line) => line.StartsWith('#') && line.TrimStart('#').StartsWith(' ');

        private static IEnumerable<string> HeadingLines(string content)
            => (content ?? "").Split('\n').Select(l => l.TrimEnd('\r').Trim()).Where(IsHeadingLine);

        internal static string ReadString(JsonObject item, string property)
            => item[property] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "";

        /// <summary>
        /// The result is at most 48 characters: a 60-character text keeps its first 47, with
        /// trailing spaces trimmed, then "…".
        /// </summary>
        private static string Shorten(string text) => text.Length <= LabelLength ? text : text[..(LabelLength - 1)].TrimEnd() + "…";

        /// <summary>
        /// Only ASCII letters and digits survive, lowercased. Every other run collapses to one
        /// dash, and the slug is capped at 60 characters. "Opening lines!" → "opening-lines". Text
        /// with no ASCII letters or digits gives an empty slug.
        /// </summary>
        private static string Slug(string text)
        {
            var sb = new StringBuilder();
            foreach (var ch in text.Trim().ToLowerInvariant())
            {
                if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-'); // one dash per run, none leading
            }
            var slug = sb.ToString().Trim('-');
            return slug.Length <= 60 ? slug : slug[..60].TrimEnd('-');
        }
    }

    public class VoicePatternUse
    {
        [System.Text.Json.Serialization.JsonPropertyName("list")]
        public string List { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string ID { get; set; } = "";

        /// <summary>Note on how the pattern was applied.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("note")]
        public string Note { get; set; } = "";
    }
}
