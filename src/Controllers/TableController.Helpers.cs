using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace PayrollServer.Controllers
{
    public partial class TableController
    {
        static Task<string> ReadAsStringAsync(HttpRequestMessage request) => request.Content.ReadAsStringAsync();

        const string DATABASE_LIST_QRY = "SELECT SCHEMA_NAME, DEFAULT_CHARACTER_SET_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = DATABASE()";
        const string DATABASE_SETTINGS_QRY = "SELECT Name, Value, COUNT(*) OVER () FROM `";
        const string DATABASE_SETTINGS_TABLE = "`.sys_config ORDER BY Name";

        static IHttpActionResult HandleException(Exception ex) => TWebUtil.Error(ex);
        static IHttpActionResult ExceptionError(Exception ex) => HandleException(ex);
        static IHttpActionResult ErrOk(Exception ex) => HandleException(ex);
        static IHttpActionResult ExceptionToResult(Exception ex) => HandleException(ex);

        const byte WriteNonQuery = (byte)ActType.NonQuery;

        static void Log(TConnection cn, uint userId, byte userType, byte actForm, byte actType, string info) => cn.SaveAsyncActHistory(userId, userType, actForm, actType, info);

        /// <summary>A code for a new row: the name's first three letters and the number after the greatest code they begin, such as "KIT004".</summary>
        static string GetAutoIdStr(TConnection cn, string table, string name)
        {
            string prefix = new string(name.Where(char.IsLetter).Take(3).ToArray()).ToUpperInvariant();
            object last = cn.Scalar($"SELECT MAX(CAST(SUBSTRING(Code, ?n) AS UNSIGNED)) FROM {table} WHERE Code LIKE ?p", new MySqlParameter("?n", prefix.Length + 1), new MySqlParameter("?p", prefix + "%"));
            return prefix + (Convert.ToUInt32(last ?? 0) + 1).ToString("000");
        }

        /// <summary>
        /// The local path of an image file in the database's upload folder; when it is missing, the Data of row
        /// <paramref name="imageId"/> of <paramref name="imageTable"/> is written there first.
        /// </summary>
        static string GetHttpUrl(TConnection cn, string saveFolder, string database, string imageTable, uint imageId, string fileName)
        {
            if (!IsRelativeSubPath(database ?? "") || !IsRelativeSubPath(saveFolder ?? "") || !IsRelativeSubPath(fileName ?? ""))
                throw new Exception(QQ.InvalidParameter + ": " + nameof(fileName));
            string path = Path.Combine(GetUploadFolder(database ?? cn.Database, saveFolder, null), fileName);
            if (!File.Exists(path) && imageId > 0 && cn.Scalar($"SELECT Data FROM {SqlName(imageTable)} WHERE Id=?Id", new MySqlParameter("?Id", imageId)) is byte[] data)
                File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>The first row of a query as text, or an empty array.</summary>
        static string[] SingleRowFromQuery(string sql, MySqlParameter[] pars)
        {
            List<string[]> rows = new List<string[]>();
            using (MySqlDataReader reader = Cn.ExecuteReader(sql, pars ?? new MySqlParameter[0]))
                reader.Rows(rows);
            return rows.FirstOrDefault() ?? new string[0];
        }

        /// <summary>Files of a database kept for a while (uploads to import, exports): under the system's temporary folder.</summary>
        static string GetTemporaryFolder(string database, string t0 = null, string t1 = null) => Path.Combine(Path.GetTempPath(), "PayrollServer", database, t0 ?? "", t1 ?? "");

        /// <summary>Files uploaded to a database: under App_Data/Uploads of the web root.</summary>
        static string GetUploadFolder(string database, string t0, string t1) => Directory.CreateDirectory(Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~/App_Data") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "Uploads", database, t0 ?? "", t1 ?? "")).FullName;
    }
}
