/*
 * Checks further api/table actions on dept, images, product and test_marks through the Host
 * helpers: inserting by name with generated codes, uploads kept under a key, stored images, raw
 * statements, row marks, sub-account counts, signatories and new codes. File uploads go through
 * FileUploadUser with a key, and their result is read back by passing the same key to ReqPopup.
 * Tags, random keys and random parent or form numbers keep each test's rows apart from earlier
 * runs. Activity log entries are read only after a short pause.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;
using static PayrollServer.Tests.Host;

namespace PayrollServer.Tests
{
    /// <summary>TableController.RowsAndFiles and .OnActions on api/table/{action}, and Program's upload kinds.</summary>
    public class UploadAndMarkTests
    {
        static readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        public UploadAndMarkTests() { Start(); }

        /// <summary>
        /// Inserts a test_marks row under the given parent and answers its new Id from
        /// LAST_INSERT_ID.
        /// </summary>
        static uint Mark(int parent) => Convert.ToUInt32(Scalar("INSERT INTO test_marks (Parent) VALUES (?p); SELECT LAST_INSERT_ID()", new MySqlParameter("?p", parent)));

        [Fact]
        public void SelectCheckAndInsertByName()
        {
            uint id = (uint)Inner("RequestInsert", new { TableName = "dept", Name = "Name " + Tag });
            // Asking again with the same name answers the existing row's Id instead of adding a
            // second row.
            Assert.Equal(id, (uint)Inner("RequestInsert", new { TableName = "dept", Name = "Name " + Tag }));
            // With AutoCode the code is three upper-case letters from the start of the name plus
            // three digits, so "Kitchen" gives KIT and a number.
            uint coded = (uint)Inner("RequestInsert", new { TableName = "dept", Name = "Kitchen " + Tag, AutoCode = true });
            string code = (string)Scalar("SELECT Code FROM dept WHERE Id=" + coded);
            Assert.Matches("^KIT[0-9]{3}$", code);
            uint next = (uint)Inner("RequestInsert", new { TableName = "dept", Name = "Kit " + Tag, AutoCode = true });
            // Worked example: if the first code was KIT004, a second name starting "Kit" gets
            // KIT005.
            Assert.Equal("KIT" + (int.Parse(code.Substring(3)) + 1).ToString("000"), Scalar("SELECT Code FROM dept WHERE Id=" + next));
            Assert.Equal(new[] { code, "Kitchen " + Tag }, Json("api/table/RequestSelect", new { TableName = "dept", Fields = "Code,Name", Id = coded }).Select(x => (string)x));
            // Id 0 answers an empty array.
            Assert.Empty(Json("api/table/RequestSelect", new { TableName = "dept", Fields = "Code", Id = 0 }));
            Assert.Equal(1, (int)Json("api/table/IdCheckExist", new { Table = "dept", Cond = "Id=" + coded }));
            Assert.Equal(0, (int)Json("api/table/IdCheckExist", new { Table = "dept", Cond = "Id=0" }));
        }

        static string Upload(int key, int kind, byte[] data, string cutOff = null)
        {
            // The key goes in the form field "T" and the upload kind in "E"; the file itself
            // follows under "file".
            MultipartFormDataContent content = new MultipartFormDataContent { { new StringContent(key.ToString()), "T" }, { new StringContent(kind.ToString()), "E" } };
            if (cutOff != null)
                content.Add(new StringContent(cutOff), "cut_off");
            content.Add(new ByteArrayContent(data), "file", "upload.bin");
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/table/FileUploadUser", content).Status);
            // The upload's result is fetched afterwards with ReqPopup and the same key, not taken
            // from the upload's own answer.
            return (string)Inner("ReqPopup", key);
        }

        [Fact]
        public void UploadsKeepTheirResultUnderTheKey()
        {
            int key = new Random().Next(1, int.MaxValue);
            // Kind 0 saves the bytes into the images table and leaves the new image Id under the
            // key.
            string imageId = Upload(key, 0, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])Scalar("SELECT Data FROM images WHERE Id=" + imageId));
            // Kind 1 writes the bytes to disk and leaves the file's path; kind 2 leaves a message
            // beginning "Error: ".
            string path = Upload(key + 1, 1, new byte[] { 4 });
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(path));
            Assert.StartsWith("Error: ", Upload(key + 2, 2, new byte[] { 5 }));
            // A key nothing was uploaded under answers an empty string.
            Assert.Equal("", (string)Inner("ReqPopup", key + 3));
        }

        [Fact]
        public void ImagesAreRetrievedWithTheirSize()
        {
            byte[] png;
            // A 3 by 2 bitmap saved as PNG gives real image bytes whose width and height the
            // server can read back.
            using (Bitmap bmp = new Bitmap(3, 2))
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            uint id = Convert.ToUInt32(Scalar("INSERT INTO images (FileName, Data) VALUES ('logo.png', ?d); SELECT LAST_INSERT_ID()", new MySqlParameter("?d", png)));
            object Req(string name) => new { SaveFolder = "logos", Database = Setting("DbName"), ImageTable = "images", ImageId = id, FileName = name };
            // The file is written under the save folder with the name asked for, and the answered
            // path ends with folder and name.
            Assert.EndsWith("logos/" + Tag + ".png", (string)Inner("FileRetrieveName", Req(Tag + ".png")));
            JToken sized = Json("api/table/FileRetrieveNameSize", Req(Tag + ".png"));
            // The answer holds width, height and the image bytes as Base64, all as strings.
            Assert.Equal(new[] { "3", "2", Convert.ToBase64String(png) }, sized.Select(x => (string)x));
            // An image Id with no row answers JSON null.
            Assert.Equal("null", Post("api/table/FileRetrieveNameSize", new { SaveFolder = "logos", Database = Setting("DbName"), ImageTable = "images", ImageId = 0, FileName = "none.png" }).Body);
            // A file name that climbs out of the folder with "../" is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/FileRetrieveName", Req("../escape.png")).Status);
        }

        [Fact]
        public void NonQueryTestRunsOneOrSeveralStatements()
        {
            // A single statement, even across a line break, answers the new row's Id first and the
            // affected count second.
            JToken one = Inner("NonQueryTest", new { Sql = "INSERT INTO dept (Code, Name)\nVALUES (@c, 'NonQuery')", Pars = new[] { new { Name = "@c", Type = 0, Value = "N" + Tag } }, UserId = UserId, ActInfo = " N" + Tag });
            long id = (long)one[0];
            Assert.Equal(1, (int)one[1]);
            Assert.Equal("N" + Tag, Scalar("SELECT Code FROM dept WHERE Id=" + id));
            // Multiple set to 1 runs the two statements one after another, the second building on
            // the Name the first wrote; type 2 passes the Id as text.
            JToken several = Inner("NonQueryTest", new { Sql = "UPDATE dept SET Name='First' WHERE Id=@id; UPDATE dept SET Name=CONCAT(Name, ' and second') WHERE Id=@id", Pars = new[] { new { Name = "@id", Type = 2, Value = id.ToString() } }, Multiple = 1 });
            Assert.Equal(new long[] { 0, 1 }, several.Select(x => (long)x));
            Assert.Equal("First and second", Scalar("SELECT Name FROM dept WHERE Id=" + id));
            Thread.Sleep(500);
            // The activity row's Info is "Inserted:" and the new Id followed by the ActInfo as
            // sent, leading space included.
            Assert.Equal("Inserted:" + id + " N" + Tag, Scalar("SELECT Info FROM activity WHERE ActType=?a AND Info LIKE ?i", new MySqlParameter("?a", (byte)TLibs.ActType.NonQuery), new MySqlParameter("?i", "%N" + Tag)));
        }

        [Fact]
        public void MarksValueAndTimeByRowId()
        {
            uint a = Mark(0), b = Mark(0);
            // Only the ids in IdArr get the value and the user; row b is checked next to prove it
            // stayed NULL.
            Assert.Equal("null", Post("api/table/OnMarkValue", new { TableName = "test_marks", Field = "Marked", UserField = "MarkedBy", User = 7, IdArr = new[] { a }, Value = 3 }).Body);
            Assert.Equal("3 7", Scalar("SELECT CONCAT(Marked, ' ', MarkedBy) FROM test_marks WHERE id=" + a));
            Assert.Equal(DBNull.Value, Scalar("SELECT Marked FROM test_marks WHERE id=" + b));
            // The time is stored as hour times 100 plus minute, so 14:05 is 1405; it is read
            // before and after the call in case the minute turns meanwhile.
            int before = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
            // Both items are counted: a checked item gets the current time, an unchecked one gets
            // 0, and each gets the user.
            Assert.Equal("Count=2", (string)Inner("OnMarkTime", new { TableName = "test_marks", Field = "OutSrc", UserField = "MarkedBy", User = 8, Items = new[] { new { Id = a, Checked = 1 }, new { Id = b, Checked = 0 } } }));
            int after = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
            Assert.Contains(Convert.ToInt32(Scalar("SELECT OutSrc FROM test_marks WHERE id=" + a)), new[] { before, after });
            Assert.Equal("0 8", Scalar("SELECT CONCAT(OutSrc, ' ', MarkedBy) FROM test_marks WHERE id=" + b));
            // A table name with a semicolon is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/table/OnMarkValue", new { TableName = "test_marks; drop", Field = "Marked", UserField = "MarkedBy", IdArr = new[] { a } }).Status);
        }

        [Fact]
        public void CountsActiveSubAccounts()
        {
            int parent = new Random().Next(1000, 30000);
            Mark(parent); Mark(parent);
            // Of three rows under this parent one is made inactive, so only two are counted.
            Scalar("UPDATE test_marks SET inactive=1 WHERE id=" + Mark(parent));
            Assert.Equal(2, (int)Inner("OnCountSubAccts", new { TableName = "test_marks", Parent = parent }));
            Assert.Equal(0, (int)Inner("OnCountSubAccts", new { TableName = "test_marks", Parent = 0 }));
        }

        [Fact]
        public void SignatoriesAreSavedAndReadBack()
        {
            int form = new Random().Next(1, 255);
            // Each signatory row holds an unused first cell, name, title, caption and width; the
            // width "120.5" is read back as 120.
            Assert.Equal("null", Post("api/table/OnSaveSignatories", new { UserId = UserId, UserType = 1, ActForm = form, Data = new[] { new[] { "", "Ann", "Manager", "Prepared by", "120.5" }, new[] { "", "Ben", "Director", "Approved by", "80" } } }).Body);
            JToken read = Inner("OnGetSignatories", new { UserId = UserId, UserType = 1, ActForm = form });
            Assert.Equal(new[] { "Ann", "Ben" }, read.Select(x => (string)x["Name"]));
            // No numbers entries from zero in the order sent, so the second signatory is 1.
            Assert.Equal(1, (int)read[1]["No"]);
            Assert.Equal(120, (int)read[0]["Width"]);
            // Saving again replaces the whole list for this form, so only Cid is read back.
            Post("api/table/OnSaveSignatories", new { UserId = UserId, UserType = 1, ActForm = form, Data = new[] { new[] { "", "Cid", "Clerk", "Checked by", "90" } } });
            Assert.Equal(new[] { "Cid" }, Inner("OnGetSignatories", new { UserId = UserId, UserType = 1, ActForm = form }).Select(x => (string)x["Name"]));
        }

        [Fact]
        public void NewCodeCountsPastTheGreatest()
        {
            // Five characters from Tag make a prefix no other test uses, so only the two codes
            // below carry it.
            string prefix = "Z" + Tag.Substring(0, 4);
            Scalar("INSERT INTO product (Code, Name) VALUES (?a, 'a'), (?b, 'b')", new MySqlParameter("?a", prefix + "001"), new MySqlParameter("?b", prefix + "004"));
            // Worked example: with codes ending 001 and 004 and three digits, the next code ends
            // 005.
            Assert.Equal(prefix + "005", (string)Inner("OnNewCode", new { Prefix = prefix, TableName = "product", Cond = "", Digits = 3 }));
            // A prefix with no codes yet starts at 001.
            Assert.Equal("Y" + Tag + "001", (string)Inner("OnNewCode", new { Prefix = "Y" + Tag, TableName = "product", Cond = "", Digits = 3 }));
        }
    }
}
