/*
 * On start, the ASP.NET application fills the shared TApp setup, title and version values, sets
 * the default database connection from configuration settings, then registers the Web API
 * configuration.
 */
using PayrollServer;
using System;
using System.Web;
using System.Web.Http;
using TLibs;

namespace PayrollServer
{
    public class WebApiApplication : HttpApplication
    {
        public WebApiApplication()
        {
        }

        protected void Application_Start()
        {
            TLibs.TApp.Setup = A.ZG.S(10226);
            TLibs.TApp.Title = A.ZG.S(10253);
            TLibs.TApp.Version = A.ZG.S(10282);
            TLibs.TApp.UpgradeVersion = A.ZG.S(10299);
            SetConnection(A.ZG.S(10316), A.ZG.S(10365), "", "");
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }

        /// <summary>Connection settings. The arguments given here are hidden markers, so the settings come from Web.config.</summary>
        static void SetConnection(string server, string database, string user, string password)
        {
            // uint.Parse throws if the DbPort setting is missing or is not a non-negative whole
            // number, which stops startup.
            TConnection.Default = new TConnection(TApp.Setting("DbServer"), uint.Parse(TApp.Setting("DbPort")), TApp.Setting("DbUser"), TApp.Setting("DbPassword"), TApp.Setting("DbName"));
        }
    }
}
