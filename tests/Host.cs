using System;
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
            typeof(WebApiApplication).GetMethod("Application_Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new WebApiApplication(), null);
            new Startup().Configuration(new Owin.AppBuilder());
        }

        public static void Start() { }

        public static string Setting(string key) => Settings[key];

        public static object Scalar(string sql, params MySqlParameter[] pars)
        {
            string cs = new MySqlConnectionStringBuilder { Server = Setting("DbServer"), Port = uint.Parse(Setting("DbPort")), UserID = Setting("DbUser"), Password = Setting("DbPassword"), Database = Setting("DbName") }.ConnectionString;
            using (MySqlConnection cn = new MySqlConnection(cs))
            {
                cn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, cn);
                cmd.Parameters.AddRange(pars);
                return cmd.ExecuteScalar();
            }
        }
    }
}
