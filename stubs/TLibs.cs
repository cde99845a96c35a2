// Stand-in for the maker's TLibs library (not published): the members this project calls,
// doing the real work over MySql.Data.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;

namespace TLibs
{
    public static class TApp
    {
        public static string Setup;
        public static string Title;
        public static string Version;
        public static string UpgradeVersion;
        public static string Database => TConnection.Default?.Database;
        public static bool IsDebug => Debugger.IsAttached;

        static NameValueCollection settings;

        /// <summary>An appSetting, from a copy taken at the first call (the start-up).</summary>
        public static string Setting(string key) => (settings ?? (settings = new NameValueCollection(ConfigurationManager.AppSettings)))[key];

        public static long GenerateRandom(long min, long max)
        {
            byte[] b = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return min + (long)(BitConverter.ToUInt64(b, 0) % (ulong)(max - min + 1));
        }

        public static string DebugInfo(Exception e) => e.GetType().Name + ": " + e.Message;

        public static string SourceLine(Exception e) => new StackTrace(e, true).GetFrame(0)?.ToString() ?? "";
    }

    /// <summary>Connection settings; each call opens a pooled MySqlConnection of its own.</summary>
    public class TConnection
    {
        public static TConnection Default;
        readonly MySqlConnectionStringBuilder settings;

        public TConnection() { }

        public TConnection(string server, uint port, string user, string password, string database)
        {
            settings = new MySqlConnectionStringBuilder { Server = server, Port = port, UserID = user, Password = password, Database = database, AllowUserVariables = true, CharacterSet = "utf8mb4" };
        }

        public string ConnectionString => (settings ?? Default.settings).ConnectionString;
        public string Database => (settings ?? Default.settings).Database;

        public MySqlConnection Open()
        {
            MySqlConnection cn = new MySqlConnection(ConnectionString);
            cn.Open();
            return cn;
        }

        public MySqlCommand Command(MySqlConnection cn, string sql, params MySqlParameter[] pars)
        {
            MySqlCommand cmd = new MySqlCommand(sql, cn);
            if (pars != null)
                cmd.Parameters.AddRange(pars);
            return cmd;
        }

        public string VendorName => "MySql";

        public static MySqlParameter Par(string name, object value) => new MySqlParameter(name, value ?? DBNull.Value);

        public static MySqlParameter[] Pars(RequestParam[] pars) => (pars ?? new RequestParam[0]).Select(p => Par(p.Name, p.Value)).ToArray();

        /// <summary>The rows of a query as name/value objects; each row read is counted in <paramref name="progress"/>.</summary>
        public List<Dictionary<string, object>> Rows(string sql, MySqlParameter[] pars, int take = 0, TProgressQueue progress = null)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (MySqlConnection cn = Open())
            using (MySqlCommand cmd = Command(cn, sql, pars))
            using (MySqlDataReader rdr = cmd.ExecuteReader())
            {
                while ((take == 0 || rows.Count < take) && rdr.Read())
                {
                    Dictionary<string, object> row = new Dictionary<string, object>();
                    for (int i = 0; i < rdr.FieldCount; i++)
                        row[rdr.GetName(i)] = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                    rows.Add(row);
                    if (progress != null)
                        progress.Position++;
                }
            }
            return rows;
        }

        /// <summary>The first value of the first row; null when there is no row or the value is NULL.</summary>
        public object Scalar(string sql, params MySqlParameter[] pars)
        {
            using (MySqlConnection cn = Open())
            using (MySqlCommand cmd = Command(cn, sql, pars))
            {
                object o = cmd.ExecuteScalar();
                return o is DBNull ? null : o;
            }
        }

        public object ExecuteScalar(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);

        public object ExecScalar(string sql, params MySqlParameter[] pars) => Scalar(sql, pars);

        /// <summary>Runs a statement; gives the id it inserted and the rows it changed.</summary>
        public bool CommandExecled(string sql, out long lastId, out int affected, params MySqlParameter[] pars)
        {
            using (MySqlConnection cn = Open())
            using (MySqlCommand cmd = Command(cn, sql, pars))
            {
                affected = cmd.ExecuteNonQuery();
                lastId = cmd.LastInsertedId;
                return affected > 0;
            }
        }

        public int NonQuery(string sql, params MySqlParameter[] pars)
        {
            CommandExecled(sql, out _, out int affected, pars);
            return affected;
        }

        public int ExecuteCommand(string sql, params MySqlParameter[] pars) => NonQuery(sql, pars);

        public bool ExecNonQuery(string sql, params MySqlParameter[] pars) => CommandExecled(sql, out _, out _, pars);

        public bool Exec(string sql, out long lastId, out int affected, params MySqlParameter[] pars) => CommandExecled(sql, out lastId, out affected, pars);

        /// <summary>A reader that closes its connection when it is disposed.</summary>
        public MySqlDataReader ExecuteReader(string sql, params MySqlParameter[] pars) => Command(Open(), sql, pars).ExecuteReader(CommandBehavior.CloseConnection);

        public MySqlDataReader ExecuteQuery(string sql, params MySqlParameter[] pars) => ExecuteReader(sql, pars);

        public MySqlDataReader ExecReader(string sql, params MySqlParameter[] pars) => ExecuteReader(sql, pars);

        /// <summary>
        /// A statement carried by its parameters: the value of the one named Sql is the statement, the first
        /// <paramref name="count"/> others become its parameters.
        /// </summary>
        public void Sql_Pars(MySqlParameter[] pars, int count, out MySqlParameter[] param, out StringBuilder sb)
        {
            MySqlParameter[] used = pars.Take(count).ToArray();
            sb = new StringBuilder(used.FirstOrDefault(p => p.ParameterName.TrimStart('@', '?') == "Sql")?.Value?.ToString() ?? throw new Exception("Required: Sql"));
            param = used.Where(p => p.ParameterName.TrimStart('@', '?') != "Sql").ToArray();
        }

        public void Sql_Pars(RequestParam[] pars, int count, out MySqlParameter[] param, out StringBuilder sb) =>
            Sql_Pars(pars.Select(p => MySqlDb.SqlParam(p.Name, TWebApi.TWebUtil.SqlDataTypes[p.Type], TWebApi.TWebUtil.ParamValue[p.Type](p.Value))).ToArray(), count, out param, out sb);

        /// <summary>Records a user's action in the activity table, without waiting for it.</summary>
        public Task SaveAsyncActHistory(uint userId, byte userType, byte actForm, byte actType, string info) => Task.Run(() => NonQuery(
            "INSERT INTO activity (UserId, UserType, ActForm, ActType, Info) VALUES (?u, ?t, ?f, ?a, ?i)",
            Par("?u", userId), Par("?t", userType), Par("?f", actForm), Par("?a", actType), Par("?i", info)));
    }

    public static class TBase
    {
        public static object scalar(TConnection cn, string sql, MySqlParameter[] pars) => cn.Scalar(sql, pars);

        public static bool query(TConnection cn, string sql, MySqlParameter[] pars) => cn.NonQuery(sql, pars) >= 0;
    }
}
