/*
 * Builds one employee's payroll history over a date range as a table of string rows, serialized to
 * JSON. IndivPayroll sets a shared filter and its parameters, then calls the loaders and builders
 * in a fixed order. DedData and LoanData load the configured deduction and loan codes, flag the
 * codes that actually occur and total their amounts per run key. Headers then gives only the
 * flagged codes output column positions and fixes every other column index. PayData and Rows fill
 * one row per payroll record, followed by a totals row, all held in instance fields shared by
 * these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Web.Http;
using TWebApi;
using TLibs;
using MySql.Data.MySqlClient;
using Jil;
using ExcelDataReader;
namespace PayrollServer.Controllers;

public class IndivPayrollController : ApiController
{
    /// <summary>
    /// One static connection, created once and used by every request this class handles.
    /// </summary>
    static readonly TConnection? con = SQL.Connect();

    private const string Indent = "   ";
    private readonly int FirstCol = 2;

    private bool Govt;
    private SetupRec Setup;
    private string Query = string.Empty;
    private MySqlParameter[] Para = [];
    private int next;
    private int nextLoan;
    private int ColCount;
    /// <summary>
    /// Column indexes into each output row, computed in Headers and read by Rows.
    /// </summary>
    private int TotalDed, ColTax, ColIns, ColPhic, ColPag, ColPer, TotalContri, ColLast;

    [BasicAuthenticationFilter, HttpPost, Route("indivpayroll")]
    public async Task<IHttpActionResult> IndivPayroll()
    {
        try
        {
            var req = await TWebUtil.RequestJson<RequestIndivPayroll>(Request);
            Govt = req.Govt == 1;
            Setup = SQL.Setup(con, Govt);
            // One filter for all three history tables; each query uses the alias a for its table.
            Query = "a.empno=?empno AND a.DateDr BETWEEN ?date1 AND ?date2";
            Para = [SQL.Parameter("?empno", MySqlDbType.Int32, req.Emp),
                    SQL.Parameter("?date1", MySqlDbType.Int32, req.Date1),
                    SQL.Parameter("?date2", MySqlDbType.Int32, req.Date2)];

            // Order matters: the two loaders set Used flags that Headers needs to number columns,
            // and Rows needs those numbers.
            DedData();
            LoanData();
            Headers();
            PayData();
            Rows();

            return Ok(Jil.JSON.Serialize(WriteList, Options.ISO8601ExcludeNullsIncludeInheritedCamelCase));
        }
        catch (Exception e) { return Error(e); }
    }
    private void Headers()
    {
        WriteList.Clear();
        ColHdr.Add("Name");
        ColHdr.Add("Period");

        GLoop(DedCols, FirstCol, out this.next);
        ColHdr.Add("Total Deduction");
        ColHdr.Add(Indent + Setup.CapTax);
        ColHdr.Add(Indent + Setup.CapIns);
        ColHdr.Add(Indent + Setup.CapPhic);
        ColHdr.Add(Indent + Setup.CapPag);
        ColHdr.Add(Indent + Setup.CapPer);

        // Loan columns start after Name, Period, the deduction columns, Total Deduction and five
        // contribution columns: next + 2 + 6.
        GLoop(LoanCols, this.next + FirstCol + 6, out this.nextLoan);
        ColHdr.Add("Total Contri");
        ColHdr.Add("Net Pay");
        WriteList.Add(ColHdr.ToArray());

        // With 3 deductions and 2 loans used: deductions 2–4, TotalDed 5, Tax 6 to Per 10, loans
        // 11–12, TotalContri 13, Net Pay 14, so ColCount is 3+2+2+8 = 15.
        ColCount = this.next + this.nextLoan + FirstCol + 8;
        TotalDed = this.next + FirstCol;
        ColTax = TotalDed + 1;
        ColIns = TotalDed + 2;
        ColPhic = TotalDed + 3;
        ColPag = TotalDed + 4;
        ColPer = TotalDed + 5;
        TotalContri = ColPer + this.nextLoan + 1;
        ColLast = TotalContri + 1;
    }
    /// <summary>
    /// Walks the columns in configuration order, null slots last, and renumbers only the used ones
    /// as consecutive output positions from offset. Unused columns keep their configuration Ord.
    /// OrderBy sorts before the first element comes out, so changing Ord inside the loop does not
    /// change the order.
    /// </summary>
    private void GLoop(List<Column?> src1, int offset, out int int_next)
    {
        int_next = 0;
        foreach (var x in src1.OrderBy(SortKey))
        {
            if (x is not null && x.Used)
            {
                x.Ord = offset + int_next++;

                ColHdr.Add(Indent + x.SName.TrimEnd());
            }
        }
    }
    private static int SortKey(Column? c)
    {
        if (c is not null) return c.Ord;
        return int.MaxValue;
    }
    /// <summary>
    /// Rebuilds Ft as a list indexed by code number, read from column s of pay_config, padded with
    /// nulls where codes are missing. Ord starts as a 1-based running count in PAYROLLPAYCODE
    /// order, and Used starts false.
    /// </summary>
    private void ColLoan(string s, ref List<Column?> Ft)
    {
        Ft.Clear();
        using (var bd = SQL.DataReader(con, $"SELECT {s},loantype FROM pay_config where portion=1 order by PAYROLLPAYCODE;", []))
        {
            byte count = 0;
            while (bd.Read())
            {
                byte r = SQL.Byte(bd, 0);
                string s1 = SQL.Str(bd, 1);
                // Grows the list until index r exists, so codes 0, 3 and 5 give slots 1, 2 and 4
                // left null.
                while (Ft.Count <= r)
                {
                    Ft.Add(null);
                }
                Ft[r] = new()
                {
                    Used = false,
                    Ord = count += 1,
                    SName = s1
                };
            }
        }
    }
    /// <summary>
    /// Sums pay_tran_his amounts for payroll types 1, 2 and S, first by run key and then by amount
    /// code.
    /// </summary>
    private void DedData()
    {
        DedCols.Clear();
        prsDic.Clear();
        ColLoan("PAYROLLPAYCODE", ref DedCols);

        using (var bd = SQL.DataReader(con, "SELECT a.empno,a.portion,a.AmtCode,round(a.Amt,2) AS AMOUNT,a.payrolltype FROM pay_tran_his as a " +
            "WHERE payrolltype IN ('1','2','S') AND " + Query, Para))
        {
            while (bd.Read())
            {
                int empno = SQL.Int(bd, 0);
                byte portion = SQL.Byte(bd, 1);
                byte amtcode = SQL.Byte(bd, 2);
                decimal a = SQL.Dec(bd, 3);
                byte payrolltype = SQL.Byte(bd, 4);
                // If an amount code has no config slot, this throws. IndivPayroll catches it and
                // returns an error response.
                DedCols[amtcode]!.Used = true;

                // Portion fits in a byte, so empno*256 + portion gives one unique key per employee
                // and portion, e.g. 1234*256 + 2 = 315906.
                long empno8 = empno * 256L + portion;
                if (prsDic.TryGetValue(empno8, out var x))
                {
                    if (x.TryGetValue(amtcode, out var y))
                    {
                        // Rows that repeat a code are summed, and PayRollType keeps the value from
                        // the first row.
                        y.Amt += a;
                    }
                    else
                    {
                        x.Add(amtcode, new()
                        {
                            PayRollType = payrolltype,
                            Amt = a
                        });
                    }
                }
                else
                {
                    x = new();
                    x.Add(amtcode, new()
                    {
                        PayRollType = payrolltype,
                        Amt = a
                    });
                    prsDic.Add(empno8, x);
                }
            }
        }
    }
    /// <summary>
    /// Same grouping as DedData but for pay_loan_his. It keeps only a decimal sum per loan code.
    /// </summary>
    private void LoanData()
    {
        LoanCols.Clear();
        loantsDec.Clear();
        ColLoan("PAYROLLLOANCODE", ref LoanCols);

        using (var bd = SQL.DataReader(con, "SELECT a.empno,a.portion,a.AmtCode,a.payrolltype,round(a.Amt,2) AS AMOUNT FROM pay_loan_his as a " +
            "WHERE " + Query + " ORDER BY a.DateDr;", Para))
        {
            while (bd.Read())
            {
                int empno = SQL.Int(bd, 0);
                byte portion = SQL.Byte(bd, 1);
                byte amtcode = SQL.Byte(bd, 2);
                byte payrolltype = SQL.Byte(bd, 3);
                decimal a = SQL.Dec(bd, 4);
                LoanCols[amtcode]!.Used = true;

                long empno8 = empno * 256L + portion;
                if (loantsDec.TryGetValue(empno8, out var x))
                {
                    if (x.TryGetValue(amtcode, out var d))
                    {
                        x[amtcode] = d + a;
                    }
                    else
                    {
                        x.Add(amtcode, a);
                    }
                }
                else
                {
                    x = new();
                    x.Add(amtcode, a);
                    loantsDec.Add(empno8, x);
                }
            }
        }
    }
    /// <summary>
    /// Loads one PayRow per payroll history record, sorted by date and then time. This sets the
    /// order of the output rows.
    /// </summary>
    private void PayData()
    {
        payRows.Clear();

        using (var bd = SQL.DataReader(con, "SELECT a.empno,a.portion,a.Tax,a.Ins,a.Phic,a.Pag,a.Per,a.NetPay,a.Name,a.Period FROM pay_payroll_his as a " +
            "WHERE " + Query + " ORDER BY a.DateDr, `Time`;", Para))
        {
            while (bd.Read())
            {
                payRows.Add(new()
                {
                    Code = SQL.Int(bd, 0),
                    Portion = SQL.Byte(bd, 1),
                    Tax = SQL.Dec(bd, 2),
                    Ins = SQL.Dec(bd, 3),
                    Phic = SQL.Dec(bd, 4),
                    Pag = SQL.Dec(bd, 5),
                    Per = SQL.Dec(bd, 6),
                    NetPay = SQL.Dec(bd, 7),
                    Name = bd.GetString(8).Trim(),
                    Period = bd.GetString(9).Trim()
                });
            }
        }
    }
    /// <summary>
    /// Builds each record's row and adds every numeric cell into total at the same index, so the
    /// last row holds the column sums.
    /// </summary>
    private void Rows()
    {
        decimal[] total = new decimal[ColCount];
        decimal d, d3;
        foreach (var p in payRows)
        {
            // Rebuilds the same run key used by DedData and LoanData to find this record's
            // deduction and loan sums.
            long k8 = p.Code * 256L + p.Portion;

            string[] row = new string[ColCount];
            // Cells for codes not present in this record stay empty rather than null.
            for (var j = 0; j < ColCount; j += 1)
            {
                row[j] = string.Empty;
            }
            row[0] = p.Name;
            row[1] = p.Period;

            d3 = new(0);
            if (prsDic.TryGetValue(k8, out var ds))
            {
                foreach (var i in ds)
                {
                    // Ord was replaced by the output column index in Headers, because only codes
                    // marked Used reach this point.
                    int c = DedCols[i.Key]!.Ord;
                    row[c] = SQL.ToStr(i.Value.Amt, 2, true, false);
                    total[c] += i.Value.Amt;
                    d3 = d3 + i.Value.Amt;
                }
            }
            row[TotalDed] = SQL.ToStr(d3, 2, true, false);
            row[ColTax] = SQL.ToStr(p.Tax, 2, true, false);
            row[ColIns] = SQL.ToStr(p.Ins, 2, true, false);
            row[ColPhic] = SQL.ToStr(p.Phic, 2, true, false);
            row[ColPag] = SQL.ToStr(p.Pag, 2, true, false);
            row[ColPer] = SQL.ToStr(p.Per, 2, true, false);
            total[TotalDed] += d3;
            total[ColTax] += p.Tax;
            total[ColIns] += p.Ins;
            total[ColPhic] += p.Phic;
            total[ColPag] += p.Pag;
            total[ColPer] += p.Per;

            // Total Contri is the five contribution amounts plus all of this record's loan
            // amounts.
            d = p.Tax + p.Ins + p.Phic + p.Pag + p.Per;
            if (loantsDec.TryGetValue(k8, out var ds1))
            {
                foreach (var i in ds1)
                {
                    int c = LoanCols[i.Key]!.Ord;
                    row[c] = SQL.ToStr(i.Value, 2, true, false);
                    total[c] += i.Value;
                    d = d + i.Value;
                }
            }

            row[TotalContri] = SQL.ToStr(d, 2, true, false);
            row[ColLast] = SQL.ToStr(p.NetPay, 2, true, false);
            total[TotalContri] += d;
            total[ColLast] += p.NetPay;
            WriteList.Add(row);
        }

        WriteList.Capacity = Math.Max(WriteList.Count, ColCount);
        string[] OutHdr = new string[ColCount];
        OutHdr[0] = "";
        OutHdr[1] = "TOTAL";
        // Every numeric column gets a total, including zero sums. Column 0 is blank and column 1
        // holds the label.
        for (var j = FirstCol; j < ColCount; j += 1)
        {
            OutHdr[j] = SQL.ToStr(total[j], 2, true, false);
        }
        WriteList.Add(OutHdr);
    }

    /// <summary>
    /// Used marks a code that has data, and Ord holds first the configuration sequence and then the
    /// output column.
    /// </summary>
    private class Column
    {
        public bool Used;
        /// <summary>
        /// The int.MaxValue default sorts a column to the end until ColLoan or GLoop sets Ord.
        /// </summary>
        public int Ord = int.MaxValue;
        public string SName = string.Empty;
    }
    private class Amount
    {
        public byte PayRollType;
        public decimal Amt;
    }
    private struct PayRow
    {
        public int Code;
        public byte Portion;
        public string Name;
        public string Period;
        public decimal Tax;
        public decimal Ins;
        public decimal Phic;
        public decimal Pag;
        public decimal Per;
        public decimal NetPay;
    }
    private List<Column?> DedCols = [];
    private List<Column?> LoanCols = [];
    /// <summary>
    /// Run key, then amount code, then summed deduction amount.
    /// </summary>
    private readonly Dictionary<long, Dictionary<byte, Amount>> prsDic = new();
    /// <summary>
    /// Run key, then loan code, then summed loan amount.
    /// </summary>
    private readonly Dictionary<long, Dictionary<byte, decimal>> loantsDec = new();
    private readonly List<PayRow> payRows = [];
    private readonly List<string> ColHdr = [];
    private readonly List<string[]> WriteList = [];
    /// <summary>
    /// Emp is the employee number, and Date1 and Date2 are the inclusive DateDr bounds. Govt equal
    /// to 1 selects the government setup.
    /// </summary>
    public class RequestIndivPayroll { public uint Emp; public int Date1, Date2; public byte Govt; }
    private IHttpActionResult Error(Exception e) => TWebUtil.Error(e);
}
