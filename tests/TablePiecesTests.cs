/*
 * Drives the table controller's api/table actions on dept, test_rows and test_tran through the
 * Host helpers, checking answers against rows read straight from MySQL. Each test seeds its own
 * rows with a Tag code or random key, so runs and tests stay apart. Most calls go through Inner or
 * Json for expected results, while refusals are checked through the raw status that Post returns.
 * One test confirms that every writing action answers 401 without credentials.
 */
using System;
using System.Linq;
using System.Net;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using TLibs;
using Xunit;
using static PayrollServer.Tests.Host;

namespace PayrollServer.Tests
{
    /// <summary>The pieces' actions on api/table/{action}.</summary>
    public class TablePiecesTests
    {
        static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public TablePiecesTests() { Start(); }

        /// <summary>
        /// Inserts a dept row directly and reads its Id back through LAST_INSERT_ID in the same
        /// round trip, skipping the API.
        /// </summary>
        static uint Dept(string code, string name = "Piece") =>
            Convert.ToUInt32(Scalar("INSERT INTO dept (Code, Name) VALUES (?c, ?n); SELECT LAST_INSERT_ID()", new MySqlParameter("?c", code), new MySqlParameter("?n", name)));

        static object[] Pars(string sql, uint id) => new object[] { new { ParameterName = "Sql", Value = sql }, new { ParameterName = "@Id", Value = id } };

        [Fact]
        public void DatabasesAndTheirSettings()
        {
            Scalar("REPLACE INTO sys_config (Name, Value) VALUES ('Company', 'Acme Payroll')");
            JToken db = Json("api/table/GetDatabases", new { });
            // GetDatabases answers the database name upper-cased, the UTF8MB4 character set and
            // the name as configured, in that order.
            Assert.Equal(new[] { Setting("DbName").ToUpper(), "UTF8MB4", Setting("DbName") }, db.Select(x => (string)x));
            JToken settings = Json("api/table/GetDatabaseSettings", new { });
            Assert.Equal(Setting("DbName"), (string)settings[2]);
            // Entry 3 of the settings is the sys_config row count as a string, compared with a
            // live count.
            Assert.Equal(Scalar("SELECT COUNT(*) FROM sys_config").ToString(), (string)settings[3]);
        }

