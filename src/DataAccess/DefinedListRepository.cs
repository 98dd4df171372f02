/*
 * Reads the DefinedList rows of one DefinedListType through Dapper, on a new MySQL connection per
 * call, and can reshape that same query into a lookup from value to label.
 */
using System.Data;
using System.Transactions;
using Dapper;
using MySqlConnector;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class DefinedListRepository
{
    private readonly string _connectionString;

    public DefinedListRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<List<DefinedListItem>> GetByTypeAsync(string type)
    {
        using IDbConnection conn = new MySqlConnection(_connectionString);

        const string sql = @"SELECT * FROM DefinedList WHERE DefinedListType = @type ORDER BY DefinedListSort, DefinedListValue";
        return (await conn.QueryAsync<DefinedListItem>(sql, new { type })).ToList();
    }

    /// <summary>Returns a Dictionary mapping DefinedListValue → DefinedListDescription for binder use.</summary>
    public async Task<Dictionary<string, string>> GetLabelMapAsync(string type)
    {
        var items = await GetByTypeAsync(type);
        // A row with a null description uses its own value as its label. Two rows of one type with
        // the same value make ToDictionary throw.
        return items.ToDictionary(i => i.DefinedListValue, i => i.DefinedListDescription ?? i.DefinedListValue);
    }
}
