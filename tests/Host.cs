/*
 * Boots the server inside the test process and gives the tests a signed-in HttpClient plus direct
 * database access. The static constructor runs the application's start-up and builds an in-memory
 * Web API pipeline. It then seeds the tester account and creates the test tables. C# runs it
 * before the first use of any static member, so this happens once, before any request. Send, Post,
 * Json and Fails build on each other, each adding one expectation about the answer. Scalar skips
 * the web layer to set up or check rows. The assembly attribute runs tests one at a time because
 * they share this host, its global configuration and one database.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TWebApi;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayrollServer.Tests
{
    /// <summary>Starts the program once as the host does: Application_Start, then the OWIN Startup.</summary>
    public static class Host
    {
        // Read before the start-up: once System.Web is touched, ConfigurationManager stops reading App.config.
        static readonly NameValueCollection Settings = new NameValueCollection(ConfigurationManager.AppSettings);

        static Host()
        {
            // Application_Start is an instance method that is not public, so it is found by
            // reflection and invoked on a fresh WebApiApplication.
            typeof(WebApiApplication).GetMethod("Application_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new WebApiApplication(), null);
            // The OWIN Startup gets a bare AppBuilder; HubTests checks the hub timeouts found in
            // GlobalHost after this call.
            new Startup().Configuration(new Microsoft.Owin.Extensions.AppBuilder());
            // Requests go through a separate HttpConfiguration, registered by WebApiConfig and
            // served by an in-memory HttpServer, so no port is opened. The base address only lets
            // tests pass relative URLs such as api/table/....
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // Always keeps exception details in error bodies, which Fails searches for its
            // message.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            config.EnsureInitialized();
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://localhost/") };
            // Seeds the account that Send signs in with, its password stored as the SHA-256 of
            // secret123. When the insert hits a duplicate key, the password is reset instead, so
            // reruns against the same database keep working.
            Scalar("INSERT INTO users (Code, Name, Pp) VALUES ('tester', 'Tester', SHA2('secret123', 256)) ON DUPLICATE KEY UPDATE Pp=SHA2('secret123', 256)");
            UserId = Convert.ToUInt32(Scalar("SELECT Id FROM users WHERE Code='tester'"));
            // Three statements in one command, each guarded by IF NOT EXISTS, so a second run
            // leaves existing tables and their rows as they are.
            Scalar("CREATE TABLE IF NOT EXISTS test_rows (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, Dept_Id INT UNSIGNED, Printed TINYINT DEFAULT 0, PrintedHistory TEXT);" +
                "CREATE TABLE IF NOT EXISTS test_tran (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, User VARCHAR(50), TranNo INT UNSIGNED, TranTime DATETIME);" +
                "CREATE TABLE IF NOT EXISTS test_marks (id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, Parent SMALLINT, Marked SMALLINT, MarkedBy VARCHAR(20), OutSrc SMALLINT, dtaddedited DATETIME, inactive TINYINT DEFAULT 0)");
        }

        public static readonly HttpClient Client;
        public static readonly uint UserId;

        /// <summary>Sends a request as the signed-in tester (or as nobody) and gives the status and body.</summary>
        public static (HttpStatusCode Status, string Body) Send(HttpMethod method, string url, HttpContent content = null, bool signedIn = true)
        {
            // With signedIn false no Authorization header is added, which lets a test see the
            // answer an anonymous caller gets.
            HttpRequestMessage req = new HttpRequestMessage(method, url) { Content = content };
            if (signedIn)
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("tester:secret123")));
            // Result blocks until the in-memory pipeline has answered, so Send is synchronous for
            // the tests.
            HttpResponseMessage res = Client.SendAsync(req).Result;
            // The body is null when the response carries no content.
            return (res.StatusCode, res.Content?.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A string body is sent verbatim and anything else is serialized. Post(url, new { Tbl =
        /// "x" }) sends {"Tbl":"x"}, while a hand-written string can carry JSON that serialization
        /// would not produce.
        /// </summary>
        public static (HttpStatusCode Status, string Body) Post(string url, object body, bool signedIn = true) =>
            Send(HttpMethod.Post, url, new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), signedIn);

        /// <summary>Posts and expects 200; the answer as JSON.</summary>
        public static JToken Json(string url, object body)
        {
            var (status, text) = Post(url, body);
            Assert.True(status == HttpStatusCode.OK, url + ": " + status + " " + text);
            // An empty answer gives null instead of a parse error.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>A piece's action, which answers JSON text inside a JSON string.</summary>
        public static JToken Inner(string action, object body) => JToken.Parse((string)Json("api/table/" + action, body));

        /// <summary>Posts and expects 400 with the message.</summary>
        public static void Fails(string url, object body, string message)
        {
            var (status, text) = Post(url, body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            // The message is matched as a substring of the raw JSON body, so characters that JSON
            // escapes must be given in their escaped form.
            Assert.Contains(message, text);
        }

        /// <summary>SQL for a request, encrypted as a client sends it.</summary>
        public static string Encrypted(string sql) => Convert.ToBase64String((byte[])(Array)Security.Encrypt(sql));

        /// <summary>
        /// Has no body; calling it still runs the static constructor once, so test classes call it
        /// just to boot the host.
        /// </summary>
        public static void Start() { }

        /// <summary>
        /// Reads the copy taken before start-up, not ConfigurationManager.
        /// </summary>
        public static string Setting(string key) => Settings[key];

        public static object Scalar(string sql, params MySqlParameter[] pars)
        {
            // Each call builds and opens its own connection from the settings and closes it when
            // the using block ends, so calls share no connection state.
            string cs = new MySqlConnectionStringBuilder { Server = Setting("DbServer"), Port = uint.Parse(Setting("DbPort")), UserID = Setting("DbUser"), Password = Setting("DbPassword"), Database = Setting("DbName") }.ConnectionString;
            using (MySqlConnection cn = new MySqlConnection(cs))
            {
                cn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, cn);
                cmd.Parameters.AddRange(pars);
                // Gives the first column of the first row, or null when the statement returns no
                // rows, as for the CREATE and RENAME statements the tests send.
                return cmd.ExecuteScalar();
            }
        }
    }
}
