using System;
using System.Configuration;
using System.Web.Http;
using TLibs;

// The program's short helpers. ZG (and LG, DbConfig.QQ) stand for strings and numbers the source
// keeps hidden: they answer a marker naming the entry, never the hidden value.
namespace A
{
    public static class ZG { public static string S(int n) => "ZG.S(" + n + ")"; }

    /// <summary>Set-up: names the application.</summary>
    public static class DX { public static void S(string setup) => TApp.Setup = setup; }

    /// <summary>Connection settings. The arguments given here are hidden markers, so the settings come from Web.config.</summary>
    public static class EX
    {
        public static void S(string server, string database, string user, string password)
        {
            var a = ConfigurationManager.AppSettings;
            TConnection.Default = new TConnection(a["DbServer"], uint.Parse(a["DbPort"]), a["DbUser"], a["DbPassword"], a["DbName"]);
        }
    }

    public static class NX { public static void S(Action<HttpConfiguration> register) => GlobalConfiguration.Configure(register); }
}
