// Stand-in for the CRM's core domain assembly: only the types this library names. No member of
// them is named here, so none is declared.

namespace TELTATRO.CRM.Core.Domain.Account.Model.AccountParts
{
	public enum AccountStatus { }

	public enum AccountUrgency { }
}

namespace TELTATRO.CRM.Core.Domain.Commitment.Model.CommitmentParts
{
	public enum CommitmentStatus { }
}

namespace TELTATRO.CRM.Core.Model.OrganizationAccountParts
{
	public class AccountLinkedContacts { }
}
