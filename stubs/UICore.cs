// Stand-in for the maker's UI core assembly: a picker item and the rows-to-items conversion.
namespace TELTATRO.UI.Core.Model
{
	public class SelectListItem
	{
		public string Value { get; set; } = "";
		public string Text { get; set; } = "";
	}
}

namespace TELTATRO.UI.Core.Extensions
{
	using TELTATRO.UI.Core.Model;

	public static class SelectListItemExtensions
	{
		/// <summary>One item a row: Value from the valueField column, Text from the textField column.</summary>
		public static IEnumerable<SelectListItem> ToSelectListItems(this IEnumerable<IDictionary<string, object>> rows, string valueField, string textField)
			=> rows.Select(row => new SelectListItem { Value = Field(row, valueField), Text = Field(row, textField) });

		private static string Field(IDictionary<string, object> row, string name)
			=> row.TryGetValue(name, out var value) ? Convert.ToString(value) ?? "" : "";
	}
}
