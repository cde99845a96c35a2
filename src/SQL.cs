/*
 * Static pass-throughs that hand their arguments to TLibs, TWebApi or program helpers and return
 * the result unchanged. The reader getters convert column i of the current row with Convert, so a
 * NULL column makes Byte, Int and Dec throw rather than give 0.
 */
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace PayrollServer
{
    /// <summary>IndivPayrollController's names for the connection, setup and reader helpers.</summary>
    public static class SQL
    {
        public static TConnection Connect() => DbConfig.GetConnectionToOwner();
        public static SetupRec Setup(TConnection cn, bool govt) => Program.RetrieveSetup(cn, govt);
        public static MySqlParameter Parameter(string name, MySqlDbType type, object value) => MySqlDb.SqlParam(name, type, value);
        public static MySqlDataReader DataReader(TConnection cn, string sql, MySqlParameter[] pars) => TSql.DataReader(cn, sql, pars);
        public static byte Byte(MySqlDataReader r, int i) => System.Convert.ToByte(r.GetValue(i));
        public static int Int(MySqlDataReader r, int i) => System.Convert.ToInt32(r.GetValue(i));
        public static decimal Dec(MySqlDataReader r, int i) => System.Convert.ToDecimal(r.GetValue(i));
        public static string Str(MySqlDataReader r, int i) => r.GetValue(i).ToStr();
        public static string ToStr(decimal amount, int decimals, bool byBracket, bool zeroAsText) => CompilerServices.FormatAmount(amount, decimals, byBracket, zeroAsText);
    }
}
