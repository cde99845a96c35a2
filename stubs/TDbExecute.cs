// Stand-in for the maker's TLibs library (not published): the data operations behind the
// TableController routes, over MySql.Data. SQL that a client sends travels encrypted (Security);
// identifiers it names are checked before they reach SQL text, values go as parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using TWebApi;

namespace TLibs
{
    public class TSysConfig
    {
        readonly TConnection cn;
        public TSysConfig(TConnection cn) { this.cn = cn; }

        /// <summary>The value stored under a name in sys_config.</summary>
        public Task<object> GetConfigValueAsync(string name) => Task.FromResult(cn.Scalar("SELECT Value FROM sys_config WHERE Name=?Name", TConnection.Par("?Name", name)));
    }

    public static class TDbUser
    {
        /// <summary>The user whose code and (encrypted) password match, else an error.</summary>
        public static TLoginResult Login(TConnection cn, string cc, string pp, string tableName, string ppField, int select, string cond, string appSettings, bool revalidate)
        {
            string sql = $"SELECT Id, Code, Name FROM {TDbExecute.Ident(tableName)} WHERE Code=?Cc AND {TDbExecute.Ident(ppField)}=SHA2(?Pp,256)" + (string.IsNullOrWhiteSpace(cond) ? "" : " AND " + cond);
            Dictionary<string, object> row = cn.Rows(sql, new[] { TConnection.Par("?Cc", cc), TConnection.Par("?Pp", Security.Decrypt(pp ?? "")) }, 1).FirstOrDefault()
                ?? throw new Exception("Invalid user code or password.");
            return new TLoginResult { Id = Convert.ToUInt32(row["Id"]), Code = row["Code"].ToStr(), Name = row["Name"].ToStr(), Database = cn.Database };
        }
    }

    /// <summary>A row of Sys_AppSignature (Kind 'logo' or 'sign') by its key: CreatedHeader and ModifiedHeader name its file.</summary>
    public class TRecordFile
    {
        readonly TConnection cn;
        readonly string table, kind;
        readonly RecordKey key;
        public TRecordFile(TConnection cn, string table, RecordKey key, string kind) { this.cn = cn; this.table = table; this.key = key; this.kind = kind; }
        public TRecordRow RecordRow = new TRecordRow();
        public string FileName;

        public Task LoadAsync()
        {
            string where = string.Join(" AND ", key.Select((k, i) => TDbExecute.Ident(k.Name) + "=?k" + i));
            MySqlParameter[] pars = key.Select((k, i) => TConnection.Par("?k" + i, k.Value)).Append(TConnection.Par("?Kind", kind)).ToArray();
            Dictionary<string, object> row = cn.Rows($"SELECT CreatedHeader, ModifiedHeader FROM {TDbExecute.Ident(table)} WHERE {where} AND Kind=?Kind", pars, 1).FirstOrDefault();
            if (row != null)
                RecordRow = new TRecordRow { CreatedHeader = row["CreatedHeader"], ModifiedHeader = row["ModifiedHeader"] };
            return Task.CompletedTask;
        }
    }

    public class TRecordLogo : TRecordFile { public TRecordLogo(TConnection cn, string table, RecordKey key) : base(cn, table, key, "logo") { } }

    public class TRecordSignature : TRecordFile { public TRecordSignature(TConnection cn, string table, RecordKey key) : base(cn, table, key, "sign") { } }

    public class TDbExecute
    {
        public static string Ident(string name) => name.IsQualifiedName() ? name : throw new Exception("Invalid parameter: " + name);

        static string Text(byte[] sql) => Encoding.UTF8.GetString(Security.Decrypt(sql));

        static string Cond(string cond) => string.IsNullOrWhiteSpace(cond) ? "" : " AND (" + cond + ")";

        // The search routes: the table's Id, Code, Name (and other fields), or the rows of the client's own
        // (decrypted) SQL, filtered by one condition.
        static TDropdownItems Search(TConnection cn, string table, byte[] sql, string otherFields, string where, string cond, string orderBy, int take, RequestParam[] pars, params MySqlParameter[] own)
        {
            string from = sql != null ? "(" + Encoding.UTF8.GetString(sql) + ") q" : Ident(table);
            string fields = sql != null ? "*" : "Id, Code, Name" + (string.IsNullOrWhiteSpace(otherFields) ? "" : ", " + otherFields);
            TDropdownItems items = new TDropdownItems();
            items.AddRange(cn.Rows($"SELECT {fields} FROM {from} WHERE {where}{Cond(cond)} ORDER BY {orderBy} LIMIT {take}", TConnection.Pars(pars).Concat(own).ToArray()));
            return items;
        }

