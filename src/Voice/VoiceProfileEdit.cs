using System.Text.Json.Serialization;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// One reviewer-proposed profile edit. Op determines which fields apply:
    /// replace / insert_after (with Anchor) and append → Text; add_rule|update_rule|remove_rule on
    /// corePatterns|antiPatterns|styleRules → List plus that list's own fields (ID / name / text).
    /// </summary>
    public class VoiceProfileEdit
    {
        /// <summary>replace | insert_after | append | add_rule | update_rule | remove_rule</summary>
        [JsonPropertyName("op")]
        public string Op { get; set; } = "";

        /// <summary>replace: text in content to replace. insert_after: text on the line the new text goes after.</summary>
        [JsonPropertyName("anchor")]
        public string Anchor { get; set; }

        /// <summary>replace / insert_after / append: the new content.</summary>
        [JsonPropertyName("text")]
        public string Text { get; set; }

        /// <summary>add_rule | update_rule | remove_rule: corePatterns | antiPatterns | styleRules</summary>
        [JsonPropertyName("list")]
        public string List { get; set; }

        /// <summary>update_rule | remove_rule: short memorable identifier from the existing item, e.g. "opening-line"</summary>
        [JsonPropertyName("id")]
        public string ID { get; set; }

        /// <summary>add_rule: short memorable name for the new item, e.g. "Opening line" (corePatterns only)</summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class VoiceProfileEditResult
    {
        public string Error { get; set; }
        public string Content { get; set; } = "";
        /// <summary>
        /// The lists default to "[]" so a result always holds valid JSON arrays.
        /// </summary>
        public string CorePatterns { get; set; } = "[]";
        public string AntiPatterns { get; set; } = "[]";
        public string StyleRules { get; set; } = "[]";
    }
}
