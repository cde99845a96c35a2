// Stand-in for the maker's TLibs library (not published): the members this project calls,
// doing the real work over MySql.Data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json.Linq;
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

        public static MySqlParameter[] Pars(RequestParam[] pars) => (pars ?? new RequestParam[0]).Select(p => Par(p.Name, p.Value is JToken j ? j.ToObject<object>() : p.Value)).ToArray();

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

        public object Scalar(string sql, params MySqlParameter[] pars)
        {
            using (MySqlConnection cn = Open())
            using (MySqlCommand cmd = Command(cn, sql, pars))
                return cmd.ExecuteScalar();
        }

        public int NonQuery(string sql, params MySqlParameter[] pars)
        {
            using (MySqlConnection cn = Open())
            using (MySqlCommand cmd = Command(cn, sql, pars))
                return cmd.ExecuteNonQuery();
        }
    }

    public static class TBase
    {
        public static object scalar(TConnection cn, string sql, MySqlParameter[] pars) => cn.Scalar(sql, pars);

        public static bool query(TConnection cn, string sql, MySqlParameter[] pars) => cn.NonQuery(sql, pars) >= 0;
    }
}
