/*
 * Web API actions of TableController that read, test and insert table rows, run statements sent by
 * the client, and store or serve files, all through the shared connection Cn. Each action reads
 * its JSON body with TWebUtil.RequestJson and turns an exception into TWebUtil.ServerError, except
 * the upload, which records the error text instead. FileUploadUser and ReqPopup share
 * UploadResults: the upload writes its outcome under a key the client chose, and the client then
 * asks ReqPopup for that key. Both file lookups get their path from GetHttpUrl.
 */
using Jil;
using MySql.Data.MySqlClient;
using PayrollServer;
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Reads the row with the given Id and returns the listed Fields as strings in the order
        /// given, e.g. Fields "Code,Name" gives ["A1","Sales"]. With no such row it returns an
        /// empty array, and a NULL column becomes an empty string because DBNull's ToString gives
        /// one.
        /// </summary>
        public async Task<IHttpActionResult> RequestSelect()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestFieldsFromId>(this.Request);
                var par = new[] { new MySqlParameter("@Id", MySqlDbType.Int32) { Value = ri!.Id } };
                using var rd = Cn.ExecReader($"Select {string.Join(",", ri.Fields.Split(',').Select(SqlName))} From {SqlName(ri.TableName)} Where Id=@Id", par);
                int i = rd.FieldCount;
                string[] fs;
                if (rd.Read())
                {
                    fs = new string[i];
                    for (int fd = 0; fd < i; fd += 1) fs[fd] = rd.GetValue(fd).ToString() ?? string.Empty;
                }
                else fs = Array.Empty<string>();

                return TWebUtil.OkJson(fs);
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }

        /// <summary>
        /// Returns 1 when the query finds an Id for ri.Cond and 0 when ExecScalar returns null.
        /// ri.Cond goes into the WHERE clause as text, so it must be a whole condition such as
        /// "Code='A1'".
        /// </summary>
        public async Task<IHttpActionResult> IdCheckExist()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestIdCheckExist>(this.Request);
                var rd = Cn.ExecScalar($"Select Id From {SqlName(ri!.Table)} Where {ri.Cond}");
                return TWebUtil.OkJson(rd == null ? 0 : 1);
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }

        /// <summary>
        /// Insert table
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> RequestInsert()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestIdName>(this.Request);
                var par = new MySqlParameter("@Name", MySqlDbType.VarChar) { Value = ri!.Name };
                // Names act as a key: when a row with this Name exists, its Id is returned and
                // nothing is inserted, so repeating the request yields the same Id.
                if (Cn.ExecScalar($"Select Id From {SqlName(ri.TableName)} Where Name=@Name", par) is object rd) return this.Ok<string>(JSON.Serialize(Convert.ToUInt32(rd), ResponseExtensions.SettingsPrettyPrint));
                long n;
                if (ri.AutoCode)
                {
                    // The code is built from the trimmed name, but the Name column still gets
                    // ri.Name untrimmed, because par carries the value as sent.
                    var c = GetAutoIdStr(Cn, ri.TableName, ri.Name.Trim());
                    Cn.Exec($"Insert {ri.TableName}(Code,Name) Values(@Code,@Name)", out n, out var _,
                        new MySqlParameter("@Code", MySqlDbType.VarChar) { Value = c },
                        par);
                }
                else Cn.Exec($"Insert {ri.TableName}(Name) Values(@Name)", out n, out var _, par);
                return this.Ok<string>(JSON.Serialize((uint)n, ResponseExtensions.SettingsPrettyPrint));
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }

        /// <summary>
        /// Multipart 형식으로 파일 업로드, FormData의 T(결과 키), E(업로드 후 처리 번호) 사용.
        /// 처리 결과 또는 오류 내용은 T 키로 저장되어 ReqPopup으로 조회.
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> FileUploadUser()
        {
            // fi stays 0 until T has been parsed, and 0 means no key. A failure before that point
            // (wrong content type, unreadable body, missing or bad T) therefore leaves nothing for
            // ReqPopup to find.
            int fi = 0;
            var provider = new MultipartFormDataStreamProvider(System.IO.Path.GetTempPath());
            try
            {
                if (!this.Request.Content.IsMimeMultipartContent()) throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
                await this.Request.Content.ReadAsMultipartAsync(provider);
                foreach (var file in provider.FileData)
                {
                    var n = provider.FormData;
                    fi = int.Parse(n["T"]!);
                    int ex = int.Parse(n["E"]!);
                    // Convert.ToString turns a null handler result into an empty string, so
                    // ReqPopup cannot tell it apart from a key that was never set.
                    UploadResults[fi] = Convert.ToString(Program.ExecAfterUpload[ex](Cn, file.LocalFileName, n)); // 1 파일만.
                    break;
                }
                return this.Ok<object?>(null);
            }
            catch (Exception e)
            {
                // The stored text is "Error: " and the message, then the inner exception's message
                // on a new line if there is one. When TApp.IsDebug is set, the stack trace
                // follows, with CRLF changed to LF.
                if (fi != 0) UploadResults[fi] = string.Concat("Error: ", e.Message, e.InnerException == null ? string.Empty : "\n" + e.InnerException.Message, TApp.IsDebug ? "\n" + e.StackTrace.Replace("\r\n", "\n") : string.Empty);
                return TWebUtil.OkJson(string.Empty);
            }
        }

        /// <summary>
        /// Reading does not remove the entry, so asking again for the same key returns the same
        /// text until an upload overwrites it.
        /// </summary>
        public async Task<IHttpActionResult> ReqPopup()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<int>(this.Request);
                if (!UploadResults.TryGetValue(ri, out string s)) s = string.Empty;
                return this.Ok(JSON.Serialize(s, ResponseExtensions.SettingsPrettyPrint));
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }


        /// <summary>
        /// 이미지 파일명 조회
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> FileRetrieveName()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestRetrieveFile>(this.Request);
                var p = GetHttpUrl(Cn, ri!.SaveFolder, ri.Database, ri.ImageTable, ri.ImageId, ri.FileName);
                return this.Ok<string>(JSON.Serialize(HttpUtility.UrlPathEncode(p), ResponseExtensions.SettingsPrettyPrint));
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }

        public async Task<IHttpActionResult> FileRetrieveNameSize()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestRetrieveFile>(this.Request);
                string p = GetHttpUrl(Cn, ri!.SaveFolder, ri.Database, ri.ImageTable, ri.ImageId, ri.FileName);
                if (Framework.File.Size(p) == 0) return this.Ok<object?>(null);
                var ba = Framework.File.ReadAllBytes(p);
                Size si;
                // The image is decoded from an in-memory copy so the same bytes can be sent as
                // Base64. The nested usings dispose the image before its stream, which GDI+ needs
                // open while the image lives.
                using (var ms = new System.IO.MemoryStream(ba)) using (var im = Image.FromStream(ms)) si = im.Size;
                return this.Ok(new[] { si.Width.ToString(), si.Height.ToString(), Convert.ToBase64String(ba) });
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }

        /// <summary>
        /// 쿼리수행, Json 포맷으로 수신하며 응답은 Json Format.
        /// 반환 포맷 [Insert된 Id, 영향받은 행수].
        /// </summary>
        /// <returns></returns>
        [BasicAuthenticationFilter]
        public async Task<IHttpActionResult> NonQueryTest()
        {
            try
            {
                var ri = await TWebUtil.RequestJson<RequestNonQuery>(this.Request);
                string sq = ri!.Sql.Replace('\n', ' ');
                // When ExecPar is non-zero, it is how many leading Pars become SQL parameters; 0
                // means all of them. With 3 Pars and ExecPar 2, only the first two are bound,
                // while ExecAfter below still receives all three. An ExecPar above Pars.Length
                // throws.
                int n = ri.ExecPar == 0 ? ri.Pars.Length : ri.ExecPar;
                var ps = Array.Empty<MySqlParameter>();
                if (n > 0)
                {
                    ps = new MySqlParameter[n];
                    for (int i = 0; i < n; i += 1)
                    {
                        int v = ri.Pars[i].Type;
                        ps[i] = new MySqlParameter(ri.Pars[i].Name, TWebUtil.SqlDataTypes[v]) { Value = TWebUtil.ParamValue[v](ri.Pars[i].Value) };
                    }
                }
                // Statements are cut at the last ';'. For "A;B;C" the first pass runs "A;B" as one
                // command, keeps "C" and stops, and "C" then runs through Exec below. The returned
                // id and count therefore belong to the last statement only, and every command gets
                // the same parameters.
                if (ri.Multiple != 0)
                {
                    while (true)
                    {
                        int fi = sq.LastIndexOf(';');
                        if (fi == -1) break;
                        Cn.ExecNonQuery(sq.Substring(0, fi), ps);
                        sq = sq.Substring(1 + fi);
                    }
                }
                Cn.Exec(sq, out var aii, out int ac, ps);
                if (ri.ExecAfter != 0) Program.ExecAfter[ri.ExecAfter](Cn, ri.Pars, ri.ExecPar, SqlTranType.NonQuery, (uint)aii);
                // When UserId is set, the action is logged under WriteNonQuery. The info is
                // "Inserted:" and the new id, followed by ActInfo, so id 57 and ActInfo " Jan"
                // give "Inserted:57 Jan".
                if (ri.UserId != 0) Log(Cn, ri.UserId, ri.UserType, ri.ActForm, WriteNonQuery, (aii == 0 ? string.Empty : $"Inserted:{aii}") + ri.ActInfo);
                return this.Ok<string>(JSON.Serialize(new[] { aii, ac }, ResponseExtensions.SettingsPrettyPrint));
            }
            catch (Exception e) { return TWebUtil.ServerError(e); }
        }
    }
}
