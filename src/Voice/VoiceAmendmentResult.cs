namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>Result of applying a freehand update: new version number, or an error to show next to the editor.</summary>
    public class VoiceAmendmentResult
    {
        public int NewVersion { get; set; }
        /// <summary>
        /// Null on success. When set, NewVersion stays 0.
        /// </summary>
        public string Error { get; set; }
    }
}
