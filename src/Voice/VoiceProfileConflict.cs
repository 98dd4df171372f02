using System.Text.Json.Serialization;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>One existing rule that clashes with a submitted update, and why.</summary>
    public class VoiceProfileConflict
    {
        /// <summary>
        /// These JSON names are a wire contract. Renaming them stops conflicts from being read.
        /// </summary>
        [JsonPropertyName("existingText")]
        public string ExistingText { get; set; } = "";

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }
}
