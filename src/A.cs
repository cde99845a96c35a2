using System;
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
            TConnection.Default = new TConnection(TApp.Setting("DbServer"), uint.Parse(TApp.Setting("DbPort")), TApp.Setting("DbUser"), TApp.Setting("DbPassword"), TApp.Setting("DbName")) { SqlMode = TApp.Setting("DbSqlMode") };
        }
    }

    public static class NX { public static void S(Action<HttpConfiguration> register) => GlobalConfiguration.Configure(register); }
}
