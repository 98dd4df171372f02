using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice
{
    /// <summary>
    /// The rewrite the user is discussing, plus the voice it was written against.
    /// </summary>
    public class VoiceCoachContext
    {
        /// <summary>
        /// Non-null defaults let BuildSystemContext serialize a context that the caller only partly
        /// filled.
        /// </summary>
        public VoiceProfileRecord Profile { get; set; } = new();
        public string Original { get; set; } = "";
        public string AIRewrite { get; set; } = "";
        public string UserEdit { get; set; } = "";

        /// <summary>Patterns the rewrite applied, from the run that produced it. What feedback on a voice can be about: the voice's codes, not a guess at which rule the user meant.</summary>
        public List<VoicePatternUse> Applied { get; set; } = new();
    }
}