        public static TDropdownItems SearchId(TConnection cn, string table, uint id, byte[] sql, string idField, string otherFields, string cond, string orderBy, RequestParam[] pars)
        {
            string f = Ident(string.IsNullOrEmpty(idField) ? "Id" : idField);
            return Search(cn, table, sql, otherFields, f + "=?Id", cond, string.IsNullOrEmpty(orderBy) ? f : orderBy, 1, pars, TConnection.Par("?Id", id));
        }

        public static TDropdownItems SearchCode(TConnection cn, string table, string code, byte[] sql, string codeField, string idField, string otherFields, string cond, string orderBy, RequestParam[] pars)
        {
            string f = Ident(string.IsNullOrEmpty(codeField) ? "Code" : codeField);
            return Search(cn, table, sql, otherFields, f + "=?Code", cond, string.IsNullOrEmpty(orderBy) ? f : orderBy, 1, pars, TConnection.Par("?Code", code));
        }

        /// <summary>The row whose Code comes next after (Operator "&gt;") or before ("&lt;") the given one.</summary>
        public static TDropdownItems SearchNext(TConnection cn, string table, string code, byte[] sql, string otherFields, string op, string cond, string orderBy, RequestParam[] pars)
        {
            if (op != ">" && op != "<" && op != ">=" && op != "<=")
                throw new Exception("Invalid parameter: Operator");
            return Search(cn, table, sql, otherFields, "Code" + op + "?Code", cond, string.IsNullOrEmpty(orderBy) ? "Code" + (op[0] == '<' ? " DESC" : "") : orderBy, 1, pars, TConnection.Par("?Code", code));
        }

        public static TDropdownItems SearchLike(TConnection cn, string table, string field, string value, byte[] sql, int take, string otherFields, bool isWhere, string cond, string orderBy, RequestParam[] pars)
        {
            string f = Ident(field);
            return Search(cn, table, sql, otherFields, f + " LIKE CONCAT('%', ?Value, '%')", cond, string.IsNullOrEmpty(orderBy) ? f : orderBy, take, pars, TConnection.Par("?Value", value));
        }

        public static int NonQuery(TConnection cn, sbyte[] sql, RequestParam[] pars) => cn.NonQuery(Security.Decrypt(sql), TConnection.Pars(pars));

        public static int NonQuery(TConnection cn, TFrozenNonQueryRequest req, string vendorName) => cn.NonQuery(Text(req.Sql), TConnection.Pars(req.Pars));

