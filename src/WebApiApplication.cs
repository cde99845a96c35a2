using PayrollServer;
using System;
using System.Web;

namespace PayrollServer
{
    public class WebApiApplication : HttpApplication
    {
        public WebApiApplication()
        {
        }

        protected void Application_Start()
        {
            // Startup runs these calls in order: setup, then title and versions, then connection
            // settings, then web API registration.
            A.DX.S(A.ZG.S(10226));
            TLibs.TApp.Title = A.ZG.S(10253);
            TLibs.TApp.Version = A.ZG.S(10282);
            TLibs.TApp.UpgradeVersion = A.ZG.S(10299);
            A.EX.S(A.ZG.S(10316), A.ZG.S(10365), "", "");
            // Web API routes are registered last, after title, versions and connection settings
            // are set.
            A.NX.S(WebApiConfig.Register);
        }
    }
}
