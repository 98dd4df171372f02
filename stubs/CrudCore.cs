// Stand-in for the maker's CRUD assemblies: the data-list query the caller hands in, and OrEmpty.
namespace TELTATRO.CRUD.DataAccess
{
	/// <summary>Reads rows of a named data store, each row as column name → value.</summary>
	public interface IDataListQuery
	{
		Task<IEnumerable<IDictionary<string, object>>> GetByFieldValue(string dataStoreName, string tableName, string fieldName, string value);
		Task<IEnumerable<IDictionary<string, object>>?> GetDataListByQuery(string dataStoreName, string query);
		Task<T> GetScalar<T>(string dataStoreName, string query);
	}
}

namespace TELTATRO.CRUD.Core.Extensions
{
	public static class EnumerableExtensions
	{
		public static IEnumerable<T> OrEmpty<T>(this IEnumerable<T>? source) => source ?? Enumerable.Empty<T>();
	}
}
