/*
 * Runs caller-supplied SQL, or builds single-table lookups, against the MySQL connection Cn and
 * returns the results as JSON. Every action reads its body with TWebUtil.RequestJson and swaps a
 * missing Pars for an empty array. It then runs either a reader or a scalar query and turns each
 * cell into a string with ToString1. The actions differ only in the shape they return: a list of
 * rows, one list per statement, a single row, a single column or a single value. Any exception
 * becomes the response through ExceptionToResult. EscapeName prepares table and field names for
 * backtick quoting.
 */
using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using TLibs;
using TWebApi;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        /// <summary>
        /// Returns every row of the query as an array of strings. The list is handed to reader.Rows
        /// inside the using block and serialized only after the reader is disposed, so whatever
        /// Rows adds must be copied out while the reader is still open.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> Sql()
        {
            try
            {
                TableController.RequestQuery requestQuery = await TWebUtil.RequestJson<TableController.RequestQuery>(Request);
                string sql = requestQuery.Sql;
                // A body without Pars deserializes to null; replacing it with an empty array means
                // ExecuteReader always receives an array.
                MySqlParameter[] pars = requestQuery.Pars ?? new MySqlParameter[0];
                List<string[]> stringsR = new List<string[]>();
                using (MySqlDataReader reader = Cn.ExecuteReader(sql, pars))
                    reader.Rows(stringsR);
                return TWebUtil.OkJson(stringsR);
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Returns the same row shape as Sql, but reads the rows itself so it can report progress
        /// to ProgressLoader.S under the caller's ProgressId.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> FetchConcatenatedSql()
        {
            try
            {
                TableController.RequestQueryProgress requestQueryProgress = await TWebUtil.RequestJson<TableController.RequestQueryProgress>(Request);
                string sql = requestQueryProgress.Sql;
                MySqlParameter[] pars = requestQueryProgress.Pars ?? new MySqlParameter[0];
                // Progress starts at 0 of 1 before the query runs. Later calls pass only the
                // current count and never a new total.
                ProgressLoader.S.SetProgress(requestQueryProgress.ProgressId, 0U, 1U);
                using (MySqlDataReader reader = Cn.ExecuteReader(sql, pars))
                {
                    // The column count is read once, and every row array is given this length.
                    int length = reader.Length();
                    List<string[]> stringsR = new List<string[]>();
                    uint count = 0;
                    while (reader.Read())
                    {
                        // The count is incremented before the test, so updates go out at rows 10,
                        // 20, 30 and so on. A result of nine rows sends nothing after the initial
                        // 0.
                        if (++count % 10U == 0U)
                            ProgressLoader.S.SetProgress(requestQueryProgress.ProgressId, count);
                        string[] source = new string[length];
                        for (int index = 0; index < length; ++index)
                            source[index] = reader[index].ToString1();
                        stringsR.Add(source);
                    }
                    // The progress entry is removed after the last row is read and before the
                    // result is serialized.
                    ProgressLoader.S.RemoveAction(requestQueryProgress.ProgressId);
                    return TWebUtil.OkJson(stringsR);
                }
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Splits the request's SQL on semicolons and runs each piece as its own query. It returns
        /// one row list per statement, in the order the statements were written.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> FetchMultipleConcatenatedSql()
        {
            try
            {
                TableController.RequestQuery requestQuery = await TWebUtil.RequestJson<TableController.RequestQuery>(Request);
                // Trailing semicolons and whitespace are trimmed first, so a final ';' does not
                // produce an empty statement. For example, "SELECT 1; SELECT 2;\n" becomes "SELECT
                // 1" and " SELECT 2". The split is purely textual.
                string[] strArray = requestQuery.Sql.TrimEnd(';', ' ', '\t', '\r', '\n').Split(';');
                // The same parameter array is bound to every statement.
                MySqlParameter[] pars = requestQuery.Pars ?? new MySqlParameter[0];
                List<List<string[]>> stringsR = new List<List<string[]>>();
                foreach (string sql1 in strArray)
                {
                    using (MySqlDataReader reader = Cn.ExecuteReader(sql1, pars))
                    {
                        int length = reader.Length();
                        List<string[]> stringsR1 = new List<string[]>();
                        while (reader.Read())
                        {
                            string[] source = new string[length];
                            for (int index = 0; index < length; ++index)
                                source[index] = reader[index].ToString1();
                            stringsR1.Add(source);
                        }
                        stringsR.Add(stringsR1);
                    }
                }
                // The result is serialized directly with Jil, using ISO 8601 dates and leaving out
                // null members, rather than through TWebUtil.OkJson.
                return Ok(Jil.JSON.Serialize(stringsR, Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Returns only the first row as a string array, or an empty array when the query yields no
        /// rows. Any further rows are left unread.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> FetchOneRowConcatenatedSql()
        {
            try
            {
                TableController.RequestQuery requestQuery = await TWebUtil.RequestJson<TableController.RequestQuery>(Request);
                string sql = requestQuery.Sql;
                MySqlParameter[] pars = requestQuery.Pars ?? new MySqlParameter[0];
                using (MySqlDataReader reader = Cn.ExecuteReader(sql, pars))
                {
                    int length = reader.Length();
                    string[] input;
                    if (reader.Read())
                    {
                        input = new string[length];
                        for (int index = 0; index < length; ++index)
                            input[index] = reader[index].ToString1();
                    }
                    else
                        input = new string[0];
                    return Ok(Jil.JSON.Serialize(input, Options.ISO8601ExcludeNulls));
                }
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Collects column 0 of every row into a flat list and ignores all other columns.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> FetchOneColumnConcatenatedSql()
        {
            try
            {
                TableController.RequestQuery requestQuery = await TWebUtil.RequestJson<TableController.RequestQuery>(Request);
                string sql = requestQuery.Sql;
                MySqlParameter[] pars = requestQuery.Pars ?? new MySqlParameter[0];
                using (MySqlDataReader reader = Cn.ExecuteReader(sql, pars))
                {
                    List<string> stringList = new List<string>();
                    while (reader.Read())
                        stringList.Add(reader[0].ToString1());
                    return Ok(Jil.JSON.Serialize(stringList, Options.ISO8601ExcludeNulls));
                }
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Returns JSON null when Cn.ExecuteScalar gives null. Otherwise the value goes through
        /// ToString1, so the client always receives a JSON string and never a number.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> FetchScalarSql()
        {
            try
            {
                TableController.RequestQuery requestQuery = await TWebUtil.RequestJson<TableController.RequestQuery>(Request);
                string sql = requestQuery.Sql;
                MySqlParameter[] pars = requestQuery.Pars ?? new MySqlParameter[0];
                object input = Cn.ExecuteScalar(sql, pars);
                return input is null ? Ok<object>(null) : Ok (Jil.JSON.Serialize(input.ToString1(), Options.ISO8601ExcludeNulls));
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Finds the Id of the row whose named field equals Value. Both names are escaped and
        /// wrapped in backticks, and Value is bound as a string parameter.
        /// </summary>
        public async System.Threading.Tasks.Task<IHttpActionResult> RowIdFromField()
        {
            try
            {
                TableController.RequestIdFromField requestIdFromField = await TWebUtil.RequestJson<TableController.RequestIdFromField>(Request);

                object id = Cn.ExecuteScalar("SELECT `Id` FROM `" + EscapeName(requestIdFromField.TableName) + "` WHERE `" + EscapeName(requestIdFromField.Field) + "`=@Val;", new MySqlParameter("@Val", MySqlDbType.String)
                {
                    Value = requestIdFromField.Value
                });
                // No match returns 0. Convert.ToUInt32 throws for a negative Id, and that
                // exception is handled by ExceptionToResult.
                return TWebUtil.OkJson(id == null ? 0U : Convert.ToUInt32(id));
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        public async System.Threading.Tasks.Task<IHttpActionResult> RowFieldFromId()
        {
            try
            {
                TableController.RequestFieldFromId requestFieldFromId = await TWebUtil.RequestJson<TableController.RequestFieldFromId>(Request);

                // Returns the field's value as a string. When the scalar is null, for example
                // because no row has this Id, it returns an empty string.
                return TWebUtil.OkJson(Cn.ExecuteScalar("SELECT `" + EscapeName(requestFieldFromId.Field) + "` FROM `" + EscapeName(requestFieldFromId.TableName) + "` WHERE `Id`=@Id;", new MySqlParameter("@Id", MySqlDbType.Int32)
                {
                    Value = requestFieldFromId.Id
                })?.ToString1() ?? string.Empty);
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        public async System.Threading.Tasks.Task<IHttpActionResult> RowFieldsFromId()
        {
            try
            {
                TableController.RequestFieldsFromId requestFieldsFromId = await TWebUtil.RequestJson<TableController.RequestFieldsFromId>(Request);
                // Fields is a comma-separated list, and each name is escaped and quoted on its
                // own. For example, "Name,Code" becomes `Name`,`Code`.
                string sql = "SELECT " + string.Join(",", requestFieldsFromId.Fields.Split(',').Select(x=> "`" + EscapeName(x) + "`")) + " FROM `" + EscapeName(requestFieldsFromId.TableName) + "` WHERE `Id`=@Id;";

                // SingleRowFromQuery runs the statement with the request's Pars, and its result is
                // cast to Array before being passed to OkJson.
                return TWebUtil.OkJson((Array)SingleRowFromQuery(sql, requestFieldsFromId.Pars));
            }
            catch (Exception ex)
            {
                return ExceptionToResult(ex);
            }
        }

        /// <summary>
        /// Inside a backtick-quoted MySQL identifier, a backtick is written twice, so a`b becomes
        /// a``b. A null name becomes empty.
        /// </summary>
        private static string EscapeName(string name)
        {
            return (name ?? string.Empty).Replace("`", "``");
        }
    }
}
