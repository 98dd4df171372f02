/*
 * Dapper type handlers for AccountStatus, AccountUrgency and CommitmentStatus. Once registered
 * with Dapper, they write each value as Newtonsoft JSON text when it is passed as a parameter, and
 * rebuild it by deserializing the column's text when reading.
 */
using Dapper;
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;
using TELTATRO.CRM.Core.Domain.Commitment.Model.CommitmentParts;
using Newtonsoft.Json;
using System.Data;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

public class AccountStatusEnumTypeMapper : SqlMapper.TypeHandler<AccountStatus>
{
    public override void SetValue(IDbDataParameter parameter, AccountStatus value) => parameter.Value = JsonConvert.SerializeObject(value);
    /// <summary>
    /// Parse turns the raw column value into text with ToString first, so the column must hold JSON
    /// in the form SetValue wrote.
    /// </summary>
    public override AccountStatus Parse(object value) => JsonConvert.DeserializeObject<AccountStatus>(value.ToString()!);
}

public class AccountUrgencyEnumTypeMapper : SqlMapper.TypeHandler<AccountUrgency>
{
    public override void SetValue(IDbDataParameter parameter, AccountUrgency value) => parameter.Value = JsonConvert.SerializeObject(value);
    public override AccountUrgency Parse(object value) => JsonConvert.DeserializeObject<AccountUrgency>(value.ToString()!);
}

public class CommitmentStatusEnumTypeMapper : SqlMapper.TypeHandler<CommitmentStatus>
{
    public override void SetValue(IDbDataParameter parameter, CommitmentStatus value) => parameter.Value = JsonConvert.SerializeObject(value);
    public override CommitmentStatus Parse(object value) => JsonConvert.DeserializeObject<CommitmentStatus>(value.ToString()!);
}
