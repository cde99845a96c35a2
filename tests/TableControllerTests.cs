/*
 * Exercises the payroll server's table endpoints end to end through the shared Host helpers, each
 * test sending requests and checking answers against rows read straight from MySQL. Each test
 * writes its own rows with codes built from a per-class random Tag, so repeated runs do not
 * collide on unique codes. The constructor calls Start before every test, so the host is up before
 * any request goes out. Requests run through Json for expected successes, Fails for expected error
 * messages, and Post or Send when the raw status or body is checked. Secret values such as
 * passwords and raw SQL are passed through Encrypted before they are sent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using TWebApi;
using Xunit;
using static PayrollServer.Tests.Host;

namespace PayrollServer.Tests
{
    public class TableControllerTests
    {
        /// <summary>
        /// Eight hex characters from a fresh GUID, prefixed to codes and names so every row this
        /// class makes is distinct from earlier runs and other classes.
        /// </summary>
        static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public TableControllerTests() { Start(); }

        /// <summary>
        /// Makes a dept row through the newrecord action rather than raw SQL and returns the Id the
        /// server assigned, since Id 0 asks for a new row.
        /// </summary>
        static uint NewDept(string code, string name = "Dept") =>
            (uint)Json("newrecord", new { Tbl = "dept", Rec = new { Id = 0, Code = code, Name = name } })["Id"];

        [Fact]
        public void CompanySettingsAnswerGet()
        {
            Scalar("REPLACE INTO sys_config (Name, Value) VALUES ('Company', 'Acme Payroll'), ('CompanyNoLogo', 'Acme')");
            // The body is a JSON string, so the quotes are part of the expected text; company and
            // companynl read the two sys_config rows written just above.
            Assert.Equal("\"Acme Payroll\"", Send(HttpMethod.Get, "company").Body);
            Assert.Equal("\"Acme\"", Send(HttpMethod.Get, "companynl").Body);
        }

        [Fact]
        public void LoginChecksCodeAndPassword()
        {
            // Login names the users table and its password column in the request, and the password
            // goes out through Encrypted.
            JToken user = Json("login", new { Cc = "tester", Pp = Encrypted("secret123"), TableName = "users", PpField = "Pp" });
            Assert.Equal(UserId, (uint)user["Id"]);
            Assert.Equal("Tester", (string)user["Name"]);
            // A wrong password and an empty body give different messages, so a failed login does
            // not say which of code or password was wrong.
            Fails("login", new { Cc = "tester", Pp = Encrypted("wrong123"), TableName = "users", PpField = "Pp" }, "Invalid user code or password.");
            Fails("login", "", "Invalid request.");
        }

        [Fact]
        public void SearchesFindByIdCodeNextAndLike()
        {
            // Both codes share the "S"+Tag prefix so the like search below finds exactly these two
            // rows, and "a" sorts before "b" for the next search.
            uint a = NewDept("S" + Tag + "a", "Search One"), b = NewDept("S" + Tag + "b", "Search Two");
            Assert.Equal("S" + Tag + "a", (string)Json("searchid", new { TableName = "dept", Id = a })[0]["Code"]);
            Assert.Equal(b, (uint)Json("searchcode", new { TableName = "dept", Code = "S" + Tag + "b" })[0]["Id"]);
            // searchnext with operator ">" from code "a" answers row b, the next code in order
            // after a.
            Assert.Equal(b, (uint)Json("searchnext", new { TableName = "dept", Code = "S" + Tag + "a", Operator = ">" })[0]["Id"]);
            Assert.Equal(2, Json("searchlike", new { TableName = "dept", Field = "Code", Value = "S" + Tag }).Count());
            // A request may carry its own encrypted SELECT; here it upper-cases Name under the
            // alias Title, so "Search One" comes back as "SEARCH ONE".
            JToken own = Json("searchid", new { TableName = "dept", Id = a, Sql = Encrypted("SELECT Id, UPPER(Name) AS Title FROM dept") });
            Assert.Equal("SEARCH ONE", (string)own[0]["Title"]);
            // A table name carrying a semicolon is refused by name before any query runs.
            Fails("searchid", new { TableName = "dept;drop", Id = a }, "Invalid parameter: TableName");
        }

        [Fact]
        public void ChangePasswordKeepsItsRules()
        {
            // The password is stored as SHA2 of the plain text with 256 bits, the form the server
            // is expected to compare against.
            Scalar("INSERT INTO users (Code, Name, Pp) VALUES (?c, 'Changer', SHA2('first123', 256))", new MySqlParameter("?c", "c" + Tag));
            uint id = Convert.ToUInt32(Scalar("SELECT Id FROM users WHERE Code=?c", new MySqlParameter("?c", "c" + Tag)));
            // Builds a change request for this user with every password through Encrypted, so each
            // case below varies only the three passwords.
            object Req(string old, string pp, string retype) => new { TableName = "users", PpField = "Pp", UserId = id, OldPp = Encrypted(old), NewPp = Encrypted(pp), Retype = Encrypted(retype) };
            // Every failing case must come before the successful change, since that change
            // replaces first123 and the old password in these requests would then be wrong.
            Fails("changepassword", Req("first123", "short1", "short1"), "Users: " + QQ.PpMustHaveSpecificLength);
            Fails("changepassword", Req("first123", "lettersonly", "lettersonly"), "Users: " + QQ.PpMustHaveLettersAndNumbers);
            Fails("changepassword", Req("first123", "second123", "second124"), "Users: " + QQ.PpNotSame);
            // Leaving out all three passwords is reported as OldPp missing, the first required
            // field checked.
            Fails("changepassword", new { TableName = "users", PpField = "Pp", UserId = id }, QQ.Required + ": OldPp");
            // The same valid request sent unsigned gets 401 and leaves the password unchanged, so
            // the next line can still succeed with first123.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("changepassword", Req("first123", "second123", "second123"), signedIn: false).Status);
            Assert.Equal(1, (int)Json("changepassword", Req("first123", "second123", "second123")));
            // Logging in with the new password proves the change was stored, not only reported.
            Assert.Equal(id, (uint)Json("login", new { Cc = "c" + Tag, Pp = Encrypted("second123"), TableName = "users", PpField = "Pp" })["Id"]);
        }

        [Fact]
        public void RecordsAreCreatedUpdatedAndDeleted()
        {
            JToken made = Json("newrecord", new { Tbl = "dept", Rec = new { Id = 0, Code = "R" + Tag, Name = "Made" } });
            uint id = (uint)made["Id"];
            Assert.Equal("R" + Tag, (string)made["Code"]);
            // updaterecord answers the saved row, including a Modified value the server fills in.
            JToken updated = Json("updaterecord", new { Tbl = "dept", Rec = new { Id = id, Code = "R" + Tag + "x", Name = "Updated" } });
            Assert.Equal("R" + Tag + "x", (string)updated["Code"]);
            Assert.NotNull((string)updated["Modified"]);
            // updatefield takes its columns under Recs and reports the affected row count; one
            // column on one Id gives 1.
            Assert.Equal(1, (int)Json("updatefield", new { FldTable = "dept", Id = id, Recs = new { Name = "Field" } })["Affected"]);
            Json("updatefields", new { FldTable = "dept", Id = id, Recs = new { Code = "R" + Tag + "y", Name = "Fields" } });
            Assert.Equal("Fields", Scalar("SELECT Name FROM dept WHERE Id=" + id));
            // deleterecord takes a plain array of table name and Id as a string, not an object.
            Json("deleterecord", new[] { "dept", id.ToString() });
            Assert.Null(Scalar("SELECT Name FROM dept WHERE Id=" + id));
            // Creating a record without signing in gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("newrecord", new { Tbl = "dept", Rec = new { Id = 0 } }, signedIn: false).Status);
        }

        [Fact]
        public void TransactionNumbersCountUpAndExist()
        {
            // Field is set to "T"+Tag, a name no earlier run used, so the counter behind newtranid
            // starts from nothing.
            object req = new { TableName = "dept", Field = "T" + Tag, Datex = "2026-12-14" };
            // Worked example: year 2026 times 1,000,000 plus a counter of 1 gives 2026000001, and
            // the second call with the same request moves the counter to 2.
            Assert.Equal(2026000001, (int)Json("newtranid", req));
            Assert.Equal(2026000002, (int)Json("newtranid", req));
            // newtranno uses the whole date, 20261214 times 10,000 plus 1, so it has its own
            // counter separate from newtranid.
            Assert.Equal(202612140001, (long)Json("newtranno", req));
            Fails("newtranno", new { TableName = "dept", Field = "x", Datex = "someday" }, QQ.InvalidParameter + ": Datex");
            // tranexist is checked against a real Code value, so a dept row with code "T"+Tag is
            // made first.
            NewDept("T" + Tag);
            Assert.Equal(1, (int)Json("tranexist", new { TableName = "dept", Field = "Code", Value = "T" + Tag }));
            Assert.Equal(0, (int)Json("tranexist", new { TableName = "dept", Field = "Code", Value = "none" + Tag }));
        }

        [Fact]
        public void QueriesAnswerRowsRowColumnAndScalar()
        {
            uint id = NewDept("Q" + Tag, "Query");
            // Builds a query for the dept row by its Id with the SQL encrypted and its parameter
            // named "?Id"; take sets the Take field that some actions below require.
            object Q(int take) => new { Sql = Encrypted("SELECT Code, Name FROM dept WHERE Id=?Id"), Pars = new[] { new { Name = "?Id", Value = id } }, Take = take };
            Assert.Equal("Query", (string)Json("query", Q(0))[0]["Name"]);
            // The same query can come as form data, the JSON text sitting in a field named
            // Json_Request.
            var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("Json_Request", Newtonsoft.Json.JsonConvert.SerializeObject(Q(0))) });
            Assert.Contains("\"Query\"", Send(HttpMethod.Post, "query", form).Body);
            // queries runs each listed query and answers one result per query, so two queries give
            // two entries.
            Assert.Equal(2, Json("queries", new { Queries = new[] { Q(0), Q(0) } }).Count());
            Assert.Equal("Q" + Tag, (string)Json("queryrow", Q(1))["Code"]);
            // querycol with Take 1 answers the values of the single row in column order: Code,
            // then Name.
            Assert.Equal(new[] { "Q" + Tag, "Query" }, Json("querycol", Q(1)).Select(x => (string)x));
            Assert.Equal("Q" + Tag, (string)Json("queryscalar", Q(1)));
            // queryrow refuses any Take other than 1.
            Fails("queryrow", Q(0), "Take must be 1.");
        }

        [Fact]
        public void QueryProgressCountsRows()
        {
            // The clock's ticks give a request id unlikely to repeat across runs, so the progress
            // read below belongs to this query alone.
            long reqId = DateTime.Now.Ticks;
            Json("query", new { Sql = Encrypted("SELECT 1 UNION SELECT 2 UNION SELECT 3"), Json_ReqId = reqId });
            // Three unioned rows give a recorded position of 3, and both progress actions read the
            // same record.
            Assert.Equal(3, (long)Json("queryprogress", new { Json_ReqId = reqId })["Position"]);
            Assert.Equal(3, (long)Json("progress", new { Json_ReqId = reqId })["Position"]);
        }

        [Fact]
        public void FieldsAndIdsLookEachOtherUp()
        {
            uint id = NewDept("F" + Tag, "Fields");
            Assert.Equal(id, (uint)Json("idfromfld", new { TableName = "dept", Field = "Code", Value = "F" + Tag })[0]);
            // idfromfld takes either one request object or an array of them and answers a list of
            // Ids either way.
            Assert.Equal(id, (uint)Json("idfromfld", new[] { new { TableName = "dept", Field = "Code", Value = "F" + Tag } })[0]);
            Assert.Equal("Fields", (string)Json("fldfromid", new { TableName = "dept", Field = "Name", Id = id })[0]);
            // fldsfromid takes a comma list of columns, spaces allowed, and answers one object
            // keyed by column name.
            JToken both = Json("fldsfromid", new { TableName = "dept", Fields = "Code, Name", Id = id });
            Assert.Equal("F" + Tag, (string)both["Code"]);
            Assert.Equal("Fields", (string)Json("idname", new { TableName = "dept", Id = id })["Name"]);
            // idname looks a row up by Id or by Code and answers both Id and Name.
            Assert.Equal(id, (uint)Json("idname", new { TableName = "dept", Code = "F" + Tag })["Id"]);
        }

        [Fact]
        public void CheckExistBuildsItsQuery()
        {
            NewDept("E" + Tag);
            Assert.Equal(1, (int)Json("checkexist", new { TableName = "dept", Field = "Code", Value = "E" + Tag }));
            Assert.Equal(0, (int)Json("checkexist", new { TableName = "dept", Field = "Code", Value = "none" + Tag }));
            // A missing Value is reported by name before the table name is checked.
            Fails("checkexist", new { TableName = "dept", Field = "Code" }, QQ.Required + ": Value");
            // A table name with a space is refused, which keeps it to a single bare name.
            Fails("checkexist", new { TableName = "dept x", Field = "Code", Value = "1" }, QQ.InvalidParameter + ": TableName");
        }

        [Fact]
        public void NonQueryRunsEncryptedSql()
        {
            uint id = NewDept("N" + Tag);
            // Parameters travel as name and value pairs with the "?" prefix the SQL uses; one row
            // is updated, so the answer is 1.
            Assert.Equal(1, (int)Json("nonquery", new { Sql = Encrypted("UPDATE dept SET Name=?Name WHERE Id=?Id"), Pars = new object[] { new { Name = "?Name", Value = "Renamed" }, new { Name = "?Id", Value = id } } }));
            Assert.Equal("Renamed", Scalar("SELECT Name FROM dept WHERE Id=" + id));
        }

        /// <summary>
        /// Puts each text under the form field "file" with its own file name, the shape the upload
        /// actions read.
        /// </summary>
        static MultipartFormDataContent Files(params (string Name, string Text)[] files)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (var f in files)
                content.Add(new StringContent(f.Text), "file", f.Name);
            return content;
        }

        [Fact]
        public void UploadedFilesAreFoundAndDownloaded()
        {
            // Two files go up together, one of them named as a logo; the answer is the folder they
            // were saved in.
            var (status, body) = Send(HttpMethod.Post, "uploadfile", Files(("report.txt", "pay slip"), ("report.logo.png", "logo")));
            Assert.Equal(HttpStatusCode.OK, status);
            string folder = JToken.Parse(body).ToString();
            Assert.Equal("\"true\"", Post("retrievefile", new { Folder = folder, File = "report.txt" }).Body);
            // A name that climbs out of the folder with "../" is answered false even though the
            // file exists one level up.
            Assert.Equal("\"false\"", Post("retrievefile", new { Folder = folder, File = "../report.txt" }).Body);
            // downloadfile answers a Base64 zip of the named files; with a user id it also adds
            // that user's logo, so one helper serves both cases.
            ZipArchive Download(string userId) => new ZipArchive(new MemoryStream(Convert.FromBase64String((string)Json("downloadfile", new { Database = "payroll", Folder = folder, File = "report", UserId = userId }))));
            using (ZipArchive archive = Download(null))
            using (StreamReader r = new StreamReader(archive.GetEntry("report.txt").Open()))
                Assert.Equal("pay slip", r.ReadToEnd());
            // A user's logo comes from the upload folder, under its own name.
            string uploads = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Uploads", Setting("DbName"))).FullName;
            // Writes a logo file with a Tag name so the signature row below can point at a file
            // only this run made.
            File.WriteAllText(Path.Combine(uploads, "logo" + Tag + ".png"), "user logo");
            // A random user id from 100000 to 999998 keeps this signature row apart from others.
            uint user = (uint)new Random().Next(100000, 999999);
            // The signature row's ModifiedHeader holds the logo's base name and CreatedHeader its
            // extension, which the download joins into "logo"+Tag+".png".
            Scalar("INSERT INTO Sys_AppSignature (User_Id, Kind, CreatedHeader, ModifiedHeader) VALUES (?u, 'logo', 'png', ?m)", new MySqlParameter("?u", user), new MySqlParameter("?m", "logo" + Tag));
            using (ZipArchive archive = Download(user.ToString()))
                Assert.Contains("logo" + Tag + ".png", archive.Entries.Select(e => e.FullName));
            // A download request with no folder answers the text of an empty JSON object.
            Assert.Equal("\"{}\"", Post("downloadfile", new { UserId = UserId.ToString() }).Body);
            // An upload sent as JSON instead of multipart is refused with the format-not-supported
            // message.
            Assert.Contains(QQAssistant.FormatNotSupported, Post("uploadfile", new { }).Body);
        }

        [Fact]
        public void UploadResultSavesTheRecordItCarries()
        {
            // The record to save travels encrypted as the text of a file part, not as a JSON body.
            string json = Encrypted(Newtonsoft.Json.JsonConvert.SerializeObject(new { Tbl = "dept", Rec = new { Id = 0, Code = "U" + Tag, Name = "Uploaded" } }));
            // Sent unsigned, the same upload gets 401 and saves nothing.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "uploadresult", Files(("json_data", json)), false).Status);
            var (status, body) = Send(HttpMethod.Post, "uploadresult", Files(("json_data", json)));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("U" + Tag, (string)JToken.Parse(body)["Code"]);
            // The row read back from the database proves the record was stored, not only echoed.
            Assert.Equal("Uploaded", Scalar("SELECT Name FROM dept WHERE Id=" + (uint)JToken.Parse(body)["Id"]));
        }

        [Fact]
        public void VersionDateAndImportAnswerGet()
        {
            Assert.Equal("\"ZG.S(10282)\"", Send(HttpMethod.Get, "version").Body);
            // date answers today's date as bare yyyyMMdd digits, with no JSON quotes.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), Send(HttpMethod.Get, "date").Body);
            Assert.Equal("\"QQ(437)\"", Send(HttpMethod.Get, "enableimportdata").Body);
        }

        [Fact]
        public void MarksValueAndTime()
        {
            // Inserts a test row and reads its new Id in the same round trip through
            // LAST_INSERT_ID.
            uint row = Convert.ToUInt32(Scalar("INSERT INTO test_rows (Dept_Id) VALUES (0); SELECT LAST_INSERT_ID()"));
            // markvalue names the flag and history columns, the format to record and the id
            // parameter; one row is marked, so the answer is 1.
            Assert.Equal(1, (int)Json("markvalue", new { TableName = "test_rows", Printed = "Printed", PrintedHistory = "PrintedHistory", PrintFormat = "A4", IdName = "Id", Pars = new[] { new { Name = "?Id", Value = row } } }));
            // The flag becomes 1 and the history gains the format with a trailing semicolon, "A4;"
            // for a fresh row.
            Assert.Equal("A4;", Scalar("SELECT PrintedHistory FROM test_rows WHERE Printed=1 AND Id=" + row));
            // LastLogin is cleared first so the non-null check below can only pass if marktime
            // wrote it.
            Scalar("UPDATE users SET LastLogin=NULL WHERE Id=" + UserId);
            Assert.Equal(1, (int)Json("marktime", new { TableName = "users", Field = "LastLogin", Value = UserId }));
            Assert.NotNull(Scalar("SELECT LastLogin FROM users WHERE Id=" + UserId) as DateTime?);
            // A zero Value counts as missing, and the message names the field in lower case.
            Fails("marktime", new { TableName = "users", Field = "LastLogin", Value = 0 }, QQ.Required + ": value");
        }

        [Fact]
        public void CountsSubAccounts()
        {
            uint id = NewDept("C" + Tag);
            // Two test_rows point at the new dept, so its sub-account count is 2.
            Scalar("INSERT INTO test_rows (Dept_Id) VALUES (?d), (?d)", new MySqlParameter("?d", id));
            Assert.Equal(2, (int)Json("countsubaccts", new { TableName = "dept", IdName = "Dept_Id", Id = id, Child1 = "test_rows" }));
        }

        [Fact]
        public void SignatoriesAreSavedAndRead()
        {
            // The subtitle carries a "{0}. " prefix that a FormName lookup leaves out.
            Json("savesignatories", new { SubTitle = "{0}. Payslip " + Tag, PreparedBy = "Ann", ApprovedBy = "Ben" });
            JToken read = Json("getsignatories", new { SubTitle = "{0}. Payslip " + Tag });
            Assert.Equal("Ann", (string)read["PreparedBy"]);
            // Reading by FormName "Payslip "+Tag finds the record saved under the prefixed
            // subtitle.
            Assert.Equal("Ben", (string)Json("getsignatories", new { FormName = "Payslip " + Tag })["ApprovedBy"]);
        }

        [Fact]
        public void NewCodeFollowsTheGreatest()
        {
            // The table is emptied first so these three codes alone decide the answer.
            Scalar("DELETE FROM product; INSERT INTO product (Code, Name) VALUES ('0007', 'a'), ('0012', 'b'), ('X9', 'c')");
            // Worked example: among 0007, 0012 and X9 the greatest counted code is 0012, so the
            // next is 0013, kept at four digits.
            Assert.Equal("\"0013\"", Post("newcode", new { TableName = "product", CodeField = "Code" }).Body);
            // A code column name with a semicolon is refused by name.
            Fails("newcode", new { TableName = "product", CodeField = "Code;" }, QQ.InvalidParameter + ": CodeField");
        }
    }
}
