// Stand-in for the data-list query the CRM hands in: IDataListQuery on MySqlConnector and Dapper.
using System.Text.RegularExpressions;
using Dapper;
using MySqlConnector;

namespace TELTATRO.CRUD.DataAccess;

/// <summary>
/// A data store name picks a connection string. A query is written as
/// <c>-select COLUMNS -from TABLE -where CONDITION</c> and runs as SELECT … FROM … WHERE ….
/// </summary>
public class MySqlDataListQuery : IDataListQuery
{
	private static readonly Regex QueryForm = new(@"^\s*-select\s+(?<columns>.+?)\s+-from\s+(?<table>\S+)(?:\s+-where\s+(?<condition>.+?))?\s*$",
		RegexOptions.Singleline | RegexOptions.IgnoreCase);

	private readonly IReadOnlyDictionary<string, string> _connectionStrings;

	public MySqlDataListQuery(IReadOnlyDictionary<string, string> connectionStrings) => _connectionStrings = connectionStrings;

	public async Task<IEnumerable<IDictionary<string, object>>> GetByFieldValue(string dataStoreName, string tableName, string fieldName, string value)
	{
		using var conn = Connect(dataStoreName);
		var rows = await conn.QueryAsync($"SELECT * FROM `{tableName}` WHERE `{fieldName}` = @value", new { value });
		return rows.Cast<IDictionary<string, object>>().ToList();
	}

	public async Task<IEnumerable<IDictionary<string, object>>?> GetDataListByQuery(string dataStoreName, string query)
	{
		using var conn = Connect(dataStoreName);
		var rows = await conn.QueryAsync(ToSql(query));
		return rows.Cast<IDictionary<string, object>>().ToList();
	}

	/// <summary>The first column of the first row, or default when there is no row or it holds NULL.</summary>
	public async Task<T> GetScalar<T>(string dataStoreName, string query)
	{
		using var conn = Connect(dataStoreName);
		return (await conn.ExecuteScalarAsync<T>(ToSql(query)))!;
	}

	private MySqlConnection Connect(string dataStoreName) => new(_connectionStrings[dataStoreName]);

	private static string ToSql(string query)
	{
		var match = QueryForm.Match(query);
		if (!match.Success) throw new ArgumentException("Not a -select … -from … query: " + query, nameof(query));
		var sql = "SELECT " + match.Groups["columns"].Value + " FROM " + match.Groups["table"].Value;
		return match.Groups["condition"].Success ? sql + " WHERE " + match.Groups["condition"].Value : sql;
	}
}
