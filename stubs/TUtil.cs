// Stand-in for the maker's TLibs library (not published): the small static helpers that the
// controllers' pieces and Program call, over MySql.Data and ExcelDataReader's reader interface.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;

namespace Framework
{
    public static class File
    {
        /// <summary>The size of a file, 0 when there is none.</summary>
        public static long Size(string path) => System.IO.File.Exists(path) ? new FileInfo(path).Length : 0;

        public static byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);
    }
}

namespace TLibs
{
    public enum ActType : byte { None, New, Update, Delete, NonQuery }

    public class RecordException : Exception
    {
        public RecordException(string message) : base(message) { }
    }

    public static class MySqlDb
    {
        public static MySqlParameter SqlParam(string name, MySqlDbType type, object value) => new MySqlParameter(name, type) { Value = value ?? DBNull.Value };
    }

    public static class TJSON
    {
        public static readonly Jil.Options utf8NoBOM = Jil.Options.ISO8601;
    }

    public static class TSql
    {
        public static bool NonQuery(TConnection cn, string sql, params MySqlParameter[] pars) => cn.ExecNonQuery(sql, pars);

        public static object Scalar(TConnection cn, string sql, params MySqlParameter[] pars) => cn.Scalar(sql, pars);

        public static MySqlDataReader DataReader(TConnection cn, string sql, params MySqlParameter[] pars) => cn.ExecuteReader(sql, pars);
    }

    public static class TSys
    {
        public static class Str
        {
            public static float ToSingle(string s) => string.IsNullOrWhiteSpace(s) ? 0f : float.Parse(s, CultureInfo.InvariantCulture);
        }
    }

    public static class Pub
    {
        /// <summary>The time of day as hhmm, such as 1435.</summary>
        public static int OutSrc() => DateTime.Now.Hour * 100 + DateTime.Now.Minute;
    }

    public static class SqlPar
    {
        /// <summary>A field name that stands for no column: its value is null.</summary>
        public const string DbNull = "NULL";
    }

    public static class TLib
    {
        static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        sealed class Section : IDisposable { public void Dispose() { } }

        /// <summary>Runs <paramref name="f"/> under the lock of <paramref name="key"/>, so calls with one key never overlap.</summary>
        public static T WaitForUpgradeableRead<T>(string key, Func<IDisposable, T> f)
        {
            lock (Locks.GetOrAdd(key, _ => new object()))
                return f(new Section());
        }
    }

    /// <summary>The progress of long reads, by id; queryprogress and progress read it.</summary>
    public class ProgressLoader
    {
        public static readonly ProgressLoader S = new ProgressLoader();

        public void SetProgress(long id, uint position, uint total = 0) => TProgressQueue.Of(id).Position = position;

        /// <summary>The read is over; the progress it reached is kept.</summary>
        public void RemoveAction(long id) { }
    }

    public static class TUtil
    {
        public static int Length(this IDataRecord r) => r.FieldCount;

        public static string ToString1(this object o) => o == null || o is DBNull ? null : o is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(o, CultureInfo.InvariantCulture);

