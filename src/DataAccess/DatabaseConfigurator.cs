/*
 * Registers process-wide Dapper mappings: JSON columns map to the linked-contacts type, any
 * ICollection and string lists, and the account and commitment enums get their own mappers.
 * Configure should run once, before any query relies on these mappings.
 */
using System.Collections;
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;
using TELTATRO.CRM.Core.Domain.Commitment.Model.CommitmentParts;
using TELTATRO.CRM.Core.Model.OrganizationAccountParts;
using TELTATRO.Data.Core.DapperContrib;
using TELTATRO.Data.Core.DapperContrib.TypeHandlers;
using Humanizer;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public static class DatabaseConfigurator
{
	public static void Configure()
	{
		Dapper.SqlMapper.AddTypeHandler(typeof(AccountLinkedContacts), new JsonTypeHandler());
		Dapper.SqlMapper.AddTypeHandler(typeof(ICollection), new JsonTypeHandler());
		Dapper.SqlMapper.AddTypeHandler(typeof(List<string>), new JsonTypeHandler());

		Dapper.SqlMapper.AddTypeHandler(new AccountUrgencyEnumTypeMapper());
		Dapper.SqlMapper.AddTypeHandler(new AccountStatusEnumTypeMapper());
		Dapper.SqlMapper.AddTypeHandler(new CommitmentStatusEnumTypeMapper());

		// Humanizer pluralises the type name as a known singular, so DefinedListItem reads from a
		// DefinedListItems table.
		SqlMapperExtensions.TableNameMapper = type => type.Name.Pluralize(true);
	}
}
