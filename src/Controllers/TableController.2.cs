// TABLE Controller
using System;
using System.Web.Http;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using TLibs;
using TWebApi;
using Jil;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        #region DATA STRUCTURES

        public partial class RequestChangePassword
        {
        }

        public class RequestNewRecord
        {
            public string TableName;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateRecord
        {
            public string TableName;
            public string Field;
            public uint Id;
            public string Cond;
            public RequestParam[] Pars;
            public short UniqIndex;
            public string UniqCond;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            public RequestParam Par;
        }

        public class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public RequestParam[] Pars;
        }

        public class RequestDeleteRecord
        {
            public string TableName;
            public string TranTables;
            public string TranCond;
            public uint Id;
            public string Cond;
            public byte BeforeDelete;
            public byte ExecAfter;
            public RequestParam[] ExecPars;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestNewTranId
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public uint TranNo;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestNewTranNo
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        public class RequestTranExist
        {
            public string Field;
            public string TranTables;
            public string Cond;
            public uint Id;
        }

        public class RequestQuery
        {
            public byte[] Sql;
            public RequestParam[] Pars;
        }

        public class RequestQueryProgress
        {
            public byte[] Sql;
            public RequestParam[] Pars;
            public int ProgressId;
        }

        public class RequestIdFromField
        {
            public string TableName;
            public string Field;
            public string Value;
        }

        public class RequestFieldFromId
        {
            public string TableName;
            public string Field;
            public uint Id;
        }

        public class RequestFieldsFromId
        {
            public string TableName;
            public string Fields;
            public uint Id;
        }

        public class RequestIdCheckExist
        {
            public string Table;
            public string Cond;
        }

        public class RequestIdName
        {
            public string TableName;
            public string Name;
            public bool AutoCode;
        }

        public class RequestNonQuery
        {
            public byte[] Sql;
            public RequestParam[] Pars;
            public byte Multiple;
            public byte ExecAfter;
            public short ExecPar;
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string ActInfo;
        }

        public class RequestRetrieveFile
        {
            public string SaveFolder;
            public string Database;
            public string ImageTable;
            public uint ImageId;
            public string FileName;
        }

        public class RequestMarkValue
        {
            public string TableName;
            public string Field;
            public byte Value;
            public string UserField;
            public ushort User;
            public uint[] IdArr;
        }

        public class RequestMarkTime
        {
            public string TableName;
            public string Field;
            public string UserField;
            public ushort User;
            public IdCheckedRec[] Items;
        }

        public class RequestCountSubAccts
        {
            public string TableName;
            public ushort Parent;
        }

        public class RequestSaveSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
            public string[][] Data;
        }

        public class RequestGetSignatories
        {
            public uint UserId;
            public byte UserType;
            public byte ActForm;
        }

        public class RequestNewCode
        {
            public string TableName;
            public string Prefix;
            public byte Digits;
            public string Cond;
        }
        #endregion

        //   Get list of databases.
        [HttpPost]
        public async Task<IHttpActionResult> GetDatabases()
        {
            try
            {
                await Task.CompletedTask;
                using (MySqlDataReader rdr = S.ExecuteQuery(DATABASE_LIST_QRY))
                {
                    if (Fx.HasRows(rdr))
                    {
                        string[] output = new string[3];
                        output[0] = rdr.GetString(0).TrimEnd().ToUpper();
                        output[1] = rdr.GetString(1).TrimEnd().ToUpper();
                        output[2] = TApp.Database;
                        return TWebUtil.OkJson(output);
                    }
                    else
                    {
                        return Ok<object>(null);
                    }
                }
            }
            catch (Exception ex)
            {
                return ExceptionError(ex);
            }
        }

        //   Get database specific settings.
        [HttpPost]
        public async Task<IHttpActionResult> GetDatabaseSettings()
        {
            try
            {
                await Task.CompletedTask;
                using (MySqlDataReader rdr = S.ExecuteQuery(DATABASE_SETTINGS_QRY + TApp.Database + DATABASE_SETTINGS_TABLE))
                {
                    if (Fx.HasRows(rdr))
                    {
                        string[] output = new string[4];
                        output[0] = rdr.GetString(0).TrimEnd().ToUpper();
                        output[1] = rdr.GetString(1).TrimEnd().ToUpper();
                        output[2] = TApp.Database;
                        output[3] = rdr.GetValue(2).ToString();
                        return TWebUtil.OkJson(output);
                    }
                    else
                    {
                        return Ok<object>(null);
                    }
                }
            }
            catch (Exception ex)
            {
                return ExceptionError(ex);
            }
        }

        //   Generic method to login to the system. 
        [HttpPost]
        public async Task<IHttpActionResult> Login()
        {
            try
            {
                Program.PrepareSqls(S);
                RequestLoginData req = await TWebUtil.RequestJson<RequestLoginData>(Request);
                string sql = Program.UserSql[req.Select];
                if (req.Select == 0)
                    sql = sql.F(req.TableName);
                sql = sql.Replace("#", TApp.Database).Replace("`", "") + " AND " + req.PpField + " = @Pp " + req.Cond;
                using (MySqlDataReader rdr = S.ExecuteQuery(sql, TConnection.CreateParameter("Cc", MySqlDbType.String, req.Cc), TConnection.CreateParameter("Pp", MySqlDbType.String, TConnection.Encrypt(req.Pp))))
                {
                    if (Fx.HasRows(rdr))
                    {
                        uint rights = rdr.GetUInt32(0);
                        if (req.Revalidate)
                        {
                            return Ok(Jil.JSON.Serialize(new string[] { rights.ToString() }, TWebUtil.JsonOptions));
                        }
                        else
                        {
                            int count = rdr.FieldCount;
                            string[] output = new string[count + 3];
                            decimal level = rights * 0.01m;
                            decimal subLevel = Math.Truncate((level - Math.Truncate(level)) * 100);
                            output[0] = subLevel + " " + rights;
                            for (int i = 1; i < count; i++)
                                output[i] = rdr.GetValue(i).ToString();
                            uint userId = Convert.ToUInt32(output[1]);
                            string userName = output[2];
                            S.Setting("UpdateSetting", TApp.Database, req.TableName + ".LoginUserType.LatestQuery", userId, userName);
                            output[count - 1] = output[count - 1].ToUpper();
                            output[count - 2] = output[count - 2].ToUpper();
                            output[count] = Program.Sessions.Count.ToString();
                            output[count + 1] = TApp.Database;
                            string[] keys = req.AppSettings.Split(new char[] { ',' });
                            string settings = string.Empty;
                            for (int i = 0; i < keys.Length; i++)
                                settings = settings + "," + Program.GetAppSetting(keys[i], "");
                            output[count + 2] = settings.Length == 0 ? string.Empty : settings.Substring(1);
                            return Ok(Jil.JSON.Serialize(output, TWebUtil.JsonOptions));
                        }
                    }
                    else
                    {
                        return Ok<object>(null);
                    }
                }
            }
            catch (Exception ex)
            {
                return ExceptionError(ex);
            }
        }

        //   Generic method to search for a specific record Id.
        [HttpPost]
        public async Task<IHttpActionResult> SearchId()
        {
            try
            {
                RequestSearchId req = await TWebUtil.RequestJson<RequestSearchId>(Request);
                string sql = req.Sql.Replace('`', ' ');
                switch (sql.Length)
                {
                    case 0:
                        {
                            sql = "SELECT " + req.OtherFields + " FROM " + req.TableName + " WHERE " + req.Cond;
                            break;
                        }

                    case 1:
                        {
                            sql = "SELECT * FROM " + req.TableName + " WHERE " + req.Cond;
                            break;
                        }

                    default:
                        {
                            string c = sql[0] != '(' ? string.Empty : sql[0] + " ";
                            sql = sql + " AS T1 " + c + " WHERE " + req.Cond;
                            break;
                        }
                }

                MySqlParameter[] pars;
                if (req.Pars == null)
                {
                    pars = new MySqlParameter[1];
                    pars[0] = new MySqlParameter("Id", req.Id);
                }
                else
                {
                    pars = TWebUtil.Merge(req.Pars, 1);
                    pars[req.Pars.Length] = new MySqlParameter("Id", req.Id);
                }

                using (MySqlDataReader rdr = S.ExecuteQuery(sql, pars))
                {
                    if (Fx.HasRows(rdr))
                    {
                        int count = rdr.FieldCount;
                        string[] output = new string[count];
                        for (int i = 0; i < count; i++)
                            output[i] = rdr.GetValue(i).ToString();
                        return Ok(Jil.JSON.Serialize(output, TWebUtil.JsonOptions));
                    }

                    return Ok<object>(null);
                }
            }
            catch (Exception ex)
            {
                return ExceptionError(ex);
            }
        }

        //   Generic method to search for a specific record Code.
        [HttpPost]
        public async Task<IHttpActionResult> SearchCode()
        {
            try
            {
                RequestSearchCode req = await TWebUtil.RequestJson<RequestSearchCode>(Request);
                string sql = req.Sql.Replace('`', ' ');
                switch (sql.Length)
                {
                    case 0:
                        {
                            sql = "SELECT " + req.OtherFields + " FROM " + req.TableName + " WHERE " + req.Cond;
                            break;
                        }

                    case 1:
                        {
                            sql = "SELECT * FROM " + req.TableName + " WHERE " + req.Cond;
                            break;
                        }

                    default:
                        {
                            string and = sql[0] != '(' ? string.Empty : sql[0] + " ";
                            sql = sql + " AS T1 " + and + " WHERE " + req.Cond;
                            break;
                        }
                }

                MySqlParameter[] pars;
                if (req.Pars == null)
                {
                    pars = new MySqlParameter[1];
                    pars[0] = new MySqlParameter("Cc", req.Code);
                }
                else
                {
                    pars = TWebUtil.Merge(req.Pars, 1);
                    pars[req.Pars.Length] = new MySqlParameter("Cc", req.Code);
                }

                using (MySqlDataReader rdr = S.ExecuteQuery(sql, pars))
                {
                    if (Fx.HasRows(rdr))
                    {
                        int count = rdr.FieldCount;
                        string[] output = new string[count];
                        for (int i = 0; i < count; i++)
                            output[i] = rdr.GetValue(i).ToString();
                        return Ok(Jil.JSON.Serialize(output, TWebUtil.JsonOptions));
                    }

                    return Okay();
                }
            }
            catch (Exception ex)
            {
                return ExceptionError(ex);
            }
        }
    }
}
