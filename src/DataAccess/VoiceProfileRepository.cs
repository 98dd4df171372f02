/*
 * Stores voice profiles, plus corrections and refinements that point at them by VoiceProfileId, in
 * MySQL through Dapper, with a new connection per call. The tables must exist, which
 * EnsureTablesAsync arranges. Profile writes use the Version column as an optimistic lock: a
 * versioned update matches the expected version, bumps it by one, and returns false when another
 * writer changed the row first. Corrections and refinements move through Status values, and
 * GetChangeLogAsync merges both into one newest-first timeline.
 */
using Dapper;
using MySqlConnector;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class VoiceProfileRepository
{
    private readonly string _connectionString;

    public VoiceProfileRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// No foreign keys are declared, so VoiceProfileId links rows to a profile by value only. The
    /// unique key on OwnerName allows one profile per owner.
    /// </summary>
    public async Task EnsureTablesAsync()
    {
        using var conn = new MySqlConnection(_connectionString);

        await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS VoiceProfile (
                Id              INT AUTO_INCREMENT PRIMARY KEY,
                OwnerName       VARCHAR(100) NOT NULL,
                Content         LONGTEXT NOT NULL,
                CorePatterns    JSON NOT NULL DEFAULT ('[]'),
                AntiPatterns    JSON NOT NULL DEFAULT ('[]'),
                StyleRules      JSON NOT NULL DEFAULT ('[]'),
                Examples        JSON NOT NULL DEFAULT ('[]'),
                Version         INT NOT NULL DEFAULT 1,
                LastAnalyzedAt  DATETIME NULL,
                CreatedAt       DATETIME NOT NULL,
                UpdatedAt       DATETIME NOT NULL,
                UNIQUE KEY UX_VoiceProfile_Owner (OwnerName)
            )");

        await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS VoiceCorrection (
                Id                  INT AUTO_INCREMENT PRIMARY KEY,
                VoiceProfileId      INT NOT NULL,
                ActionAggregateID   VARCHAR(36) NULL,
                OriginalDraft       LONGTEXT NOT NULL,
                CorrectedDraft      LONGTEXT NOT NULL,
                ExtractedDelta      TEXT NULL,
                Confidence          DOUBLE NULL,
                Status              VARCHAR(20) NOT NULL DEFAULT 'Pending',
                CreatedAt           DATETIME NOT NULL,
                INDEX IX_VoiceCorrection_Profile (VoiceProfileId),
                INDEX IX_VoiceCorrection_Status (Status)
            )");

        await conn.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS VoiceRefinement (
                Id                  INT AUTO_INCREMENT PRIMARY KEY,
                VoiceProfileId      INT NOT NULL,
                Source              VARCHAR(50) NOT NULL,
                ProposedChange      TEXT NOT NULL,
                Evidence            TEXT NOT NULL,
                Confidence          DOUBLE NOT NULL DEFAULT 0,
                Status              VARCHAR(20) NOT NULL DEFAULT 'Pending',
                ActionAggregateID   VARCHAR(36) NULL,
                CreatedAt           DATETIME NOT NULL,
                ResolvedAt          DATETIME NULL,
                INDEX IX_VoiceRefinement_Profile (VoiceProfileId),
                INDEX IX_VoiceRefinement_Status (Status)
            )");
    }

    public async Task<List<VoiceProfileRecord>> GetAllAsync()
    {
        using var conn = new MySqlConnection(_connectionString);
        var records = await conn.QueryAsync<VoiceProfileRecord>(
            "SELECT * FROM VoiceProfile ORDER BY OwnerName");
        return records.ToList();
    }

    public async Task<VoiceProfileRecord?> GetByIdAsync(int id)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await conn.QueryFirstOrDefaultAsync<VoiceProfileRecord>(
            "SELECT * FROM VoiceProfile WHERE Id = @id", new { id });
    }

    /// <summary>
    /// The unique key on OwnerName means at most one row can match. The result is null when none
    /// does.
    /// </summary>
    public async Task<VoiceProfileRecord?> GetByOwnerAsync(string ownerName)
    {
        using var conn = new MySqlConnection(_connectionString);
        return await conn.QueryFirstOrDefaultAsync<VoiceProfileRecord>(
            "SELECT * FROM VoiceProfile WHERE OwnerName = @ownerName", new { ownerName });
    }

    /// <summary>
    /// Version is forced to 1 and both timestamps are set on the caller's record. The record's Id
    /// is not filled in; the new Id is returned instead. It comes from LAST_INSERT_ID in the same
    /// command. A duplicate OwnerName fails on the unique key.
    /// </summary>
    public async Task<int> CreateAsync(VoiceProfileRecord record)
    {
        using var conn = new MySqlConnection(_connectionString);
        record.CreatedAt = DateTime.UtcNow;
        record.UpdatedAt = DateTime.UtcNow;
        record.Version = 1;
        return await conn.QuerySingleAsync<int>(@"
            INSERT INTO VoiceProfile (OwnerName, Content, CorePatterns, AntiPatterns, StyleRules, Examples, Version, LastAnalyzedAt, CreatedAt, UpdatedAt)
            VALUES (@OwnerName, @Content, @CorePatterns, @AntiPatterns, @StyleRules, @Examples, @Version, @LastAnalyzedAt, @CreatedAt, @UpdatedAt);
            SELECT LAST_INSERT_ID();", record);
    }

    /// <summary>
    /// Example: with record.Version 3, the WHERE clause matches only a row still at version 3 and
    /// sets it to 4, after which the record is updated to 4 with the new UpdatedAt. If another
    /// writer already moved the row to 4, no row matches, false is returned and the record is left
    /// unchanged. OwnerName is never updated.
    /// </summary>
    public async Task<bool> UpdateAsync(VoiceProfileRecord record)
    {
        using var conn = new MySqlConnection(_connectionString);
        var now = DateTime.UtcNow;
        var rows = await conn.ExecuteAsync(@"
            UPDATE VoiceProfile SET
                Content = @Content, CorePatterns = @CorePatterns, AntiPatterns = @AntiPatterns,
                StyleRules = @StyleRules, Examples = @Examples, Version = @Version + 1,
                LastAnalyzedAt = @LastAnalyzedAt, UpdatedAt = @now
            WHERE Id = @Id AND Version = @Version",
            new { record.Id, record.Content, record.CorePatterns, record.AntiPatterns,
                  record.StyleRules, record.Examples, record.Version, record.LastAnalyzedAt, now });
        if (rows != 1) return false;
        record.Version = record.Version + 1;
        record.UpdatedAt = now;
        return true;
    }

    /// <summary>
    /// Same version check as UpdateAsync, but only Content is replaced. No record is passed in, so
    /// the caller must track that the version is now currentVersion + 1.
    /// </summary>
    public async Task<bool> UpdateContentAsync(int id, string content, int currentVersion)
    {
        using var conn = new MySqlConnection(_connectionString);
        var rows = await conn.ExecuteAsync(@"
            UPDATE VoiceProfile SET Content = @content, Version = @currentVersion + 1, UpdatedAt = @now
            WHERE Id = @id AND Version = @currentVersion",
            new { id, content, currentVersion, now = DateTime.UtcNow });
        return rows == 1;
    }

    /// <summary>
    /// Checks expectedVersion rather than record.Version, and leaves Examples and LastAnalyzedAt as
    /// stored. The record object is not updated, so its Version stays stale after success.
    /// </summary>
    public async Task<bool> UpdateContentAndRules(VoiceProfileRecord record, int expectedVersion)
    {
        using var conn = new MySqlConnection(_connectionString);
        var rows = await conn.ExecuteAsync(@"
            UPDATE VoiceProfile SET
                Content = @Content, CorePatterns = @CorePatterns, AntiPatterns = @AntiPatterns, StyleRules = @StyleRules,
                Version = @expectedVersion + 1, UpdatedAt = @now
            WHERE Id = @Id AND Version = @expectedVersion",
            new { record.Id, record.Content, record.CorePatterns, record.AntiPatterns, record.StyleRules, expectedVersion, now = DateTime.UtcNow });
        return rows == 1;
    }

    // --- Corrections ---

    public async Task<int> AddCorrectionAsync(VoiceCorrectionRecord record)
    {
        // CreatedAt is set here. Status comes from the record, which defaults to Pending.
        using var conn = new MySqlConnection(_connectionString);
        record.CreatedAt = DateTime.UtcNow;
        return await conn.QuerySingleAsync<int>(@"
            INSERT INTO VoiceCorrection (VoiceProfileId, ActionAggregateID, OriginalDraft, CorrectedDraft, ExtractedDelta, Confidence, Status, CreatedAt)
            VALUES (@VoiceProfileId, @ActionAggregateID, @OriginalDraft, @CorrectedDraft, @ExtractedDelta, @Confidence, @Status, @CreatedAt);
            SELECT LAST_INSERT_ID();", record);
    }

    /// <summary>
    /// The status filter is added only for a non-empty status, so null or "" returns every
    /// correction of the profile. Results are ordered newest first.
    /// </summary>
    public async Task<List<VoiceCorrectionRecord>> GetCorrectionsAsync(int voiceProfileId, string? status = null)
    {
        using var conn = new MySqlConnection(_connectionString);
        var sql = "SELECT * FROM VoiceCorrection WHERE VoiceProfileId = @voiceProfileId";
        if (!string.IsNullOrEmpty(status))
            sql += " AND Status = @status";
        sql += " ORDER BY CreatedAt DESC";
        var records = await conn.QueryAsync<VoiceCorrectionRecord>(sql, new { voiceProfileId, status });
        return records.ToList();
    }

    public async Task<List<VoiceCorrectionRecord>> GetPendingCorrectionsAsync(int voiceProfileId)
        => await GetCorrectionsAsync(voiceProfileId, "Pending");

    /// <summary>
    /// No version check and no timestamp. An unknown id updates nothing and raises no error.
    /// </summary>
    public async Task UpdateCorrectionStatusAsync(int id, string status)
    {
        using var conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync(
            "UPDATE VoiceCorrection SET Status = @status WHERE Id = @id", new { id, status });
    }

    // --- Refinements ---

    public async Task<int> AddRefinementAsync(VoiceRefinementRecord record)
    {
        // CreatedAt is set here. The new Id is returned from LAST_INSERT_ID, as in
        // AddCorrectionAsync.
        using var conn = new MySqlConnection(_connectionString);
        record.CreatedAt = DateTime.UtcNow;
        return await conn.QuerySingleAsync<int>(@"
            INSERT INTO VoiceRefinement (VoiceProfileId, Source, ProposedChange, Evidence, Confidence, Status, ActionAggregateID, CreatedAt)
            VALUES (@VoiceProfileId, @Source, @ProposedChange, @Evidence, @Confidence, @Status, @ActionAggregateID, @CreatedAt);
            SELECT LAST_INSERT_ID();", record);
    }

    public async Task<List<VoiceRefinementRecord>> GetRefinementsAsync(int voiceProfileId, string? status = null)
    {
        using var conn = new MySqlConnection(_connectionString);
        var sql = "SELECT * FROM VoiceRefinement WHERE VoiceProfileId = @voiceProfileId";
        if (!string.IsNullOrEmpty(status))
            sql += " AND Status = @status";
        // Id DESC breaks ties between refinements created in the same second, so the order stays
        // fixed.
        sql += " ORDER BY CreatedAt DESC, Id DESC";
        var records = await conn.QueryAsync<VoiceRefinementRecord>(sql, new { voiceProfileId, status });
        return records.ToList();
    }

    public async Task UpdateRefinementStatusAsync(int id, string status)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Only Applied and Dismissed record a resolution time. Any other status, including setting
        // a row back to Pending, writes NULL to ResolvedAt.
        DateTime? resolvedAt = status is "Applied" or "Dismissed" ? DateTime.UtcNow : null;
        await conn.ExecuteAsync(
            "UPDATE VoiceRefinement SET Status = @status, ResolvedAt = @resolvedAt WHERE Id = @id",
            new { id, status, resolvedAt });
    }

    public async Task<int> ExpirePendingRefinementsAsync(int voiceProfileId, int hoursOld = 24)
    {
        using var conn = new MySqlConnection(_connectionString);
        // Example: with the default 24 hours at 12:00 UTC, the cutoff is 12:00 on the previous
        // day, and only Pending rows created strictly before it become Expired. The return value
        // is the number of rows changed.
        var cutoff = DateTime.UtcNow.AddHours(-hoursOld);
        return await conn.ExecuteAsync(
            @"UPDATE VoiceRefinement SET Status = 'Expired', ResolvedAt = @now
              WHERE VoiceProfileId = @voiceProfileId AND Status = 'Pending' AND CreatedAt < @cutoff",
            new { voiceProfileId, cutoff, now = DateTime.UtcNow });
    }

    public async Task<List<VoiceChangeLogEntry>> GetChangeLogAsync(int voiceProfileId, int limit = 50)
    {
        using var conn = new MySqlConnection(_connectionString);
        // UNION ALL keeps every row of both tables. The trailing ORDER BY and LIMIT apply to the
        // combined result. Ids can repeat across the two tables, and EntryType tells them apart.
        // Correction rows have Source set to the fixed value draft_edit and ResolvedAt set to
        // NULL. Their Summary can be null, and their Detail shows only the first 200 characters of
        // each draft, joined by a newline that MySQL reads from the \n escape.
        var sql = @"
            SELECT
                r.Id, 'refinement' AS EntryType, r.Status, r.Source,
                r.ProposedChange AS Summary, r.Evidence AS Detail,
                r.Confidence, r.CreatedAt, r.ResolvedAt AS ResolvedAt
            FROM VoiceRefinement r WHERE r.VoiceProfileId = @voiceProfileId
            UNION ALL
            SELECT
                c.Id, 'correction' AS EntryType, c.Status, 'draft_edit' AS Source,
                c.ExtractedDelta AS Summary,
                CONCAT('Original: ', LEFT(c.OriginalDraft, 200), '\n---\nEdited: ', LEFT(c.CorrectedDraft, 200)) AS Detail,
                c.Confidence, c.CreatedAt, NULL AS ResolvedAt
            FROM VoiceCorrection c WHERE c.VoiceProfileId = @voiceProfileId
            ORDER BY CreatedAt DESC
            LIMIT @limit";
        var entries = await conn.QueryAsync<VoiceChangeLogEntry>(sql, new { voiceProfileId, limit });
        return entries.ToList();
    }

    /// <summary>
    /// Version is not changed, so records held for a versioned update stay valid after this call.
    /// </summary>
    public async Task MarkAnalyzedAsync(int voiceProfileId)
    {
        using var conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync(
            "UPDATE VoiceProfile SET LastAnalyzedAt = @now WHERE Id = @voiceProfileId",
            new { voiceProfileId, now = DateTime.UtcNow });
    }
}

/// <summary>
/// Shape of one GetChangeLogAsync row. The column aliases in that query match these property names.
/// </summary>
public class VoiceChangeLogEntry
{
    public int Id { get; set; }
    public string EntryType { get; set; } = "";
    public string Status { get; set; } = "";
    public string Source { get; set; } = "";
    public string? Summary { get; set; }
    public string? Detail { get; set; }
    public double? Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
}
