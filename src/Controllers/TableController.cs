/*
 * Exposes HTTP endpoints that let a client look up, query, insert, update and delete table data,
 * and move files, over one shared static connection. Almost every action takes the same path: read
 * the raw body, deserialize it with TJson into a request type, throw when the result is null or a
 * name fails its check, pass the values to a TDbExecute or record helper, and return that result
 * through Ok. Any exception, including the "Invalid request." ones thrown here, goes to
 * HandleException, so a client gets an error result rather than an unhandled fault. Write actions
 * carry BasicAuthenticationFilter; most read and search actions do not. Upload actions put
 * multipart files into temporary folders derived from Cn.Database, and the retrieve and download
 * actions later find files there by relative names that IsRelativeSubPath has vetted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using TLibs;
using TWebApi;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Login body. Every field is passed unchanged to TDbUser.Login, which gives the fields
        /// their meaning. JSON must supply an int for Select and a bool for Revalidate, or
        /// deserialization fails.
        /// </summary>
        public class RequestLoginData
        {
            public string Cc;
            public string Pp;
            public string TableName;
            public string PpField;
            public int Select;
            public string Cond;
            public string AppSettings;
            public bool Revalidate;
        }

        /// <summary>
        /// Body for searchid. Sql arrives encrypted and is decrypted in place before the search.
        /// TableName is checked with IsQualifiedName. OtherFields, Cond and Pars go to
        /// TDbExecute.SearchId unchanged.
        /// </summary>
        public class RequestSearchId
        {
            public string TableName;
            public uint Id;
            /// <summary>
            /// Encrypted statement bytes. Null means none is sent, and null then reaches SearchId
            /// with no decryption step.
            /// </summary>
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            public RequestParam[] Pars;
        }

        /// <summary>
        /// Body for searchcode. It matches RequestSearchId, except that the key is a Code string
        /// instead of a numeric Id.
        /// </summary>
        public class RequestSearchCode
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Cond;
            public RequestParam[] Pars;
        }

        /// <summary>
        /// Body for searchnext. It adds an Operator string, which is passed to
        /// TDbExecute.SearchNext exactly as received.
        /// </summary>
        public class RequestSearchNext
        {
            public string TableName;
            public string Code;
            public byte[] Sql;
            public string OtherFields;
            public string Operator;
            public string Cond;
            public RequestParam[] Pars;
        }

        /// <summary>
        /// Body for searchlike. Field and Value describe the match, and IsWhere is a byte flag that
        /// SearchLike reads as a bool.
        /// </summary>
        public class RequestSearchLike
        {
            public string TableName;
            public string Field;
            public string Value;
            public byte[] Sql;
            public string OtherFields;
            /// <summary>
            /// Only the value 1 counts as true, because the action compares IsWhere == 1. A value
            /// of 0, 2 or 255 all become false.
            /// </summary>
            public byte IsWhere;
            public string Cond;
            public RequestParam[] Pars;
        }

        public partial class RequestChangePassword
        {
            /// <summary>
            /// Table that holds the password column. It is checked with IsQualifiedName because it
            /// is concatenated into the UPDATE text.
            /// </summary>
            public string TableName;
            /// <summary>
            /// Column name of the stored password hash. It must pass IsName, because it appears
            /// twice in the concatenated statement.
            /// </summary>
            public string PpField;
            public uint UserId;
            /// <summary>
            /// OldPp, NewPp and Retype arrive encrypted as strings. They are checked as non-blank
            /// while still encrypted, then replaced with their decrypted text.
            /// </summary>
            public string OldPp;
            public string NewPp;
            public string Retype;
        }

        #region Static & Constructor

        /// <summary>
        /// One connection object, created when the type is first used and shared by every request
        /// on every thread. Its Database value picks the temporary and upload folders, and its
        /// VendorName goes to the query and nonquery helpers.
        /// </summary>
        private static readonly TConnection Cn = DbConfig.GetConnectionToOwner();
        private static ConcurrentDictionary<int, string> UploadResults = new ConcurrentDictionary<int, string>();

        public TableController() { }

        /// <summary>
        /// Tells whether a client-supplied folder or file name is a plain relative path. For
        /// example, "exp/report.pdf" returns true, while "exp/../../web.config" and "\share\x"
        /// return false. The callers also require non-blank text, because an empty string passes
        /// this test.
        /// </summary>
        private static bool IsRelativeSubPath(string path)
        {
            // The split uses both separators, so a mixed form such as a\..\b is examined segment
            // by segment, just like a/../b.
            foreach (string part in path.Split('/', '\\'))
            {
                // A ".." segment would step above the base folder, so the method returns false at
                // the first one. A segment holding any character that file names forbid, such as
                // ':' on Windows, also fails.
                if (part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    return false;
            }
            // This test runs last, so a path whose segments are all valid but which is rooted,
            // such as /x, is still refused.
            return !Path.IsPathRooted(path);
        }

        #endregion

        #region Api

        /// <summary>
        /// Returns the CompanyNoLogo configuration value as text. Any non-string value, including
        /// null, becomes an empty string.
        /// </summary>
        [Route("companynl"), HttpGet]
        public async Task<IHttpActionResult> CompanyNoLogo()
        {
            try
            {
                // A new TSysConfig is built on every call; only the shared connection is reused.
                TSysConfig scf = new TSysConfig(Cn);
                dynamic res = await scf.GetConfigValueAsync("CompanyNoLogo");
                // res is dynamic, so "as string" yields null for any value that is not a string,
                // and ?? then turns that null into "".
                return Ok(res as string ?? "");
            }
            catch (Exception ex)
            {
                // HandleException builds the error response. Every action in this controller ends
                // in the same way, so errors reach clients in one shape.
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Same lookup as companynl, but for the Company key. A missing or non-string value also
        /// comes back as "".
        /// </summary>
        [Route("company"), HttpGet]
        public async Task<IHttpActionResult> Company()
        {
            try
            {
                TSysConfig scf = new TSysConfig(Cn);
                dynamic res = await scf.GetConfigValueAsync("Company");
                return Ok(res as string ?? "");
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Checks a login by passing every field of the body to TDbUser.Login, then returns the
        /// TLoginResult. Unlike the write routes, this route has no BasicAuthenticationFilter
        /// attribute.
        /// </summary>
        [Route("login"), HttpPost]
        public async Task<IHttpActionResult> Login()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestLoginData req = TJson.Deserialize<RequestLoginData>(body);
                // A null result from deserialization becomes a plain exception, so it is reported
                // through HandleException like any other failure.
                if (req == null)
                    throw new Exception("Invalid request.");
                TLoginResult res = TDbUser.Login(Cn, req.Cc, req.Pp, req.TableName, req.PpField, req.Select, req.Cond, req.AppSettings, req.Revalidate);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns dropdown items for one record found by its numeric Id, using an optional
        /// encrypted statement plus extra fields, condition and parameters.
        /// </summary>
        [Route("searchid"), HttpPost]
        public async Task<IHttpActionResult> SearchId()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestSearchId req = TJson.Deserialize<RequestSearchId>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // The table name is validated before any database work. The message uses nameof,
                // so the client sees which field was rejected.
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                // Decryption happens only when Sql is present, and the decrypted bytes replace the
                // encrypted ones in the same field.
                if (req.Sql != null)
                    req.Sql = Security.Decrypt(req.Sql);
                // The two null arguments fill SearchId parameters that this route never exposes.
                // The client's Pars list is passed on as is.
                TDropdownItems tbl = TDbExecute.SearchId(Cn, req.TableName, req.Id, req.Sql, null, req.OtherFields, req.Cond, null, req.Pars);
                return Ok(tbl);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Same flow as searchid, but the search key is a Code string.
        /// </summary>
        [Route("searchcode"), HttpPost]
        public async Task<IHttpActionResult> SearchCode()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestSearchCode req = TJson.Deserialize<RequestSearchCode>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (req.Sql != null)
                    req.Sql = Security.Decrypt(req.Sql);
                // The two empty strings fill SearchCode parameters that this route always leaves
                // blank; the other values come from the body.
                TDropdownItems tbl = TDbExecute.SearchCode(Cn, req.TableName, req.Code, req.Sql, "", "", req.OtherFields, req.Cond, null, req.Pars);
                return Ok(tbl);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Same flow as searchcode, with the client's Operator text passed to TDbExecute.SearchNext
        /// next to the Code.
        /// </summary>
        [Route("searchnext"), HttpPost]
        public async Task<IHttpActionResult> SearchNext()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestSearchNext req = TJson.Deserialize<RequestSearchNext>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (req.Sql != null)
                    req.Sql = Security.Decrypt(req.Sql);
                TDropdownItems tbl = TDbExecute.SearchNext(Cn, req.TableName, req.Code, req.Sql, req.OtherFields, req.Operator, req.Cond, null, req.Pars);
                return Ok(tbl);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Pattern search over Field with Value. It follows the same validation and decryption
        /// steps as the other search routes.
        /// </summary>
        [Route("searchlike"), HttpPost]
        public async Task<IHttpActionResult> SearchLike()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestSearchLike req = TJson.Deserialize<RequestSearchLike>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (req.Sql != null)
                    req.Sql = Security.Decrypt(req.Sql);
                // 100 is a fixed sixth argument that the client cannot change. The IsWhere byte is
                // turned into the bool that SearchLike takes.
                TDropdownItems tbl = TDbExecute.SearchLike(Cn, req.TableName, req.Field, req.Value, req.Sql, 100, req.OtherFields, req.IsWhere == 1, req.Cond, null, req.Pars);
                return Ok(tbl);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Changes a stored password with a single UPDATE. The UPDATE matches a row only when both
        /// the Id and the SHA2-256 hash of the old password agree, so a wrong old password updates
        /// no row instead of throwing.
        /// </summary>
        [Route("changepassword"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> ChangePassword()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                RequestChangePassword req = TJson.Deserialize<RequestChangePassword>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // Table and column names cannot be bound as parameters. They are therefore checked
                // here, and only names that pass IsQualifiedName and IsName are concatenated into
                // the statement below.
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (!req.PpField.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.PpField));
                // Blankness is tested on the encrypted text, and each value is decrypted right
                // after its own check. The length, content and equality rules further down
                // therefore apply to the decrypted passwords.
                if (!req.OldPp.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.OldPp));
                req.OldPp = Security.Decrypt(req.OldPp);
                if (!req.NewPp.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.NewPp));
                req.NewPp = Security.Decrypt(req.NewPp);
                if (!req.Retype.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.Retype));
                req.Retype = Security.Decrypt(req.Retype);
                // The bounds are inclusive: 8 and 64 characters pass, while 7 or 65 fail. The
                // message is prefixed with the table's TableTitle.
                if (req.NewPp.Length < 8 || req.NewPp.Length > 64)
                    throw new Exception(req.TableName.TableTitle() + ": " + QQ.PpMustHaveSpecificLength);
                // IsPassword decides the content rule. When it fails, the client gets the
                // letters-and-numbers message for the same table title.
                if (!req.NewPp.IsPassword())
                    throw new Exception(req.TableName.TableTitle() + ": " + QQ.PpMustHaveLettersAndNumbers);
                // String != is an ordinal comparison, so "Abc12345" and "abc12345" count as
                // different and the request fails.
                if (req.NewPp != req.Retype)
                    throw new Exception(req.TableName.TableTitle() + ": " + QQ.PpNotSame);
                // The passwords and the user id go in through ?NewPp, ?OldPp and ?UserId, and the
                // database's SHA2 function hashes them. The column is compared to, and set to, the
                // hash, never the plain text. For example, UserId 7 with a wrong old password
                // matches no row.
                string s = "Update " + req.TableName + " Set " + req.PpField + "=SHA2(?NewPp,256) Where Id=?UserId And " + req.PpField + "=SHA2(?OldPp,256)";
                // Security.Encrypt turns the finished text into the SByte[] form that this
                // TDbExecute.NonQuery overload takes.
                SByte[] sql = Security.Encrypt(s);
                RequestParam[] pars = new RequestParam[3];
                // All three parameters use Type 0, and the uint user id is sent as its decimal
                // string.
                pars[0] = new RequestParam { Name = "?UserId", Value = req.UserId.ToString(), Type = 0 };
                pars[1] = new RequestParam { Name = "?OldPp", Value = req.OldPp, Type = 0 };
                pars[2] = new RequestParam { Name = "?NewPp", Value = req.NewPp, Type = 0 };
                // The NonQuery result is returned unchanged, so the client gets whatever it
                // reports for the update.
                object res = TDbExecute.NonQuery(Cn, sql, pars);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Inserts a record. The body is deserialized without a target type, and the runtime shape
        /// of the result decides the branch taken.
        /// </summary>
        [Route("newrecord"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewRecord()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                object req = TJson.Deserialize(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // The object's type is whatever TJson chose for the body, so reflection checks for
                // an IsSave property holding an int.
                Type typ = req.GetType();
                PropertyInfo p0 = typ.GetProperty(nameof(TParentRecord.IsSave));
                if (p0 != null && p0.GetValue(req) is int)
                {
                    TUploadResult u = new TUploadResult();
                    u.FileName = req as string;
                    return Ok(u);
                }
                else
                {
                    // TDataParam takes the loose object apart into the table (Tbl), the record
                    // (Rec) and the parameters (Pars) that drive the insert.
                    TDataParam p = new TDataParam(req);
                    TChildToSave c = new TChildToSave();
                    // rc is c seen as a TChildRecord. Both go to NewRecord, and c.FileName is read
                    // afterwards to report what was set during the save.
                    TChildRecord rc = c as TChildRecord;
                    TSaveSubAccount sa = TDbExecute.NewRecord(Cn, p.Tbl, p.Rec, c, rc, p.Pars);
                    // The code is fetched through the returned Ctl after NewRecord returns, so it
                    // is looked up for the record that was just written.
                    dynamic code = await sa.Ctl.GetCodeByIdAsync();
                    TUploadResult res = new TUploadResult();
                    // The new Id is read from slot 1 of p.Rec after the insert, together with the
                    // fetched code and the child's file name.
                    res.Id = p.Rec.GetAt<uint>(1);
                    res.Code = code;
                    res.FileName = c.FileName;
                    return Ok(res);
                }
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Updates a record. It branches the same way as newrecord, then calls
        /// TDbExecute.UpdateRecord in place of NewRecord.
        /// </summary>
        [Route("updaterecord"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateRecord()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                object req = TJson.Deserialize(body);
                if (req == null)
                    throw new Exception("Invalid request.");

                Type typ = req.GetType();
                PropertyInfo p0 = typ.GetProperty(nameof(TParentRecord.IsSave));
                if (p0 != null && p0.GetValue(req) is int)
                {
                    TUploadResult u = new TUploadResult();
                    u.FileName = req as string;
                    return Ok(u);
                }
                else
                {
                    TDataParam p = new TDataParam(req);
                    TChildToSave c = new TChildToSave();
                    TChildRecord rc = c as TChildRecord;
                    TSaveSubAccount sa = TDbExecute.UpdateRecord(Cn, p.Tbl, p.Rec, c, rc, p.Pars);
                    dynamic code = await sa.Ctl.GetCodeByIdAsync();
                    TUploadResult res = new TUploadResult();
                    // The Id comes from AscValue0 of the main row, read as text and then parsed.
                    // Text that is not a uint makes uint.Parse throw, and HandleException reports
                    // it.
                    res.Id = uint.Parse(p.Rec.MainRecordRow.AscValue0.ToStr());
                    res.Code = code;
                    res.FileName = c.FileName;
                    // The record's Modified value after the update is cast to string and returned
                    // with the id, code and file name.
                    res.Modified = (string)p.Rec.Modified;
                    return Ok(res);
                }
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Serves two body shapes. A body with a string FldTable property goes whole to
        /// UpdateField, and anything else is read as a TFieldsRecord and sent to UpdateFields. Both
        /// return the TSaveResult.
        /// </summary>
        [Route("updatefield"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateField()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                object req = TJson.Deserialize(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                Type typ = req.GetType();
                PropertyInfo pName = typ.GetProperty(nameof(TFieldRecord.FldTable));
                // The FldTable test uses reflection on the deserialized object, because the route
                // does not know the body's type in advance.
                if (pName != null && pName.GetValue(req) is string)
                {
                    TSaveResult sr = new TSaveResult();
                    sr = TDbExecute.UpdateField(Cn, req);
                    return Ok((object)sr);
                }
                else
                {
                    // TFieldsRecord extracts the table, Id, field records, parameters, the
                    // UpdateIfExists flag and Modified for the multi-field path.
                    TFieldsRecord p = new TFieldsRecord(req);
                    TSaveResult sr = new TSaveResult();
                    sr = TDbExecute.UpdateFields(Cn, p.FldTable, p.Id, p.Recs, p.Pars, p.UpdateIfExists, p.Modified);
                    return Ok((object)sr);
                }
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Runs the same UpdateFields call as the second branch of updatefield, but replies with an
        /// empty Ok, so the client learns only whether it failed.
        /// </summary>
        [Route("updatefields"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UpdateFields()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                object req = TJson.Deserialize(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                TFieldsRecord p = new TFieldsRecord(req);
                TDbExecute.UpdateFields(Cn, p.FldTable, p.Id, p.Recs, p.Pars, p.UpdateIfExists, p.Modified);
                return Ok();
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Deletes a record described by a JSON array of strings. TDeleteRecord is given that array
        /// cast with "as", then supplies the table and the two record values for DeleteRecord.
        /// </summary>
        [Route("deleterecord"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> DeleteRecord()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                object req = TJson.Deserialize(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                TDeleteRecord p = new TDeleteRecord(req as string[]);
                TDbExecute.DeleteRecord(Cn, p.Tbl, p.Rec, p.Rec1);
                return Ok();
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the next transaction id for a table and field on a given date. Datex must pass
        /// IsDate and is converted by TDateTime.ToInt before the call.
        /// </summary>
        [Route("newtranid"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewTranId()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                var req = TJson.Deserialize<RequestTran>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // Here the table must pass IsName rather than IsQualifiedName, and Field only has
                // to be non-blank.
                if (!req.TableName.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (!req.Field.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.Field));
                if (!req.Datex.IsDate())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.Datex));
                int tranid = TDbExecute.NewTranId(Cn, req.TableName, req.Field, TDateTime.ToInt(req.Datex));
                return Ok(tranid);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Same checks as newtranid, but asks TDbExecute.NewTranNo and returns its long result.
        /// </summary>
        [Route("newtranno"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NewTranNo()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                var req = TJson.Deserialize<RequestTran>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (!req.Field.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.Field));
                if (!req.Datex.IsDate())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.Datex));
                long res = TDbExecute.NewTranNo(Cn, req.TableName, req.Field, TDateTime.ToInt(req.Datex));
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Reports through TranExist's int result whether Value is already present in Field of
        /// TableName. No date is involved, and the call needs no authentication attribute.
        /// </summary>
        [Route("tranexist"), HttpPost]
        public async Task<IHttpActionResult> TranExist()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                var req = TJson.Deserialize<RequestTran>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(req.TableName));
                if (!req.Field.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.Field));
                if (!req.Value.IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(req.Value));
                int res = TDbExecute.TranExist(Cn, req.TableName, req.Field, req.Value);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Runs one query request and returns its JSON-shaped result. It accepts either a form post
        /// with separate fields or a raw JSON body.
        /// </summary>
        [Route("query"), HttpPost]
        public async Task<IHttpActionResult> Query()
        {
            try
            {
                TFrozenQueryRequest req;
                long reqid = 0;
                int seq = -1;
                // For form posts, the request JSON is in the field named Json_Request. For other
                // posts, it is the whole body.
                if (Request.Content.IsFormData())
                {
                    // S0, S1 and S2 hold the three named form fields, in the order they are listed
                    // here.
                    TPair r = await Request.Content.ReadAsFormDataAsync("Json_Request", "Json_ReqId", "Json_Seq");
                    req = TJson.Deserialize<TFrozenQueryRequest>(r.S0);
                    if (req == null)
                        throw new Exception("Invalid request.");
                    if (long.TryParse(r.S1, out long r1))
                        reqid = r1;
                    if (int.TryParse(r.S2, out int s1))
                        seq = s1;
                }
                else
                {
                    string body = await ReadAsStringAsync(Request);
                    // An empty body skips deserialization, so it fails with the same "Invalid
                    // request." as JSON that does not parse.
                    if (!string.IsNullOrEmpty(body))
                        req = TJson.Deserialize<TFrozenQueryRequest>(body);
                    else
                        req = null;
                    if (req == null)
                        throw new Exception("Invalid request.");

                    if (req.Json_ReqId > 0)
                        reqid = req.Json_ReqId;

                    if (req.Json_Seq >= 0)
                        seq = req.Json_Seq;
                }
                // The connection's VendorName is passed as an extra argument. The queries route
                // calls its overload without it.
                object res = await TDbExecute.ToJsonObjectAsync(Cn, req, Cn.VendorName);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up progress for a running query by its Json_ReqId through
        /// TDbExecute.QueryProgress; the shared connection is not passed.
        /// </summary>
        [Route("queryprogress"), HttpPost]
        public async Task<IHttpActionResult> QueryProgress()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                var req = TJson.Deserialize<TRequestProgress>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                object r = TDbExecute.QueryProgress(req.Json_ReqId);
                return Ok(r);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Batch form of query. It reads the same two body shapes but into a TFrozenQueriesRequest,
        /// and it passes no vendor name.
        /// </summary>
        [Route("queries"), HttpPost]
        public async Task<IHttpActionResult> Queries()
        {
            try
            {
                TFrozenQueriesRequest req;
                long reqid = 0;
                int seq = -1;
                if (Request.Content.IsFormData())
                {
                    TPair r = await Request.Content.ReadAsFormDataAsync("Json_Request", "Json_ReqId", "Json_Seq");
                    req = TJson.Deserialize<TFrozenQueriesRequest>(r.S0);
                    if (req == null)
                        throw new Exception("Invalid request.");
                    if (long.TryParse(r.S1, out long r1))
                        reqid = r1;
                    if (int.TryParse(r.S2, out int s1))
                        seq = s1;
                }
                else
                {
                    string body = await ReadAsStringAsync(Request);
                    if (!string.IsNullOrEmpty(body))
                        req = TJson.Deserialize<TFrozenQueriesRequest>(body);
                    else
                        req = null;
                    if (req == null)
                        throw new Exception("Invalid request.");

                    if (req.Json_ReqId > 0)
                        reqid = req.Json_ReqId;

                    if (req.Json_Seq >= 0)
                        seq = req.Json_Seq;
                }
                object res = await TDbExecute.ToJsonObjectAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns one row as a flat object. A Take of 0 or 10 is refused before any query runs, so
        /// only single-row requests get through.
        /// </summary>
        [Route("queryrow"), HttpPost]
        public async Task<IHttpActionResult> QueryRow()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFrozenQueryRequest req = TJson.Deserialize<TFrozenQueryRequest>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (req.Take != 1)
                    throw new Exception(nameof(req.Take) + " must be 1.");
                object res = await TDbExecute.ToJsonFlatObjectAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns a single column through ToJsonColAsync, and it likewise requires Take to be
        /// exactly 1.
        /// </summary>
        [Route("querycol"), HttpPost]
        public async Task<IHttpActionResult> QueryCol()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFrozenQueryRequest req = TJson.Deserialize<TFrozenQueryRequest>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (req.Take != 1)
                    throw new Exception(nameof(req.Take) + " must be 1.");
                object res = await TDbExecute.ToJsonColAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns a single value through ToJsonScalarAsync, with the same rule that Take must be
        /// exactly 1.
        /// </summary>
        [Route("queryscalar"), HttpPost]
        public async Task<IHttpActionResult> QueryScalar()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFrozenQueryRequest req = TJson.Deserialize<TFrozenQueryRequest>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (req.Take != 1)
                    throw new Exception(nameof(req.Take) + " must be 1.");
                object res = await TDbExecute.ToJsonScalarAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up ids from field values, for either one object or an array of objects.
        /// </summary>
        [Route("idfromfld"), HttpPost]
        public async Task<IHttpActionResult> IdFromField()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TNameIdValues[] req = null;
                // The body is first read as one TRecord and wrapped in a one-element array. If
                // that throws, the inner catch swallows the error and the body is read as an array
                // instead. A failure of that second attempt reaches the outer catch.
                try
                {
                    TRecord rec = TJson.Deserialize<TRecord>(body);
                    req = new TNameIdValues[1] { rec as TNameIdValues };
                }
                catch
                {
                    req = TJson.Deserialize<TNameIdValues[]>(body);
                }
                if (req == null)
                    throw new Exception("Invalid request.");
                object res = await TDbExecute.GetIdFromFldAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Looks up field values from ids. It uses the same single-or-array reading as idfromfld,
        /// with TFldFromId items.
        /// </summary>
        [Route("fldfromid"), HttpPost]
        public async Task<IHttpActionResult> FieldFromId()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFldFromId[] req = null;
                try
                {
                    TRecord rec = TJson.Deserialize<TRecord>(body);
                    req = new TFldFromId[1] { rec as TFldFromId };
                }
                catch
                {
                    req = TJson.Deserialize<TFldFromId[]>(body);
                }
                if (req == null)
                    throw new Exception("Invalid request.");
                object res = await TDbExecute.GetFldFromIdAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Multi-field lookup by id. Only the single-object form is accepted, and the result comes
        /// from GetFldsFromIdAsync.
        /// </summary>
        [Route("fldsfromid"), HttpPost]
        public async Task<IHttpActionResult> FieldsFromId()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFldsFromId req = TJson.Deserialize<TFldsFromId>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                object res = await TDbExecute.GetFldsFromIdAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Answers whether a row exists where Field equals Value in TableName. It reads the three
        /// entries from a loose TRecord, validates them, and builds a "Select Exists (...)"
        /// statement piece by piece through a TDbExecute builder.
        /// </summary>
        [Route("checkexist"), HttpPost]
        public async Task<IHttpActionResult> CheckExist()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TRecord req = TJson.Deserialize<TRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // The three reads run at once. WhenAll returns results in the order the tasks were
                // started, so x[0] is the table, x[1] the field and x[2] the value.
                Task<string>[] arr = new Task<string>[3];
                arr[0] = req.GetAsync<string>(nameof(TChkExist.TableName));
                arr[1] = req.GetAsync<string>(nameof(TChkExist.Field));
                arr[2] = req.GetAsync<string>(nameof(TChkExist.Value));
                string[] x = await Task.WhenAll(arr);
                if (x == null || x.Length != 3)
                    throw new Exception("Invalid request.");
                // Table and field are checked as names before they reach the statement text. The
                // value only has to be non-blank, because it goes through a ? placeholder.
                if (!x[0].IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(TChkExist.TableName));
                if (!x[1].IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(TChkExist.Field));
                if (!x[2].IsNonWhiteSpaceString())
                    throw new Exception(QQ.Required + ": " + nameof(TChkExist.Value));
                req.NonName(nameof(TChkExist.TableName));
                req.NonName(nameof(TChkExist.Field));
                req.NonName(nameof(TChkExist.Value));
                // A fresh builder per request holds the command pieces and values. The three Cmd
                // calls register the validated inputs under names made from TDbExecute.B and the
                // TChkExist names, which the later calls refer to.
                TDbExecute tce = new TDbExecute(Cn);
                tce.Cmd(TDbExecute.B + nameof(TChkExist.TableName), x[0]).Tabnl(0);
                tce.Cmd(TDbExecute.B + nameof(TChkExist.Field), x[1]).Tabnl(0);
                tce.Cmd(TDbExecute.B + nameof(TChkExist.Value), x[2]).Tabnl(1);
                // The calls run in the order the text reads: the outer Select Exists (, the inner
                // Select list, From with the table, Where with the field, "=", a ? tied to Value,
                // and the closing ");".
                tce.Sql("Select Exists (");
                tce.Sql(TFrozenParam.TFrozenParamCodeSet.Value, "  Select ", null, 1);
                tce.Sql(TFrozenParam.TFrozenParamCodeSet.ExceptValue, ", ", 0).T(TFrozenParam.TFrozenParamCodeSet.Value, "From ", null, nameof(TChkExist.TableName), 1).T(TFrozenParam.TFrozenParamCodeSet.Value, "Where ", null, nameof(TChkExist.Field), 1).Sql(TFrozenParam.TFrozenParamCodeSet.Value, "=", null).T(TFrozenParam.TFrozenParamCodeSet.Value, "?", null, nameof(TChkExist.Value), 1).Tabnl(1).Sql(");");
                // SetCommandIdAsync is called once the text is complete, before CheckCodeSet looks
                // at the three registered names and the scalar is read.
                await tce.SetCommandIdAsync();
                TFrozenParam.TFrozenParamCodeSet cs = tce.CheckCodeSet(nameof(TChkExist.TableName), nameof(TChkExist.Field), nameof(TChkExist.Value));
                // The single Exists value becomes the response body.
                object res = await tce.ToJsonScalarAsync(1, null, cs);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns id and name data for a TIdCodeNameSql request. Only TableName is validated here;
        /// the rest is passed to IdNameAsync as sent.
        /// </summary>
        [Route("idname"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> IdName()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TIdCodeNameSql req = TJson.Deserialize<TIdCodeNameSql>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                if (!req.TableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(TIdCodeNameSql.TableName));
                TRecord res = await TDbExecute.IdNameAsync(Cn, req);
                return Ok((object)res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Runs a client-built TFrozenNonQueryRequest with the connection's vendor name. This
        /// action checks only that the body deserialized.
        /// </summary>
        [Route("nonquery"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NonQuery()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TFrozenNonQueryRequest req = TJson.Deserialize<TFrozenNonQueryRequest>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                object res = TDbExecute.NonQuery(Cn, req, Cn.VendorName);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Saves every uploaded file into a new temporary folder named from the current date text
        /// and a new GUID, then returns that pair as "date/guid".
        /// </summary>
        [Route("uploadfile"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UploadFile()
        {
            try
            {
                HttpContent httpcon = Request.Content;
                if (!httpcon.IsMimeMultipartContent())
                    throw new Exception(QQAssistant.FormatNotSupported);
                // r and t together make the folder unique for each call, and the same two values
                // form the returned text.
                string r = TDate.NowToStr();
                string t = Guid.NewGuid().ToStr();
                string s = GetTemporaryFolder(Cn.Database, r, t);
                // The folder must exist before the provider writes the parts into it.
                // CreateDirectory does nothing if the folder is already there.
                Directory.CreateDirectory(s);
                // The provider stores each file part under a generated name in s, which
                // LocalFileName exposes in the loop below.
                MultipartFileStreamProvider prov = new MultipartFileStreamProvider(s);
                await httpcon.ReadAsMultipartAsync(prov);
                httpcon.CleanupTempFiles();
                foreach (MultipartFileData fd in prov.FileData)
                {
                    // The client's name comes from Content-Disposition with its quote marks
                    // removed, then FixImageFileName adjusts it before the generated file is
                    // renamed to it.
                    string fileName = fd.Headers.ContentDisposition.FileName.Replace("\"", "");
                    string newFileName = DbConfig.FixImageFileName(fileName);
                    string file = s + @"\" + newFileName;
                    // File.Move throws when the target exists, so an older file with the same
                    // fixed name is deleted first. Among parts that share a name, the last one
                    // wins.
                    if (File.Exists(file))
                        File.Delete(file);
                    File.Move(fd.LocalFileName, file);
                }
                return Ok(r + "/" + t);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Imports a record from an uploaded, encrypted JSON part. Only the part whose file name is
        /// json_data is used, and it is decrypted, deserialized into a TDataParam and inserted
        /// through New_Record.
        /// </summary>
        [Route("uploadresult"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> UploadResult()
        {
            try
            {
                if (!Request.Content.IsMimeMultipartContent())
                    throw new Exception(QQAssistant.FormatNotSupported);
                string json = null;
                string guid = Guid.NewGuid().ToStr();
                // The GUID fills both name arguments, giving each call its own temporary folder.
                string tempFolder = GetTemporaryFolder(Cn.Database, guid, guid);
                Directory.CreateDirectory(tempFolder);
                MultipartFileStreamProvider msp = new MultipartFileStreamProvider(tempFolder);
                await Request.Content.ReadAsMultipartAsync(msp);
                Request.Content.CleanupTempFiles();
                foreach (MultipartFileData fd in msp.FileData)
                {
                    string cont = fd.Headers.ContentDisposition.FileName.Replace("\"", "");
                    // The name match ignores case. If several parts are named json_data, the text
                    // of the last one read is kept.
                    if (cont.ToLower() == "json_data")
                        json = File.ReadAllText(fd.LocalFileName);
                }
                // A missing, empty or blank json_data part stops the request before decryption.
                if (string.IsNullOrWhiteSpace(json))
                    throw new Exception("Request Json is empty.");
                json = Security.Decrypt(json);
                TDataParam p = TJson.Deserialize<TDataParam>(json);
                // The child record gets its DisplayField and TableName before New_Record uses it,
                // and its FileName is reported back afterwards.
                TChildRecord c = new TChildRecord();
                c.DisplayField = QQ.Import;
                c.TableName = p.Tbl;
                TSaveSubAccount sa = TDbExecute.New_Record(Cn, p, c);
                dynamic code = await sa.Ctl.GetCodeByIdAsync();
                TUploadResult res = new TUploadResult();
                // As in newrecord, the new Id is read from slot 1 of the record after the insert,
                // and the code from the returned Ctl.
                res.Id = p.Rec.GetAt<uint>(1);
                res.Code = code;
                res.FileName = c?.FileName;
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Reports whether a file exists in a temporary folder, as the text "true" or "false".
        /// Blank names and paths that IsRelativeSubPath rejects also give "false" rather than an
        /// error.
        /// </summary>
        [Route("retrievefile"), HttpPost]
        public async Task<IHttpActionResult> RetrieveFile()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TRecord rec = TJson.Deserialize<TRecord>(body);
                if (rec == null)
                    throw new Exception("Invalid request.");
                string folder = await rec.GetAsync<string>("Folder");
                string file = await rec.GetAsync<string>("File");
                    if (folder.IsNonWhiteSpaceString() && file.IsNonWhiteSpaceString() && IsRelativeSubPath(folder) && IsRelativeSubPath(file))
                    {
                        // Both parts were checked to be relative and free of "..", and they are
                        // joined with a backslash under the folder that GetTemporaryFolder returns
                        // for folder.
                        string s = GetTemporaryFolder(Cn.Database, t0: folder) + @"\" + file;
                        if (File.Exists(s))
                            return Ok("true");
                    }
                return Ok("false");
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Zips the files of a temporary export folder and returns the archive as Base64 text.
        /// Files named File.* that contain .logo. or .sign. get special handling based on UserId.
        /// Any request that builds no archive ends with "{}".
        /// </summary>
        [Route("downloadfile"), HttpPost]
        public async Task<IHttpActionResult> DownloadFile()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TRecord rec = TJson.Deserialize<TRecord>(body);
                if (rec == null)
                    throw new Exception("Invalid request.");
                string databaseName = await rec.GetAsync<string>("Database");
                string folder = await rec.GetAsync<string>("Folder");
                string file = await rec.GetAsync<string>("File");
                string userId = await rec.GetAsync<string>("UserId");
                int t3;
                string[] t2;
                // All four conditions must hold before the disk is touched. Otherwise control
                // falls straight to the end.
                if (databaseName.IsNonWhiteSpaceString() && folder.IsNonWhiteSpaceString() && file.IsNonWhiteSpaceString() && IsRelativeSubPath(folder) && IsRelativeSubPath(file))
                {
                    string exportFolder = GetTemporaryFolder(Cn.Database, t0: folder);
                    if (Directory.Exists(exportFolder))
                    {
                        // files starts as every file in the export folder, and og holds only the
                        // ones named File.*, whichever extension they have.
                        List<string> files = Directory.GetFiles(exportFolder).ToList();
                        if (files.Count > 0)
                        {
                            string[] og = Directory.GetFiles(exportFolder, file + ".*");
                            foreach (string f0 in og)
                            {
                                // A file whose path contains .logo. or .sign. is taken out of the
                                // list first, and the branches below decide what replaces it.
                                bool t0 = f0.Contains(".logo.");
                                bool t1 = f0.Contains(".sign.");
                                if (t0 || t1)
                                    files.Remove(f0);
                                if (t0)
                                {
                                    // With a positive UserId, the user's stored logo record is
                                    // loaded, and every file under the upload folder that matches
                                    // it is added.
                                    if (userId.ToInt() > 0)
                                    {
                                        RecordKey rk = new RecordKey();
                                        rk.Add(new RecordColumn { Name = "User_Id", Value = userId.ToInt() });
                                        TRecordLogo lgo = new TRecordLogo(Cn, "Sys_AppSignature", rk);
                                        await lgo.LoadAsync();
                                        foreach (string f1 in Directory.GetFiles(GetUploadFolder(Cn.Database, null, null), "*.*", SearchOption.AllDirectories))
                                        {
                                            // A stored file matches when its name without dot and
                                            // extension equals the record's ModifiedHeader text
                                            // and its extension equals the CreatedHeader text.
                                            if (TFile.GetFileNameWithoutDotAndExtension(f1) == lgo.RecordRow.ModifiedHeader.ToStr() && TFile.GetExtensionNoDot(f1) == lgo.RecordRow.CreatedHeader.ToStr())
                                                files.Add(f1);
                                        }
                                        // continue skips the re-adding below, so for a known user
                                        // the export-folder logo stays out and only the stored
                                        // files go in.
                                        continue;
                                    }
                                    // Without a positive UserId, every File.* file not already in
                                    // the list is put back, so the removal above has no net effect
                                    // here.
                                    t2 = og;
                                    for (t3 = 0; t3 < t2.Length; t3++)
                                    {
                                        if (!files.Contains(t2[t3]))
                                            files.Add(t2[t3]);
                                    }
                                }
                                else
                                    if (t1)
                                {
                                    // Same handling as the logo branch, but it loads the user's
                                    // signature record.
                                    if (userId.ToInt() > 0)
                                    {
                                        RecordKey rk = new RecordKey();
                                        rk.Add(new RecordColumn { Name = "User_Id", Value = userId.ToInt() });
                                        TRecordSignature sig = new TRecordSignature(Cn, "Sys_AppSignature", rk);
                                        await sig.LoadAsync();
                                        foreach (string f1 in Directory.GetFiles(GetUploadFolder(Cn.Database, null, null), "*.*", SearchOption.AllDirectories))
                                        {
                                            if (TFile.GetFileNameWithoutDotAndExtension(f1) == sig.RecordRow.ModifiedHeader.ToStr() && TFile.GetExtensionNoDot(f1) == sig.RecordRow.CreatedHeader.ToStr() )
                                                files.Add(f1);
                                        }
                                        continue;
                                    }
                                    t2 = og;
                                    for (t3 = 0; t3 < t2.Length; t3++)
                                    {
                                        if (!files.Contains(t2[t3]))
                                            files.Add(t2[t3]);
                                    }
                                }
                            }
                            // Only a non-empty list produces an archive. An empty one falls
                            // through to "{}".
                            if (files.Count > 0)
                            {
                                t2 = files.ToArray();
                                // The archive is built entirely in memory. The inner using
                                // disposes ZipStorer before MemFile is read, which closes the
                                // archive first.
                                using (TMemoryFile mf = new TMemoryFile(DbConfig.QQ(439) + ".zip", null))
                                {
                                    using (ZipStorer zip = ZipStorer.Create(mf))
                                    {
                                        for (t3 = 0; t3 < t2.Length; t3++)
                                        {
                                            // Files under the export folder keep their path
                                            // relative to it; the +1 drops the separator. Files
                                            // from elsewhere, such as the upload folder, are
                                            // stored by bare name. For example, C:\t\x\a.pdf under
                                            // C:\t\x becomes the entry a.pdf.
                                            zip.AddFile(ZipStorer.Compression.Deflate, t2[t3], t2[t3].StartsWith(exportFolder) ? t2[t3].Substring(exportFolder.Length + 1) : Path.GetFileName(t2[t3]), null);
                                        }
                                    }
                                    string res = mf.MemFile.ToBase64();
                                    return Ok(res);
                                }
                            }
                        }
                    }
                }

                if (userId.ToInt() > 0)
                {
                    RecordKey rk = new RecordKey();
                    rk.Add(new RecordColumn { Name = "User_Id", Value = userId.ToInt() });
                    string res0 = null;
                    TRecordLogo lgo = new TRecordLogo(Cn, "Sys_AppSignature", rk);
                    await lgo.LoadAsync();
                    foreach (string f0 in Directory.GetFiles(GetUploadFolder(Cn.Database, null, null), "*.*", SearchOption.AllDirectories))
                    {
                        if (TFile.GetFileNameWithoutDotAndExtension(f0) == lgo.RecordRow.ModifiedHeader.ToStr() && TFile.GetExtensionNoDot(f0) == lgo.RecordRow.CreatedHeader.ToStr())
                        {
                            byte[] data = File.ReadAllBytes(f0);
                            res0 = data.ToBase64();
                            lgo.FileName = f0;
                        }
                    }
                    TRecordSignature sig = new TRecordSignature(Cn, "Sys_AppSignature", rk);
                    await sig.LoadAsync();
                    foreach (string f0 in Directory.GetFiles(GetUploadFolder(Cn.Database, null, null), "*.*", SearchOption.AllDirectories))
                    {
                        if (TFile.GetFileNameWithoutDotAndExtension(f0) == sig.RecordRow.ModifiedHeader.ToStr() && TFile.GetExtensionNoDot(f0) == sig.RecordRow.CreatedHeader.ToStr())
                        {
                            byte[] data = File.ReadAllBytes(f0);
                            res0 = data.ToBase64();
                            sig.FileName = f0;
                        }
                    }
                }
                // Every path that produced no archive, such as bad names, a missing or empty
                // folder, or nothing left to zip, answers with the text "{}".
                return Ok("{}");
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns TApp.Version; no body or database work is involved.
        /// </summary>
        [Route("version"), HttpGet]
        public IHttpActionResult Version()
        {
            try
            {
                string res = TApp.Version;
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Returns the server's current local date in the int form that ToInt produces, so the
        /// client sees the server's date rather than its own.
        /// </summary>
        [Route("date"), HttpGet]
        public IHttpActionResult Date()
        {
            try
            {
                int res = DateTime.Now.ToInt();
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        [Route("enableimportdata"), HttpGet]
        public IHttpActionResult EnableImportData()
        {
            try
            {
                // A missing appSettings entry counts as empty text. The reply is one of two
                // DbConfig.QQ texts. The first test checks the setting as read, and the second
                // checks it after LowVal.
                string al = System.Configuration.ConfigurationManager.AppSettings.Get(DbConfig.QQ(696)) ?? "";
                return Ok(al.Contains(DbConfig.QQ(527)) || (al.LowVal().Contains(DbConfig.QQ(332))) ? DbConfig.QQ(527) : DbConfig.QQ(437));
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Echoes the caller's Json_ReqId together with a Position.
        /// </summary>
        [Route("progress"), HttpPost]
        public async Task<IHttpActionResult> Progress()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TProgress req = TJson.Deserialize<TProgress>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                TProgress r = new TProgress { Json_ReqId = req.Json_ReqId };
                // Position is copied from TProgressQueue.Current without comparing request ids.
                // When there is no current item, it keeps its default value.
                if (TProgressQueue.Current != null)
                {
                    r.Position = TProgressQueue.Current.Position;
                }
                return Ok(r);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Passes the printing fields and parameters to TDbExecute.MarkPrinting and returns its
        /// int. Nothing beyond a non-null body is checked here.
        /// </summary>
        [Route("markvalue"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> MarkValue()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TPrintingRecord req = TJson.Deserialize<TPrintingRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                int r = TDbExecute.MarkPrinting(Cn, req.TableName, req.Printed, req.PrintedHistory, req.PrintFormat, req.IdName, req.Pars);
                return Ok(r);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Sets one column to the database's CURRENT_TIMESTAMP() for the row whose Id equals Value,
        /// and returns the NonQuery result.
        /// </summary>
        [Route("marktime"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> MarkDateMin()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TRecord req = TJson.Deserialize<TRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                string tableName = await req.GetAsync<string>(nameof(TMarkDateMin.TableName));
                string field = await req.GetAsync<string>(nameof(TMarkDateMin.Field));
                uint value = await req.GetAsync<uint>(nameof(TMarkDateMin.Value));
                if (!tableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(tableName));
                if (!field.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + nameof(field));
                // A Value of 0 is refused, so the update always targets a non-zero Id.
                if (value == 0)
                    throw new Exception(QQ.Required + ": " + nameof(value));
                TDbExecute tce = new TDbExecute(Cn);
                tce.Cmd(TDbExecute.B + nameof(TMarkDateMin.TableName), tableName).Tabnl(0);
                tce.Cmd(TDbExecute.B + nameof(TMarkDateMin.Field), field).Tabnl(0);
                tce.Cmd(TDbExecute.B + nameof(TMarkDateMin.Value), value).Tabnl(0);
                // The pieces form Update <table> Set <field>=CURRENT_TIMESTAMP() Where Id=?. The
                // validated names are spliced in through Ta, and the Id is supplied as the
                // registered Value.
                tce.Sql("Update ").Ta(nameof(TMarkDateMin.TableName)).Tabnl(0);
                tce.Sql("Set ").Ta(nameof(TMarkDateMin.Field)).Tabnl(0);
                tce.Sql("=CURRENT_TIMESTAMP()").Tabnl(0);
                tce.Sql("Where Id").Tabnl(0);
                tce.Sql("=?").Ta(nameof(TMarkDateMin.Value)).Tabnl(1);
                object res = await tce.NonQueryAsync();
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Forwards the parent's identity fields, its SubAcct, the ten child slots and the two
        /// level values to CountSubAcctsAsync, and returns the count.
        /// </summary>
        [Route("countsubaccts"), HttpPost]
        public async Task<IHttpActionResult> CountSubAccts()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TParentRecord req = TJson.Deserialize<TParentRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                int res = await TDbExecute.CountSubAcctsAsync(Cn, req.IdName, req.MkOf, req.TableName, req.Id, req.SubAcct, req.Child1, req.Child2, req.Child3, req.Child4, req.Child5, req.Child6, req.Child7, req.Child8, req.Child9, req.Child10, req.Lv, req.Manlv);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Saves signatory data from a TSignatureRecord after clearing the fields that identify a
        /// record, then returns what SaveSignatoriesAsync reports.
        /// </summary>
        [Route("savesignatories"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> SaveSignatories()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TSignatureRecord req = TJson.Deserialize<TSignatureRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // Whatever the client sent in IdName, MkOf, TableName, FormName and Id is set to
                // null, so none of it reaches SaveSignatoriesAsync.
                req.IdName = null; req.MkOf = null; req.TableName = null; req.FormName = null; req.Id = null;
                // When ReceivedByDates is blank, both it and ReceivedBy are cleared, so ReceivedBy
                // is kept only when dates are present.
                if (req.ReceivedByDates == null || string.IsNullOrWhiteSpace(req.ReceivedByDates))
                {
                    req.ReceivedByDates = null;
                    req.ReceivedBy = null;
                }
                object res = await TDbExecute.SaveSignatoriesAsync(Cn, req);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Reads signatories for a record identified by the same parent and child fields used by
        /// countsubaccts.
        /// </summary>
        [Route("getsignatories"), HttpPost]
        public async Task<IHttpActionResult> GetSignatories()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TSignatureRecord req = TJson.Deserialize<TSignatureRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // When FormName is null, SubTitle is used with "{0}. " removed; for example, "{0}.
                // Payroll" becomes "Payroll". If both are null, null is passed.
                object res = await TDbExecute.GetSignatoriesAsync(Cn, req.IdName, req.MkOf, req.TableName, req.FormName??req.SubTitle?.Replace("{0}. ", ""), req.Id, req.SubAcct, req.Child1, req.Child2, req.Child3, req.Child4, req.Child5, req.Child6, req.Child7, req.Child8, req.Child9, req.Child10);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        [Route("newcode"), HttpPost]
        public async Task<IHttpActionResult> NewCode()
        {
            try
            {
                string body = await ReadAsStringAsync(Request);
                TRecord req = TJson.Deserialize<TRecord>(body);
                if (req == null)
                    throw new Exception("Invalid request.");
                // The entry names come from TNewCode. Both values must pass the name checks before
                // TDbExecute.NewCode produces the next code text.
                string tableName = await req.GetAsync<string>(TNewCode.TableName);
                string codeField = await req.GetAsync<string>(TNewCode.CodeField);
                if (!tableName.IsQualifiedName())
                    throw new Exception(QQ.InvalidParameter + ": " + TNewCode.TableName);
                if (!codeField.IsName())
                    throw new Exception(QQ.InvalidParameter + ": " + TNewCode.CodeField);
                string res = TDbExecute.NewCode(Cn, tableName, codeField);
                return Ok(res);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        #endregion
    }
}
