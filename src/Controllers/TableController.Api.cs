using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace PayrollServer.Controllers
{
    public partial class TableController
    {
        static Task<string> ReadAsStringAsync(HttpRequestMessage request) => request.Content.ReadAsStringAsync();

        /// <summary>Every route's errors: 400 with the message.</summary>
        IHttpActionResult HandleException(Exception ex) => BadRequest((ex is AggregateException a ? a.InnerException : ex).Message);

        /// <summary>Files of a database kept for a while (uploads to import, exports): under the system's temporary folder.</summary>
        static string GetTemporaryFolder(string database, string t0 = null, string t1 = null) => Path.Combine(Path.GetTempPath(), "PayrollServer", database, t0 ?? "", t1 ?? "");

        /// <summary>Files uploaded to a database: under App_Data/Uploads of the web root.</summary>
        static string GetUploadFolder(string database, string t0, string t1) => Directory.CreateDirectory(Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~/App_Data") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), "Uploads", database, t0 ?? "", t1 ?? "")).FullName;
    }
}
