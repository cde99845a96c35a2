using System;
using System.Collections.Generic;
using System.Web.Http;
using MySql.Data.MySqlClient;
using PayrollServer;
using TLibs;
using TWebApi;

// The program's short helpers. ZG (and LG, DbConfig.QQ) stand for strings and numbers the source
// keeps hidden: they answer a marker naming the entry, never the hidden value.
namespace A
{
    public static class ZG { public static string S(int n) => "ZG.S(" + n + ")"; }

    public static class LG { public static int S(int n) => throw new InvalidOperationException("Hidden number " + n + " is not available."); }

    /// <summary>Set-up: names the application.</summary>
    public static class DX { public static void S(string setup) => TApp.Setup = setup; }

    /// <summary>Connection settings. The arguments given here are hidden markers, so the settings come from Web.config.</summary>
    public static class EX
    {
        public static void S(string server, string database, string user, string password)
        {
            TConnection.Default = new TConnection(TApp.Setting("DbServer"), uint.Parse(TApp.Setting("DbPort")), TApp.Setting("DbUser"), TApp.Setting("DbPassword"), TApp.Setting("DbName"));
        }
    }

    public static class NX { public static void S(Action<HttpConfiguration> register) => GlobalConfiguration.Configure(register); }

    public static class QT { public static TConnection S() => DbConfig.GetConnectionToOwner(); }
    public static class EJ { public static SetupRec S(TConnection cn, bool govt) => Program.RetrieveSetup(cn, govt); }
    public static class SI { public static MySqlParameter S(string name, MySqlDbType type, object value) => MySqlDb.SqlParam(name, type, value); }
    public static class HTM { public static readonly Jil.Options S = TWebUtil.JsonOptions; }
    public static class IX { public static IHttpActionResult S(Exception e) => TWebUtil.Error(e); }
    public static class GJ { public static IHttpActionResult S(string message) => TWebUtil.Error(new Exception(message)); }
    public static class FX { public static DateTime S() => DateTime.Now; }
    public static class YX { public static int S(DateTime d) => CompilerServices.YmdInt(d); }
    public static class OE { public static string S(object a, object b) => string.Concat(a, b); }
    public static class WH { public static string S(string a, string b) => string.Concat(a, b); }
    public static class GC { public static string S(string a, string b, string c) => string.Concat(a, b, c); }
    public static class QF { public static string S(string s, string oldValue, string newValue) => s.Replace(oldValue, newValue); }
    public static class ZH { public static MySqlDataReader S(TConnection cn, string sql, MySqlParameter[] pars) => cn.ExecuteReader(sql, pars); }
    public static class CA { public static int S(TConnection cn, string sql, MySqlParameter[] pars) => cn.NonQuery(sql, pars); }
    public static class KF { public static object S(TConnection cn, string sql, MySqlParameter[] pars) => cn.Scalar(sql, pars); }
    public static class PF { public static int S(object o) => Convert.ToInt32(o); }
    public static class JY { public static decimal S(object o) => Convert.ToDecimal(o); }
    public static class DA { public static decimal S(object o) => Convert.ToDecimal(o); }
    public static class JF { public static decimal S(decimal a, decimal b) => Math.Min(a, b); }
    public static class RA { public static decimal S(decimal a) => -a; }
    public static class RF { public static Exception S(string message) => new RecordException(message); }
    public static class IF { public static string S(string format, object arg) => string.Format(format, arg); }

    /// <summary>The Name of the row of a table with the Id.</summary>
    public static class YF { public static string S(TConnection cn, string table, object id) => Convert.ToString(cn.Scalar("SELECT Name FROM " + table + " WHERE Id=?Id", new MySqlParameter("?Id", id))); }
    public static class GK { public static DateTime S(int d) => CompilerServices.YMD(d); }

    /// <summary>The semi-monthly pay period of a date in its year: 1 for January 1-15, ..., 24 for December 16-31.</summary>
    public static class WK { public static int S(ref DateTime d) => (d.Month - 1) * 2 + (d.Day <= 15 ? 1 : 2); }
    public static class XC { public static void S(List<string[]> list, int cols) => Program.AddBlank(list, cols); }
    public static class KC { public static string S(decimal amount, int decimals, bool byBracket, bool zeroAsText) => CompilerServices.FormatAmount(amount, decimals, byBracket, zeroAsText); }
    public static class CH { public static string S(string s, char[] chars) => s.TrimEnd(chars); }
    public static class FGM { public static char[] S(int c) => new[] { (char)c }; }
}
