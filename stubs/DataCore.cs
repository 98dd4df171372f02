// Stand-in for the maker's Dapper extension assembly: the table-name mapper and the JSON type
// handler this library registers.
using System.Data;
using Dapper;
using Newtonsoft.Json;

namespace TELTATRO.Data.Core.DapperContrib
{
	public static class SqlMapperExtensions
	{
		/// <summary>Maps an entity type to the name of its table.</summary>
		public static Func<Type, string>? TableNameMapper { get; set; }
	}
}

namespace TELTATRO.Data.Core.DapperContrib.TypeHandlers
{
	/// <summary>Stores a value as its JSON text and reads JSON text back into the column's type.</summary>
	public class JsonTypeHandler : SqlMapper.ITypeHandler
	{
		public void SetValue(IDbDataParameter parameter, object value)
		{
			parameter.DbType = DbType.String;
			parameter.Value = JsonConvert.SerializeObject(value);
		}

		public object? Parse(Type destinationType, object value) => JsonConvert.DeserializeObject(value.ToString()!, destinationType);
	}
}