        /// <summary>Adds every row left in the reader as text.</summary>
        public static void Rows(this IDataReader r, List<string[]> rows)
        {
            while (r.Read())
                rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r[i].ToString1()).ToArray());
        }

        public static float ToSingle(this IDataRecord r, int i) => r.IsDBNull(i) ? 0f : Convert.ToSingle(r.GetValue(i), CultureInfo.InvariantCulture);

        public static uint ToUInt32(this string s) => uint.Parse(s, CultureInfo.InvariantCulture);
    }

    public struct IdRec
    {
        public uint Id;
    }

    public class DbImageOut
    {
        public string ImageId;
    }

    public static class TMySql
    {
        public static MySqlParameter MySqlParameter(string name, MySqlDbType type, object value) => MySqlDb.SqlParam(name, type, value);

        public static object Scalar(TConnection cn, string sql, MySqlParameter[] pars) => cn.Scalar(sql, pars);

        public static MySqlDataReader Reader(TConnection cn, string sql, MySqlParameter[] pars) => cn.ExecuteReader(sql, pars);

        public static int Exec(TConnection cn, string sql, MySqlParameter[] pars) => cn.NonQuery(sql, pars);

        public static void Insert(TConnection cn, string sql, ref long newId, ref int affected, MySqlParameter[] pars) => cn.CommandExecled(sql, out newId, out affected, pars);

        /// <summary>The id of the row of <paramref name="table"/> named <paramref name="name"/>, inserted first when missing and <paramref name="create"/>.</summary>
        public static IdRec GetOrCreateId(TConnection cn, string table, string name, bool create)
        {
            object id = cn.Scalar($"SELECT Id FROM {table} WHERE Name=?Name", TConnection.Par("?Name", name));
            if (id == null && create)
                id = cn.Scalar($"INSERT INTO {table} (Name) VALUES (?Name); SELECT LAST_INSERT_ID();", TConnection.Par("?Name", name));
            return new IdRec { Id = Convert.ToUInt32(id) };
        }

        /// <summary>Adds a column to an insert's column and value lists and an update's assignments, each after a comma.</summary>
        public static void SetBulkCol(ref string colDef, ref string sqlCols, ref string update, List<MySqlParameter> pars, string column, MySqlDbType type, string text, object value)
        {
            colDef += "," + column;
            sqlCols += ",@" + column;
            update += "," + column + "=@" + column;
            pars.Add(MySqlParameter("@" + column, type, value is DBNull && text.Length > 0 ? text : value));
        }

        public static void SaveValue(TConnection conn, string tableName, string column, uint value) =>
            conn.NonQuery($"UPDATE {tableName} SET {column}=?Value", TConnection.Par("?Value", value));

        /// <summary>Stores an uploaded file as a row of images.</summary>
        public static DbImageOut Fetch(TConnection conn, string fp, System.Collections.Specialized.NameValueCollection q) => new DbImageOut
        {
            ImageId = conn.Scalar("INSERT INTO images (FileName, Data) VALUES (?n, ?d); SELECT LAST_INSERT_ID();", TConnection.Par("?n", Path.GetFileName(fp)), TConnection.Par("?d", File.ReadAllBytes(fp))).ToString()
        };
    }

    public static class CompilerServices
    {
        public static int DecimalPlaces = 2;
        public static int ByBracket;
        public static int ZeroAsText;

        public static int YmdInt(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

        public static DateTime YMD(int d) => new DateTime(d / 10000, d / 100 % 100, d % 100);

        public static DateTime ParseDate(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>A date as "December 15".</summary>
        public static string SD(DateTime d) => d.ToString("MMMM d", CultureInfo.InvariantCulture);

        /// <summary>A cell as an amount; a blank cell is 0.</summary>
        public static decimal Cy(object o) => o == null || o is DBNull || o.ToString().Trim() == "" ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);

        /// <summary>"1,234.50"; negatives in brackets when byBracket; zero as "-" when zeroAsText.</summary>
        public static string FormatAmount(decimal amount, int decimals, bool byBracket, bool zeroAsText)
        {
            if (amount == 0 && zeroAsText) return "-";
            string s = Math.Abs(amount).ToString("N" + decimals, CultureInfo.InvariantCulture);
            return amount >= 0 ? s : byBracket ? "(" + s + ")" : "-" + s;
        }

        public static string Chr(ref string s) => s;
    }

    public static class TWeb
    {
        /// <summary>The column whose header cell in the current row is <paramref name="name"/>, else -1.</summary>
        public static int GetOrdinal(IDataRecord reader, string name) =>
            Enumerable.Range(0, reader.FieldCount).Where(i => string.Equals(reader.GetValue(i)?.ToString().Trim(), name, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).First();

        public static string CellText(object o) => o == null || o is DBNull ? "" : o.ToString().Trim();

        public static string Cell(IDataRecord reader, int column) => column < 0 ? "" : CellText(reader.GetValue(column));

        /// <summary>Reads rows until one whose first <paramref name="columns"/> cells hold a match.</summary>
        public static bool ReadUntil(IDataReader reader, int columns, Func<object, bool> match)
        {
            while (reader.Read())
                if (Enumerable.Range(0, Math.Min(columns, reader.FieldCount)).Any(i => match(reader.GetValue(i))))
                    return true;
            return false;
        }

        /// <summary>Trims and folds runs of spaces; upper-cases when asked.</summary>
        public static string Norm(string s, bool upper = false)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return upper ? s.ToUpperInvariant() : s;
        }

        /// <summary>"Santos" gives "S.".</summary>
        public static string Initial(string s) => string.IsNullOrEmpty(s) ? "" : s.Substring(0, 1) + ".";

        /// <summary>The path of an uploaded file that exists, else "".</summary>
        public static string PathName(string fp) => File.Exists(fp) ? fp : "";
    }
}
