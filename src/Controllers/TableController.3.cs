using System;
using System.Net.Http;
using System.Web.Http;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using Jil;
using TLibs;
using TWebApi;

using static TLibs.TUtil;
using Microsoft.AspNet.SignalR.Hosting;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        [HttpPost]
        public async Task<IHttpActionResult> SearchExact()
        {
            try
            {
                RequestSearchNext Rq = (RequestSearchNext)await Request.RequestJson<RequestSearchNext>();
                string Sql = Rq.Sql.Replace('"', '\'');
                string AnOp = (Rq.Operator == "") ? "" :
                              "AND [Id] IN (SELECT [Id] FROM [<TABLE_NAME>] WHERE [<FIELD>] #operator# <CONDITION>)";
                switch (
                    Sql.Length
                )
                {
                    case 0:
                        Sql = "SELECT [Id]" + Rq.OtherFields + " FROM [" + Rq.TableName + "] AS [T]\nWHERE [Code] " +
                              Rq.Operator + " @0" + Rq.Cond + "\n" + AnOp + ";";
                        break;
                    case 1:
                        Sql = "SELECT TOP 1 [Id]\nFROM [" + Rq.TableName + "] AS [T]\nWHERE [Code] " +
                              Rq.Operator + " @0" + Rq.Cond + "\n" + AnOp + ";";
                        break;
                    default:
                        {
                            string Tops = (Sql[1] != '.') ? string.Empty : Sql[0] + "].[";
                            Sql = Sql + "] WHERE [" + Tops + "@0" + Rq.Operator + " @0" + Rq.Cond +
                                  " AND [" + Tops + "Id] > 0\n" + AnOp + ";";
                        }
                        break;
                }

                MySqlParameter[] Pars;
                if (Rq.Pars == null)
                    Pars = new MySqlParameter[] { new MySqlParameter("@0", Rq.Code) };
                else
                {
                    Pars = new MySqlParameter[Rq.Pars.Length + 1];
                    Rq.Pars.CopyTo(Pars, 0);
                    Pars[Rq.Pars.Length] = new MySqlParameter("@0", Rq.Code);
                }

                using (MySqlDataReader Rs = S.ExecuteReader(Sql, Pars))
                    if (Rs.Read())
                    {
                        int Count = Rs.FieldCount;
                        string[] Row = new string[Count];
                        for (int I = 0; I < Count; I++)
                            Row[I] = Rs.GetValue(I).ToString();

                        return Ok(Jil.JSON.Serialize<string[]>(Row, Program.TJson));
                    }
                    else return TWebUtil.NotFound();
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); };
        }

        [HttpPost]
        public async Task<IHttpActionResult> SearchLike()
        {
            try
            {
                RequestSearchLike Rq = await Request.RequestJson<RequestSearchLike>();

                string Sql = Rq.Sql.Replace('"', '\'');
                switch (Sql.Length)
                {
                    case 0:
                        Sql = "SELECT [Id]" + Rq.OtherFields + " FROM [" + Rq.TableName;
                        break;
                    case 1:
                        Sql = "SELECT TOP 1 [Id]\nFROM [" + Rq.TableName;
                        break;
                }

                string[] Words = Rq.Value.Split(' ');
                string Value;
                if (Words.Length == 1)
                    Value = Words[0] + "%";
                else
                {
                    Value = "";
                    for (int I = 0; I < Words.Length; I++)
                        Value = Value + Words[I] + "%";
                }

                MySqlParameter[] Pars;
                if (Rq.Pars == null)
                    Pars = new MySqlParameter[] { new MySqlParameter("@0", Value) };
                else
                {
                    Pars = new MySqlParameter[Rq.Pars.Length + 1];
                    Rq.Pars.CopyTo(Pars, 0);
                    Pars[Rq.Pars.Length] = new MySqlParameter("@0", Value);
                }

                List<string[]> Rows = new List<string[]>();
                using (MySqlDataReader Rs = S.ExecuteReader(
                    Sql + ((Rq.IsWhere == 0)
                        ? "] WHERE [" + Rq.Field + "] " + Rq.Cond : Rq.Cond + " WHERE [" + Rq.Field + "] ")
                        + " AND [" + Rq.Field + "] LIKE @0", Pars
                ))
                    Rs.ToRows(Rows);

                return TWebUtil.OkJson(Rows);
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> ChangePassword()
        {
            try
            {
                RequestChangePassword Rq = await Request.RequestJson<RequestChangePassword>();

                long Iden = 0; int Count = 0;
                S.Execute("\nUPDATE [" + Rq.TableName + "] SET [" + Rq.PpField +
                          "] = @2 WHERE [Id] = @Id AND [" + Rq.PpField + "] = @1\n", ref Iden, ref Count,
                    new MySqlParameter("Id", MySqlDbType.Int64) { Value = Rq.UserId },
                    new MySqlParameter("@1", MySqlDbType.VarChar) { Value = ToStr(Rq.OldPp) },
                    new MySqlParameter("@2", MySqlDbType.VarChar) { Value = ToStr(Rq.NewPp) }
                );

                return (Count > 0) ? Ok<object>(null) : (IHttpActionResult)TWebUtil.NotFound();
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> NewRecord()
        {
            try
            {
                RequestNewRecord Rq = await Request.RequestJson<RequestNewRecord>();
                if (Rq.UniqIndex != -1)
                {
                    int Index = Rq.UniqIndex;
                    do
                    {
                        int At = Index % 100; Index /= 100;
                        int Type = Rq.Pars[At].Type;
                        string Value = Rq.Pars[At].Value;
                        if (!TWebUtil.ParamEmpty[Type](Value))
                            if (S.ExecuteScalar("\nSELECT 1 FROM [" + Rq.TableName + "] WHERE [" + Rq.Pars[At].Name + "] = @0" + Rq.UniqCond
                            , new MySqlParameter("@0", TWebUtil.SqlDataTypes[Type]) { Value = TWebUtil.ParamValue[Type](Value) }
                            ) != null) return new TJsonError(string.Format("Duplicate at [{0}] = '{1}'", (Rq.Pars[At].Name[0] == '_'
                                ? (Rq.Pars[At].Name[1] == '_') ? Rq.Pars[At].Name.Substring(2)
                                              : Rq.Pars[At].Name.Substring(1) : Rq.Pars[At].Name), Value));
                    } while (Index != 0);
                }

                int Count = Rq.ExecPar == Byte.MaxValue ? Rq.Pars.Length : Rq.ExecPar;
                MySqlParameter[] Pars; StringBuilder VarField, VarValue; long Iden = 0; int Affected = 0;

                Rq.Pars.Prepare(0, Count, 1, out Pars, out VarField, out VarValue);

                VarField.Insert(0, "] ([");
                VarField.Insert(0, Rq.TableName);
                VarField.Insert(0, "\nINSERT INTO [");
                VarField.Append("]) VALUES (");
                VarField.Append(VarValue.ToString());
                VarField.Append(')');

                S.Execute(VarField.ToString(), ref Iden, ref Affected, Pars);

                if (Rq.ExecAfter != 0) Program.ExecAfter[(int)Rq.ExecAfter](S, Rq.Pars, Rq.ExecPar, SqlTranType.NewIden, (uint)Iden);

                S.UserActivity( Rq.UserId, Rq.UserType, Rq.ActForm, (byte)EUserAct.NewRecord, string.Format("[{0}] : {1}", Iden, Rq.ActInfo));
                return Ok<string>(JSON.Serialize<long>(Iden, Program.TJson));
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); };
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateRecord()
        {
            try
            {
                RequestUpdateRecord Rq = await Request.RequestJson<RequestUpdateRecord>();
                if (Rq.UniqIndex != -1)
                {
                    int Index = Rq.UniqIndex;
                    do
                    {
                        int At = Index % 100;
                        Index /= 100;
                        int Type = Rq.Pars[At].Type;
                        string Value = Rq.Pars[At].Value;
                        if (!TWebUtil.ParamEmpty[Type](Value))
                            if (S.ExecuteScalar("\nSELECT 1 FROM [" + Rq.TableName + "] WHERE [" + Rq.Pars[At].Name + "] = @0 AND [Id] <> @Id" + Rq.UniqCond,
                                new MySqlParameter("@0", TWebUtil.SqlDataTypes[Type]) { Value = TWebUtil.ParamValue[Type](Value) },
                                new MySqlParameter("Id", MySqlDbType.Int64) { Value = Rq.Id }
                            ) != null) return new TJsonError(string.Format("Duplicate at [{0}] = '{1}'", (Rq.Pars[At].Name[0] == '_'
                                ? (Rq.Pars[At].Name[1] == '_') ? Rq.Pars[At].Name.Substring(2)
                                              : Rq.Pars[At].Name.Substring(1) : Rq.Pars[At].Name), Value));
                    } while (Index != 0);
                }

                int Count = Rq.ExecPar == Byte.MaxValue ? Rq.Pars.Length : Rq.ExecPar;
                MySqlParameter[] Pars; StringBuilder Var; long Iden = 0; int Affected = 0;

                Rq.Pars.Prepare(0, Count, 2, out Pars, out Var);

                Var.Insert(0, "] SET [");
                Var.Insert(0, Rq.TableName);
                Var.Insert(0, "\nUPDATE [");
                Var.Append("] WHERE [");
                Var.Append(Rq.Field == null ? "Id" : Rq.Field);
                Var.Append('=');
                Var.Append(Rq.Id);

                if (Rq.Cond != null)
                    Var.Append(Rq.Cond);

                S.Execute(Var.ToString(), ref Iden, ref Affected, Pars);

                if (Rq.ExecAfter != 0)
                    Program.ExecAfter[(int)Rq.ExecAfter](S, Rq.Pars, Rq.ExecPar, SqlTranType.ID, Rq.Id);

                S.UserActivity(Rq.UserId, Rq.UserType, Rq.ActForm, (byte)EUserAct.UpdateRecord, string.Format("[{0}] : {1}", Rq.Id, Rq.ActInfo));
                return Ok<string>(JSON.Serialize<int>(Affected, Program.TJson));
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); };
        }

        [HttpPost]
        public async Task<IHttpActionResult> UpdateField()
        {
            try
            {
                RequestUpdateField Rq = await Request.RequestJson<RequestUpdateField>();
                if (Rq.UniqIndex != -1)
                {
                    int Index = Rq.UniqIndex;
                    do
                    {
                        int At = Index % Rq.Pars.Length;
                        Index /= Rq.Pars.Length;
                        int Type = Rq.Pars[At].Type;
                        string Value = Rq.Pars[At].Value;
                        if (!TWebUtil.ParamEmpty[Type](Value))
                            if (S.ExecuteScalar(@"
SELECT 1 FROM [<TABLE_NAME>] WHERE [" + (Rq.Pars[At].Name[0] == '_'
                                ? (Rq.Pars[At].Name[1] == '_') ? Rq.Pars[At].Name.Substring(2)
                                              : Rq.Pars[At].Name.Substring(1) : Rq.Pars[At].Name) + @"] = @0" + Rq.UniqCond,
                                new MySqlParameter("@0",
                                    TWebUtil.IsParamEnum[Type] ? TWebUtil.ParamValue[Type](Value) : Value)
                            ) != null) return Ok(new TJsonError("Duplicate at [" + Rq.Pars[At].Name + "] = '" + Value + "'"));
                    } while (Index > 0);
                }

                int Count = Rq.ExecPar == Byte.MaxValue ? Rq.Pars.Length : Rq.ExecPar;
                MySqlParameter[] Pars; StringBuilder Var; long Iden = 0; int Affected = 0;

                Rq.Pars.Prepare(0, Count, 0, out Pars, out Var);
                Array.Resize(ref Pars, Pars.Length + 1);
                Pars[Pars.Length - 1] = new MySqlParameter("@Old", Rq.OldValue);

                Var.Insert(0, "] SET [");
                Var.Insert(0, Rq.TableName);
                Var.Insert(0, "\nUPDATE [");
                Var.Append("] WHERE [")
                   .Append((Rq.Field == null) ? "Id" : Rq.Field)
                   .Append("] = @Old");
                if (Rq.Cond != null)
                    if (Rq.Cond.StartsWith("<CD>") && Rq.NewValue.Length == 0 && Rq.OldValue.Length > 0)
                        return Ok(new TJsonError("Empty Value."));
                    else
                        Var.Append(" AND EXISTS (SELECT NULL FROM [<TABLE_NAME>] WHERE [Value] = <CD>@Old)");

                S.Execute(Var.ToString(), ref Iden, ref Affected, Pars);

                if (Rq.ExecAfter != 0) Program.ExecAfter[(int)Rq.ExecAfter](S, Rq.Pars, Rq.ExecPar, SqlTranType.String, Rq.OldValue);

                S.UserActivity( Rq.UserId, Rq.UserType, Rq.ActForm, (byte)EUserAct.UpdateRecord, "Update [" + Rq.OldValue + "] : " + Rq.ActInfo);
                return Ok<string>(JSON.Serialize<int>(Affected, Program.TJson));
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); };
        }
    }
}