        /// <summary>Inserts the record (its first column, Id, is given by the table) and writes the new Id back.</summary>
        public static TSaveSubAccount NewRecord(TConnection cn, string table, TRecord rec, TChildToSave c, TChildRecord rc, RequestParam[] pars)
        {
            List<string> cols = rec.Keys.Where(k => !k.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList();
            object id = cn.Scalar($"INSERT INTO {Ident(table)} ({string.Join(", ", cols.Select(Ident))}) VALUES ({string.Join(", ", cols.Select((k, i) => "?v" + i))}); SELECT LAST_INSERT_ID();",
                cols.Select((k, i) => TConnection.Par("?v" + i, rec[k])).ToArray());
            if (rec.ContainsKey("Id"))
                rec["Id"] = Convert.ToUInt32(id);
            else
                rec = Prepend(rec, Convert.ToUInt32(id));
            return new TSaveSubAccount { Ctl = new TRecordCtl(cn, table, Convert.ToUInt32(id)) };
        }

        static TRecord Prepend(TRecord rec, uint id)
        {
            List<KeyValuePair<string, object>> rest = rec.ToList();
            rec.Clear();
            rec["Id"] = id;
            foreach (var kv in rest) rec[kv.Key] = kv.Value;
            return rec;
        }

        public static TSaveSubAccount New_Record(TConnection cn, TDataParam p, TChildRecord c) => NewRecord(cn, p.Tbl, p.Rec, null, c, p.Pars);

        /// <summary>Updates the record whose Id is its first value; Modified gets the time of the change.</summary>
        public static TSaveSubAccount UpdateRecord(TConnection cn, string table, TRecord rec, TChildToSave c, TChildRecord rc, RequestParam[] pars)
        {
            uint id = TNameIdValues.Conv<uint>(rec.MainRecordRow.AscValue0);
            List<string> cols = rec.Keys.Skip(1).ToList();
            cn.NonQuery($"UPDATE {Ident(table)} SET {string.Join(", ", cols.Select((k, i) => Ident(k) + "=?v" + i))} WHERE Id=?Id",
                cols.Select((k, i) => TConnection.Par("?v" + i, rec[k])).Append(TConnection.Par("?Id", id)).ToArray());
            rec.Modified = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return new TSaveSubAccount { Ctl = new TRecordCtl(cn, table, id) };
        }

        /// <summary>{"FldTable":"dept","Id":1,"Field":"Name","Value":"x"}</summary>
        public static TSaveResult UpdateField(TConnection cn, object req)
        {
            TFieldsRecord p = new TFieldsRecord(req);
            var o = Newtonsoft.Json.Linq.JToken.FromObject(req);
            p.Recs[(string)o["Field"]] = ((Newtonsoft.Json.Linq.JValue)o["Value"])?.Value;
            return UpdateFields(cn, p.FldTable, p.Id, p.Recs, p.Pars, p.UpdateIfExists, p.Modified);
        }

        /// <summary>Sets the fields of row Id; when no such row exists, inserts it unless UpdateIfExists.</summary>
        public static TSaveResult UpdateFields(TConnection cn, string table, uint id, TRecord recs, RequestParam[] pars, bool updateIfExists, string modified)
        {
            List<string> cols = recs.Keys.ToList();
            MySqlParameter[] values = cols.Select((k, i) => TConnection.Par("?v" + i, recs[k])).Append(TConnection.Par("?Id", id)).ToArray();
            int n = cn.NonQuery($"UPDATE {Ident(table)} SET {string.Join(", ", cols.Select((k, i) => Ident(k) + "=?v" + i))} WHERE Id=?Id", values);
            if (n == 0 && !updateIfExists && Convert.ToInt64(cn.Scalar($"SELECT COUNT(*) FROM {Ident(table)} WHERE Id=?Id", TConnection.Par("?Id", id))) == 0)
                n = cn.NonQuery($"INSERT INTO {Ident(table)} (Id, {string.Join(", ", cols.Select(Ident))}) VALUES (?Id, {string.Join(", ", cols.Select((k, i) => "?v" + i))})", values);
            return new TSaveResult { Id = id, Affected = n };
        }

        public static int DeleteRecord(TConnection cn, string table, string id, string code) =>
            cn.NonQuery($"DELETE FROM {Ident(table)} WHERE Id=?Id" + (string.IsNullOrEmpty(code) ? "" : " AND Code=?Code"), TConnection.Par("?Id", id), TConnection.Par("?Code", code));

        // Transaction numbers: a counter per table and field (tran_numbers), by year for ids, by day for numbers.
        static long NextNumber(TConnection cn, string table, string field, int period) =>
            Convert.ToInt64(cn.Scalar("INSERT INTO tran_numbers (TableName, Field, Period, LastNo) VALUES (?t, ?f, ?p, LAST_INSERT_ID(1)) ON DUPLICATE KEY UPDATE LastNo=LAST_INSERT_ID(LastNo+1); SELECT LAST_INSERT_ID();",
                TConnection.Par("?t", table), TConnection.Par("?f", field), TConnection.Par("?p", period)));

        /// <summary>The next id of the date's year, such as 2026000007.</summary>
        public static int NewTranId(TConnection cn, string table, string field, int date) => (int)(date / 10000 * 1000000L + NextNumber(cn, Ident(table), Ident(field), date / 10000));

        /// <summary>The next number of the day, such as 202612140001.</summary>
        public static long NewTranNo(TConnection cn, string table, string field, int date) => date * 10000L + NextNumber(cn, Ident(table), Ident(field), date);

        /// <summary>1 when a row of the table has the value in the field, else 0.</summary>
        public static int TranExist(TConnection cn, string table, string field, string value) =>
            Convert.ToInt32(cn.Scalar($"SELECT EXISTS(SELECT 1 FROM {Ident(table)} WHERE {Ident(field)}=?Value)", TConnection.Par("?Value", value)));

        static List<Dictionary<string, object>> Rows(TConnection cn, TFrozenQueryRequest req, long reqId)
        {
            TProgressQueue progress = null;
            if (reqId > 0)
            {
                TProgressQueue.Current = progress = TProgressQueue.Of(reqId);
                progress.Position = 0;
            }
            return cn.Rows(Text(req.Sql), TConnection.Pars(req.Pars), req.Take, progress);
        }

        public static Task<object> ToJsonObjectAsync(TConnection cn, TFrozenQueryRequest req, string vendorName) => Task.Run(() => (object)Rows(cn, req, req.Json_ReqId));

        public static Task<object> ToJsonObjectAsync(TConnection cn, TFrozenQueriesRequest req) => Task.Run(() => (object)req.Queries.Select(q => Rows(cn, q, req.Json_ReqId)).ToList());

        public static Task<object> ToJsonFlatObjectAsync(TConnection cn, TFrozenQueryRequest req) => Task.Run(() => (object)Rows(cn, req, 0).FirstOrDefault());

        public static Task<object> ToJsonColAsync(TConnection cn, TFrozenQueryRequest req) => Task.Run(() => (object)Rows(cn, req, 0).FirstOrDefault()?.Values.ToArray());

        public static Task<object> ToJsonScalarAsync(TConnection cn, TFrozenQueryRequest req) => Task.Run(() => Rows(cn, req, 0).FirstOrDefault()?.Values.FirstOrDefault());

        public static TProgress QueryProgress(long reqId) => new TProgress { Json_ReqId = reqId, Position = TProgressQueue.TryGet(reqId, out TProgressQueue p) ? p.Position : -1 };

        public static Task<object> GetIdFromFldAsync(TConnection cn, TNameIdValues[] req) => Task.Run(() => (object)req.Select(r =>
            cn.Scalar($"SELECT Id FROM {Ident(r.TableName)} WHERE {Ident(r.Field)}=?Value", TConnection.Par("?Value", r.Value))).ToArray());

        public static Task<object> GetFldFromIdAsync(TConnection cn, TFldFromId[] req) => Task.Run(() => (object)req.Select(r =>
            cn.Scalar($"SELECT {Ident(r.Field)} FROM {Ident(r.TableName)} WHERE Id=?Id", TConnection.Par("?Id", r.Id))).ToArray());

        /// <summary>The fields (comma separated) of one row.</summary>
        public static Task<object> GetFldsFromIdAsync(TConnection cn, TFldsFromId req) => Task.Run(() => (object)cn.Rows(
            $"SELECT {string.Join(", ", req.Fields.Split(',').Select(f => Ident(f.Trim())))} FROM {Ident(req.TableName)} WHERE Id=?Id", new[] { TConnection.Par("?Id", req.Id) }, 1).FirstOrDefault());

        /// <summary>Id, Code and Name of the row with the Id, or else with the Code.</summary>
        public static Task<TRecord> IdNameAsync(TConnection cn, TIdCodeNameSql req) => Task.Run(() =>
        {
            TRecord rec = new TRecord();
            foreach (var kv in cn.Rows($"SELECT Id, Code, Name FROM {Ident(req.TableName)} WHERE " + (req.Id > 0 ? "Id=?Id" : "Code=?Code"),
                new[] { TConnection.Par("?Id", req.Id), TConnection.Par("?Code", req.Code) }, 1).FirstOrDefault() ?? new Dictionary<string, object>())
                rec[kv.Key] = kv.Value;
            return rec;
        });

        /// <summary>Marks the rows whose IdName is one of the parameters' values as printed (Printed=1) and adds the format to PrintedHistory.</summary>
        public static int MarkPrinting(TConnection cn, string table, string printed, string printedHistory, string printFormat, string idName, RequestParam[] pars)
        {
            string history = string.IsNullOrEmpty(printedHistory) ? "" : $", {Ident(printedHistory)}=CONCAT(IFNULL({Ident(printedHistory)}, ''), ?Format)";
            return (pars ?? new RequestParam[0]).Sum(p => cn.NonQuery($"UPDATE {Ident(table)} SET {Ident(printed)}=1{history} WHERE {Ident(idName)}=?Id",
                TConnection.Par("?Format", printFormat + ";"), TConnection.Par("?Id", p.Value)));
        }

        /// <summary>The rows that refer to the record: its sub-accounts (MkOf = Id in its table) and the rows of the child tables (IdName = Id).</summary>
        public static Task<int> CountSubAcctsAsync(TConnection cn, string idName, string mkOf, string table, uint? id, string subAcct, string c1, string c2, string c3, string c4, string c5, string c6, string c7, string c8, string c9, string c10, byte lv, byte manlv)
        {
            int n = 0;
            if (!string.IsNullOrEmpty(mkOf))
                n += Convert.ToInt32(cn.Scalar($"SELECT COUNT(*) FROM {Ident(table)} WHERE {Ident(mkOf)}=?Id", TConnection.Par("?Id", id)));
            foreach (string child in new[] { c1, c2, c3, c4, c5, c6, c7, c8, c9, c10 }.Where(c => !string.IsNullOrEmpty(c)))
                n += Convert.ToInt32(cn.Scalar($"SELECT COUNT(*) FROM {Ident(child)} WHERE {Ident(idName)}=?Id", TConnection.Par("?Id", id)));
            return Task.FromResult(n);
        }

        static string FormKey(TSignatureRecord r) => r.FormName ?? r.SubTitle?.Replace("{0}. ", "");

        /// <summary>Stores the signatories of a form (named by FormName, else by SubTitle).</summary>
        public static Task<object> SaveSignatoriesAsync(TConnection cn, TSignatureRecord r) => Task.FromResult((object)cn.NonQuery(
            "REPLACE INTO signatories (FormName, PreparedBy, CheckedBy, ApprovedBy, ReceivedBy, ReceivedByDates) VALUES (?f, ?p, ?c, ?a, ?r, ?d)",
            TConnection.Par("?f", FormKey(r) ?? ""), TConnection.Par("?p", r.PreparedBy), TConnection.Par("?c", r.CheckedBy), TConnection.Par("?a", r.ApprovedBy),
            TConnection.Par("?r", r.ReceivedBy), TConnection.Par("?d", r.ReceivedByDates)));

        public static Task<object> GetSignatoriesAsync(TConnection cn, string idName, string mkOf, string table, string formName, uint? id, string subAcct, string c1, string c2, string c3, string c4, string c5, string c6, string c7, string c8, string c9, string c10) =>
            Task.FromResult((object)cn.Rows("SELECT FormName, PreparedBy, CheckedBy, ApprovedBy, ReceivedBy, ReceivedByDates FROM signatories WHERE FormName=?f",
                new[] { TConnection.Par("?f", formName ?? "") }, 1).FirstOrDefault());

        /// <summary>The code after the greatest numeric code, keeping its width: "0007" gives "0008".</summary>
        public static string NewCode(TConnection cn, string table, string codeField)
        {
            string f = Ident(codeField);
            string last = cn.Scalar($"SELECT {f} FROM {Ident(table)} WHERE {f} REGEXP '^[0-9]+$' ORDER BY CAST({f} AS UNSIGNED) DESC LIMIT 1").ToStr();
            return (last == "" ? 1 : long.Parse(last) + 1).ToString().PadLeft(Math.Max(last.Length, 1), '0');
        }

        // The command builder (checkexist, marktime). Cmd names a value (prefix B); T and Ta write the
        // value of a named one as an identifier, or, right after a "?", its name as a bound parameter.
        // A fragment of code set ExceptValue writes every named value but Value, as parameters joined by its text.
        public const string B = "?";
        readonly TConnection cn;
        readonly Dictionary<string, object> cmds = new Dictionary<string, object>();
        readonly StringBuilder sql = new StringBuilder();

        public TDbExecute(TConnection cn) { this.cn = cn; }

        public TDbExecute Cmd(string name, object value) { cmds[name] = value; return this; }

        public TDbExecute Tabnl(int n) { sql.Append(n > 0 ? "\n" : " "); return this; }

        public TDbExecute Sql(string text) { sql.Append(text); return this; }

        public TDbExecute Sql(TFrozenParam.TFrozenParamCodeSet set, string text, object value, int n = 0)
        {
            if (set == TFrozenParam.TFrozenParamCodeSet.ExceptValue)
                sql.Append(string.Join(text, cmds.Keys.Where(k => k != B + nameof(TChkExist.Value))));
            else
                sql.Append(text);
            return Tabnl(n);
        }

        public TDbExecute T(TFrozenParam.TFrozenParamCodeSet set, string text, object value, string name, int n)
        {
            sql.Append(text);
            Ta(name);
            return Tabnl(n);
        }

        public TDbExecute Ta(string name)
        {
            if (sql.Length > 0 && sql[sql.Length - 1] == '?')
                sql.Append(name);
            else
                sql.Append(Ident(cmds[B + name].ToStr()));
            return this;
        }

        /// <summary>The command is complete; nothing in this project reads a command id.</summary>
        public Task SetCommandIdAsync() => Task.CompletedTask;

        /// <summary>Value when every named value is given, else ExceptValue.</summary>
        public TFrozenParam.TFrozenParamCodeSet CheckCodeSet(params string[] names) =>
            names.All(n => cmds.TryGetValue(B + n, out object v) && v.ToStr() != "") ? TFrozenParam.TFrozenParamCodeSet.Value : TFrozenParam.TFrozenParamCodeSet.ExceptValue;

        MySqlParameter[] Parameters => cmds.Select(kv => TConnection.Par(kv.Key, kv.Value)).ToArray();

        public Task<object> ToJsonScalarAsync(int take, object x, TFrozenParam.TFrozenParamCodeSet set) => Task.FromResult(cn.Scalar(sql.ToString(), Parameters));

        public Task<object> NonQueryAsync() => Task.FromResult((object)cn.NonQuery(sql.ToString(), Parameters));
    }
}
