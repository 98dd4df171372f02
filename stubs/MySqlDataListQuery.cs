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

	public Task<IEnumerable<IDictionary<string, object>>> GetByFieldValue(string dataStoreName, string tableName, string fieldName, string value)
		=> Rows(dataStoreName, $"SELECT * FROM `{tableName}` WHERE `{fieldName}` = @value", new { value });

	public async Task<IEnumerable<IDictionary<string, object>>?> GetDataListByQuery(string dataStoreName, string query)
		=> await Rows(dataStoreName, ToSql(query));

	/// <summary>The first column of the first row, or default when there is no row or it holds NULL.</summary>
	public async Task<T> GetScalar<T>(string dataStoreName, string query)
	{
		using var conn = Connect(dataStoreName);
		return (await conn.ExecuteScalarAsync<T>(ToSql(query)))!;
	}

	private MySqlConnection Connect(string dataStoreName) => new(_connectionStrings[dataStoreName]);

	/// <summary>Each row as column name → value.</summary>
	private async Task<IEnumerable<IDictionary<string, object>>> Rows(string dataStoreName, string sql, object? param = null)
	{
		using var conn = Connect(dataStoreName);
		return (await conn.QueryAsync(sql, param)).Cast<IDictionary<string, object>>().ToList();
	}

	private static string ToSql(string query)
	{
		var match = QueryForm.Match(query);
		if (!match.Success) throw new ArgumentException("Not a -select … -from … query: " + query, nameof(query));
		var sql = "SELECT " + match.Groups["columns"].Value + " FROM " + match.Groups["table"].Value;
		return match.Groups["condition"].Success ? sql + " WHERE " + match.Groups["condition"].Value : sql;
	}
}
