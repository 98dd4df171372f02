/*
 * One entry in a named list: DefinedListType groups entries, and each carries a value, an optional
 * description and external-system ID, a default flag and a sort position.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class DefinedListItem
{
	public int Id { get; set; }
	[Required]
	public string DefinedListType { get; set; } = "";
	[Required]
	public string DefinedListValue { get; set; } = "";
	public string? DefinedListDescription { get; set; }
	public string? ExternalSystemID { get; set; }
	public bool DefinedListDefault { get; set; }
	public int DefinedListSort { get; set; }
	public DateTime DateUpdated { get; set; }
}