        [Fact]
        public void UpdateFieldAndFields()
        {
            uint id = Dept("P" + Tag);
            // Par carries one column name, a type code and the value; type 0 takes a plain string.
            Json("api/table/PostUpdateField", new { TableName = "dept", Id = id, Par = new { Name = "Name", Type = 0, Value = "One field" } });
            Assert.Equal("One field", Scalar("SELECT Name FROM dept WHERE Id=" + id));
            // The SQL comes as the first parameter, named "Sql", with no WHERE clause; the row is
            // limited by the Id in the request, as the check on this Id shows.
            Json("api/table/PostUpdateFields", new { TableName = "dept", Id = id, Pars = new object[] { new { Name = "Sql", Value = "UPDATE dept SET Code=@Code, Name=@Name" }, new { Name = "@Code", Type = 0, Value = "P" + Tag + "x" }, new { Name = "@Name", Type = 0, Value = "Fields" } } });
            Assert.Equal("P" + Tag + "x", Scalar("SELECT Code FROM dept WHERE Id=" + id));
            // An aliased table name gets 400, and the next line shows the earlier value "Fields"
            // left in place.
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/PostUpdateField", new { TableName = "dept AS d", Id = id, Par = new { Name = "Name", Type = 0, Value = "Aliased" } }).Status);
            Assert.Equal("Fields", Scalar("SELECT Name FROM dept WHERE Id=" + id));
            // A non-numeric value under type 1 is refused with 400.
            var (status, body) = Post("api/table/PostUpdateField", new { TableName = "dept", Id = id, Par = new { Name = "Name", Type = 1, Value = "not a number" } });
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public void DeleteRecordRefusesWhileReferred()
        {
            uint id = Dept("D" + Tag);
            Scalar("INSERT INTO test_rows (Dept_Id) VALUES (" + id + ")");
            // TranTables lists a table with its key and referring columns plus a label after the
            // comma, and TranCond limits which referring rows count; ExecAfter is the only part
            // that changes between the two calls.
            object Req(byte execAfter) => new { TableName = "dept", TranTables = "test_rows Id Dept_Id,Rows", TranCond = "Printed=0", Id = id, Cond = "", ExecAfter = execAfter, UserId = UserId, ActInfo = "D" + Tag };
            // While a test_rows row still points at the dept, the delete is refused with a message
            // naming that table.
            Assert.Equal("ReferenceTo:test_rows.", (string)Inner("PostDeleteRecord", Req(0)));
            Scalar("DELETE FROM test_rows WHERE Dept_Id=" + id);
            // With the reference gone the delete succeeds, and the next line shows the row is
            // gone.
            Assert.Equal(1, (int)Inner("PostDeleteRecord", Req(2)));
            Assert.Null(Scalar("SELECT Id FROM dept WHERE Id=" + id));
            // The activity row is read only after a half-second pause, since the delete has
            // already answered by then.
            System.Threading.Thread.Sleep(500);
            // The Info LIKE pattern ends with the ActInfo sent, so this finds the activity row of
            // this delete alone.
            Assert.Equal((long)ActType.Delete, Convert.ToInt64(Scalar("SELECT ActType FROM activity WHERE Info LIKE ?i", new MySqlParameter("?i", "%D" + Tag))));
        }

        [Fact]
        public void TransactionIdsAndNumbers()
        {
            // A random number keeps this TranNo apart from rows earlier runs left in test_tran.
            uint no = (uint)new Random().Next(1, 1000000);
            object Req() => new { TranTable = "test_tran", TranType = 1, TranField = "TranNo", TranNo = no, StationField = "", User = 7 };
            uint id = (uint)Inner("PostNewTranId", Req());
            Assert.Equal(no.ToString(), Scalar("SELECT TranNo FROM test_tran WHERE Id=" + id).ToString());
            // Asking again for a number already stored is refused with "NoTran:" and the number,
            // not a second row.
            Assert.Equal("NoTran:" + no, (string)Inner("PostNewTranId", Req()));
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/PostNewTranId", new { TranTable = "test_tran AS t", TranType = 1, TranField = "TranNo", TranNo = no, StationField = "", User = 7 }).Status);
            // PostTranExist answers the table name where the number was found under the given
            // condition.
            Assert.Equal("test_tran", (string)Inner("PostTranExist", new { Field = "TranNo", TranTables = "test_tran Id", Cond = "User='7'", Id = no }));

            // A random type from 100 to 249 keeps the numbering of this test apart from other rows
            // in test_tran.
            byte type = (byte)new Random().Next(100, 250);
            object NoReq() => new { TranTable = "test_tran", TranType = type, StationField = "", User = 9 };
            uint first = (uint)Inner("PostNewTranNo", NoReq());
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/PostNewTranNo", new { TranTable = "test_tran AS t", TranType = type, StationField = "", User = 9 }).Status);
            // Deleting the row just numbered frees the number, so the next call hands the same
            // number out again.
            Scalar("DELETE FROM test_tran WHERE TranNo=?n", new MySqlParameter("?n", first));
            Assert.Equal(first, (uint)Inner("PostNewTranNo", NoReq()));
            // With that number stored again, the following call answers one more, so numbering
            // follows what test_tran holds.
            Scalar("INSERT INTO test_tran (User, TranNo) VALUES ('9', ?n)", new MySqlParameter("?n", first));
            Assert.Equal(first + 1, (uint)Inner("PostNewTranNo", NoReq()));
        }

        [Fact]
        public void WritingActionsNeedCredentials()
        {
            // Each writing action is posted unsigned with an empty body; all must answer 401
            // before their input is looked at.
            foreach (string action in new[] { "PostUpdateField", "PostUpdateFields", "PostDeleteRecord", "PostNewTranId", "PostNewTranNo", "RequestInsert", "FileUploadUser", "NonQueryTest", "OnMarkValue", "OnMarkTime", "OnSaveSignatories" })
                Assert.Equal(HttpStatusCode.Unauthorized, Post("api/table/" + action, new { }, false).Status);
        }

        [Fact]
        public void QueryReadsTheNamedFields()
        {
            uint id = Dept("Q" + Tag, "Queried");
            // Fields sets the order and content of each answered row: Name, an empty slot for
            // NULL, then Code.
            JToken rows = Inner("PostQuery", new { Pars = Pars("SELECT Code, Name FROM dept WHERE Id=@Id", id), Fields = "Name,NULL,Code" });
            Assert.Equal(new[] { "Queried", null, "Q" + Tag }, rows[0].Select(x => (string)x));
        }

        [Fact]
        public void SqlFetchesRowsColumnsAndScalars()
        {
            uint id = Dept("S" + Tag, "Fetched");
            // Builds a request with raw SQL and a single "@Id" parameter, so each fetch action
            // below differs only in its statement.
            object Q(string sql) => new { Sql = sql, Pars = new[] { new { ParameterName = "@Id", Value = id } } };
            Assert.Equal("Fetched", (string)Json("api/table/Sql", Q("SELECT Code, Name FROM dept WHERE Id=@Id"))[0][1]);
            // Two statements joined by a semicolon give one result per statement, so two entries.
            Assert.Equal(2, Inner("FetchMultipleConcatenatedSql", Q("SELECT Code FROM dept WHERE Id=@Id;SELECT Name FROM dept WHERE Id=@Id")).Count());
            Assert.Equal(new[] { "S" + Tag, "Fetched" }, Inner("FetchOneRowConcatenatedSql", Q("SELECT Code, Name FROM dept WHERE Id=@Id")).Select(x => (string)x));
            Assert.Equal(new[] { "Fetched" }, Inner("FetchOneColumnConcatenatedSql", Q("SELECT Name FROM dept WHERE Id=@Id")).Select(x => (string)x));
            Assert.Equal("Fetched", (string)Inner("FetchScalarSql", Q("SELECT Name FROM dept WHERE Id=@Id")));
            // SQL naming a table that does not exist answers 400.
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/Sql", Q("SELECT nothing FROM nowhere")).Status);
        }

        [Fact]
        public void FetchConcatenatedSqlKeepsItsProgress()
        {
            int progressId = new Random().Next(1, int.MaxValue);
            // seq_1_to_25 yields the numbers 1 to 25, so 25 rows come back in one answer.
            JToken rows = Json("api/table/FetchConcatenatedSql", new { Sql = "SELECT seq FROM seq_1_to_25", ProgressId = progressId });
            Assert.Equal(25, rows.Count());
            // The progress stored under this id reads 20, not the full 25, so the recorded
            // position trails the last rows.
            Assert.Equal(20, (long)Json("queryprogress", new { Json_ReqId = progressId })["Position"]);
        }

        [Fact]
        public void RowsByIdAndField()
        {
            uint id = Dept("R" + Tag, "Row");
            Assert.Equal(id, (uint)Json("api/table/RowIdFromField", new { TableName = "dept", Field = "Code", Value = "R" + Tag }));
            // An unmatched value answers 0, not an error or null.
            Assert.Equal(0u, (uint)Json("api/table/RowIdFromField", new { TableName = "dept", Field = "Code", Value = "none" + Tag }));
            Assert.Equal("Row", (string)Json("api/table/RowFieldFromId", new { TableName = "dept", Field = "Name", Id = id }));
            // RowFieldsFromId takes the Id as an "@Id" parameter and answers the listed columns as
            // a plain array in the listed order.
            JToken both = Json("api/table/RowFieldsFromId", new { TableName = "dept", Fields = "Code,Name", Pars = new[] { new { ParameterName = "@Id", Value = id } } });
            Assert.Equal(new[] { "R" + Tag, "Row" }, both.Select(x => (string)x));
        }
    }
}
