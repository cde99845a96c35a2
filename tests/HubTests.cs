/*
 * Tests the SignalR hub PayrollServerHub through HubHost. Connect opens a connection and gives its
 * id, Send calls hub methods, Poll collects what the hub sends back and Disconnect closes the
 * connection. Every test first takes the three greetings a new connection receives. It then checks
 * later messages against rows the hub writes to to_3rdparty, read straight from the database
 * through Host.Scalar. A table name and the global disconnect timeout are shared by all tests, so
 * tests that change them restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using MySql.Data.MySqlClient;
using TLibs;
using Xunit;

namespace PayrollServer.Tests
{
    public class HubTests
    {
        public HubTests() { Host.Start(); }

        /// <summary>
        /// Polls in one-second waits until count messages have arrived or ten seconds have passed,
        /// then demands exactly count. Extra messages also fail: asking for 3 and receiving 2, then
        /// 2 more, ends with 4, and the assertion fails.
        /// </summary>
        static List<HubMessage> Take(string id, int count)
        {
            List<HubMessage> all = new List<HubMessage>();
            DateTime end = DateTime.Now.AddSeconds(10);
            while (all.Count < count && DateTime.Now < end)
                all.AddRange(HubHost.Poll(id, TimeSpan.FromSeconds(1)));
            Assert.Equal(count, all.Count);
            return all;
        }

        static string Text(HubMessage m) => (string)m.A[1];

        /// <summary>
        /// Reads one column of the to_3rdparty row whose id the hub reported as #n. A missing row
        /// gives null; a NULL column gives an empty string.
        /// </summary>
        static string Stored(string id, string column) => Host.Scalar($"SELECT {column} FROM to_3rdparty WHERE id=?id", new MySqlParameter("?id", id))?.ToString();

        [Fact]
        public void ApplicationStartRegistersRoutesAndConnection()
        {
            // Host's static constructor ran Application_Start, so the global routes and TApp
            // values are already set. The title and versions are compared with exact literals.
            Assert.Contains(GlobalConfiguration.Configuration.Routes.Cast<System.Web.Http.Routing.IHttpRoute>(), r => r.RouteTemplate == "api/{controller}/{action}");
            Assert.Equal(Host.Setting("DbName"), TApp.Database);
            Assert.Equal("ZG.S(10253)", TApp.Title);
            Assert.Equal("ZG.S(10282)", TApp.Version);
            Assert.Equal("ZG.S(10299)", TApp.UpgradeVersion);
        }

        [Fact]
        public void StartupMapsHubWithTimeouts()
        {
            // A connect and disconnect round trip under the hub's name comes first; the two values
            // asserted after it are the ones DisconnectAndSilenceDropTheClient puts back.
            HubHost.Disconnect(HubHost.Connect("PayrollServerHub"), true);
            Assert.Equal(TimeSpan.FromSeconds(10), GlobalHost.Configuration.DisconnectTimeout);
            Assert.Null(GlobalHost.Configuration.KeepAlive);
        }

        [Fact]
        public void ConnectGreetsCallerAndStoresMessage()
        {
            string id = HubHost.Connect("PayrollServerHub");
            List<HubMessage> m = Take(id, 3);
            Assert.All(m, x => Assert.Equal("broadcast", x.M));
            // The first greeting is Client, four digits and the database name. The second gives
            // the server time. The third echoes the stored connection message as #n, where n is
            // its to_3rdparty id.
            Assert.Matches("^Client [0-9]{4} " + Host.Setting("DbName") + "$", Text(m[0]));
            Assert.StartsWith("Server time ", Text(m[1]));
            Match stored = Regex.Match(Text(m[2]), "^#([0-9]+) New client connected.$");
            Assert.True(stored.Success, Text(m[2]));
            Assert.Equal("New client connected.", Stored(stored.Groups[1].Value, "statement"));
            // The values at index 0 of the first two greetings are tied together: a first value of
            // 1234 gives 1234 % 999 + 1000 = 1235 for the second.
            uint first = Convert.ToUInt32(m[0].A[0]);
            Assert.Equal(first % 999 + 1000, Convert.ToUInt32(m[1].A[0]));
            HubHost.Disconnect(id, true);
        }

        [Fact]
        public void ExecCmdQueryMessageAndStatement()
        {
            string id = HubHost.Connect("PayrollServerHub");
            Take(id, 3);
            // A bare query command answers with the same server-time broadcast that greets a new
            // connection.
            HubHost.Send(id, "ExecCmd", new object[] { "query" });
            Assert.StartsWith("Server time ", Text(Take(id, 1)[0]));

            // Arguments follow the command after carriage returns, so message\rPay day stores Pay
            // day. A bare message stores and echoes an empty statement, which is why the next
            // pattern ends right after "#n ".
            HubHost.Send(id, "ExecCmd", new object[] { "message\rPay day" });
            Match stored = Regex.Match(Text(Take(id, 1)[0]), "^#([0-9]+) Pay day$");
            Assert.Equal("Pay day", Stored(stored.Groups[1].Value, "statement"));
            HubHost.Send(id, "ExecCmd", new object[] { "message" });
            stored = Regex.Match(Text(Take(id, 1)[0]), "^#([0-9]+) $");
            Assert.Equal("", Stored(stored.Groups[1].Value, "statement"));

            // The highest id before the two statement commands limits the count below to the rows
            // they add.
            long last = Convert.ToInt64(Host.Scalar("SELECT MAX(id) FROM to_3rdparty"));
            HubHost.Send(id, "ExecCmd", new object[] { "statement\rSELECT 1\r1" });
            HubHost.Send(id, "ExecCmd", new object[] { "statement" });
            // No reply is awaited for the statement commands, so this fixed wait gives their
            // writes time to land. Both rows must then exist: SELECT 1 with result_2 '1', and
            // Select now() from the bare command, hence a count of 2.
            Thread.Sleep(1000);
            Assert.Equal(2L, Convert.ToInt64(Host.Scalar("SELECT COUNT(*) FROM to_3rdparty WHERE id>?id AND ((statement='SELECT 1' AND result_2='1') OR statement='Select now()')", new MySqlParameter("?id", last))));
            HubHost.Disconnect(id, true);
        }

        [Fact]
        public void StoreFailureAnswersFeedbackError()
        {
            string id = HubHost.Connect("PayrollServerHub");
            Take(id, 3);
            // Renaming the table makes the store fail, and the hub then answers with feedback
            // instead of broadcast, its text starting with Error:. The finally block renames the
            // table back, so later tests and reruns find it even when an assertion fails.
            Host.Scalar("RENAME TABLE to_3rdparty TO to_3rdparty_off");
            try
            {
                HubHost.Send(id, "ExecCmd", new object[] { "message\rlost" });
                HubMessage m = Take(id, 1)[0];
                Assert.Equal("feedback", m.M);
                Assert.StartsWith("Error: ", Text(m));
            }
            finally
            {
                Host.Scalar("RENAME TABLE to_3rdparty_off TO to_3rdparty");
            }
            HubHost.Disconnect(id, true);
        }

        [Fact]
        public void DisconnectAndSilenceDropTheClient()
        {
            // ClientRecs is a private static field, read by reflection as an IDictionary keyed by
            // connection id, so the test can see when the hub forgets a client.
            var recs = (System.Collections.IDictionary)typeof(PayrollServerHub).GetField("ClientRecs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            string id = HubHost.Connect("PayrollServerHub");
            Assert.True(recs.Contains(id));
            HubHost.Disconnect(id, true);
            Assert.False(recs.Contains(id));

            // The test never closes this second connection. With the timeout cut to one second and
            // no polling for three, the server drops it, after which Poll rejects the id with
            // ArgumentException and its record is gone.
            id = HubHost.Connect("PayrollServerHub");
            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(1);
            try
            {
                Thread.Sleep(3000);
                Assert.Throws<ArgumentException>(() => HubHost.Poll(id, TimeSpan.Zero));
                Assert.False(recs.Contains(id));
            }
            finally
            {
                // In SignalR, setting DisconnectTimeout also derives KeepAlive from it, so both
                // are put back to the values StartupMapsHubWithTimeouts expects.
                GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(10);
                GlobalHost.Configuration.KeepAlive = null;
            }
        }
    }
}
