/*
 * Keeps access and refresh tokens, one row per user email, in a GraphToken table that is created
 * on demand. UpsertAsync inserts or updates a row by email and sets the timestamps itself.
 * GetActiveTokenAsync returns whichever row was written last, and DisconnectAsync deletes a user's
 * row.
 */
using Dapper;
using MySqlConnector;
using System.Data;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

/// <summary>
/// One GraphToken row. UpsertAsync fills DateConnected and DateUpdated with UTC times.
/// </summary>
public class GraphTokenRecord
{
    public int      Id           { get; set; }
    public string   UserEmail    { get; set; } = "";
    public string   DisplayName  { get; set; } = "";
    public string   AccessToken  { get; set; } = "";
    public string   RefreshToken { get; set; } = "";
    public DateTime ExpiresUTC   { get; set; }
    public DateTime DateConnected{ get; set; }
    public DateTime DateUpdated  { get; set; }
}

public class GraphTokenRepository
{
    private readonly string _connectionString;

    public GraphTokenRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Repeated calls do nothing once the table exists. The unique key on UserEmail is what limits
    /// the table to one row per email.
    /// </summary>
    public async Task EnsureTableAsync()
    {
        const string sql = @"
            CREATE TABLE IF NOT EXISTS GraphToken (
                Id              INT AUTO_INCREMENT PRIMARY KEY,
                UserEmail       VARCHAR(255) NOT NULL,
                DisplayName     VARCHAR(255) NOT NULL DEFAULT '',
                AccessToken     TEXT NOT NULL,
                RefreshToken    TEXT NOT NULL,
                ExpiresUTC      DATETIME NOT NULL,
                DateConnected   DATETIME NOT NULL,
                DateUpdated     DATETIME NOT NULL,
                UNIQUE KEY UX_GraphToken_Email (UserEmail)
            )";

        using IDbConnection conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync(sql);
    }

    /// <summary>
    /// No filter on user or expiry is applied. The method returns the most recently updated row of
    /// any email, or null when the table is empty.
    /// </summary>
    public async Task<GraphTokenRecord?> GetActiveTokenAsync()
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);
        return await conn.QueryFirstOrDefaultAsync<GraphTokenRecord>(
            "SELECT * FROM GraphToken ORDER BY DateUpdated DESC LIMIT 1");
    }

    public async Task UpsertAsync(GraphTokenRecord record)
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);
        // This sets DateUpdated on the caller's own object, so the caller sees the new value after
        // the call.
        record.DateUpdated = DateTime.UtcNow;

        var existing = await conn.QueryFirstOrDefaultAsync<GraphTokenRecord>(
            "SELECT * FROM GraphToken WHERE UserEmail = @UserEmail", new { record.UserEmail });

        // For a new email, DateConnected is set to now. The update branch does not write
        // DateConnected, so the stored value keeps the time of the first connection.
        if (existing == null)
        {
            record.DateConnected = DateTime.UtcNow;
            await conn.ExecuteAsync(@"
                INSERT INTO GraphToken (UserEmail, DisplayName, AccessToken, RefreshToken, ExpiresUTC, DateConnected, DateUpdated)
                VALUES (@UserEmail, @DisplayName, @AccessToken, @RefreshToken, @ExpiresUTC, @DateConnected, @DateUpdated)", record);
        }
        else
        {
            await conn.ExecuteAsync(@"
                UPDATE GraphToken SET DisplayName=@DisplayName, AccessToken=@AccessToken, RefreshToken=@RefreshToken,
                       ExpiresUTC=@ExpiresUTC, DateUpdated=@DateUpdated
                WHERE UserEmail=@UserEmail", record);
        }
    }

    /// <summary>
    /// Deleting an email that has no row affects nothing and raises no error.
    /// </summary>
    public async Task DisconnectAsync(string userEmail)
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);
        await conn.ExecuteAsync("DELETE FROM GraphToken WHERE UserEmail = @userEmail", new { userEmail });
    }
}
