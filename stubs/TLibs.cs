// Stand-in for the maker's TLibs library (not published): the members this project calls,
// doing the real work over MySql.Data.
using System;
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
