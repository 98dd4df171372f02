using System.Text.Json.Serialization;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// One reviewer-proposed profile edit. Op determines which fields apply:
    /// replace_content / append_content → Text; add|update|remove on
    /// corePatterns|antiPatterns|styleRules → List plus that list's own fields (ID / name / text).
    /// </summary>
    public class VoiceProfileEdit
    {
        /// <summary>replace_content | append_content | add | update | remove</summary>
        [JsonPropertyName("op")]
        public string Op { get; set; } = "";

        /// <summary>replace_content: text in content to replace. append_content: text or markdown section to add at the end.</summary>
        [JsonPropertyName("anchor")]
        public string Anchor { get; set; }

        /// <summary>replace_content / append_content: the new content.</summary>
        [JsonPropertyName("text")]
        public string Text { get; set; }

        /// <summary>add | update | remove: corePatterns | antiPatterns | styleRules</summary>
        [JsonPropertyName("list")]
        public string List { get; set; }

        /// <summary>update | remove: short memorable identifier from the existing item, e.g. "opening-line"</summary>
        [JsonPropertyName("id")]
        public string ID { get; set; }

        /// <summary>add: short memorable name for the new item, e.g. "Opening line" (corePatterns only)</summary>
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
