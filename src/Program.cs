/*
 * Imports spreadsheet uploads into the payroll MySQL database and supplies the post-execution and
 * upload handler tables that the web layer looks up. Each upload handler receives a connection,
 * the saved file path and the request query, and returns a string. The employee, attendance and
 * deduction handlers open the workbook with ExcelDataReader, map header names to column ordinals,
 * and build per-row records. Attendance and deduction files are read completely into dictionaries
 * keyed by employee id, using the employee-number map from EmployeeNoIds, before any row is
 * written. The same static class also holds report-row helpers and the setup loader.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using System.Net.Http.Headers;
using Microsoft.Owin.Extensions;

using System.IO;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

using Jil;
using MySql.Data.MySqlClient;

using TLibs;
using TWebApi;
using static TLibs.CompilerServices;
using static TLibs.TMySql;
using static TLibs.TWeb;
using static TWebApi.TWebUtil;
using ExcelDataReader;
using A;

namespace PayrollServer {
    public class Program {
        //std
        public static uint MaxClass = 20u;
        public static int IncNonTaxable;
        public static int IncBasic;
        public static int IncCola;
        public static int IncBonus;
        public static int IncAbsence;
        public static int IncTardiness;
        public static int IncTaxable;
        public static int IncTypeCount;
        public static byte SchNone;
        public static byte SchMonthly;
        public static byte Sch15thN30th;
        public static byte Sch15th;
        public static byte Sch30th;

        //main
        public static readonly Func<string>[] UserSql = {UserQuery1,UserQuery2,UserQuery3,UserQuery4};
        public static readonly Action<TConnection, uint>[] BeforeDelete = {null};

        //std, main
        public static readonly Action<TConnection, RequestParam[], short, SqlTranType, uint>[] ExecAfter = {AfterExec1,AfterExec2,AfterExec1,null,null,null,null,AfterExec1,AfterExec1,AfterExec1,null,null,null,AfterExec1,null,null,null,null,AfterExec1,null,null,null};
        /// <summary>
        /// Upload handlers, 11 slots: image, path, attendance, deductions, logo and employees,
        /// followed by five null slots. Each one takes the connection, the uploaded file path and
        /// the query string.
        /// </summary>
        public static Func<TConnection, string, NameValueCollection, string>[] ExecAfterUpload = {UploadImage,UploadPath,UploadAttendance,UploadDeductions,UploadLogo,UploadEmployees,null,null,null,null,null};

        /// <summary>
        /// Entry i is the day of month that SaveDeductions uses for sub-track i. Entry 0 is 0,
        /// which DateTime rejects.
        /// </summary>
        static readonly byte[] SubTrackDays = {0,15,14,16,16,16,17,16,16,16,17,16,16};

        /// <summary>
        /// Maps civil-status text to the enum, with 17 keys in all. The dictionary uses the default
        /// case-sensitive comparer, so ImportEmployees upper-cases the cell before the lookup.
        /// </summary>
        static readonly Dictionary<string, CivilStatus> CivilStatusCodes = new Dictionary<string, CivilStatus> {
            { ZG.S(11277), CivilStatus.Single },
            { ZG.S(11280), CivilStatus.Single },
            { ZG.S(11293), CivilStatus.Married },
            { ZG.S(11296), CivilStatus.Married },
            { ZG.S(11311), CivilStatus.Widowed },
            { ZG.S(11314), CivilStatus.Widowed },
            { ZG.S(11331), CivilStatus.Divorced },
            { ZG.S(11334), CivilStatus.Divorced },
            { ZG.S(11341), CivilStatus.Divorced },
            { ZG.S(11358), CivilStatus.Separated },
            { ZG.S(11365), CivilStatus.Separated },
            { ZG.S(11384), CivilStatus.Annulled },
            { ZG.S(11387), CivilStatus.Annulled },
            { ZG.S(11398), CivilStatus.Annulled },
            { ZG.S(11413), CivilStatus.None },
            { ZG.S(11416), CivilStatus.None },
            { ZG.S(11423), CivilStatus.None },
        };

        /// <summary>
        /// Holds column ordinals of the deduction sheet, resolved once from its header row.
        /// </summary>
        private class DeductColumns {
            public int EmpNo, DateGranted, Principal, AmountDue, FirstDeducted, Amortization, Balance;
        }

        /// <summary>
        /// Holds attendance counts read from the sheet; SaveAttendance multiplies each by 8 before
        /// storing it.
        /// </summary>
        public struct AttSumRec {
            public decimal Late;
            public decimal Undertime;
            public decimal Absent;
            public decimal Present;
        }

        public struct ClassIncomeRec {
            public byte Class;
            public byte Income;
        }

        /// <summary>
        /// Holds one deduction row. DateGranted is a YmdInt value or 255, and FirstDed keeps the
        /// raw cell text, which SaveDeductions parses later.
        /// </summary>
        public struct DeductRec {
            public int DateGranted;
            public decimal Principal;
            public decimal AmountDue;
            public string FirstDed;
            public decimal Amortization;
            public decimal Balance;
        }

        /// <summary>
        /// Holds column ordinals of the attendance sheet.
        /// </summary>
        private struct AttendanceColumns {
            public int EmpNo, Late, Undertime, Absent, Present;
        }

        /// <summary>
        /// Holds the name, period text and day index that PaydayInfoOf derives for a new payday
        /// row.
        /// </summary>
        private struct PaydayInfo {
            public string Name, Period;
            public byte Index;
        }

        public struct SubClassRec {
            public uint Sub;
            public byte Class;
        }

        /// <summary>
        /// Holds column ordinals of the employee import sheet, one for each mapped field.
        /// </summary>
        private struct EmployeeColumns {
            public int EmpNo, Name, LastName, FirstName, MiddleName;
            public int Info1, Info2, Info3, Info4, Info5;
            public int CivilStatus, Sex, Grade;
            public int Category1, Category2, Category3, Category4;
            public int Ref1, Ref2, Ref3, Ref4, Ref5;
        }

        /// <summary>
        /// Upserts one employee per sheet row into two tables. The main table is matched by
        /// employee number and the second table by the resulting employee id. The header text for
        /// each field comes from the request query, so uploads can use their own column titles. The
        /// method always returns an empty string, and any parse or database failure ends the import
        /// with an exception.
        /// </summary>
        private static string ImportEmployees(TConnection cn, string fp, NameValueCollection q) {
            //main: upload-import
            string tp = q["type"];
            string hEmpNo = q[ZG.S(10431)];
            string hName = q[ZG.S(10440)];
            string hLastName = q[ZG.S(10449)];
            string hFirstName = q[ZG.S(10466)];
            string hMiddleName = q[ZG.S(10485)];
            string hInfo1 = q[ZG.S(10506)];
            string hInfo2 = q[ZG.S(10521)];
            string hInfo3 = q[ZG.S(10536)];
            string hInfo4 = q[ZG.S(10547)];
            string hInfo5 = q[ZG.S(10558)];
            string hCivilStatus = q[ZG.S(10567)];
            string hSex = q[ZG.S(10590)];
            string hGrade = q[ZG.S(10597)];
            string hCategory1 = q[ZG.S(10616)];
            string hCategory2 = q[ZG.S(10637)];
            string hCategory3 = q[ZG.S(10646)];
            string hCategory4 = q[ZG.S(10663)];
            string hRef1 = q[ZG.S(10686)];
            string hRef2 = q[ZG.S(10705)];
            string hRef3 = q[ZG.S(10712)];
            string hRef4 = q[ZG.S(10723)];
            string hRef5 = q[ZG.S(10736)];

            using (FileStream fs = File.Open(fp, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(fs))
            {
                // The first row must be the header row. An empty workbook throws, and the message
                // includes the upload type.
                if (!reader.Read()) { throw new RecordException(ZG.S(10747) + tp); }

                // Resolves every header name to its column ordinal once, so the row loop reads
                // cells by index.
                var fields = new EmployeeColumns {
                    EmpNo = GetOrdinal(reader, hEmpNo),
                    Name = GetOrdinal(reader, hName),
                    LastName = GetOrdinal(reader, hLastName),
                    FirstName = GetOrdinal(reader, hFirstName),
                    MiddleName = GetOrdinal(reader, hMiddleName),
                    Info1 = GetOrdinal(reader, hInfo1),
                    Info2 = GetOrdinal(reader, hInfo2),
                    Info3 = GetOrdinal(reader, hInfo3),
                    Info4 = GetOrdinal(reader, hInfo4),
                    Info5 = GetOrdinal(reader, hInfo5),
                    CivilStatus = GetOrdinal(reader, hCivilStatus),
                    Sex = GetOrdinal(reader, hSex),
                    Grade = GetOrdinal(reader, hGrade),
                    Category1 = GetOrdinal(reader, hCategory1),
                    Category2 = GetOrdinal(reader, hCategory2),
                    Category3 = GetOrdinal(reader, hCategory3),
                    Category4 = GetOrdinal(reader, hCategory4),
                    Ref1 = GetOrdinal(reader, hRef1),
                    Ref2 = GetOrdinal(reader, hRef2),
                    Ref3 = GetOrdinal(reader, hRef3),
                    Ref4 = GetOrdinal(reader, hRef4),
                    Ref5 = GetOrdinal(reader, hRef5),
                };

                while (reader.Read()) {
                    string empNo = Cell(reader, fields.EmpNo);
                    // Rows with a blank employee number are skipped, which lets trailing blank
                    // lines through without error.
                    if (empNo.Length == 0) continue;

                    string name = Cell(reader, fields.Name);
                    string lastName = Norm(Cell(reader, fields.LastName), true);
                    string firstName = Norm(Cell(reader, fields.FirstName), true);
                    string middleName = Norm(Cell(reader, fields.MiddleName), true);
                    string info1 = Cell(reader, fields.Info1);
                    string info2 = Cell(reader, fields.Info2);
                    string info3 = Cell(reader, fields.Info3);
                    string info4 = Cell(reader, fields.Info4);
                    string info5 = Cell(reader, fields.Info5);
                    string civilText = Cell(reader, fields.CivilStatus).ToUpper();
                    string sexText = Cell(reader, fields.Sex).ToUpper();
                    string gradeText = Cell(reader, fields.Grade);
                    string category1 = Cell(reader, fields.Category1);
                    string category2 = Cell(reader, fields.Category2);
                    string category3 = Cell(reader, fields.Category3);
                    string category4 = Cell(reader, fields.Category4);
                    string ref1 = Cell(reader, fields.Ref1);
                    string ref2 = Cell(reader, fields.Ref2);
                    // Trim removes hyphens only at both ends. For example, "-12-" becomes "12",
                    // and inner hyphens stay.
                    string ref3 = Cell(reader, fields.Ref3).Trim('-');
                    string ref4 = Cell(reader, fields.Ref4);
                    string ref5 = Cell(reader, fields.Ref5);

                    // When the name column is blank, a display name is built from the last name,
                    // the first name and the initial of the middle name.
                    if (name.Length == 0) {
                        name = Norm(lastName + ZG.S(10788) + firstName + ZG.S(10793) + Initial(middleName), true);
                    }

                    CivilStatus civilStatus = ParseCivilStatus(civilText);
                    Sex sex = ParseSex(sexText);
                    // int.Parse throws on a blank or non-numeric grade. This stops the import, but
                    // statements for earlier rows have already run.
                    int grade = int.Parse(gradeText);

                    // Resolves each category text to an id through GetOrCreateId before the row is
                    // written.
                    uint category1Id = GetOrCreateId(cn, ZG.S(10796), category1, true).Id;
                    uint category2Id = GetOrCreateId(cn, ZG.S(10637), category2, true).Id;
                    uint category3Id = GetOrCreateId(cn, ZG.S(10646), category3, true).Id;
                    uint category4Id = GetOrCreateId(cn, ZG.S(10663), category4, true).Id;

                    // Fragments and parameters restart on every row. The first set feeds the main
                    // employee table, and the second set, holding the last, first and middle
                    // names, feeds the table keyed by employee id.
                    string colDef = string.Empty;
                    string sqlCols = string.Empty;
                    string update = string.Empty;
                    string colDef2 = string.Empty;
                    string sqlCols2 = string.Empty;
                    string update2 = string.Empty;
                    var bulkParams = new List<MySqlParameter>();
                    var bulkParams2 = new List<MySqlParameter>();
                    // Only the employee number passes a typed value for a text column; the other
                    // text columns pass DBNull.Value as that argument.
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10431), MySqlDbType.VarChar, empNo, empNo);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10440), MySqlDbType.VarChar, name, DBNull.Value);
                    SetBulkCol(ref colDef2, ref sqlCols2, ref update2, bulkParams2, ZG.S(10807), MySqlDbType.VarChar, lastName, DBNull.Value);
                    SetBulkCol(ref colDef2, ref sqlCols2, ref update2, bulkParams2, ZG.S(10466), MySqlDbType.VarChar, firstName, DBNull.Value);
                    SetBulkCol(ref colDef2, ref sqlCols2, ref update2, bulkParams2, ZG.S(10485), MySqlDbType.VarChar, middleName, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10506), MySqlDbType.VarChar, info1, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10521), MySqlDbType.VarChar, info2, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10536), MySqlDbType.VarChar, info3, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10822), MySqlDbType.VarChar, info4, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10833), MySqlDbType.VarChar, info5, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10567), MySqlDbType.UByte, civilText, (byte)civilStatus);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10590), MySqlDbType.UByte, sexText, (byte)(int)sex);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10597), MySqlDbType.Int32, gradeText, grade);
                    // Category ids are narrowed to ushort or byte. In an unchecked context, a
                    // larger id keeps only its low bits.
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10616), MySqlDbType.UInt16, category1, (ushort)category1Id);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10637), MySqlDbType.UByte, category2, (byte)category2Id);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10646), MySqlDbType.UByte, category3, (byte)category3Id);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10663), MySqlDbType.UByte, category4, (byte)category4Id);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10686), MySqlDbType.VarChar, ref1, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10705), MySqlDbType.VarChar, ref2, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10712), MySqlDbType.VarChar, ref3, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10723), MySqlDbType.VarChar, ref4, DBNull.Value);
                    SetBulkCol(ref colDef, ref sqlCols, ref update, bulkParams, ZG.S(10736), MySqlDbType.VarChar, ref5, DBNull.Value);

                    var pbp = MySqlParameter(ZG.S(10431), MySqlDbType.VarChar, empNo);
                    // Convert.ToUInt32 turns a null scalar, meaning no match, into 0, which
                    // selects the insert branch.
                    uint id = Convert.ToUInt32(Scalar(cn, ZG.S(10842), new[] { pbp }));

                    if (id == 0u) {
                        long newId = 0;
                        int affected = 0;
                        // Substring(1) drops the first character of each accumulated fragment
                        // before it is placed into the statement.
                        Insert(cn, ZG.S(10913) + colDef.Substring(1) + ZG.S(10948) + sqlCols.Substring(1) + ZG.S(10969), ref newId, ref affected, bulkParams.ToArray());
                        // The new id is needed next, because the second table is keyed by it.
                        id = (uint)newId;
                    }
                    else {
                        // The update is keyed by the existing id, so that id is added as an extra
                        // parameter after the column values.
                        bulkParams.Add(MySqlParameter(ZG.S(6837), MySqlDbType.UInt32, id));
                        Exec(cn, ZG.S(10972) + update.Substring(1) + ZG.S(11003), bulkParams.ToArray());
                    }

                    var pid = MySqlParameter(ZG.S(1527), MySqlDbType.UInt32, id);
                    bulkParams2.Add(pid);
                    // A null result means the employee has no row in the second table yet, so it
                    // is inserted; otherwise the existing row is updated.
                    object found = Scalar(cn, ZG.S(11030), new[] { pid });
                    if (found == null) {
                        Exec(cn, ZG.S(11113) + colDef2 + ZG.S(11170) + sqlCols2 + ZG.S(10969), bulkParams2.ToArray());
                    }
                    else {
                        Exec(cn, ZG.S(11199) + update2.Substring(1) + ZG.S(11246), bulkParams2.ToArray());
                    }
                } //while
            } //using
            return string.Empty;
        }

        /// <summary>
        /// Returns Single for empty or unrecognised text, so an unknown code never fails the
        /// import.
        /// </summary>
        static CivilStatus ParseCivilStatus(string s)
        {
            var val = CivilStatus.Single;

            if (s.Length > 0 && CivilStatusCodes.TryGetValue(s, out CivilStatus found))
                val = found;

            return val;
        }

        /// <summary>
        /// Returns Sex.None for empty or unmatched text. Only two codes each are accepted for Male
        /// and Female.
        /// </summary>
        static Sex ParseSex(string s)
        {
            var val = Sex.None;

            if (s.Length > 0)
            {
                if (s == ZG.S(11293) || s == ZG.S(11442))
                    val = Sex.Male;
                else if (s == ZG.S(11451) || s == ZG.S(11454))
                    val = Sex.Female;
            }

            return val;
        }

        /// <summary>
        /// Reads an attendance workbook into a map from employee id to counts. The whole file is
        /// validated before the caller saves anything.
        /// </summary>
        static Dictionary<uint, AttSumRec> ReadAttendance(TConnection cn, string fp, string fm) {
            var em = EmployeeNoIds(cn);
            var rcr = new Dictionary<uint, AttSumRec>();

            using (FileStream fs = File.Open(fp, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(fs)) {
                // An empty workbook throws, and the message includes the file name.
                if (!reader.Read()) { throw new RecordException(ZG.S(11467) + fm); }

                var f = new AttendanceColumns {
                    EmpNo = GetOrdinal(reader, "EmpNo"),
                    Late = GetOrdinal(reader, "Late"),
                    Undertime = GetOrdinal(reader, "Undertime"),
                    Absent = GetOrdinal(reader, "Absent"),
                    Present = GetOrdinal(reader, "Present"),
                };

                var errors = new StringBuilder();

                // Every cell is converted before the employee lookup. A non-numeric value
                // therefore throws even on a row whose employee is unknown, while
                // Convert.ToDecimal turns a null cell into 0.
                while (reader.Read()) {
                    string en = Norm(CellText(reader.GetValue(f.EmpNo)));
                    if (en.Length == 0) continue;

                    decimal late = Convert.ToDecimal(reader.GetValue(f.Late));
                    decimal ut = Convert.ToDecimal(reader.GetValue(f.Undertime));
                    decimal absent = Convert.ToDecimal(reader.GetValue(f.Absent));
                    decimal pr = Convert.ToDecimal(reader.GetValue(f.Present));

                    // Unknown employee numbers are collected rather than thrown, so one error
                    // message can list all of them after the scan.
                    if (!em.TryGetValue(en, out uint id)) {
                        errors.Append(ZG.S(10788) + en);
                        continue;
                    }
                    // A second row for the same employee throws at once, before the unknown-number
                    // list is reported.
                    if (rcr.ContainsKey(id)) {
                        throw new RecordException(ZG.S(11579) + en);
                    }

                    rcr.Add(id, new AttSumRec {
                        Late = late,
                        Undertime = ut,
                        Absent = absent,
                        Present = pr
                    });
                }

                // Removes the first two characters of the accumulated list before it goes into the
                // message.
                if (errors.Length > 0) {
                    errors.Remove(0, 2);
                    throw new RecordException(ZG.S(11656) + errors.ToString());
                }
            }

            return rcr;
        }

        /// <summary>
        /// Writes the uploaded attendance for one cut-off date. Two date-keyed statements run
        /// first, then a query lists each employee's income lines, and only employees present in
        /// the upload get rows.
        /// </summary>
        static void SaveAttendance(TConnection cn, Dictionary<uint, AttSumRec> rrl, int date) {
            var pDate = MySqlParameter(ZG.S(2956), MySqlDbType.Int32, date);
            // The parameter objects are created once and their values are reassigned per row.
            // pSubClass is only set in the daily branch, and pType is only set in the absence and
            // tardiness branches.
            var pEmployee = MySqlParameter(ZG.S(1527), MySqlDbType.UInt32, 0u);
            var pClass = MySqlParameter(ZG.S(1534), MySqlDbType.UByte, (byte)0);
            var pSubClass = MySqlParameter(ZG.S(182), MySqlDbType.UByte, (byte)0);
            var pType = MySqlParameter(ZG.S(11731), MySqlDbType.UByte, (byte)0);
            var pQty = MySqlParameter(ZG.S(11740), MySqlDbType.Decimal, 0m);

            // Both statements take only the date and run before any insert.
            Exec(cn, ZG.S(11751), new[] { pDate });
            Exec(cn, ZG.S(11848), new[] { pDate });

            // Records which employee and income-type pairs have already been written, so repeated
            // query rows cannot write absence or tardiness twice.
            var done = new HashSet<uint>();
            using (MySqlDataReader r = Reader(cn, ZG.S(11947), new[] {
                                        pDate,
                                        MySqlParameter(ZG.S(12361), MySqlDbType.UByte, (byte)IncomeType.Absence),
                                        MySqlParameter(ZG.S(12374), MySqlDbType.UByte, (byte)IncomeType.Tardiness)
                                    })) {
                while (r.Read()) {
                    uint employeeId = r.GetUInt32(0);
                    byte cls = r.GetByte(1);
                    byte subClass = r.GetByte(2);
                    byte income = r.GetByte(3);
                    var schType = (SalaryGradeType)r.GetByte(4);
                    var incomeType = (IncomeType)income;

                    pEmployee.Value = employeeId;
                    pClass.Value = cls;

                    // pEmployee and pClass are set before this skip, but they are only used after
                    // it.
                    if (!rrl.TryGetValue(employeeId, out AttSumRec rec)) continue;

                    // Key = employee id × 13 + income type, in uint arithmetic. For example,
                    // employee 7 with income 3 gives 94. Keys stay distinct for income values
                    // below 13.
                    uint key = employeeId * 13 + income;
                    if (incomeType == IncomeType.Absence) {
                        if (rec.Absent != 0 && done.Add(key)) {
                            pType.Value = (byte)IncomeType.Absence;
                            // Quantity is days × 8. For example, 1.5 absent days gives 12.
                            pQty.Value = decimal.Multiply(rec.Absent, 8m);
                            Exec(cn, ZG.S(12385), new[] { pDate, pEmployee, pClass, pType, pQty });
                        }
                    }
                    else if (incomeType == IncomeType.Tardiness) {
                        if ((rec.Late != 0 || rec.Undertime != 0) && done.Add(key)) {
                            pType.Value = (byte)IncomeType.Tardiness;
                            // Late and undertime are summed before scaling. For example, 0.25 +
                            // 0.5 gives 6.
                            pQty.Value = decimal.Multiply(rec.Late + rec.Undertime, 8m);
                            Exec(cn, ZG.S(12385), new[] { pDate, pEmployee, pClass, pType, pQty });
                        }
                    }
                    else if (schType == SalaryGradeType.Daily) {
                        // Daily-schedule lines have no done check, so every listed class and
                        // subclass row for the employee gets a present quantity.
                        if (rec.Present != 0) {
                            pSubClass.Value = subClass;
                            Exec(cn, ZG.S(12577), new[] {
                                        pDate,
                                        pEmployee,
                                        pClass,
                                        pSubClass,
                                        MySqlParameter(ZG.S(12779), MySqlDbType.Decimal, decimal.Multiply(rec.Present, 8m))
                                    });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a deduction workbook into a map from employee id to a record, after checking that
        /// the deduction named in the file name matches the requested type.
        /// </summary>
        static Dictionary<uint, DeductRec> ReadDeductions(TConnection cn, string fp, string fm, byte type) {
            string baseName = Path.GetFileNameWithoutExtension(fm);
            // The deduction name is the file name before the first '('. For example,
            // "Loan(x).xlsx" gives "Loan", and a name without '(' gives an empty string.
            int p = baseName.IndexOf('(');
            string dedName = p == -1 ? string.Empty : baseName.Substring(0, p);

            // Convert.ToByte maps a missing row to 0, which the next check reports as an unknown
            // deduction type.
            byte dbType = Convert.ToByte(Scalar(cn, ZG.S(12790), new[] { MySqlParameter(ZG.S(10431), MySqlDbType.VarChar, dedName) }));
            if (dbType == 0) {
                throw new RecordException("(" + dedName + "): No such deduction type.");
            }
            // A deduction found under a different type id than the request's ded_id also throws.
            if (dbType != type) {
                throw new RecordException("(" + dedName + "): Deduction type match.");
            }

            var em = EmployeeNoIds(cn);
            var rcr = new Dictionary<uint, DeductRec>();

            using (FileStream fs = File.Open(fp, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(fs)) {
                // Advances to the header row found by IsHeaderCell and throws when none is found.
                if (!ReadUntil(reader, 2, IsHeaderCell)) {
                    throw new RecordException(ZG.S(13012) + fm);
                }

                var f = new DeductColumns {
                    EmpNo = GetOrdinal(reader, "EmpNo"),
                    DateGranted = GetOrdinal(reader, "DateGranted"),
                    Principal = GetOrdinal(reader, "Principal"),
                    AmountDue = GetOrdinal(reader, "AmountDue"),
                    FirstDeducted = GetOrdinal(reader, "FirstDeducted"),
                    Amortization = GetOrdinal(reader, "Amortization"),
                    Balance = GetOrdinal(reader, "Balance"),
                };

                var errors = new StringBuilder();

                // Data rows follow the header. A blank employee number skips the row.
                while (reader.Read()) {
                    string en = CellText(reader.GetValue(f.EmpNo));
                    if (en.Length == 0) continue;

                    string cM = CellText(reader.GetValue(f.DateGranted));
                    // A granted-date cell containing a slash is stored as 255. Any other text is
                    // parsed and packed with YmdInt.
                    int dateGranted = cM.Contains("/") ? 255 : YmdInt(ParseDate(cM));

                    decimal principal = Cy(reader.GetValue(f.Principal));
                    decimal ad = Cy(reader.GetValue(f.AmountDue));

                    string cT = CellText(reader.GetValue(f.FirstDeducted));
                    // The first-deducted cell must be non-empty and free of slashes, because
                    // SaveDeductions parses it later.
                    if (cT.Length == 0 || cT.Contains("/")) {
                        throw new RecordException(ZG.S(13289) + en);
                    }

                    decimal r1 = Cy(reader.GetValue(f.Amortization));
                    decimal r2 = Cy(reader.GetValue(f.Balance));
                    // As with attendance, unknown employees are gathered into one error, and a
                    // duplicate employee throws immediately.
                    if (!em.TryGetValue(en, out uint id)) {
                        errors.Append(ZG.S(10788) + en);
                        continue;
                    }
                    if (rcr.ContainsKey(id)) {
                        throw new RecordException(ZG.S(13429) + en);
                    }

                    rcr.Add(id, new DeductRec {
                        DateGranted = dateGranted,
                        Principal = principal,
                        AmountDue = ad,
                        FirstDed = cT,
                        Amortization = r1,
                        Balance = r2
                    });
                }

                if (errors.Length > 0) {
                    errors.Remove(0, 2);
                    throw new RecordException(ZG.S(11656) + errors.ToString());
                }
            }

            return rcr;
        }

        /// <summary>
        /// Posts each employee's amortization against the main payroll payout. It creates the
        /// payday row when missing, then either updates the employee's latest deduction row for the
        /// same date or inserts a new row with the next deduction number.
        /// </summary>
        static void SaveDeductions(TConnection cn, Dictionary<uint, DeductRec> rcr, byte type, byte origin, byte subTrackNo) {
            // A missing or zero main track number throws before any row is touched.
            int mainTrackNo = Convert.ToInt32(Scalar(cn, ZG.S(13510), new[] {
                                        MySqlParameter(ZG.S(10431), MySqlDbType.VarChar, ZG.S(13591))
                                    }));
            if (mainTrackNo == 0) {
                throw new RecordException("No corresponding main payroll payout.");
            }

            // The parameters are built once and reused for every employee; only their values
            // change inside the loop.
            var typeId = MySqlParameter(ZG.S(1534), MySqlDbType.UByte, type);
            var originId = MySqlParameter(ZG.S(409), MySqlDbType.UByte, origin);
            var subTrack = MySqlParameter(ZG.S(13661), MySqlDbType.UByte, subTrackNo);
            var trackNo = MySqlParameter(ZG.S(13672), MySqlDbType.Int32, mainTrackNo);
            var payName = MySqlParameter(ZG.S(10431), MySqlDbType.VarChar, string.Empty);
            var payPeriod = MySqlParameter(ZG.S(10440), MySqlDbType.VarChar, string.Empty);
            var depDate = MySqlParameter(ZG.S(2956), MySqlDbType.Int32, 0);
            var employeeId = MySqlParameter(ZG.S(1527), MySqlDbType.UInt32, 0u);
            var granted = MySqlParameter(ZG.S(13681), MySqlDbType.Int32, 0);
            var principal = MySqlParameter(ZG.S(13704), MySqlDbType.Decimal, 0m);
            var dueAmt = MySqlParameter(ZG.S(13723), MySqlDbType.Decimal, 0m);
            var firstDed = MySqlParameter(ZG.S(13742), MySqlDbType.Int32, 0);
            var payDed = MySqlParameter(ZG.S(1545), MySqlDbType.Decimal, 0m);
            var balance = MySqlParameter(ZG.S(11740), MySqlDbType.Decimal, 0m);
            var dedNum = MySqlParameter(ZG.S(2965), MySqlDbType.UByte, 0);
            var payIndex = MySqlParameter(ZG.S(13755), MySqlDbType.UByte, 0);

            foreach (var pair in rcr) {
                employeeId.Value = pair.Key;
                DateTime firstDate = ParseDate(pair.Value.FirstDed);
                // The day of month comes from SubTrackDays, indexed by the sub-track number. The year and
                // month come from the first-deducted date. A sub-track number above 12 throws
                // IndexOutOfRangeException, and a day the month lacks throws
                // ArgumentOutOfRangeException.
                int dateDed = YmdInt(new DateTime(firstDate.Year, firstDate.Month, SubTrackDays[subTrackNo]));
                depDate.Value = dateDed;

                // A null result means no payday exists for this date. One is created from
                // PaydayInfoOf before the deduction row refers to it.
                object foundPaydayId = Scalar(cn, ZG.S(13772), new[] { depDate });
                if (foundPaydayId == null) {
                    PaydayInfo pdi = PaydayInfoOf(dateDed);
                    payName.Value = pdi.Name;
                    payPeriod.Value = pdi.Period;
                    payIndex.Value = pdi.Index;
                    Exec(cn, ZG.S(13849), new[] { payName, payPeriod, payIndex, depDate });
                }
                payDed.Value = pair.Value.Amortization;
                balance.Value = pair.Value.Balance;
                // Reset on every employee, because dedNum is shared and may hold the previous
                // employee's incremented number.
                dedNum.Value = 1;

                uint payrollId = 0u;
                // Only the first row returned is read, giving the id, last date and last deduction
                // number.
                using (MySqlDataReader mdr = Reader(cn, ZG.S(14013), new[] { employeeId, originId, typeId })) {
                    if (mdr.Read()) {
                        payrollId = mdr.GetUInt32(0);
                        int lastDate = mdr.GetInt32(1);
                        byte lastNum = mdr.GetByte(2);
                        // A different last date starts a new row numbered one past the last. For
                        // example, last number 3 gives 4. The same date keeps the id, so the row
                        // is updated instead.
                        if (lastDate != dateDed) {
                            payrollId = 0u;
                            dedNum.Value = lastNum + 1;
                        }
                    }
                }

                // No earlier row, or a different date, inserts the full record, with the first
                // deduction date set to the computed date.
                if (payrollId == 0u) {
                    granted.Value = pair.Value.DateGranted;
                    principal.Value = pair.Value.Principal;
                    dueAmt.Value = pair.Value.AmountDue;
                    firstDed.Value = dateDed;
                    Exec(cn, ZG.S(14253), new[] {
                                            employeeId,
                                            typeId,
                                            originId,
                                            granted,
                                            principal,
                                            dueAmt,
                                            firstDed,
                                            trackNo,
                                            subTrack,
                                            payDed,
                                            balance,
                                            dedNum
                                        });
                } else {
                    // The same-date path only refreshes the amortization and balance on the
                    // existing row.
                    Exec(cn, ZG.S(14693), new[] {
                                            MySqlParameter(ZG.S(6837), MySqlDbType.UInt32, payrollId),
                                            payDed,
                                            balance
                                        });
                }
            }
        }

        /// <summary>
        /// Maps each employee number to its id. Dictionary.Add throws if two employees share a
        /// number. Keys are the stored strings as they are, so callers must pass matching text.
        /// </summary>
        static Dictionary<string, uint> EmployeeNoIds(TConnection cn) {
            var rcr = new Dictionary<string, uint>();
            using (var reader = Reader(cn, "SELECT employee_no, employee_id FROM employee", new MySqlParameter[0])) {
                while (reader.Read()) {
                    rcr.Add(reader.GetString(0), reader.GetUInt32(1));
                }
            }
            return rcr;
        }

        /// <summary>
        /// Builds payday naming from a packed date. The day of month becomes the index and picks
        /// the case. Days not covered by the switch leave Name and Period unset.
        /// </summary>
        private static PaydayInfo PaydayInfoOf(int d) {
            DateTime dateObj = YMD(d);
            string date = SD(dateObj);
            // The first three characters of the formatted date, upper-cased, prefix every name.
            // Substring throws if the formatted text is shorter than three characters.
            string year = date.Substring(0, 3).ToUpper();
            PaydayInfo sg = default;
            sg.Index = (byte)dateObj.Day;
            var payIndex = (PayIndex)(byte)dateObj.Day;
            switch (payIndex) {
                case PayIndex.G1: sg.Name = year + dateObj.Year; sg.Period = date + ZG.S(10793) + dateObj.Year; break;
                case PayIndex.G2: sg.Name = year + ZG.S(14857) + dateObj.Year; sg.Period = date + ZG.S(14862) + dateObj.Year; break;
                case PayIndex.G3: sg.Name = year + ZG.S(14875) + dateObj.Year; sg.Period = date + ZG.S(14880) + dateObj.Year; break;
            }
            return sg;
        }

        /// <summary>
        /// The three-column helpers lay out report rows as label, item amount and total. A blank
        /// row has all three columns empty.
        /// </summary>
        public static void AddBlank3(List<string[]> list) {
            list.Add(new[] { string.Empty,string.Empty,string.Empty });
        }

        public static void AddLabel3(List<string[]> list, string name) {
            list.Add(new[] { name, string.Empty, string.Empty });
        }

        /// <summary>
        /// The item amount goes in the middle column, with the label prefixed and the amount
        /// formatted by the decimal-place, bracket and zero-as-text settings.
        /// </summary>
        public static void AddItem3(List<string[]> list, string name, decimal amount) {
            list.Add(new[] { ZG.S(14893)+name, FormatAmount(amount,DecimalPlaces,ByBracket!=0,ZeroAsText!=0), string.Empty });
        }

        /// <summary>
        /// The total goes in the third column, leaving the middle column empty.
        /// </summary>
        public static void AddTotal3(List<string[]> list, string name, decimal total) {
            list.Add(new[] { name, string.Empty, FormatAmount(total,DecimalPlaces,ByBracket!=0,ZeroAsText!=0) });
        }

        public static void LoadSetup(TConnection conn) {
        }

        /// <summary>
        /// Adds a row of cols empty strings. Zero gives an empty row, and a negative count throws.
        /// </summary>
        public static void AddBlank(List<string[]> list, int cols) {
            string[] fields = new string[cols];
            for (int i = 0; i < cols; i += 1) {
                fields[i] = string.Empty;
            }
            list.Add(fields);
        }

        /// <summary>
        /// Loads the first main_setup row by column position. Columns 5 and 6 are not read. Each
        /// flag is true only when its byte is exactly 1.
        /// </summary>
        public static SetupRec RetrieveSetup(TConnection conn, bool govt) {
            using (var mdr = Reader(conn, "SELECT * FROM main_setup", new MySqlParameter[0])) {
                if (mdr.Read()) {
                    string capPer = mdr.GetString(4).TrimEnd();
                    var setup = new SetupRec {
                        CapTax = mdr.GetString(0),
                        CapIns = mdr.GetString(1),
                        CapPhic = mdr.GetString(2),
                        CapPag = mdr.GetString(3),
                        CapPer = capPer,
                        AbsIns = mdr.GetByte(7) == 1,
                        AbsPhic = mdr.GetByte(8) == 1,
                        AbsPag = mdr.GetByte(9) == 1,
                        AbsPer = mdr.GetByte(10) == 1,
                        GrossIns = mdr.GetByte(11) == 1,
                        IsPeraa = capPer.Length > 0,
                        DiffYeePhic = mdr.GetByte(12) == 1,
                    };
                    return setup;
                }
            }

            // With no setup row, defaults are returned. The insurance caption depends on govt, and
            // GrossIns, DiffYeePhic and CapPer are not assigned.
            return new SetupRec {
                CapTax = ZG.S(15136),
                CapIns = !govt ? ZG.S(15165) : ZG.S(15188),
                CapPhic = ZG.S(15213),
                CapPag = ZG.S(15238),
                AbsIns = true,
                AbsPhic = true,
                AbsPag = true,
                AbsPer = true,
                IsPeraa = true,

            };
        }

        /// <summary>
        /// Matches the header cell of a deduction sheet: a non-null cell whose text is exactly
        /// EmpNo.
        /// </summary>
        static bool IsHeaderCell(object cell) {
            return cell != null && cell.ToString() == "EmpNo";
        }

        static string EmptyQuery() {
            return string.Empty;
        }

        /// <summary>
        /// Each UserQuery method returns stored SQL text for the UserSql table.
        /// </summary>
        static string UserQuery1() {
            return ZG.S(15269);
        }

        static string UserQuery2() {
            return ZG.S(15791);
        }

        static string UserQuery3() {
            return ZG.S(16103);
        }

        static string UserQuery4() {
            return ZG.S(16545);
        }

        /// <summary>
        /// Only on insert, saves the first posted value, parsed as uint, into a fixed table column.
        /// Convert.ToUInt32 throws on non-numeric text.
        /// </summary>
        static void AfterExec1(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16590), column: ZG.S(16599), value: Convert.ToUInt32(post[0].Value));
            }
        }

        static void AfterExec2(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            // The posted item is chosen by code - 2. For example, code 5 reads post[3]. A code
            // below 2 or past the end throws.
            int i = code - 2;
            string name = post[i].Name;
            // The posted name is joined into the statement text, so only names of ASCII letters,
            // digits and underscores pass; anything else returns without running the statement.
            if (name == null || !Regex.IsMatch(name, "^[A-Za-z0-9_]+$")) return;

            // The value is converted by the ParamValue entry for the item's type and bound as an
            // Int32 parameter.
            Exec(conn, ZG.S(16610) + name + ZG.S(16625), new[] {
                                        MySqlParameter(ZG.S(6837),
                                        MySqlDbType.Int32,
                                        ParamValue[post[i].Type](post[i].Value))
                                    });
        }

        static void AfterExec3(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            int i = post.Length - 1;
            string value = post[i].Value;
            var values = value.Split(',');
            uint.Parse(values[0]);
            byte.Parse(values[1]);
            uint.Parse(values[2]);
            byte.Parse(values[3]);
        }

        /// <summary>
        /// Like AfterExec1, AfterExec4 to AfterExec11 act only on insert and save the first posted
        /// value into a fixed table column. AfterExec6 uses a different column from the rest.
        /// </summary>
        static void AfterExec4(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }
        static void AfterExec5(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }
        static void AfterExec6(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16711), value: Convert.ToUInt32(post[0].Value));
            }
        }
        static void AfterExec7(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }

        static void AfterExec8(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }

        static void AfterExec9(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }

        static void AfterExec10(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }

        static void AfterExec11(TConnection conn, RequestParam[] post, short code, SqlTranType sqlTran, uint id) {
            if (sqlTran == SqlTranType.Insert) {
                SaveValue(conn, tableName: ZG.S(16683), column: ZG.S(16692), value: Convert.ToUInt32(post[0].Value));
            }
        }
        /// <summary>
        /// Stores the uploaded image through Fetch and returns its image id after passing it
        /// through Chr.
        /// </summary>
        static string UploadImage(TConnection conn, string fp, NameValueCollection q) {
            DbImageOut dbImg = Fetch(conn, fp, q);
            string id = dbImg.ImageId;

            return Chr(ref id);
        }

        /// <summary>
        /// Returns the path that PathName produces for the upload. An empty result throws, and the
        /// message includes the upload type.
        /// </summary>
        static string UploadPath(TConnection conn, string fp, NameValueCollection q) {
            string tp = q["type"];
            string finalFp = PathName(fp);
            if (finalFp.Length == 0) {
                throw new RecordException(ZG.S(16728) + tp);
            }
            return finalFp;
        }

        /// <summary>
        /// The whole sheet is read and checked before SaveAttendance runs, so a file that fails
        /// validation writes nothing.
        /// </summary>
        static string UploadAttendance(TConnection conn, string fp, NameValueCollection q) {
            string tp = q["type"];
            // int.Parse throws when cut_off is missing or non-numeric; the value is the date
            // SaveAttendance writes under.
            int cutOff = int.Parse(q["cut_off"]);
            var payRec = ReadAttendance(conn, fp, tp);
            SaveAttendance(conn, payRec, cutOff);

            return string.Empty;
        }

        /// <summary>
        /// Reads ded_id as the deduction type, payroll_month as the origin and sub_track_no as the
        /// index into SubTrackDays. The file is validated in full before any save.
        /// </summary>
        static string UploadDeductions(TConnection conn, string fp, NameValueCollection q) {
            string tp = q["type"];
            byte type = byte.Parse(q["ded_id"]);
            byte origin = byte.Parse(q["payroll_month"]);
            byte subTrackNo = byte.Parse(q["sub_track_no"]);
            Dictionary<uint, DeductRec> rcr = ReadDeductions(conn, fp, tp, type);
            SaveDeductions(conn, rcr, type, origin, subTrackNo);
            return string.Empty;
        }

        /// <summary>
        /// Stores the whole uploaded file as one Base64 string parameter.
        /// </summary>
        static string UploadLogo(TConnection conn, string fp, NameValueCollection q) {
            Exec(conn, ZG.S(16784), new[] { MySqlParameter(ZG.S(16853), MySqlDbType.VarChar, Convert.ToBase64String(File.ReadAllBytes(fp))) });
            return string.Empty;
        }

        /// <summary>
        /// Delegates to ImportEmployees, which always returns an empty string.
        /// </summary>
        static string UploadEmployees(TConnection conn, string fp, NameValueCollection q) {
            return ImportEmployees(conn, fp, q);
        }
    }
}
