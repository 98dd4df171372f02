/*
 * Reads entries from the definedlist store through IDataListQuery and turns rows into select-list
 * items built from DefinedListValue and DefinedListDescription. Two lookups assemble query text by
 * hand, passing each value through Quote first.
 */
using TELTATRO.CRUD.Core.Extensions;
using TELTATRO.CRUD.DataAccess;
using TELTATRO.UI.Core.Extensions;
using TELTATRO.UI.Core.Model;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class DefinedListQuery
{
	private readonly IDataListQuery _dataListQuery;
	private readonly string _dataStoreName;

	public DefinedListQuery( IDataListQuery dataListQuery, string dataStoreName )
	{
		_dataListQuery = dataListQuery;
		_dataStoreName = dataStoreName;
	}

	public async Task<IEnumerable<SelectListItem>> GetDefinedListItems( string definedListType )
	{
		// Takes every row whose DefinedListType equals the argument, so an unknown type gives
		// whatever the query layer returns for no matches.
		var items = await _dataListQuery.GetByFieldValue( _dataStoreName, "definedlist", "DefinedListType", definedListType );
		return items.ToSelectListItems( "DefinedListValue", "DefinedListDescription" );
	}
	public async Task<SelectListItem?> GetByExternalSystemID( string definedListType, string externalSystemID )
	{
		string query =
			$"-select DefinedListValue,DefinedListDescription -from definedlist -where DefinedListType='{Quote( definedListType )}' AND ExternalSystemID='{Quote( externalSystemID )}'";

		var rows = await _dataListQuery.GetDataListByQuery( _dataStoreName, query );
		// OrEmpty lets a null row set act as empty, and FirstOrDefault then returns null when no
		// entry has that external ID.
		return rows.OrEmpty().ToSelectListItems( "DefinedListValue", "DefinedListDescription" ).FirstOrDefault();
	}
	public async Task<string> GetExternalSystemIDForValue( string definedListType, string value )
	{
		string query = $"-select ExternalSystemID -from definedlist -where DefinedListType='{Quote( definedListType )}' AND DefinedListValue='{Quote( value )}'";
		return await _dataListQuery.GetScalar<string>( _dataStoreName, query );
	}

	/// <summary>
	/// Doubles backslashes before quotes, and null becomes empty: O'Br\n is written as O''Br\\n
	/// inside the quoted literal.
	/// </summary>
	private static string Quote( string? value ) => ( value ?? "" ).Replace( "\\", "\\\\" ).Replace( "'", "''" );

}
