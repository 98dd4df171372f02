/*
 * Holds one shared set of scheduling preferences as a single MySQL row with the fixed Id 1. The
 * property defaults of SchedulingPreferencesRecord mirror the column defaults in EnsureTableAsync,
 * so a freshly seeded row and a new record agree. GetAsync creates the row on its first read.
 * UpdateAsync upserts every editable field and then reads the row back through GetAsync. The table
 * must exist first, which EnsureTableAsync arranges.
 */
using Dapper;
using MySqlConnector;
using System.Data;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class SchedulingPreferencesRecord
{
    /// <summary>
    /// Matches SingleRowId. The repository never reads this property when writing and always
    /// targets Id 1.
    /// </summary>
    public int Id { get; set; } = 1;
    public bool MondayOK { get; set; } = true;
    public bool TuesdayOK { get; set; } = true;
    public bool WednesdayOK { get; set; } = true;
    public bool ThursdayOK { get; set; } = true;
    public bool FridayOK { get; set; } = true;
    public bool SaturdayOK { get; set; } = false;
    public bool SundayOK { get; set; } = false;
    public string PreferredTimeBand { get; set; } = "Morning";
    public string TimeZone { get; set; } = "Pacific/Honolulu";
    public int DefaultMeetingMinutes { get; set; } = 30;
    public int BufferMinutes { get; set; } = 15;
    public int DailyMeetingCap { get; set; } = 4;
    public int EarliestStartMinute { get; set; } = 480;   // 8:00 AM
    public int LatestEndMinute { get; set; } = 1020;      // 5:00 PM
    /// <summary>
    /// MySQL sets this through the column's ON UPDATE CURRENT_TIMESTAMP clause, not this code.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}

public class SchedulingPreferencesRepository
{
    /// <summary>
    /// Key of the only row that the repository reads or writes.
    /// </summary>
    private const int SingleRowId = 1;
    private readonly string _connectionString;

    public SchedulingPreferencesRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Id has no AUTO_INCREMENT, so a row exists only under an Id the code supplies. IF NOT EXISTS
    /// makes repeated calls do nothing once the table is there.
    /// </summary>
    public async Task EnsureTableAsync()
    {
        const string sql = @"
            CREATE TABLE IF NOT EXISTS SchedulingPreferences (
                Id                    INT          NOT NULL PRIMARY KEY,
                MondayOK              TINYINT(1)   NOT NULL DEFAULT 1,
                TuesdayOK             TINYINT(1)   NOT NULL DEFAULT 1,
                WednesdayOK           TINYINT(1)   NOT NULL DEFAULT 1,
                ThursdayOK            TINYINT(1)   NOT NULL DEFAULT 1,
                FridayOK              TINYINT(1)   NOT NULL DEFAULT 1,
                SaturdayOK            TINYINT(1)   NOT NULL DEFAULT 0,
                SundayOK              TINYINT(1)   NOT NULL DEFAULT 0,
                PreferredTimeBand     VARCHAR(20)  NOT NULL DEFAULT 'Morning',
                TimeZone              VARCHAR(100) NOT NULL DEFAULT 'Pacific/Honolulu',
                DefaultMeetingMinutes INT          NOT NULL DEFAULT 30,
                BufferMinutes         INT          NOT NULL DEFAULT 15,
                DailyMeetingCap       INT          NOT NULL DEFAULT 4,
                EarliestStartMinute   INT          NOT NULL DEFAULT 480,
                LatestEndMinute       INT          NOT NULL DEFAULT 1020,
                UpdatedAt             TIMESTAMP    NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                UpdatedBy             VARCHAR(100) NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
        ";
        using IDbConnection conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync(sql);
    }

    public async Task<SchedulingPreferencesRecord> GetAsync()
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);
        var rec = await conn.QueryFirstOrDefaultAsync<SchedulingPreferencesRecord>(
            "SELECT * FROM SchedulingPreferences WHERE Id = @id", new { id = SingleRowId });
        // Most calls return here. The seed path below runs only while the row is missing.
        if (rec != null) return rec;

        // Auto-seed defaults on first read
        await conn.ExecuteAsync(@"
            INSERT INTO SchedulingPreferences (Id, UpdatedBy)
            VALUES (@id, 'system')
            ON DUPLICATE KEY UPDATE Id = Id;
        ", new { id = SingleRowId });
        // ON DUPLICATE KEY UPDATE Id = Id turns a seed that races with another caller into a no-op
        // instead of a duplicate-key error. The re-read therefore finds the row either way;
        // QueryFirstAsync would throw if no row came back.
        return await conn.QueryFirstAsync<SchedulingPreferencesRecord>(
            "SELECT * FROM SchedulingPreferences WHERE Id = @id", new { id = SingleRowId });
    }

    /// <summary>
    /// rec.Id and rec.UpdatedAt are not used. The row is always Id 1, a null updatedBy is stored as
    /// "unknown", and every other value is written as given, without range checks.
    /// </summary>
    public async Task<SchedulingPreferencesRecord> UpdateAsync(SchedulingPreferencesRecord rec, string? updatedBy)
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);
        // The insert branch covers a table that has no row yet. Otherwise each listed column is
        // overwritten from the supplied values. UpdatedAt is left to the column's ON UPDATE
        // clause, which MySQL applies only when some stored value actually changes.
        await conn.ExecuteAsync(@"
            INSERT INTO SchedulingPreferences
              (Id, MondayOK, TuesdayOK, WednesdayOK, ThursdayOK, FridayOK, SaturdayOK, SundayOK,
               PreferredTimeBand, TimeZone, DefaultMeetingMinutes, BufferMinutes, DailyMeetingCap,
               EarliestStartMinute, LatestEndMinute, UpdatedBy)
            VALUES
              (@id, @MondayOK, @TuesdayOK, @WednesdayOK, @ThursdayOK, @FridayOK, @SaturdayOK, @SundayOK,
               @PreferredTimeBand, @TimeZone, @DefaultMeetingMinutes, @BufferMinutes, @DailyMeetingCap,
               @EarliestStartMinute, @LatestEndMinute, @UpdatedBy)
            ON DUPLICATE KEY UPDATE
                MondayOK              = VALUES(MondayOK),
                TuesdayOK             = VALUES(TuesdayOK),
                WednesdayOK           = VALUES(WednesdayOK),
                ThursdayOK            = VALUES(ThursdayOK),
                FridayOK              = VALUES(FridayOK),
                SaturdayOK            = VALUES(SaturdayOK),
                SundayOK              = VALUES(SundayOK),
                PreferredTimeBand     = VALUES(PreferredTimeBand),
                TimeZone              = VALUES(TimeZone),
                DefaultMeetingMinutes = VALUES(DefaultMeetingMinutes),
                BufferMinutes         = VALUES(BufferMinutes),
                DailyMeetingCap       = VALUES(DailyMeetingCap),
                EarliestStartMinute   = VALUES(EarliestStartMinute),
                LatestEndMinute       = VALUES(LatestEndMinute),
                UpdatedBy             = VALUES(UpdatedBy);
        ", new
        {
            id = SingleRowId,
            rec.MondayOK, rec.TuesdayOK, rec.WednesdayOK, rec.ThursdayOK, rec.FridayOK,
            rec.SaturdayOK, rec.SundayOK,
            rec.PreferredTimeBand, rec.TimeZone,
            rec.DefaultMeetingMinutes, rec.BufferMinutes, rec.DailyMeetingCap,
            rec.EarliestStartMinute, rec.LatestEndMinute,
            UpdatedBy = updatedBy ?? "unknown"
        });
        // The re-read returns the stored row with its server-set UpdatedAt. It goes through
        // GetAsync on a second connection while this one is still open.
        return await GetAsync();
    }
}
