/*
 * Plain row classes that Dapper fills from, and writes to, the VoiceProfile, VoiceCorrection and
 * VoiceRefinement tables. The property names match the column names, which is how SELECT * maps
 * onto them.
 */
using Dapper;
using MySqlConnector;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class VoiceProfileRecord
{
    public int Id { get; set; }
    public string OwnerName { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// The four list properties hold JSON text. Each defaults to an empty array, matching the JSON
    /// column defaults.
    /// </summary>
    public string CorePatterns { get; set; } = "[]";
    public string AntiPatterns { get; set; } = "[]";
    public string StyleRules { get; set; } = "[]";
    public string Examples { get; set; } = "[]";
    /// <summary>
    /// Optimistic-lock counter: the versioned updates in VoiceProfileRepository succeed only when
    /// this value matches the stored one.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime? LastAnalyzedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class VoiceCorrectionRecord
{
    public int Id { get; set; }
    public int VoiceProfileId { get; set; }
    public string? ActionAggregateID { get; set; }
    public string OriginalDraft { get; set; } = "";
    public string CorrectedDraft { get; set; } = "";
    public string? ExtractedDelta { get; set; }
    public double? Confidence { get; set; }
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAt { get; set; }
}

public class VoiceRefinementRecord
{
    public int Id { get; set; }
    public int VoiceProfileId { get; set; }
    public string Source { get; set; } = "";
    public string ProposedChange { get; set; } = "";
    public string Evidence { get; set; } = "";
    public double Confidence { get; set; }
    public string Status { get; set; } = "Pending";
    public string? ActionAggregateID { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null while the refinement is open. It is set when the status becomes Applied, Dismissed or
    /// Expired.
    /// </summary>
    public DateTime? ResolvedAt { get; set; }
}
