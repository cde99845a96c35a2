/*
 * Looks up one record by Code and returns that row's columns as strings, or TWebUtil.NotFound when
 * no row matches; any exception goes to TWebUtil.Error. Every query shape compares Code with
 * parameter @0, which holds Rq.Code and is added after any parameters the request carries, and
 * Rq.Cond is appended to that comparison as given.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using Jil;
using TLibs;
using TWebApi;

using static TLibs.TUtil;
using Microsoft.AspNet.SignalR.Hosting;

namespace PayrollServer.Controllers
{
    public partial class TableController : ApiController
    {
        [HttpPost]
        public async Task<IHttpActionResult> SearchExact()
        {
            try
            {
                RequestSearchNext Rq = (RequestSearchNext)await Request.RequestJson<RequestSearchNext>();
                // A null Sql skips decryption and gives an empty string, which selects a built-in
                // query below. Double quotes in the decrypted text become single quotes.
                string Sql = Encoding.UTF8.GetString(Rq.Sql == null ? new byte[0] : Security.Decrypt(Rq.Sql)).Replace('"', '\'');
                string AnOp = (Rq.Operator == "") ? "" :
                              "AND [Id] IN (SELECT [Id] FROM [<TABLE_NAME>] WHERE [<FIELD>] #operator# <CONDITION>)";
                // The length picks the query. 0 selects Id plus OtherFields from TableName, and 1
                // builds a single-row Id lookup that ignores the one character. Anything longer is
                // a query head ending after an opening bracket, e.g. "... FROM [Emp", which gets
                // "]" and the WHERE clause appended.
                switch (
                    Sql.Length
                )
                {
                    case 0:
                        Sql = "SELECT [Id]" + Rq.OtherFields + " FROM [" + SqlName(Rq.TableName) + "] AS [T]\nWHERE [Code] " +
                              Rq.Operator + " @0" + Rq.Cond + "\n" + AnOp + ";";
                        break;
                    case 1:
                        Sql = "SELECT TOP 1 [Id]\nFROM [" + SqlName(Rq.TableName) + "] AS [T]\nWHERE [Code] " +
                              Rq.Operator + " @0" + Rq.Cond + "\n" + AnOp + ";";
                        break;
                    default:
                        {
                            // When the second character is '.', the first is taken as a table
                            // alias and prefixed to Code and Id, so "T.Id FROM [Emp" yields
                            // [T].[Code] and [T].[Id].
                            string Tops = (Sql[1] != '.') ? string.Empty : Sql[0] + "].[";
                            Sql = Sql + "] WHERE [" + Tops + "Code] " + Rq.Operator + " @0" + Rq.Cond +
                                  " AND [" + Tops + "Id] > 0\n" + AnOp + ";";
                        }
                        break;
                }

                MySqlParameter[] Pars;
                if (Rq.Pars == null)
                    Pars = new MySqlParameter[] { new MySqlParameter("@0", Rq.Code) };
                else
                {
                    Pars = new MySqlParameter[Rq.Pars.Length + 1];
                    Rq.Pars.CopyTo(Pars, 0);
                    Pars[Rq.Pars.Length] = new MySqlParameter("@0", Rq.Code);
                }

                using (MySqlDataReader Rs = Cn.ExecuteReader(Sql, Pars))
                    if (Rs.Read())
                    {
                        int Count = Rs.FieldCount;
                        string[] Row = new string[Count];
                        for (int I = 0; I < Count; I++)
                            Row[I] = Rs.GetValue(I).ToString();

                        return Ok(Jil.JSON.Serialize<string[]>(Row, Options.ISO8601ExcludeNulls));
                    }
                    else return TWebUtil.NotFound();
            }
            catch (Exception Ex) { return TWebUtil.Error(Ex); };
        }
    }
}
