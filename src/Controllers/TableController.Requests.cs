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

        /// <summary>
        /// Request body for a new record. Pars carries the column values, and UserId, UserType,
        /// ActForm and ActInfo have the same roles they play in the delete request.
        /// </summary>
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

        /// <summary>
        /// Body of PostUpdateField. Par.Type selects the SQL type and the value converter, and Id
        /// is written into the WHERE clause as a number.
        /// </summary>
        public class RequestUpdateField
        {
            public string TableName;
            public uint Id;
            public RequestParam Par;
        }

        /// <summary>
        /// Body of PostUpdateFields. Pars goes to Cn.Sql_Pars, which builds the statement text that
        /// the WHERE on Id is appended to.
        /// </summary>
        public class RequestUpdateFields
        {
            public string TableName;
            public uint Id;
            public RequestParam[] Pars;
        }

        /// <summary>
        /// Body of PostDeleteRecord. TranTables lists "table column [field]" entries, of which only
        /// even positions are checked. TranCond and Cond are raw SQL fragments. BeforeDelete and
        /// ExecAfter are hook indexes where 0 means none, and ExecPars is passed to the ExecAfter
        /// hook.
        /// </summary>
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

        /// <summary>
        /// Body of PostNewTranId. An empty StationField drops the station from both the lookup and
        /// the insert. TranType and StationId together form the lock key.
        /// </summary>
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

        /// <summary>
        /// Body of PostNewTranNo. TranType is stored as Type in TranHistory, and TranTable is only
        /// searched for a row that already uses the reused number.
        /// </summary>
        public class RequestNewTranNo
        {
            public string TranTable;
            public byte TranType;
            public string TranField;
            public string StationField;
            public ushort StationId;
            public ushort User;
        }

        /// <summary>
        /// Body of PostTranExist. Field is the referencing column for two-part TranTables entries,
        /// and Cond is appended after AND.
        /// </summary>
        public class RequestTranExist
        {
            public string Field;
            public string TranTables;
            public string Cond;
            public uint Id;
        }

        /// <summary>
        /// Shared by the Fetch actions and PostQuery. The Fetch actions run Sql with Pars, while
        /// PostQuery builds its text from Pars and reads the columns named in the comma-separated
        /// Fields.
        /// </summary>
        public class RequestQuery
        {
            public string Sql;
            public MySqlParameter[] Pars;
            public string Fields;
        }

        public class RequestQueryProgress
        {
            public string Sql;
            public MySqlParameter[] Pars;
            /// <summary>
            /// Names the ProgressLoader entry that FetchConcatenatedSql updates every ten rows and
            /// removes when it finishes.
            /// </summary>
            public int ProgressId;
        }

        /// <summary>
        /// Names go into backtick-quoted identifiers after escaping, and Value is bound as a
        /// string.
        /// </summary>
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

        /// <summary>
        /// Fields is comma-separated, and Pars supplies the parameters for the generated statement.
        /// </summary>
        public class RequestFieldsFromId
        {
            public string TableName;
            public string Fields;
            public uint Id;
            public MySqlParameter[] Pars;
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
            public string Sql;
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

        /// <summary>
        /// Body of OnMarkValue: Value is written to Field, and User to UserField, for each id in
        /// IdArr.
        /// </summary>
        public class RequestMarkValue
        {
            public string TableName;
            public string Field;
            public byte Value;
            public string UserField;
            public ushort User;
            public uint[] IdArr;
        }

        /// <summary>
        /// Body of OnMarkTime: each item's Checked flag chooses between Pub.OutSrc() and 0 for
        /// Field.
        /// </summary>
        public class RequestMarkTime
        {
            public string TableName;
            public string Field;
            public string UserField;
            public ushort User;
            public IdCheckedRec[] Items;
        }

        /// <summary>
        /// A Parent of 0 gets 0 back without a query.
        /// </summary>
        public class RequestCountSubAccts
        {
            public string TableName;
            public ushort Parent;
        }

        /// <summary>
        /// Data holds one string array per signatory, with name, position, heading and width at
        /// indexes 1 to 4. Its order becomes No.
        /// </summary>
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

        /// <summary>
        /// Digits is the width of the number after Prefix. Cond is raw SQL appended after the code
        /// filter in both of OnNewCode's queries.
        /// </summary>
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
                // The completed task returns at once, so everything below runs synchronously.
                await Task.CompletedTask;
                // Only the first row is used: its first two columns, trimmed and upper-cased, plus
                // TApp.Database. An empty result gives JSON null.
                using (MySqlDataReader rdr = Cn.ExecuteQuery(DATABASE_LIST_QRY))
                {
                    if (rdr.Read())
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
                // The query text puts TApp.Database between two constant fragments.
                using (MySqlDataReader rdr = Cn.ExecuteQuery(DATABASE_SETTINGS_QRY + TApp.Database + DATABASE_SETTINGS_TABLE))
                {
                    if (rdr.Read())
                    {
                        string[] output = new string[4];
                        output[0] = rdr.GetString(0).TrimEnd().ToUpper();
                        output[1] = rdr.GetString(1).TrimEnd().ToUpper();
                        output[2] = TApp.Database;
                        // The third column is added as text in a fourth element, whatever its
                        // type, through GetValue and ToString.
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
    }
}
