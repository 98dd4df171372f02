using Dapper;
using MySqlConnector;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Tests;

/// <summary>The MariaDB that scripts/start-mariadb.sh starts, configured once for Dapper.</summary>
public static class Db
{
	public static readonly string ConnectionString =
		Environment.GetEnvironmentVariable("CRM_MARIADB") ?? "Server=localhost;Port=3306;Database=crm;User ID=crm;Password=crm";

	static Db() => DatabaseConfigurator.Configure();

	public static MySqlConnection Open()
	{
		var conn = new MySqlConnection(ConnectionString);
		conn.Open();
		return conn;
	}

	/// <summary>Runs the CREATE TABLE script that ships with the library.</summary>
	public static void EnsureDefinedListTable()
	{
		using var conn = Open();
		conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DataAccess", "DefinedList.sql")));
	}

	/// <summary>A name no other test or run uses.</summary>
	public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..12];
}
