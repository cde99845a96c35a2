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

        /// <summary>The first row of a query as text, or an empty array.</summary>
        static string[] SingleRowFromQuery(string sql, MySqlParameter[] pars)
        {
            List<string[]> rows = new List<string[]>();
            using (MySqlDataReader reader = S.ExecuteReader(sql, pars ?? new MySqlParameter[0]))
                reader.Rows(rows);
            return rows.FirstOrDefault() ?? new string[0];
        }

        /// <summary>Files of a database kept for a while (uploads to import, exports): under the system's temporary folder.</summary>
        static string GetTemporaryFolder(string database, string t0 = null, string t1 = null) => Path.Combine(Path.GetTempPath(), "PayrollServer", database, t0 ?? "", t1 ?? "");

        /// <summary>Files uploaded to a database: under App_Data/Uploads of the web root.</summary>
        static string GetUploadFolder(string database, string t0, string t1) => Directory.CreateDirectory(Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~/App_Data") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "Uploads", database, t0 ?? "", t1 ?? "")).FullName;
    }
}
