/*
 * Handles write and lookup actions for generic tables. These cover single-field and multi-field
 * updates by Id, deletes that first check for referencing transaction rows, and allocation of
 * transaction ids and numbers. They also include a reference lookup and a query that picks columns
 * by name. Identifiers go through SqlName, and values are bound through MySqlDb.SqlParam or
 * Cn.Sql_Pars. Both allocation actions do their check and insert inside
 * TLib.WaitForUpgradeableRead, keyed by transaction type and station, and insert only inside a
 * using on the handle passed to the callback. Errors become responses through ErrOk.
 */
using MySql.Data.MySqlClient;
using Jil;
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Collections.Generic;
using TLibs;
using TWebApi;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Updates one column of one row. Par.Type indexes both TWebUtil.SqlDataTypes, which gives
        /// the parameter type, and TWebUtil.ParamValue, which converts Par.Value to that type.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> PostUpdateField()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestUpdateField>(Request);
                int type = req.Par.Type;

                // Id is a uint, so only digits can reach the WHERE clause.
                Cn.ExecuteCommand($"UPDATE {SqlName(req.TableName)} SET " +
                                 $"{SqlName(req.Par.Name)}=@P1 " +
                                 $"WHERE Id={req.Id}",
                                 MySqlDb.SqlParam("P1", TWebUtil.SqlDataTypes[type], TWebUtil.ParamValue[type](req.Par.Value)));
                return Ok();
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> PostUpdateFields()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestUpdateFields>(Request);
                MySqlParameter[] param;
                StringBuilder sb;

                // Sql_Pars turns Pars into command text and a parameter array. The Id filter is
                // appended to that text before it runs.
                Cn.Sql_Pars(req.Pars, req.Pars.Length, out param, out sb);
                sb.Append($" WHERE Id={req.Id}");
                Cn.ExecuteCommand(sb.ToString(), param);

                return Ok();
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        /// <summary>
        /// Deletes a row only if no listed transaction table refers to it. It then runs the
        /// optional hooks and records the action in the history.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> PostDeleteRecord()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestDeleteRecord>(Request);

                // An empty TranTables skips the reference check.
                if (req.TranTables.Length > 0)
                {
                    MySqlParameter id = MySqlDb.SqlParam("P1", MySqlDbType.Int32, req.Id);
                    // Only even positions of the comma-split list are read (0, 2, 4 and so on).
                    // Each entry holds a table, a column to select and an optional referencing
                    // field, separated by spaces; with two parts, the field is TableName. For
                    // example, "tblpay Id EmpId,x,tblloan Id" checks tblpay.EmpId and then the
                    // tblloan column named by TableName.
                    string[] ntf, nts = req.TranTables.Split(',');

                    for (int i = 0; i < nts.Length; i += 2)
                    {
                        ntf = nts[i].Split(' ');
                        string f = ntf.Length == 2 ? req.TableName : ntf[2];
                        // TranCond follows AND as raw SQL and must be a complete condition. The
                        // first referencing table found returns "ReferenceTo:<table>." and nothing
                        // is deleted.
                        if (Cn.ExecuteScalar($"SELECT {SqlName(ntf[1])} from {SqlName(ntf[0])} WHERE {SqlName(f)} = @P1 AND {req.TranCond}", id) != null)
                            return Ok(JSON.Serialize($"ReferenceTo:{ntf[0]}.", Options.ISO8601ExcludeNulls));
                    }
                }

                // BeforeDelete and ExecAfter choose hooks by index from Program's tables, and 0
                // means no hook. The before hook runs ahead of the delete.
                if (req.BeforeDelete != 0)
                    Program.BeforeDelete[req.BeforeDelete](Cn, req.Id);

                long lastId;
                int n;
                // Cond is appended directly after the Id, so it must begin with a connector such
                // as " AND". The second out value, n, is what the response returns.
                Cn.CommandExecled($"DELETE FROM {SqlName(req.TableName)} WHERE Id={req.Id}" + req.Cond, out lastId, out n);

                if (req.ExecAfter != 0)
                    Program.ExecAfter[req.ExecAfter](Cn, req.ExecPars, 1, SqlTranType.Delete, req.Id);

                // The history entry is written after the delete and the after hook. Its text is a
                // fixed label, then the Id, then ActInfo.
                Cn.SaveAsyncActHistory(req.UserId, req.UserType, req.ActForm, (byte)ActType.Delete, $"记录ID：{req.Id} " + req.ActInfo);
                return Ok(JSON.Serialize(n, Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        /// <summary>
        /// Creates a transaction row for TranNo unless a row already uses it. It returns the new
        /// id, or "NoTran:&lt;TranNo&gt;" when the number is taken.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> PostNewTranId()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestNewTranId>(Request);
                MySqlParameter mStationId = MySqlDb.SqlParam("StationId", MySqlDbType.Int32, req.StationId),
                               mUser = MySqlDb.SqlParam("User", MySqlDbType.String, req.User),
                               mTranNo = MySqlDb.SqlParam("TranNo", MySqlDbType.Int32, req.TranNo);
                // The lock key joins TranType and StationId, each padded to three digits. For
                // example, type 7 at station 12 gives TRAN007012.
                uint id = TLib.WaitForUpgradeableRead($"TRAN{req.TranType.ToString().PadLeft(3, '0')}{req.StationId.ToString().PadLeft(3, '0')}", l =>
                {
                    bool s = req.StationField.Length == 0;
                    string f = s ? string.Empty : $" and {SqlName(req.StationField)} = @StationId";

                    // When TranNo is already used, the callback returns 0 before the handle is
                    // entered in a using block.
                    if (Cn.ExecuteScalar($"Select Id from {SqlName(req.TranTable)} where {SqlName(req.TranField)} = @TranNo" + f,
                                        mTranNo, mStationId) != null)
                        return 0u;

                    using (l)
                    {
                        // When StationField is empty, the station is left out of both the column
                        // list and the value list.
                        string s1 = s ? string.Empty : $",{req.StationField}",
                               s2 = s ? string.Empty : ",@StationId";
                        long n;
                        int count;

                        Cn.CommandExecled($"Insert into {req.TranTable} (User,TranNo{s1},TranTime) " +
                                         $"VALUES (@User,@TranNo{s2},now())", out n, out count, mTranNo, mStationId, mUser);
                        // The first out value of CommandExecled becomes the id sent to the client.
                        return (uint)n;
                    }
                });
                
                if (id == 0)
                    return Ok(JSON.Serialize($"NoTran:{req.TranNo}", Options.ISO8601ExcludeNulls));

                return Ok(JSON.Serialize(id, Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        /// <summary>
        /// Hands out a transaction number for a type and station. It reuses the user's latest
        /// number while no TranTable row uses it; otherwise it records a new number in TranHistory.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> PostNewTranNo()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestNewTranNo>(Request);
                MySqlParameter mType = MySqlDb.SqlParam("Type", MySqlDbType.Int32, req.TranType),
                               mStationId = MySqlDb.SqlParam("StationId", MySqlDbType.Int32, req.StationId),
                               mUser = MySqlDb.SqlParam("User", MySqlDbType.String, req.User), mTranNo = MySqlDb.SqlParam("TranNo", MySqlDbType.Int32, 1);
                
                uint id = TLib.WaitForUpgradeableRead($"TRAN{req.TranType.ToString().PadLeft(3, '0')}{req.StationId.ToString().PadLeft(3, '0')}", l =>
                {
                    bool s = req.StationField.Length == 0;
                    string f = s ? string.Empty : $" and {SqlName(req.StationField)} = @StationId";
                    
                    object o;
                    uint n;
                    // Reuse path: the user's highest TranNo of this type comes back unchanged if
                    // TranTable has no row with it. Repeated calls before that number is used
                    // therefore return the same value.
                    if ((o = Cn.ExecuteScalar($"Select max(TranNo) from TranHistory where Type = @Type and User = @User" + f, mType, mStationId, mUser)) != null)
                    {
                        n = Convert.ToUInt32(o);
                        mTranNo.Value = n;
                        if (Cn.ExecuteScalar($"Select Id from {SqlName(req.TranTable)} where TranNo = @TranNo" + f, mTranNo, mStationId) == null)
                            return n;
                    }

                    using (l)
                    {
                        // New path: takes the highest TranNo of this type across all users, plus
                        // one. For example, a maximum of 41 gives 42, which is written to
                        // TranHistory under the requesting user.
                        n = Convert.ToUInt32(Cn.ExecuteScalar($"Select max(TranNo) from TranHistory where Type = @Type" + f, mType, mStationId)) + 1;
                        string s1 = s ? string.Empty : $",{req.StationField}";
                        string s2 = s ? string.Empty : ",@StationId";

                        mTranNo.Value = n;
                        Cn.ExecuteCommand($"Insert into TranHistory (Type,User{s1},TranNo,TranTime) values (@Type,@User{s2},@TranNo,now())", mType, mStationId, mUser, mTranNo);
                        return n;
                    }
                });

                return Ok(JSON.Serialize(id, Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        /// <summary>
        /// Reads TranTables in the same even-entry format as PostDeleteRecord, with Field as the
        /// default referencing column and Cond as a raw condition. It returns the first table that
        /// refers to Id, or an empty OK when none does.
        /// </summary>
        public async Task<IHttpActionResult> PostTranExist()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestTranExist>(Request);
                MySqlParameter id = MySqlDb.SqlParam("P1", MySqlDbType.Int32, req.Id);

                string[] ntf, nts = req.TranTables.Split(',');

                for (int i = 0; i < nts.Length; i += 2)
                {
                    ntf = nts[i].Split(' ');
                    string f = ntf.Length == 2 ? req.Field : ntf[2];
                    if (Cn.ExecuteScalar($"SELECT {SqlName(ntf[1])} from {SqlName(ntf[0])} WHERE {SqlName(f)} = @P1 AND {req.Cond}", id) != null)
                        return Ok(JSON.Serialize(ntf[0], Options.ISO8601ExcludeNulls));
                }
                return Ok();
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

        /// <summary>
        /// Builds the statement from Pars with Cn.Sql_Pars. Each row is then mapped onto the
        /// comma-separated Fields, with columns looked up by name.
        /// </summary>
        public async Task<IHttpActionResult> PostQuery()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestQuery>(Request);
                MySqlParameter[] param;
                StringBuilder sb;

                Cn.Sql_Pars(req.Pars, req.Pars.Length, out param, out sb);

                string sql;
                List<string[]> list = new List<string[]>();
                string[] fields = req.Fields.Split(',');

                using (var reader = Cn.ExecuteReader(sb.ToString(), param))
                    while (reader.Read())
                    {
                        string[] nv = new string[fields.Length];
                        for (int i = 0; i < nv.Length; i++)
                            nv[i] = fields[i] == SqlPar.DbNull ? null : reader[fields[i]].ToString();

                        list.Add(nv);
                    }

                return Ok(Jil.JSON.Serialize(list, Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ErrOk(ex);
            }
        }

    }
}
