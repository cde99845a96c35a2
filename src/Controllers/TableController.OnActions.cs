/*
 * Updates flag columns and signatory rows, counts child accounts and finds the next unused code,
 * in MySQL tables named by the client. Table and field names pass through SqlName, which accepts
 * only letters, digits, underscore, dollar and dot and throws otherwise. Values travel as
 * MySqlParameter objects. The batch actions build the command text and parameter set once, then
 * rerun it for each item after changing parameter values. Exceptions become responses through
 * TWebUtil.Error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web;
using System.Web.Hosting;
using MySql.Data.MySqlClient;
using Jil;
using System.Data;
using TLibs;
using TWebApi;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// The pattern is anchored at both ends, so the whole name must match. "tbl.col" and
        /// "a_b$1" pass, while a space, a backtick or an empty string throws ArgumentException.
        /// </summary>
        private static string SqlName(string Name)
        {
            if (Name == null || !Regex.IsMatch(Name, @"^[A-Za-z0-9_$.]+$"))
                throw new ArgumentException("Invalid table or field name.");

            return Name;
        }

        /// <summary>
        /// Sets Field to Value and UserField to User on every id in IdArr, and stamps dtaddedited.
        /// Rows whose inactive column equals 1 are skipped by the WHERE clause.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> OnMarkValue()
        {

            try
            {
                RequestMarkValue req = await TWebUtil.RequestJson<RequestMarkValue>(Request);

                // The parameters are created once. Only @Id changes inside the loop, so all
                // updates share the command text and the other values.
                MySqlParameter[] pars = new MySqlParameter[4];
                pars[0] = new MySqlParameter("@Inactive", MySqlDbType.Int16) { Value = 1 };
                pars[1] = new MySqlParameter("@Value", MySqlDbType.Int16) { Value = req.Value };
                pars[2] = new MySqlParameter("@User", MySqlDbType.VarChar) { Value = req.User };
                pars[3] = new MySqlParameter("@Id", MySqlDbType.UInt32);

                // Every name is checked while this array is built, before any update runs, so one
                // bad name fails the request with no rows touched.
                string[] sArr =
                    {
                        "UPDATE ", SqlName(req.TableName),
                        " SET ", SqlName(req.Field), " = @Value, ", SqlName(req.UserField), " = @User, dtaddedited = NOW() WHERE (inactive IS NULL OR inactive != @Inactive) AND id = @Id"
                    };

                string cmd = string.Concat(sArr);

                // Each id runs as its own statement. An empty IdArr updates nothing and still
                // returns null.
                foreach (uint Id in req.IdArr)
                {
                    pars[3].Value = Id;
                    TSql.NonQuery(Cn, cmd, pars);
                }

                return Ok<object>(null);
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }

        /// <summary>
        /// Works like OnMarkValue, except that the value written to Field depends on each item's
        /// Checked flag instead of one fixed value.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> OnMarkTime()
        {
            try
            {
                RequestMarkTime req = await TWebUtil.RequestJson<RequestMarkTime>(Request);

                // OutSrc is read once per request, so every checked row in the batch receives the
                // same value.
                int outsrc = Pub.OutSrc();

                MySqlParameter[] pars = new MySqlParameter[4];
                pars[0] = new MySqlParameter("@Inactive", MySqlDbType.Int16) { Value = 1 };
                pars[1] = new MySqlParameter("@OutSrc", MySqlDbType.Int16) { Value = 0 };
                pars[2] = new MySqlParameter("@User", MySqlDbType.VarChar) { Value = req.User };
                pars[3] = new MySqlParameter("@Id", MySqlDbType.UInt32);

                string[] sArr =
                    {
                        "UPDATE ", SqlName(req.TableName),
                        " SET ", SqlName(req.Field), " = @OutSrc, ", SqlName(req.UserField),
                        " = @User, dtaddedited = NOW() WHERE (inactive IS NULL OR inactive != @Inactive) AND id = @Id"
                    };

                string cmd = string.Concat(sArr);

                foreach (IdCheckedRec rec in req.Items)
                {
                    pars[3].Value = rec.Id;
                    // For example, with OutSrc 3, the items {Id 5, Checked 1} and {Id 6, Checked
                    // 0} write 3 to row 5 and 0 to row 6. Any Checked value other than 1 counts as
                    // unchecked.
                    pars[1].Value = rec.Checked == 1 ? outsrc : 0;

                    TSql.NonQuery(Cn, cmd, pars);
                }

                // The reply gives the number of items sent, for example "Count=2", not the number
                // of rows that matched.
                return Ok<string>(Jil.JSON.Serialize(string.Format("Count={0}", req.Items.Length), TJSON.utf8NoBOM));
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }

        /// <summary>
        /// Counts the rows with inactive=0 whose Parent equals the request's Parent.
        /// </summary>
        public async Task<IHttpActionResult> OnCountSubAccts()
        {
            try
            {
                RequestCountSubAccts req = await TWebUtil.RequestJson<RequestCountSubAccts>(Request);

                // Parent 0 returns 0 without touching the database.
                if (req.Parent == 0)
                {
                    return Ok<string>(Jil.JSON.Serialize(0, TJSON.utf8NoBOM));
                }

                object SubAccts = TSql.Scalar(Cn, ("SELECT count(id) FROM `" + SqlName(req.TableName) + "` WHERE inactive=0 AND Parent = @Parent"), new MySqlParameter("@Parent", MySqlDbType.Int16) { Value = req.Parent });

                // The count is converted with ToInt before serialization.
                return Ok<string>(Jil.JSON.Serialize(SubAccts.ToInt(), TJSON.utf8NoBOM));
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }

        /// <summary>
        /// Replaces the signatory list for one user, user type and form. The active rows are
        /// deleted, then each Data entry is inserted with its position as No.
        /// </summary>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> OnSaveSignatories()
        {
            try
            {
                RequestSaveSignatories req = await TWebUtil.RequestJson<RequestSaveSignatories>(Request);

                MySqlParameter UserId = new MySqlParameter("@UserId", MySqlDbType.VarChar) { Value = req.UserId };
                MySqlParameter UserType = new MySqlParameter("@UserType", MySqlDbType.VarChar) { Value = req.UserType };
                MySqlParameter ActForm = new MySqlParameter("@ActForm", MySqlDbType.VarChar) { Value = req.ActForm };
                MySqlParameter No = new MySqlParameter("@No", MySqlDbType.Int16) { Value = 0 };
                MySqlParameter Name = new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = string.Empty };
                MySqlParameter Position = new MySqlParameter("@Position", MySqlDbType.VarChar) { Value = string.Empty };
                MySqlParameter Heading = new MySqlParameter("@Heading", MySqlDbType.VarChar) { Value = string.Empty };
                MySqlParameter Width = new MySqlParameter("@Width", MySqlDbType.Int16) { Value = 0 };

                // The delete must run before the inserts so that they form the complete new list.
                // Only rows with Inactive = 0 are removed.
                TSql.NonQuery(Cn, "DELETE FROM tblactformsig WHERE Inactive = 0 AND UserId = @UserId AND UserType = @UserType AND ActForm = @ActForm", UserId, UserType, ActForm);

                string[][] Data = req.Data;
                // Each entry is read by position: index 1 is the name, 2 the position, 3 the
                // heading and 4 the width. Every entry therefore needs at least five elements.
                // Element 0 is not read, and No comes from the loop index.
                for (int i = 0; i < Data.Length; i++)
                {
                    string[] sArr = Data[i];

                    No.Value = i;
                    Name.Value = sArr[1];
                    Position.Value = sArr[2];
                    Heading.Value = sArr[3];
                    Width.Value = TSys.Str.ToSingle(sArr[4]);

                    // UserId fills both the owner column and UserAdded.
                    TSql.NonQuery(Cn, "INSERT INTO tblactformsig(UserId,UserType,ActForm,No,Name,Position,Heading,Width,UserAdded,DTAdded) VALUES(@UserId,@UserType,@ActForm,@No,@Name,@Position,@Heading,@Width,@UserId,NOW())", UserId, UserType, ActForm, No, Name, Position, Heading, Width);
                }

                return Ok<object>(null);
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }


        /// <summary>
        /// Reads back the active signatories for the same user, type and form that
        /// OnSaveSignatories writes, ordered by No.
        /// </summary>
        public async Task<IHttpActionResult> OnGetSignatories()
        {
            try
            {
                RequestGetSignatories req = await TWebUtil.RequestJson<RequestGetSignatories>(Request);

                MySqlParameter UserId = new MySqlParameter("@UserId", MySqlDbType.VarChar) { Value = req.UserId };
                MySqlParameter UserType = new MySqlParameter("@UserType", MySqlDbType.VarChar) { Value = req.UserType };
                MySqlParameter ActForm = new MySqlParameter("@ActForm", MySqlDbType.VarChar) { Value = req.ActForm };

                List<NoNamePosition> Output = new List<NoNamePosition>();

                using (MySqlDataReader Read = TSql.DataReader(Cn, "SELECT No,Name,Position,Heading,Width FROM tblactformsig WHERE Inactive = 0 AND UserId = @UserId AND UserType = @UserType AND ActForm = @ActForm ORDER BY No", UserId, UserType, ActForm))
                    while (Read.Read())
                    {
                        // No is narrowed to byte and Width to ushort by plain casts.
                        Output.Add(new NoNamePosition
                        {
                            No = (byte)Read.GetInt32(0),
                            Name = Read.GetString(1),
                            Position = Read.GetString(2),
                            Heading = Read.GetString(3),
                            Width = (ushort)Read.ToSingle(4)
                        });
                    }

                return Ok<string>(Jil.JSON.Serialize(Output, TJSON.utf8NoBOM));
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }

        /// <summary>
        /// Produces the next unused code, made of Prefix followed by a number zero-padded to Digits
        /// digits.
        /// </summary>
        public async Task<IHttpActionResult> OnNewCode()
        {
            try
            {
                RequestNewCode req = await TWebUtil.RequestJson<RequestNewCode>(Request);

                string Prefix = req.Prefix;
                MySqlParameter find = new MySqlParameter("@Find", MySqlDbType.VarChar) { Value = Prefix + "%" };

                // Finds the highest existing code that has this prefix and exactly Prefix.Length +
                // Digits characters. Cond is inserted as raw SQL after the LIKE test, so it must
                // begin with a connector such as AND, or be empty.
                object Last = Cn.Scalar(("SELECT MAX(code) FROM `" + SqlName(req.TableName) + "` WHERE code LIKE @Find " + req.Cond + " AND LENGTH(code) = " + (Prefix.Length + req.Digits)), find);
                // The digits after the prefix seed the counter, and counting starts from 0 when no
                // code matches. For example, prefix "AC" with 4 digits and a maximum of "AC0041"
                // gives 41, so the loop first tries AC0042.
                uint count = Last != null ? Last.ToString().Substring(Prefix.Length).ToUInt32() : 0;

                string FinalAcct = string.Empty;
                MySqlParameter Code = new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = string.Empty };
                // Keeps incrementing until no row under Cond has the candidate code. PadLeft never
                // truncates, so once the count needs more than Digits digits the code comes out
                // longer.
                do
                {
                    ++count;

                    FinalAcct = Prefix + count.ToString().PadLeft(req.Digits, '0');
                    Code.Value = FinalAcct;

                } while (Cn.Scalar(("SELECT id FROM " + SqlName(req.TableName) + " WHERE code = @Code " + req.Cond), Code) != null);

                return Ok<string>(Jil.JSON.Serialize(FinalAcct, TJSON.utf8NoBOM));
            }
            catch (Exception ex)
            {
                return TWebUtil.Error(ex);
            }
        }
    }
}
