// Stand-in for the maker's TLibs library (not published): the request, record and result types
// that the data routes name, shaped by their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TLibs
{
    public class RequestParam
    {
        public string Name;
        public int Type;
        public string Value;
    }

    /// <summary>A record as an ordered, case-insensitive bag of named values (a JSON object).</summary>
    public class TNameIdValues : Dictionary<string, object>
    {
        public TNameIdValues() : base(StringComparer.OrdinalIgnoreCase) { }

        public static T Conv<T>(object v)
        {
            if (v == null || v is DBNull) return default;
            if (v is T t) return t;
            if (v is JToken j) return j.ToObject<T>();
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }

        public T Get<T>(string name) => TryGetValue(name, out object v) ? Conv<T>(v) : default;

        public string TableName => Get<string>(nameof(TableName));
        public string Field => Get<string>(nameof(Field));
        public string Value => Get<string>(nameof(Value));
    }

    public class TFldFromId : TNameIdValues
    {
        public uint Id => Get<uint>(nameof(Id));
    }

    public class TRecord : TFldFromId
    {
        public object Modified;

        public Task<T> GetAsync<T>(string name) => Task.FromResult(Get<T>(name));

        /// <summary>The value at a 1-based position.</summary>
        public T GetAt<T>(int position) => Conv<T>(Values.ElementAt(position - 1));

        public void NonName(string name) => Remove(name);

        public TRecordRow MainRecordRow => new TRecordRow { AscValue0 = Values.FirstOrDefault() };
    }

    public class TRecordRow
    {
        public object AscValue0, CreatedHeader, ModifiedHeader;
    }

    public class TDropdownItems : List<Dictionary<string, object>> { }

    public class TDataParam
    {
        public string Tbl;
        public TRecord Rec;
        public RequestParam[] Pars;

        public TDataParam() { }

        public TDataParam(object req)
        {
            JToken o = JToken.FromObject(req);
            Tbl = (string)o[nameof(Tbl)];
            Rec = o[nameof(Rec)].ToObject<TRecord>();
            Pars = o[nameof(Pars)]?.ToObject<RequestParam[]>();
        }
    }

    public class TChildRecord
    {
        public string DisplayField, TableName, FileName;
    }

    public class TChildToSave : TChildRecord { }

    public class TSaveSubAccount
    {
        public TRecordCtl Ctl;
    }

    /// <summary>One row of a table, by its Id.</summary>
    public class TRecordCtl
    {
        readonly TConnection cn;
        readonly string table;
        readonly uint id;
        public TRecordCtl(TConnection cn, string table, uint id) { this.cn = cn; this.table = table; this.id = id; }

        public Task<object> GetCodeByIdAsync() => Task.FromResult(cn.Scalar($"SELECT Code FROM {table} WHERE Id=?Id", TConnection.Par("?Id", id)));
    }

    public class TUploadResult
    {
        public uint Id;
        public object Code;
        public string FileName;
        public string Modified;
    }

    public class TSaveResult
    {
        public uint Id;
        public int Affected;
    }

    public class TFieldRecord
    {
        public string FldTable;
    }

    /// <summary>{"FldTable":"dept","Id":1,"Recs":{"Name":"x"},"UpdateIfExists":false}</summary>
    public class TFieldsRecord : TFieldRecord
    {
        public uint Id;
        public TRecord Recs;
        public RequestParam[] Pars;
        public bool UpdateIfExists;
        public string Modified;

        public TFieldsRecord(object req)
        {
            JToken o = JToken.FromObject(req);
            FldTable = (string)o[nameof(FldTable)];
            Id = (uint?)o[nameof(Id)] ?? 0;
            Recs = o[nameof(Recs)]?.ToObject<TRecord>() ?? new TRecord();
            Pars = o[nameof(Pars)]?.ToObject<RequestParam[]>();
            UpdateIfExists = (bool?)o[nameof(UpdateIfExists)] ?? false;
            Modified = (string)o[nameof(Modified)];
        }
    }

    /// <summary>["table", "id"] or ["table", "id", "code"].</summary>
    public class TDeleteRecord
    {
        public string Tbl, Rec, Rec1;

        public TDeleteRecord(string[] a)
        {
            Tbl = a[0];
            Rec = a[1];
            Rec1 = a.Length > 2 ? a[2] : null;
        }
    }

    public class RequestTran
    {
        public string TableName, Field, Datex, Value;
    }

    /// <summary>A query: SQL encrypted with Security, its parameters, and how many rows to take (0: all).</summary>
    public class TFrozenQueryRequest
    {
        public byte[] Sql;
        public RequestParam[] Pars;
        public int Take;
        public long Json_ReqId;
        public int Json_Seq = -1;
    }

    public class TFrozenQueriesRequest
    {
        public TFrozenQueryRequest[] Queries;
        public long Json_ReqId;
        public int Json_Seq = -1;
    }

    public class TFrozenNonQueryRequest
    {
        public byte[] Sql;
        public RequestParam[] Pars;
    }

    public class TRequestProgress
    {
        public long Json_ReqId;
    }

    public class TProgress
    {
        public long Json_ReqId;
        public long Position;
    }

    /// <summary>Rows read so far by a query that has a request id; Current is the latest.</summary>
    public class TProgressQueue
    {
        static readonly System.Collections.Concurrent.ConcurrentDictionary<long, TProgressQueue> All = new System.Collections.Concurrent.ConcurrentDictionary<long, TProgressQueue>();
        public static TProgressQueue Current;
        public long Position;

        /// <summary>The progress of a request id, made the current one when it is new.</summary>
        public static TProgressQueue Of(long id) => All.GetOrAdd(id, _ => Current = new TProgressQueue());

        public static bool TryGet(long id, out TProgressQueue p) => All.TryGetValue(id, out p);
    }

    public class TFldsFromId
    {
        public string TableName;
        public uint Id;
        public string Fields;
    }

    public class TChkExist
    {
        public string TableName, Field, Value;
    }

    public class TFrozenParam
    {
        public enum TFrozenParamCodeSet { Value, ExceptValue }
    }

    public class TIdCodeNameSql
    {
        public string TableName;
        public uint Id;
        public string Code;
    }

    public class TPrintingRecord
    {
        public string TableName, Printed, PrintedHistory, PrintFormat, IdName;
        public RequestParam[] Pars;
    }

    public class TMarkDateMin
    {
        public string TableName, Field;
        public uint Value;
    }

    public class TParentRecord
    {
        public string IdName, MkOf, TableName, SubAcct;
        public uint? Id;
        public string Child1, Child2, Child3, Child4, Child5, Child6, Child7, Child8, Child9, Child10;
        public byte Lv, Manlv;
        public int IsSave;
    }

    public class TSignatureRecord : TParentRecord
    {
        public string FormName, SubTitle, PreparedBy, CheckedBy, ApprovedBy, ReceivedBy, ReceivedByDates;
    }

    public static class TNewCode
    {
        public const string TableName = "TableName", CodeField = "CodeField";
    }

    public class RecordColumn
    {
        public string Name;
        public object Value;
    }

    public class RecordKey : List<RecordColumn> { }

    public class TLoginResult
    {
        public uint Id;
        public string Code, Name, Database;
    }
}
