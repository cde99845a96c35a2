/*
 * Serves two authenticated POST endpoints that return a payroll register as a list of string
 * arrays: a header row, one row per employee, a blank row and a totals row. The compute endpoint
 * first runs a fixed chain of loaders. These fill instance dictionaries keyed by employee id
 * combined with class id, write income, adjustment and scheduled-deduction rows, and compute tax
 * plus four contributions per employee before storing the results. Both endpoints then load
 * earnings and other deductions, assign column positions, read the stored rows and format the
 * grid. The methods share state only through these fields and one static connection, so their call
 * order inside each endpoint matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;
using Num = global::A.LG;
using Str = global::A.ZG;

namespace PayrollServer.Controllers
{
    /// <summary>
    /// Every per-employee lookup uses one composite uint key: employee id times a multiplier, plus
    /// class id. LoadIncome, LoadDeductions, the tax, fund and override loaders, ComputeDeductions
    /// and BuildOutput each rebuild it with that same formula. Changing it in one place silently
    /// breaks every cross-dictionary lookup.
    /// </summary>
    public class GeneralPayrollController : ApiController
    {
        /// <summary>
        /// Created once when the type is initialised and shared by every request and every method
        /// here. Readers are always opened inside using blocks so the connection is free for the
        /// next command.
        /// </summary>
        private static readonly TConnection connection = DbConfig.GetConnectionToOwner();

        #region Input parameters

        /// <summary>
        /// Integer form of the pay date taken from the request. It is passed to queries through
        /// dateParam, shifted by a set amount for the prior-period queries, and turned into a
        /// DateTime for the semi-monthly period count.
        /// </summary>
        private int payDate;
        /// <summary>
        /// Start of the tax year, used only as the lower bound of the year-to-date earnings and
        /// deduction queries.
        /// </summary>
        private int yearStart;
        /// <summary>
        /// Selects how period amounts are scaled in ComputeDeductions and GetRates: one value uses
        /// amounts as they are, the next multiplies them, and any other adds the first-half
        /// amounts.
        /// </summary>
        private byte payIndex;
        /// <summary>
        /// Set in ComputePayroll from PayIndex. Each contribution and the tax are computed only
        /// when the class's schedule byte equals this value or the alternative value tested beside
        /// it.
        /// </summary>
        private byte deductionPeriod;
        /// <summary>
        /// Zero means all classes: the class filter fragments are then empty, so queries are not
        /// restricted to one class.
        /// </summary>
        private byte payrollClass;
        /// <summary>
        /// Chooses the rate-based pension formula over the bracket lookup in ComputeDeductions.
        /// </summary>
        private bool isGovernment;
        /// <summary>
        /// When it matches the tested value, two extra net-pay columns are added and each row's net
        /// pay is split between them.
        /// </summary>
        private byte maxPay;

        /// <summary>
        /// Setup flags and captions for the chosen mode; the flags pick the contribution bases and
        /// the captions label the fixed deduction columns.
        /// </summary>
        private SetupRec setup;
        /// <summary>
        /// Built once per call and placed into many parameter arrays, so every query sees the same
        /// date and class values.
        /// </summary>
        private MySqlParameter dateParam, classParam;
        /// <summary>
        /// SQL fragments appended to query text. The class filters are empty when payrollClass is
        /// zero. periodFilter is set only by ComputePayroll, so the loaders that read it can run
        /// only from that endpoint.
        /// </summary>
        private string classFilter, classFilterAlt, periodFilter;

        #endregion

        #region Tax tables

        /// <summary>
        /// Tax status per composite key; only the first row read for a key is kept.
        /// </summary>
        private Dictionary<uint, byte> employeeTaxStatus = new Dictionary<uint, byte>();
        /// <summary>
        /// Exemption per tax status, subtracted from annual taxable income before the bracket scan.
        /// </summary>
        private Dictionary<byte, decimal> statusExemptions = new Dictionary<byte, decimal>();
        /// <summary>
        /// Brackets from a single table id in query order; ComputeWithholdingTax takes the first
        /// bracket whose Over the income exceeds.
        /// </summary>
        private List<TaxBracket> taxBrackets = new List<TaxBracket>();

        #endregion

        #region Contribution tables

        /// <summary>
        /// Scanned in order by ComputeBracketContribution, which takes the first bracket whose
        /// MinSalary the salary reaches.
        /// </summary>
        private List<ContributionBracket> contributionBrackets = new List<ContributionBracket>();
        private ContributionRate contributionRates;
        private ShareRate shareRates;
        private HealthRate healthRates;
        /// <summary>
        /// Brackets from a single table id; the first one whose From..To range contains the salary
        /// decides the fund shares.
        /// </summary>
        private List<FundBracket> fundBrackets = new List<FundBracket>();
        /// <summary>
        /// Employee fund amounts per composite key that replace the computed employee share.
        /// </summary>
        private Dictionary<uint, decimal> fundOverrides = new Dictionary<uint, decimal>();
        /// <summary>
        /// Composite keys that ComputeDeductions skips entirely, so no result row is written for
        /// them.
        /// </summary>
        private HashSet<uint> excludedEmployees = new HashSet<uint>();

        #endregion

        #region Employees

        /// <summary>
        /// The employee set ComputeDeductions walks. It is filled only when LoadIncome or
        /// LoadDeductions writes a row for an employee and class, and cleared at the start of each
        /// compute call.
        /// </summary>
        private Dictionary<uint, EmployeeKey> employees = new Dictionary<uint, EmployeeKey>();
        /// <summary>
        /// Indexed directly by class id; sized from the largest id read, so any class id above it
        /// throws IndexOutOfRangeException.
        /// </summary>
        private EmployeeClass[] employeeClasses;

        #endregion

        #region Columns

        /// <summary>
        /// Indexed by account number, with null entries for accounts that have no column row. Each
        /// column's Index first holds load order and, after AssignColumns, its output position.
        /// </summary>
        private List<Column> earningColumns = new List<Column>(), deductionColumns = new List<Column>();
        /// <summary>
        /// Output index of the first earning column. The code and name occupy the positions before
        /// it, and the totals row formats only from here on.
        /// </summary>
        private int firstColumn = Num.S(3168);
        /// <summary>
        /// Number of used earning and other-deduction columns, set by AssignColumns while headers
        /// are added.
        /// </summary>
        private int earningColumnCount, deductionColumnCount;
        private int deductionStartColumn;
        private int columnCount;
        /// <summary>
        /// Column positions are derived in BuildHeaders from the column counts and must be set
        /// before BuildOutput writes into a row of columnCount cells.
        /// </summary>
        private int grossColumn;
        private int taxColumn, pensionColumn, healthColumn, fundColumn, shareColumn;
        private int totalDeductionColumn, netPayColumn;

        #endregion

        #region Adjustments

        /// <summary>
        /// Absence adjustments deferred by LoadIncome because the row's amount matched the tested
        /// value; SaveAdjustments prices them and then clears the map.
        /// </summary>
        private Dictionary<uint, AbsenceGroup> absenceAdjustments = new Dictionary<uint, AbsenceGroup>();
        /// <summary>
        /// Overtime adjustments deferred the same way and priced from hourly rates in
        /// SaveAdjustments.
        /// </summary>
        private Dictionary<uint, OvertimeGroup> overtimeAdjustments = new Dictionary<uint, OvertimeGroup>();
        /// <summary>
        /// Basic and COLA income totals per composite key, accumulated during LoadIncome; GetRates
        /// turns them into daily and hourly rates.
        /// </summary>
        private Dictionary<uint, BaseRate> baseRates = new Dictionary<uint, BaseRate>();

        #endregion

        #region Earnings and deductions

        /// <summary>
        /// Composite key to account to Earning. Amounts for the same account are summed, and the
        /// kind comes from the first row seen.
        /// </summary>
        private Dictionary<uint, Dictionary<byte, Earning>> earnings = new Dictionary<uint, Dictionary<byte, Earning>>();
        /// <summary>
        /// Composite key to account to Deduction. Applied decides whether BuildOutput shows the
        /// amount; ComputeDeductions may reassign it when the minimum net pay would be breached.
        /// </summary>
        private Dictionary<uint, Dictionary<byte, Deduction>> deductions = new Dictionary<uint, Dictionary<byte, Deduction>>();
        /// <summary>
        /// A stored tax amount per key that replaces any computed withholding tax.
        /// </summary>
        private Dictionary<uint, decimal> fixedTaxes = new Dictionary<uint, decimal>();
        /// <summary>
        /// Four-slot arrays of employee-share overrides, one slot each for pension, health, fund
        /// and share, indexed by kind minus an offset.
        /// </summary>
        private Dictionary<uint, decimal[]> contributionOverrides = new Dictionary<uint, decimal[]>();
        /// <summary>
        /// Per key, year-to-date earnings split by index; ComputeDeductions reads four taxable
        /// slots and one benefit slot.
        /// </summary>
        private Dictionary<uint, decimal[]> yearToDateEarnings = new Dictionary<uint, decimal[]>();
        /// <summary>
        /// Per key, earlier-period earnings by kind index; added to current amounts when payIndex
        /// takes the default branch.
        /// </summary>
        private Dictionary<uint, decimal[]> firstHalfEarnings = new Dictionary<uint, decimal[]>();
        /// <summary>
        /// Year-to-date tax and contributions per key, subtracted in the annualised tax projection.
        /// </summary>
        private Dictionary<uint, YearToDateDeduction> yearToDateDeductions = new Dictionary<uint, YearToDateDeduction>();
        /// <summary>
        /// Earlier-period tax and contribution amounts per key; subtracted from this period's
        /// values in the default pay-index path.
        /// </summary>
        private Dictionary<uint, FirstHalfDeduction> firstHalfDeductions = new Dictionary<uint, FirstHalfDeduction>();

        #endregion

        #region Output

        /// <summary>
        /// Stored result rows read back for rendering.
        /// </summary>
        private List<PayrollRow> payrollRows = new List<PayrollRow>();
        /// <summary>
        /// Header captions in column order. They are added by BuildHeaders and AssignColumns, and
        /// their order must match the column indexes those methods assign.
        /// </summary>
        private List<string> headers = new List<string>();
        /// <summary>
        /// The whole response grid serialised by both endpoints.
        /// </summary>
        private List<string[]> output = new List<string[]>();

        #endregion

        #region Execution

        /// <summary>
        /// API server interface: Retrieve Payroll
        /// </summary>
        [Route("retrievepayroll"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> RetrievePayroll()
        {
            // Any exception from parsing, setup or a query is caught below and returned as an
            // error response instead of propagating.
            try
            {
                // Deserialises the JSON request body into the retrieve request type.
                RequestRetrievePayroll request = await TWebUtil.RequestJson<RequestRetrievePayroll>(Request);

                payDate = request.Date;
                payrollClass = request.Class;
                // Government mode is chosen when Govt equals the tested value; any other value
                // selects the non-government setup.
                isGovernment = request.Govt == Num.S(5696);
                maxPay = request.MaxPay;

                // Setup must be loaded before BuildHeaders and BuildOutput, which read IsPeraa and
                // the deduction captions from it.
                setup = Program.RetrieveSetup(connection, isGovernment);
                dateParam = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(5700), payDate);
                classParam = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(5704), payrollClass);
                // With class zero the filters stay empty, so every class is returned.
                classFilter = payrollClass == 0 ? string.Empty : Str.S(18771);
                classFilterAlt = payrollClass == 0 ? string.Empty : Str.S(18806);

                // Loading earnings and other deductions marks which columns are used. BuildHeaders
                // only gives headers to used columns, so these two loads must come first.
                // BuildHeaders must then precede BuildOutput, which writes at the indexes it
                // assigns.
                LoadEarnings();
                LoadOtherDeductions(Num.S(5708) != 0);
                BuildHeaders();
                LoadPayrollRows();
                BuildOutput();

                // Serialised with Jil, writing dates in ISO 8601 form and omitting nulls.
                return Ok(JSON.Serialize(output, Options.ISO8601ExcludeNulls));
            }
            catch (Exception exc)
            {
                return TWebUtil.Error(exc);
            }
        }

        /// <summary>
        /// API server interface: Compute Payroll
        /// </summary>
        [Route("computepayroll"), HttpPost, BasicAuthenticationFilter]
        public async Task<IHttpActionResult> ComputePayroll()
        {
            try
            {
                // Parses the compute request, which additionally carries the year start, pay index
                // and lock date and hour.
                RequestComputePayroll request = await TWebUtil.RequestJson<RequestComputePayroll>(Request);

                payDate = request.Date;
                yearStart = request.YearStart;
                payIndex = request.PayIndex;
                payrollClass = request.Class;
                isGovernment = request.Govt == Num.S(5744);
                maxPay = request.MaxPay;

                // Refuses to compute once the lock has passed: either the lock date is before
                // today, or it is today and the current hour has reached LockHour. For example,
                // with LockDate today and LockHour 14, a request at 14:05 fails because 14 <= 14,
                // while one at 13:59 proceeds.
                DateTime now = DateTime.Now;
                int today = now.ToInt();
                if (request.LockDate < today || request.LockDate == today && request.LockHour <= now.Hour)
                    return TWebUtil.Error(new Exception(Str.S(18845)));

                setup = Program.RetrieveSetup(connection, isGovernment);

                // Maps PayIndex, offset by a base value, to the deduction period compared with
                // each class schedule. Offset 0 and offset 1 each have their own value, and every
                // other index gets a third.
                switch (request.PayIndex - Num.S(5748))
                {
                    case 0:
                        deductionPeriod = (byte)Num.S(5752);
                        break;
                    case 1:
                        deductionPeriod = (byte)Num.S(5756);
                        break;
                    default:
                        deductionPeriod = (byte)Num.S(5760);
                        break;
                }

                // The same shared date and class parameters as the retrieve path, rebuilt for this
                // request.
                dateParam = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(5764), payDate);
                classParam = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(5768), payrollClass);
                classFilter = payrollClass == 0 ? string.Empty : Str.S(18771);
                classFilterAlt = payrollClass == 0 ? string.Empty : Str.S(18806);

                // periodFilter is a SQL fragment assembled from two text pieces, each followed by
                // a byte, and a closing piece. The second byte depends on whether PayIndex equals
                // one particular value; every other case falls back to a single fragment with one
                // byte.
                if (request.PayIndex != Num.S(5772))
                {
                    object[] parts = new object[Num.S(5776)];
                    parts[Num.S(5780)] = Str.S(18912);
                    parts[Num.S(5784)] = (byte)Num.S(5788);
                    parts[Num.S(5792)] = Str.S(18941);
                    parts[Num.S(5796)] = (byte)(request.PayIndex == Num.S(5800) ? Num.S(5808) : Num.S(5804));
                    parts[Num.S(5812)] = Str.S(10969);
                    periodFilter = string.Concat(parts);
                }
                else
                {
                    periodFilter = string.Concat(Str.S(18966), (byte)Num.S(5816));
                }

                // Cleared so that only employees touched by this call's income and deduction
                // writes are processed by ComputeDeductions.
                employees.Clear();
                // Class records must exist before SaveAdjustments, which prices adjustments with
                // each class's days and hours, and before ComputeDeductions.
                LoadEmployeeClasses();
                // First-half data is loaded before LoadIncome and SaveAdjustments because GetRates
                // reads firstHalfEarnings in its default branch, and ComputeDeductions reads both
                // dictionaries.
                if (payIndex == Num.S(5820))
                {
                    LoadFirstHalfEarnings();
                    LoadFirstHalfDeductions();
                }
                // LoadIncome fills the deferred adjustments and baseRates that SaveAdjustments
                // consumes, so the two must run in this order.
                LoadIncome();
                SaveAdjustments();
                LoadDeductions();
                // Tax and contribution tables are read before ComputeDeductions, which uses them
                // for every employee.
                LoadTaxTables();
                // Only one pension table is loaded. ComputeDeductions picks the rate or bracket
                // formula through isGovernment, and the share rates are loaded only on the
                // non-government path.
                if (request.Govt == Num.S(5824))
                {
                    LoadContributionRates();
                }
                else
                {
                    LoadContributionBrackets();
                    LoadShareRates();
                }
                LoadFundBrackets();
                LoadHealthRates();
                LoadExcludedEmployees();
                // Earnings are read only after the income and adjustment statements above have
                // executed, so this read sees what they wrote that its query selects.
                LoadEarnings();
                // Deduction records must be loaded before ComputeDeductions, which applies them in
                // priority order and may reassign their Applied flags for BuildOutput.
                LoadOtherDeductions(Num.S(5828) != 0);
                LoadFixedTaxes();
                LoadContributionOverrides();
                LoadYearToDateEarnings();
                LoadYearToDateDeductions();
                // Needs every table loaded above. It writes one result row per processed employee,
                // which LoadPayrollRows then reads back for rendering.
                ComputeDeductions();
                BuildHeaders();
                LoadPayrollRows();
                BuildOutput();

                return Ok(JSON.Serialize(output, Options.ISO8601ExcludeNulls));
            }
            catch (Exception exc)
            {
                return TWebUtil.Error(exc);
            }
        }

        #endregion

        #region Employees

        private void LoadEmployeeClasses()
        {
            // With no rows the array stays empty, and any later class lookup throws.
            employeeClasses = Array.Empty<EmployeeClass>();
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(1113), new MySqlParameter[Num.S(372)]))
            {
                if (reader.Read())
                {
                    // The first row's class id sizes the array, so the query must return the
                    // highest id first; a later row with a larger id would throw.
                    byte maxClassId = reader.GetByte(Num.S(376));
                    employeeClasses = new EmployeeClass[maxClassId + Num.S(380)];

                    // The first row is stored at its own id here because the reader has already
                    // advanced past it before the loop starts.
                    employeeClasses[maxClassId] = new EmployeeClass()
                    {
                        DaysPerYear = reader.GetUInt16(Num.S(384)),
                        HoursPerDay = reader.GetByte(Num.S(388)),
                        ColaMode = reader.GetByte(Num.S(392)),
                        TaxSchedule = reader.GetByte(Num.S(396)),
                        TaxRate = reader.GetByte(Num.S(400)),
                        PensionSchedule = reader.GetByte(Num.S(404)),
                        HealthSchedule = reader.GetByte(Num.S(408)),
                        FundSchedule = reader.GetByte(Num.S(412)),
                        ShareSchedule = reader.GetByte(Num.S(416))
                    };

                    while (reader.Read())
                    {
                        employeeClasses[reader.GetByte(Num.S(420))] = new EmployeeClass()
                        {
                            DaysPerYear = reader.GetUInt16(Num.S(424)),
                            HoursPerDay = reader.GetByte(Num.S(428)),
                            ColaMode = reader.GetByte(Num.S(432)),
                            TaxSchedule = reader.GetByte(Num.S(436)),
                            TaxRate = reader.GetByte(Num.S(440)),
                            PensionSchedule = reader.GetByte(Num.S(444)),
                            HealthSchedule = reader.GetByte(Num.S(448)),
                            FundSchedule = reader.GetByte(Num.S(452)),
                            ShareSchedule = reader.GetByte(Num.S(456))
                        };
                    }
                }
            }
        }

        #endregion

        #region Income

        /// <summary>
        /// Rebuilds the period's income rows. It first maps each account to an income type and
        /// loads overtime premium factors, then collects fixed incomes, overtime items and absence
        /// items per composite key. It then walks the income query one row at a time, replacing,
        /// prorating or deferring amounts and accumulating basic and COLA totals into baseRates.
        /// Finally every income item is written back and its employee is registered in employees.
        /// </summary>
        private void LoadIncome()
        {
            // Account number to income type. It uses the same sizing rule as the class table: the
            // first row must carry the highest account, so an account above it throws when
            // indexed.
            byte[] incomeTypes = Array.Empty<byte>();
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(1349), new MySqlParameter[Num.S(460)]))
            {
                if (reader.Read())
                {
                    byte maxAccount = reader.GetByte(Num.S(464));
                    incomeTypes = new byte[maxAccount + Num.S(468)];
                    incomeTypes[maxAccount] = reader.GetByte(Num.S(472));
                    while (reader.Read())
                        incomeTypes[reader.GetByte(Num.S(476))] = reader.GetByte(Num.S(480));
                }
            }

            // Fallback factor table used when no premium rows exist, so an overtime FactorIndex
            // matching the preset slot still resolves.
            decimal[] premiumFactors = new decimal[Num.S(484)];
            premiumFactors[Num.S(488)] = new decimal(Num.S(492));
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(1436), new MySqlParameter[Num.S(496)]))
            {
                if (reader.Read())
                {
                    byte maxIndex = reader.GetByte(Num.S(500));
                    premiumFactors = new decimal[maxIndex + Num.S(504)];
                    premiumFactors[maxIndex] = reader.GetDecimal(Num.S(508));
                    // Re-seeds the preset slot after resizing. A later row with that index still
                    // replaces it, but the slot is never left empty.
                    premiumFactors[Num.S(512)] = new decimal(Num.S(516));
                    while (reader.Read())
                        premiumFactors[reader.GetByte(Num.S(520))] = reader.GetDecimal(Num.S(524));
                }
            }

            // One parameter array is shared by the statement and three reads below and by the
            // final inserts. The inserts overwrite its employee, class, account and amount values
            // row by row.
            MySqlParameter[] parameters = new MySqlParameter[Num.S(528)];
            parameters[Num.S(532)] = dateParam;
            parameters[Num.S(536)] = MySqlDb.SqlParam(Str.S(1527), (MySqlDbType)Num.S(540), Num.S(544));
            parameters[Num.S(548)] = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(552), payrollClass);
            parameters[Num.S(556)] = MySqlDb.SqlParam(Str.S(182), (MySqlDbType)Num.S(560), Num.S(564));
            parameters[Num.S(568)] = MySqlDb.SqlParam(Str.S(1545), (MySqlDbType)Num.S(572), Num.S(576));

            // Executed before any income item is written in this call, while the array still holds
            // its initial values.
            connection.NonQuery(string.Concat(Str.S(1558), classFilter), parameters);

            Dictionary<uint, List<FixedIncome>> fixedIncomes = new Dictionary<uint, List<FixedIncome>>();
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(1635), classFilter), parameters))
            {
                while (reader.Read())
                {
                    // Fixed incomes are grouped per composite key; several accounts can share one
                    // key.
                    uint key = reader.GetUInt32(Num.S(580)) * (uint)Num.S(584) + reader.GetByte(Num.S(588));
                    byte account = reader.GetByte(Num.S(592));
                    decimal amount = reader.GetDecimal(Num.S(596));
                    FixedIncome item = new FixedIncome() { Account = account, Amount = amount };
                    // Get-or-create pattern: append when the key already has a list, otherwise
                    // start a new list and store it.
                    if (fixedIncomes.TryGetValue(key, out List<FixedIncome> list))
                    {
                        list.Add(item);
                    }
                    else
                    {
                        list = new List<FixedIncome>();
                        list.Add(item);
                        fixedIncomes.Add(key, list);
                    }
                }
            }

            Dictionary<uint, List<OvertimeItem>> overtimeItems = new Dictionary<uint, List<OvertimeItem>>();
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(1754), classFilter), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(600)) * (uint)Num.S(604) + reader.GetByte(Num.S(608));
                    byte account = reader.GetByte(Num.S(612));
                    byte factorIndex = reader.GetByte(Num.S(616));
                    ushort units = reader.GetUInt16(Num.S(620));
                    OvertimeItem item = new OvertimeItem() { Account = account, FactorIndex = factorIndex, Units = units };
                    if (overtimeItems.TryGetValue(key, out List<OvertimeItem> list))
                    {
                        list.Add(item);
                    }
                    else
                    {
                        list = new List<OvertimeItem>();
                        list.Add(item);
                        overtimeItems.Add(key, list);
                    }
                }
            }

            Dictionary<uint, List<AbsenceItem>> absenceItems = new Dictionary<uint, List<AbsenceItem>>();
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(1892), classFilter), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(624)) * (uint)Num.S(628) + reader.GetByte(Num.S(632));
                    // Each absence record is reduced to the income type it affects: one absence
                    // type maps to one income type and every other type to another. Only income
                    // rows of the same type consume it.
                    AbsTarType absenceType = (AbsTarType)reader.GetByte(Num.S(636));
                    ushort units = reader.GetUInt16(Num.S(640));
                    AbsenceItem item = new AbsenceItem()
                    {
                        Type = (IncomeType)(byte)((byte)absenceType == Num.S(644) ? Num.S(652) : Num.S(648)),
                        Units = units
                    };
                    if (absenceItems.TryGetValue(key, out List<AbsenceItem> list))
                    {
                        list.Add(item);
                    }
                    else
                    {
                        list = new List<AbsenceItem>();
                        list.Add(item);
                        absenceItems.Add(key, list);
                    }
                }
            }

            // Cleared here because LoadIncome is the only producer of these maps for this call.
            absenceAdjustments.Clear();
            overtimeAdjustments.Clear();
            baseRates.Clear();

            Dictionary<uint, List<IncomeItem>> incomes = new Dictionary<uint, List<IncomeItem>>();
            // lastKey tracks the key of the previous income row. Its totals are flushed whenever
            // the key changes, so the income query must return each key's rows together.
            uint lastKey = (uint)Num.S(656);
            decimal basicTotal = new decimal(Num.S(660)), colaTotal = new decimal(Num.S(664));

            object[] sqlParts = new object[Num.S(668)];
            sqlParts[Num.S(672)] = Str.S(2005);
            sqlParts[Num.S(676)] = (byte)Num.S(680);
            sqlParts[Num.S(684)] = Str.S(2161);
            sqlParts[Num.S(688)] = periodFilter;
            sqlParts[Num.S(692)] = classFilterAlt;
            sqlParts[Num.S(696)] = Str.S(2703);
            // The income query text is built from fixed fragments, a byte, the period filter and
            // the alternate class filter; only date and class are bound as parameters.
            string incomeSql = string.Concat(sqlParts);

            MySqlParameter[] incomeParameters = new MySqlParameter[Num.S(700)];
            incomeParameters[Num.S(704)] = dateParam;
            incomeParameters[Num.S(708)] = classParam;

            using (MySqlDataReader reader = connection.ExecuteReader(incomeSql, incomeParameters))
            {
                while (reader.Read())
                {
                    uint employeeId = reader.GetUInt32(Num.S(712));
                    byte classId = reader.GetByte(Num.S(716));
                    byte account = reader.GetByte(Num.S(720));
                    ushort units = reader.GetUInt16(Num.S(724));
                    decimal amount = reader.GetDecimal(Num.S(728));
                    byte colaFlag = reader.GetByte(Num.S(732));
                    byte overtimeFlag = reader.GetByte(Num.S(736));
                    // Read as an object so a NULL override can be told apart from a value when
                    // each item's amount is chosen.
                    object overrideAmount = reader.GetValue(Num.S(740));
                    uint key = employeeId * (uint)Num.S(744) + classId;
                    IncomeType incomeType = (IncomeType)incomeTypes[account];

                    // On a key change the finished key's basic and COLA totals go into baseRates,
                    // and the running totals restart for the new key.
                    if (key != lastKey)
                    {
                        baseRates[lastKey] = new BaseRate() { Basic = basicTotal, Cola = colaTotal };
                        decimal zero = new decimal(Num.S(748));
                        colaTotal = zero;
                        basicTotal = zero;
                        lastKey = key;
                    }

                    // A fixed income for the same account replaces the row's amount. When found
                    // ends up set, the row skips the absence, overtime and regular paths so it is
                    // not added a second time.
                    if (fixedIncomes.TryGetValue(key, out List<FixedIncome> fixedList))
                    {
                        bool found = (byte)Num.S(752) != 0;
                        foreach (FixedIncome fixedIncome in fixedList)
                        {
                            if (fixedIncome.Account == account)
                            {
                                found = (byte)Num.S(756) != 0;
                                amount = fixedIncome.Amount;
                                units = (ushort)Num.S(760);
                                AddIncome(incomes, employeeId, incomeType, ref basicTotal, ref colaTotal, new IncomeItem()
                                {
                                    ClassId = classId,
                                    Account = account,
                                    Amount = units == 0 || overrideAmount is DBNull ? amount : Convert.ToDecimal(overrideAmount)
                                });
                            }
                        }
                        if (found)
                            continue;
                    }

                    // Cleared whenever the absence or overtime path has already added the row, so
                    // it is not added twice.
                    bool addIncome = (byte)Num.S(764) != 0;
                    // Only the two income types that absences can reduce take this path; all
                    // others go to the overtime check.
                    if ((byte)incomeType == Num.S(768) || (byte)incomeType == Num.S(772))
                    {
                        if (absenceItems.TryGetValue(key, out List<AbsenceItem> absenceList))
                        {
                            foreach (AbsenceItem absence in absenceList)
                            {
                                if (absence.Type == incomeType)
                                {
                                    // When the amount matches the tested value, the absence
                                    // becomes a deferred adjustment priced later from rates. The
                                    // units are scaled by a divisor, and IsDaily and UseCola
                                    // record which rate applies.
                                    if (amount == new decimal(Num.S(776)))
                                    {
                                        AddAbsenceAdjustment(absenceAdjustments, key, employeeId, classId, new AbsenceAdjustment()
                                        {
                                            Account = account,
                                            IsDaily = (byte)incomeType == Num.S(780),
                                            UseCola = colaFlag == Num.S(784),
                                            Units = (decimal)absence.Units / new decimal(Num.S(788))
                                        });
                                    }
                                    else
                                    {
                                        // Otherwise the amount is prorated immediately by absence
                                        // units over the divisor. For example, an amount of 900
                                        // with 3 units and a divisor of 9 becomes 300.
                                        amount = amount * ((decimal)absence.Units / new decimal(Num.S(792)));
                                        units = (ushort)Num.S(796);
                                        addIncome = (byte)Num.S(800) != 0;
                                        AddIncome(incomes, employeeId, incomeType, ref basicTotal, ref colaTotal, new IncomeItem()
                                        {
                                            ClassId = classId,
                                            Account = account,
                                            Amount = units == 0 || overrideAmount is DBNull ? amount : Convert.ToDecimal(overrideAmount)
                                        });
                                    }
                                }
                            }
                        }
                    }
                    else if (overtimeFlag == Num.S(804) && overtimeItems.TryGetValue(key, out List<OvertimeItem> overtimeList))
                    {
                        foreach (OvertimeItem overtime in overtimeList)
                        {
                            if (overtime.Account == account)
                            {
                                if (amount == new decimal(Num.S(808)))
                                {
                                    AddOvertimeAdjustment(overtimeAdjustments, key, employeeId, classId, new OvertimeAdjustment()
                                    {
                                        Account = account,
                                        Type = incomeType,
                                        Units = (decimal)overtime.Units * new decimal(Num.S(812), Num.S(816), Num.S(820), Num.S(824) != 0, (byte)Num.S(828)) * premiumFactors[overtime.FactorIndex]
                                    });
                                }
                                else
                                {
                                    // Immediate overtime multiplies the row amount by the same
                                    // units, multiplier and premium-factor product.
                                    amount = amount * ((decimal)overtime.Units * new decimal(Num.S(832), Num.S(836), Num.S(840), Num.S(844) != 0, (byte)Num.S(848)) * premiumFactors[overtime.FactorIndex]);
                                    units = (ushort)Num.S(852);
                                    addIncome = (byte)Num.S(856) != 0;
                                    AddIncome(incomes, employeeId, incomeType, ref basicTotal, ref colaTotal, new IncomeItem()
                                    {
                                        ClassId = classId,
                                        Account = account,
                                        Amount = units == 0 || overrideAmount is DBNull ? amount : Convert.ToDecimal(overrideAmount)
                                    });
                                }
                            }
                        }
                    }

                    // The regular path adds the row unchanged when neither the absence nor the
                    // overtime path consumed it.
                    if (addIncome)
                    {
                        AddIncome(incomes, employeeId, incomeType, ref basicTotal, ref colaTotal, new IncomeItem()
                        {
                            ClassId = classId,
                            Account = account,
                            Amount = units == 0 || overrideAmount is DBNull ? amount : Convert.ToDecimal(overrideAmount)
                        });
                    }
                }
            }

            // The last key's totals are never flushed inside the loop, so they are stored here
            // unless lastKey is zero.
            if (lastKey != 0u)
                baseRates[lastKey] = new BaseRate() { Basic = basicTotal, Cola = colaTotal };

            // Writes each employee's items. The employee id is set once per employee, then class,
            // account and signed amount per item. Registering the key in employees is what brings
            // the employee into ComputeDeductions.
            foreach (KeyValuePair<uint, List<IncomeItem>> entry in incomes)
            {
                parameters[Num.S(860)].Value = entry.Key;
                foreach (IncomeItem item in entry.Value)
                {
                    employees[(uint)((int)entry.Key * Num.S(864) + item.ClassId)] = new EmployeeKey() { EmployeeId = entry.Key, ClassId = item.ClassId };
                    byte type = incomeTypes[item.Account];
                    parameters[Num.S(868)].Value = item.ClassId;
                    parameters[Num.S(872)].Value = item.Account;
                    // Two income types are written as negative amounts; all others keep their
                    // sign.
                    parameters[Num.S(876)].Value = type == Num.S(880) || type == Num.S(884) ? -item.Amount : item.Amount;
                    connection.NonQuery(Str.S(2764), parameters);
                }
            }
            // Releases the per-call item lists once they have been written.
            incomes.Clear();
        }

        /// <summary>
        /// Adds the item under its employee id, while the caller's running basic and COLA totals
        /// grow by ref for the two matching types. Those totals later become the key's entry in
        /// baseRates, which prices its deferred absences and overtime.
        /// </summary>
        private void AddIncome(Dictionary<uint, List<IncomeItem>> incomes, uint employeeId, IncomeType type, ref decimal basicTotal, ref decimal colaTotal, IncomeItem item)
        {
            if ((byte)type == Num.S(888))
                basicTotal = basicTotal + item.Amount;
            else if ((byte)type == Num.S(892))
                colaTotal = colaTotal + item.Amount;

            if (incomes.TryGetValue(employeeId, out List<IncomeItem> list))
            {
                list.Add(item);
                return;
            }
            list = new List<IncomeItem>();
            list.Add(item);
            incomes.Add(employeeId, list);
        }

        /// <summary>
        /// Groups deferred absence adjustments per composite key. AbsenceGroup is a struct, but
        /// Adjustments is a reference to a list, so appending through the copy returned by
        /// TryGetValue still updates the stored group.
        /// </summary>
        private void AddAbsenceAdjustment(Dictionary<uint, AbsenceGroup> groups, uint key, uint employeeId, byte classId, AbsenceAdjustment adjustment)
        {
            if (groups.TryGetValue(key, out AbsenceGroup group))
            {
                group.Adjustments.Add(adjustment);
                return;
            }
            group = new AbsenceGroup();
            group.EmployeeId = employeeId;
            group.ClassId = classId;
            List<AbsenceAdjustment> list = new List<AbsenceAdjustment>();
            list.Add(adjustment);
            group.Adjustments = list;
            groups.Add(key, group);
        }

        /// <summary>
        /// Same grouping as the absence version, for overtime. The shared list reference makes
        /// appends through the struct copy visible in the map.
        /// </summary>
        private void AddOvertimeAdjustment(Dictionary<uint, OvertimeGroup> groups, uint key, uint employeeId, byte classId, OvertimeAdjustment adjustment)
        {
            if (groups.TryGetValue(key, out OvertimeGroup group))
            {
                group.Adjustments.Add(adjustment);
                return;
            }
            group = new OvertimeGroup();
            group.EmployeeId = employeeId;
            group.ClassId = classId;
            List<OvertimeAdjustment> list = new List<OvertimeAdjustment>();
            list.Add(adjustment);
            group.Adjustments = list;
            groups.Add(key, group);
        }

        /// <summary>
        /// Turns the deferred adjustments into income rows. Each group's rates come from GetRates,
        /// using its baseRates entry and class record. The five parameter objects are reused, with
        /// their values changed before every insert. A group whose key has no baseRates entry
        /// writes nothing, and both maps are cleared afterwards.
        /// </summary>
        private void SaveAdjustments()
        {
            MySqlParameter dateParameter = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(896), payDate);
            MySqlParameter employeeParameter = MySqlDb.SqlParam(Str.S(1527), (MySqlDbType)Num.S(900), Num.S(904));
            MySqlParameter classParameter = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(908), Num.S(912));
            MySqlParameter accountParameter = MySqlDb.SqlParam(Str.S(182), (MySqlDbType)Num.S(916), Num.S(920));
            MySqlParameter amountParameter = MySqlDb.SqlParam(Str.S(1545), (MySqlDbType)Num.S(924), Num.S(928));

            foreach (KeyValuePair<uint, AbsenceGroup> entry in absenceAdjustments)
            {
                AbsenceGroup group = entry.Value;
                uint key = group.EmployeeId * (uint)Num.S(932) + group.ClassId;
                employeeParameter.Value = group.EmployeeId;
                classParameter.Value = group.ClassId;
                if (baseRates.TryGetValue(key, out BaseRate baseRate))
                {
                    // Rates come from the employee's own period basic and COLA totals together
                    // with the class's DaysPerYear and HoursPerDay.
                    DailyHourlyRateRec rates = GetRates(key, employeeClasses[group.ClassId], baseRate.Basic, baseRate.Cola);
                    foreach (AbsenceAdjustment adjustment in group.Adjustments)
                    {
                        decimal amount;
                        // Absences are written as negative amounts. Hourly or daily rate is chosen
                        // by IsDaily, COLA or basic by UseCola. For example, 2 days at a daily
                        // basic rate of 1200 gives -2400.
                        if (!adjustment.IsDaily)
                            amount = -Math.Round(adjustment.Units * (adjustment.UseCola ? rates.HourlyRateCola : rates.HourlyRateBasic), Num.S(936));
                        else
                            amount = -Math.Round(adjustment.Units * (adjustment.UseCola ? rates.DailyRateCola : rates.DailyRateBasic), Num.S(940));

                        accountParameter.Value = adjustment.Account;
                        amountParameter.Value = amount;
                        MySqlParameter[] parameters = new MySqlParameter[Num.S(944)];
                        parameters[Num.S(948)] = dateParameter;
                        parameters[Num.S(952)] = employeeParameter;
                        parameters[Num.S(956)] = classParameter;
                        parameters[Num.S(960)] = accountParameter;
                        parameters[Num.S(964)] = amountParameter;
                        connection.NonQuery(Str.S(2764), parameters);
                    }
                }
            }
            absenceAdjustments.Clear();

            foreach (KeyValuePair<uint, OvertimeGroup> entry in overtimeAdjustments)
            {
                OvertimeGroup group = entry.Value;
                uint key = group.EmployeeId * (uint)Num.S(968) + group.ClassId;
                employeeParameter.Value = group.EmployeeId;
                classParameter.Value = group.ClassId;
                if (baseRates.TryGetValue(key, out BaseRate baseRate))
                {
                    EmployeeClass employeeClass = employeeClasses[group.ClassId];
                    DailyHourlyRateRec rates = GetRates(key, employeeClass, baseRate.Basic, baseRate.Cola);
                    // Overtime uses the basic hourly rate plus the COLA hourly rate only for
                    // classes whose ColaMode matches; otherwise basic alone.
                    decimal hourlyRate = employeeClass.ColaMode == Num.S(972) ? rates.HourlyRateBasic + rates.HourlyRateCola : rates.HourlyRateBasic;
                    foreach (OvertimeAdjustment adjustment in group.Adjustments)
                    {
                        // Overtime amounts are positive: scaled units times the hourly rate,
                        // rounded. For example, 5 scaled units at 150 per hour gives 750.
                        decimal amount = Math.Round(adjustment.Units * hourlyRate, Num.S(976));
                        accountParameter.Value = adjustment.Account;
                        amountParameter.Value = amount;
                        MySqlParameter[] parameters = new MySqlParameter[Num.S(980)];
                        parameters[Num.S(984)] = dateParameter;
                        parameters[Num.S(988)] = employeeParameter;
                        parameters[Num.S(992)] = classParameter;
                        parameters[Num.S(996)] = accountParameter;
                        parameters[Num.S(1000)] = amountParameter;
                        connection.NonQuery(Str.S(2764), parameters);
                    }
                }
            }
            overtimeAdjustments.Clear();
        }

        #endregion

        #region Scheduled deductions

        /// <summary>
        /// Rebuilds the period's scheduled deductions. It first executes a statement and reads the
        /// already-recorded items. It then reads open balances and adds an item for each one not
        /// already recorded, capped at the remaining balance. Finally it writes every item and
        /// registers each employee and class in employees.
        /// </summary>
        private void LoadDeductions()
        {
            Dictionary<uint, List<DeductionItem>> items = new Dictionary<uint, List<DeductionItem>>();
            // Shared by both reads. A failed TryGetValue sets it to null, so the null check in the
            // balance loop starts a fresh list for a new employee.
            List<DeductionItem> list = null;

            MySqlParameter[] parameters = new MySqlParameter[Num.S(1004)];
            parameters[Num.S(1008)] = dateParam;
            parameters[Num.S(1012)] = MySqlDb.SqlParam(Str.S(1527), (MySqlDbType)Num.S(1016), Num.S(1020));
            parameters[Num.S(1024)] = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(1028), payrollClass);
            parameters[Num.S(1032)] = MySqlDb.SqlParam(Str.S(409), (MySqlDbType)Num.S(1036), Num.S(1040));
            parameters[Num.S(1044)] = MySqlDb.SqlParam(Str.S(2965), (MySqlDbType)Num.S(1048), Num.S(1052));
            parameters[Num.S(1056)] = MySqlDb.SqlParam(Str.S(1545), (MySqlDbType)Num.S(1060), Num.S(1064));

            connection.NonQuery(string.Concat(Str.S(2982), classFilter), parameters);

            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(3059), classFilter), parameters))
            {
                while (reader.Read())
                {
                    uint employeeId = reader.GetUInt32(Num.S(1068));
                    byte account = reader.GetByte(Num.S(1072));
                    byte sequence = reader.GetByte(Num.S(1076));
                    decimal amount = reader.GetDecimal(Num.S(1080));
                    byte classId = reader.GetByte(Num.S(1084));
                    if (items.TryGetValue(employeeId, out list))
                    {
                        list.Add(new DeductionItem()
                        {
                            Account = account,
                            Sequence = sequence,
                            Amount = amount,
                            IsRecorded = Num.S(1088) != 0,
                            ClassId = classId
                        });
                    }
                    else
                    {
                        list = new List<DeductionItem>();
                        list.Add(new DeductionItem()
                        {
                            Account = account,
                            Sequence = sequence,
                            Amount = amount,
                            IsRecorded = Num.S(1092) != 0,
                            ClassId = classId
                        });
                        items.Add(employeeId, list);
                    }
                }
            }

            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(3197), periodFilter, classFilterAlt), parameters))
            {
                while (reader.Read())
                {
                    uint employeeId = reader.GetUInt32(Num.S(1096));
                    byte account = reader.GetByte(Num.S(1100));
                    byte sequence = reader.GetByte(Num.S(1104));
                    decimal amount = reader.GetDecimal(Num.S(1108));
                    byte classId = reader.GetByte(Num.S(1112));
                    // Remaining balance: the first balance column minus the value read as an
                    // object and converted to decimal.
                    decimal balance = reader.GetDecimal(Num.S(1116)) - Convert.ToDecimal(reader.GetValue(Num.S(1120)));

                    if (items.TryGetValue(employeeId, out list))
                    {
                        // Skips a schedule already covered for this employee. For an item with the
                        // same account and sequence the predicate yields that item's IsRecorded;
                        // for any other item it yields the given value.
                        if (list.Exists(x => x.Account == account && x.Sequence == sequence ? x.IsRecorded : Num.S(5840) != 0))
                            continue;
                    }

                    // Only a balance above the tested value produces a new item.
                    if (balance > new decimal(Num.S(1124)))
                    {
                        if (list == null)
                            list = new List<DeductionItem>();
                        list.Add(new DeductionItem()
                        {
                            Account = account,
                            Sequence = sequence,
                            Amount = balance > amount ? amount : balance,
                            IsRecorded = Num.S(1128) != 0,
                            ClassId = classId
                        });
                        // Assignment by indexer stores a new list and harmlessly re-stores an
                        // existing one.
                        items[employeeId] = list;
                    }
                }
            }

            foreach (KeyValuePair<uint, List<DeductionItem>> entry in items)
            {
                parameters[Num.S(1132)].Value = entry.Key;
                foreach (DeductionItem item in entry.Value)
                {
                    // Every written deduction registers its employee and class, so an employee
                    // with deductions but no income is still processed.
                    employees[(uint)((int)entry.Key * Num.S(1136) + item.ClassId)] = new EmployeeKey() { EmployeeId = entry.Key, ClassId = item.ClassId };
                    parameters[Num.S(1140)].Value = item.ClassId;
                    parameters[Num.S(1144)].Value = item.Account;
                    parameters[Num.S(1148)].Value = item.Sequence;
                    parameters[Num.S(1152)].Value = item.Amount;
                    connection.NonQuery(Str.S(3681), parameters);
                }
            }
            items.Clear();
        }

        #endregion

        #region Withholding tax

        /// <summary>
        /// Loads the three tax tables for the pay date: brackets, status exemptions and each
        /// employee's tax status.
        /// </summary>
        private void LoadTaxTables()
        {
            taxBrackets.Clear();
            MySqlParameter[] bracketParameters = new MySqlParameter[Num.S(1156)];
            bracketParameters[Num.S(1160)] = dateParam;
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(3911), bracketParameters))
            {
                // While firstId is zero, the first id read is adopted. After that, the first row
                // with a different id ends the read. Only the leading table's contiguous rows are
                // kept; for ids 7, 7, 5 only the two rows of 7 load.
                int firstId = Num.S(1164);
                while (reader.Read())
                {
                    int id = reader.GetInt32(Num.S(1180));
                    if (id != firstId)
                    {
                        if (firstId != 0) break;
                        firstId = id;
                    }
                    taxBrackets.Add(new TaxBracket()
                    {
                        Over = reader.GetInt32(Num.S(1168)),
                        BaseTax = reader.GetInt32(Num.S(1172)),
                        Rate = reader.GetByte(Num.S(1176))
                    });
                }
            }

            statusExemptions.Clear();
            MySqlParameter[] exemptionParameters = new MySqlParameter[Num.S(1184)];
            exemptionParameters[Num.S(1188)] = dateParam;
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(4129), exemptionParameters))
            {
                int firstId = Num.S(1192);
                while (reader.Read())
                {
                    int id = reader.GetInt32(Num.S(1204));
                    if (id != firstId)
                    {
                        if (firstId != 0) break;
                        firstId = id;
                    }
                    // Later rows for the same status in the kept table overwrite earlier ones.
                    statusExemptions[reader.GetByte(Num.S(1196))] = reader.GetDecimal(Num.S(1200));
                }
            }

            employeeTaxStatus.Clear();
            MySqlParameter[] statusParameters = new MySqlParameter[Num.S(1208)];
            statusParameters[Num.S(1212)] = dateParam;
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(4309), statusParameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(1216)) * (uint)Num.S(1220) + reader.GetByte(Num.S(1224));
                    // The first status row per key wins, so the query's order decides which status
                    // applies.
                    if (!employeeTaxStatus.ContainsKey(key))
                        employeeTaxStatus.Add(key, reader.GetByte(Num.S(1228)));
                }
            }
        }

        /// <summary>
        /// Annual withholding tax for one taxable amount. An unknown status throws RecordException,
        /// naming the status through NameOfId. The exemption is subtracted, and an amount at or
        /// below the tested value returns at once. Otherwise the first bracket in list order that
        /// the amount exceeds supplies base tax plus excess times rate times a scale factor. For
        /// example, 500000 against brackets Over 800000 and then Over 400000 (base 80000, rate 30)
        /// yields 80000 + 100000 × 30 × scale. The brackets must therefore be ordered from the
        /// highest Over down.
        /// </summary>
        private decimal ComputeWithholdingTax(decimal taxableIncome, byte status)
        {
            if (!statusExemptions.TryGetValue(status, out decimal exemption))
                throw new RecordException(string.Format(Str.S(4489), NameOfId(connection, Str.S(4602), status)));

            taxableIncome = taxableIncome - exemption;
            if (taxableIncome <= new decimal(Num.S(1232)))
                return new decimal(Num.S(1236));

            foreach (TaxBracket bracket in taxBrackets)
            {
                if (taxableIncome > (decimal)bracket.Over)
                    return (decimal)bracket.BaseTax + (taxableIncome - bracket.Over) * bracket.Rate * new decimal(Num.S(1240), Num.S(1244), Num.S(1248), Num.S(1252) != 0, (byte)Num.S(1256));
            }
            // Reached when no bracket's Over is exceeded.
            return new decimal(Num.S(1260));
        }

        #endregion

        #region Pension contribution

        private void LoadContributionBrackets()
        {
            contributionBrackets.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1264)];
            parameters[Num.S(1268)] = dateParam;
            // Looks up the table id in force for the pay date, then reads that table's brackets.
            int tableId = Convert.ToInt32(connection.Scalar(Str.S(4609), parameters));

            MySqlParameter[] tableParameters = new MySqlParameter[Num.S(1272)];
            tableParameters[Num.S(1276)] = MySqlDb.SqlParam(Str.S(4963), (MySqlDbType)Num.S(1280), tableId);
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(4771), tableParameters))
            {
                while (reader.Read())
                {
                    contributionBrackets.Add(new ContributionBracket()
                    {
                        MinSalary = reader.GetDecimal(Num.S(1284)),
                        EmployeeShare = reader.GetDecimal(Num.S(1288)),
                        EmployerShare = reader.GetDecimal(Num.S(1292)),
                        Compensation = reader.GetDecimal(Num.S(1296))
                    });
                }
            }
        }

        /// <summary>
        /// Takes the first bracket whose MinSalary the salary reaches, so brackets must be ordered
        /// from the highest minimum down. The employer share includes the bracket's compensation
        /// amount. A salary below every bracket gets the given value for both shares.
        /// </summary>
        private void ComputeBracketContribution(decimal salary, out decimal employeeShare, out decimal employerShare)
        {
            foreach (ContributionBracket bracket in contributionBrackets)
            {
                if (salary >= bracket.MinSalary)
                {
                    employeeShare = bracket.EmployeeShare;
                    employerShare = bracket.EmployerShare + bracket.Compensation;
                    return;
                }
            }
            employeeShare = employerShare = new decimal(Num.S(1300));
        }

        /// <summary>
        /// Reads one rate row for the table in force on the pay date. If there is none, preset
        /// rates and cap are used, so the rate formula always has values.
        /// </summary>
        private void LoadContributionRates()
        {
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1304)];
            parameters[Num.S(1308)] = dateParam;
            int tableId = Convert.ToInt32(connection.Scalar(Str.S(4982), parameters));

            MySqlParameter[] tableParameters = new MySqlParameter[Num.S(1312)];
            tableParameters[Num.S(1316)] = MySqlDb.SqlParam(Str.S(4963), (MySqlDbType)Num.S(1320), tableId);
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(5146), tableParameters))
            {
                if (reader.Read())
                {
                    contributionRates = new ContributionRate()
                    {
                        EmployeeRate = reader.GetByte(Num.S(1324)),
                        EmployerRate = reader.GetByte(Num.S(1328)),
                        CompensationRate = reader.GetByte(Num.S(1332)),
                        CompensationCap = reader.GetDecimal(Num.S(1336))
                    };
                }
                else
                {
                    contributionRates = new ContributionRate()
                    {
                        EmployeeRate = (byte)Num.S(1340),
                        EmployerRate = (byte)Num.S(1344),
                        CompensationRate = (byte)Num.S(1348),
                        CompensationCap = new decimal(Num.S(1352))
                    };
                }
            }
        }

        /// <summary>
        /// Employee share is the salary times the employee rate times a scale factor. Employer
        /// share is the same with the employer rate, plus a compensation part capped at
        /// CompensationCap. Only that part is capped: with a cap of 10, a compensation part of 40
        /// adds 10.
        /// </summary>
        private void ComputeRateContribution(decimal salary, out decimal employeeShare, out decimal employerShare)
        {
            employeeShare = salary * contributionRates.EmployeeRate * new decimal(Num.S(1392), Num.S(1396), Num.S(1400), Num.S(1404) != 0, (byte)Num.S(1408));
            employerShare = salary * contributionRates.EmployerRate * new decimal(Num.S(1412), Num.S(1416), Num.S(1420), Num.S(1424) != 0, (byte)Num.S(1428))
                + Math.Min(salary * contributionRates.CompensationRate * new decimal(Num.S(1432), Num.S(1436), Num.S(1440), Num.S(1444) != 0, (byte)Num.S(1448)), contributionRates.CompensationCap);
        }

        #endregion

        #region Share contribution

        /// <summary>
        /// Same table-id lookup as the other contribution tables; when no row exists, preset
        /// employee and employer rates are used.
        /// </summary>
        private void LoadShareRates()
        {
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1356)];
            parameters[Num.S(1360)] = dateParam;
            int tableId = Convert.ToInt32(connection.Scalar(Str.S(5300), parameters));

            MySqlParameter[] tableParameters = new MySqlParameter[Num.S(1364)];
            tableParameters[Num.S(1368)] = MySqlDb.SqlParam(Str.S(4963), (MySqlDbType)Num.S(1372), tableId);
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(5466), tableParameters))
            {
                if (reader.Read())
                    shareRates = new ShareRate() { EmployeeRate = reader.GetDecimal(Num.S(1376)), EmployerRate = reader.GetDecimal(Num.S(1380)) };
                else
                    shareRates = new ShareRate() { EmployeeRate = new decimal(Num.S(1384)), EmployerRate = new decimal(Num.S(1388)) };
            }
        }

        /// <summary>
        /// Both shares are proportional to the salary, with no bracket and no cap.
        /// </summary>
        private void ComputeShareContribution(decimal salary, out decimal employeeShare, out decimal employerShare)
        {
            employeeShare = salary * shareRates.EmployeeRate * new decimal(Num.S(1452), Num.S(1456), Num.S(1460), Num.S(1464) != 0, (byte)Num.S(1468));
            employerShare = salary * shareRates.EmployerRate * new decimal(Num.S(1472), Num.S(1476), Num.S(1480), Num.S(1484) != 0, (byte)Num.S(1488));
        }

        #endregion

        #region Health contribution

        /// <summary>
        /// Reads floor, ceiling and rate for the pay date. A stored rate below one threshold is
        /// divided by a given divisor; a rate at or above it is kept as is.
        /// </summary>
        private void LoadHealthRates()
        {
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1492)];
            parameters[Num.S(1496)] = dateParam;
            int tableId = Convert.ToInt32(connection.Scalar(Str.S(5587), parameters));

            MySqlParameter[] tableParameters = new MySqlParameter[Num.S(1500)];
            tableParameters[Num.S(1504)] = MySqlDb.SqlParam(Str.S(4963), (MySqlDbType)Num.S(1508), tableId);
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(5751), tableParameters))
            {
                if (reader.Read())
                {
                    decimal rate = reader.GetDecimal(Num.S(1512));
                    healthRates = new HealthRate()
                    {
                        Floor = reader.GetDecimal(Num.S(1516)),
                        Ceiling = reader.GetDecimal(Num.S(1520)),
                        Rate = rate < new decimal(Num.S(1524)) ? rate / new decimal(Num.S(1528)) : rate
                    };
                }
                else
                {
                    healthRates = new HealthRate()
                    {
                        Floor = new decimal(Num.S(1532)),
                        Ceiling = new decimal(Num.S(1536)),
                        Rate = new decimal(Num.S(1540))
                    };
                }
            }
        }

        /// <summary>
        /// Computes the health premium and splits it. A Rate below the threshold is treated as a
        /// rate, applied to the salary clamped between Floor and Ceiling; a larger Rate is a flat
        /// premium. The employee share is rounded and the employer takes the remainder, so the two
        /// always sum exactly to the premium.
        /// </summary>
        private void ComputeHealthContribution(decimal salary, bool employeeTakesLarger, out decimal employeeShare, out decimal employerShare)
        {
            bool isRate = healthRates.Rate < new decimal(Num.S(1544));
            decimal premium;
            if (salary <= healthRates.Floor)
                premium = isRate ? healthRates.Floor * healthRates.Rate : healthRates.Rate;
            else if (salary < healthRates.Ceiling)
                premium = isRate ? salary * healthRates.Rate : healthRates.Rate;
            else
                premium = isRate ? healthRates.Ceiling * healthRates.Rate : healthRates.Rate;

            employeeShare = Math.Round(premium * new decimal(Num.S(1548), Num.S(1552), Num.S(1556), Num.S(1560) != 0, (byte)Num.S(1564)), Num.S(1568));
            employerShare = premium - employeeShare;

            // When the shares differ, the larger goes to the employee if employeeTakesLarger is
            // set and to the employer otherwise. With 300.01 and 299.99, the employee gets 300.01
            // in the first case and 299.99 in the second. Equal shares are never swapped.
            if (employeeShare < employerShare)
            {
                if (employeeTakesLarger)
                {
                    decimal temp = employeeShare;
                    employeeShare = employerShare;
                    employerShare = temp;
                }
            }
            else if (employeeShare > employerShare && !employeeTakesLarger)
            {
                decimal temp = employeeShare;
                employeeShare = employerShare;
                employerShare = temp;
            }
        }

        #endregion

        #region Fund contribution

        /// <summary>
        /// Loads fund brackets and per-employee fund overrides.
        /// </summary>
        private void LoadFundBrackets()
        {
            fundBrackets.Clear();
            MySqlParameter[] bracketParameters = new MySqlParameter[Num.S(1572)];
            bracketParameters[Num.S(1576)] = dateParam;
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(5881), bracketParameters))
            {
                // Uses the same first-table rule as the tax brackets: only the leading id's
                // contiguous rows are kept.
                int firstId = Num.S(1580);
                while (reader.Read())
                {
                    int id = reader.GetInt32(Num.S(1608));
                    if (id != firstId)
                    {
                        if (firstId != 0) break;
                        firstId = id;
                    }
                    fundBrackets.Add(new FundBracket()
                    {
                        From = reader.GetDecimal(Num.S(1584)),
                        To = reader.GetDecimal(Num.S(1588)),
                        EmployeeRate = reader.GetByte(Num.S(1592)),
                        EmployeeCap = reader.GetDecimal(Num.S(1596)),
                        EmployerRate = reader.GetByte(Num.S(1600)),
                        EmployerCap = reader.GetDecimal(Num.S(1604))
                    });
                }
            }

            fundOverrides.Clear();
            // The override query reuses periodFilter with one fragment removed, and adds the class
            // filter. The last row per key wins.
            string overrideSql = string.Concat(Str.S(6169), periodFilter.Replace(Str.S(6321), ""), classFilter);
            MySqlParameter[] overrideParameters = new MySqlParameter[Num.S(1612)];
            overrideParameters[Num.S(1616)] = dateParam;
            overrideParameters[Num.S(1620)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(overrideSql, overrideParameters))
            {
                while (reader.Read())
                    fundOverrides[(uint)((int)reader.GetUInt32(Num.S(1624)) * Num.S(1628) + reader.GetByte(Num.S(1632)))] = reader.GetDecimal(Num.S(1636));
            }
        }

        /// <summary>
        /// Fund shares for one employee. TryGetValue presets employeeShare to the override, or 0
        /// when there is none. The first bracket whose From..To range contains the salary gives
        /// each share as salary times rate times a scale factor, capped; an override keeps its
        /// value. A salary outside every bracket leaves the employee share as preset and sets the
        /// employer share to the given value.
        /// </summary>
        private void ComputeFundContribution(uint employeeId, byte classId, decimal salary, out decimal employeeShare, out decimal employerShare)
        {
            bool hasOverride = fundOverrides.TryGetValue(employeeId * (uint)Num.S(1640) + classId, out employeeShare);
            foreach (FundBracket bracket in fundBrackets)
            {
                if (salary >= bracket.From)
                {
                    if (salary <= bracket.To)
                    {
                        if (!hasOverride)
                            employeeShare = Math.Min(salary * bracket.EmployeeRate * new decimal(Num.S(1644), Num.S(1648), Num.S(1652), Num.S(1656) != 0, (byte)Num.S(1660)), bracket.EmployeeCap);
                        employerShare = Math.Min(salary * bracket.EmployerRate * new decimal(Num.S(1664), Num.S(1668), Num.S(1672), Num.S(1676) != 0, (byte)Num.S(1680)), bracket.EmployerCap);
                        return;
                    }
                }
            }
            employerShare = new decimal(Num.S(1684));
        }

        #endregion

        #region Deduction computation

        /// <summary>
        /// Excluded keys are built with the same composite formula so ComputeDeductions can test
        /// membership directly.
        /// </summary>
        private void LoadExcludedEmployees()
        {
            excludedEmployees.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1688)];
            parameters[Num.S(1692)] = dateParam;
            parameters[Num.S(1696)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(6326), classFilter), parameters))
            {
                while (reader.Read())
                    excludedEmployees.Add((uint)((int)reader.GetUInt32(Num.S(1700)) * Num.S(1704) + reader.GetByte(Num.S(1708))));
            }
        }

        /// <summary>
        /// One threshold row for the pay date provides the annual benefit limit and the minimum net
        /// pay; when none exists, both take the same preset value.
        /// </summary>
        private void LoadThresholds(out int benefitLimit, out int minimumNetPay)
        {
            MySqlParameter[] parameters = new MySqlParameter[Num.S(1712)];
            parameters[Num.S(1716)] = dateParam;
            using (MySqlDataReader reader = connection.ExecuteReader(Str.S(6458), parameters))
            {
                if (reader.Read())
                {
                    benefitLimit = reader.GetInt32(Num.S(1720));
                    minimumNetPay = reader.GetInt32(Num.S(1724));
                }
                else
                {
                    benefitLimit = minimumNetPay = Num.S(1728);
                }
            }
        }

        /// <summary>
        /// Computes and stores each registered employee's deductions. Excluded keys are skipped.
        /// Earnings are summed by kind and scaled for the pay index. Each contribution is computed
        /// when its schedule matches, and tax comes from a fixed amount, an annual projection or a
        /// flat rate. Contributions on the alternate schedule are then halved or reduced by the
        /// first-half amounts. Other deductions are applied in priority order only while net pay
        /// stays at or above the minimum, and one result row is written per employee.
        /// </summary>
        private void ComputeDeductions()
        {
            decimal zero = new decimal(Num.S(1732));
            decimal ytdTaxableA, ytdBenefits, ytdTaxableB, ytdTaxableC, ytdTaxableD,
                    ytdTax, ytdPension, ytdHealth, ytdFund, ytdShare, ytdOther;
            // Declared outside the loop. They change only in the default pay-index branch; because
            // payIndex is fixed for the whole call, they either get fresh values for each employee
            // or keep their starting values throughout.
            decimal firstHalfShareEr = zero;
            decimal firstHalfShareEe = zero;
            decimal firstHalfFundEr = zero;
            decimal firstHalfFundEe = zero;
            decimal firstHalfHealthEr = zero;
            decimal firstHalfHealthEe = zero;
            decimal firstHalfPensionEr = zero;
            decimal firstHalfPensionEe = zero;
            decimal firstHalfTax = zero;

            // The abs flags choose, per contribution, between basic plus overtime and holiday or
            // basic alone. grossIns makes pension use all adjusted earnings, and diffYeePhic
            // decides which side takes the larger health share.
            bool absIns = setup.AbsIns;
            bool absPhic = setup.AbsPhic;
            bool absPag = setup.AbsPag;
            bool absPer = setup.AbsPer;
            bool grossIns = setup.GrossIns;
            bool diffYeePhic = setup.DiffYeePhic;

            int periodsPerYear = Num.S(1736);
            DateTime payDateTime = CompilerServices.YMD(payDate);
            // Counts this and the remaining semi-monthly periods of the year. A pay date of March
            // 20 is period (3 - 1) × 2 + 2 = 6, so remainingPeriods is periodsPerYear - 6 plus the
            // added value.
            int remainingPeriods = periodsPerYear - SemiMonthlyPeriod(ref payDateTime) + Num.S(1740);

            MySqlParameter[] parameters = new MySqlParameter[Num.S(1744)];
            parameters[Num.S(1748)] = dateParam;
            parameters[Num.S(1752)] = classParam;
            // Executed once for the date and class before any result row is written.
            connection.NonQuery(string.Concat(Str.S(6630), classFilter), parameters);

            // Date, employee and class identify the result row; the tax, contribution,
            // other-deduction and net-pay values are overwritten for each employee before the
            // insert.
            MySqlParameter[] resultParameters = new MySqlParameter[Num.S(1756)];
            resultParameters[Num.S(1760)] = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(1764), payDate);
            resultParameters[Num.S(1768)] = MySqlDb.SqlParam(Str.S(1527), (MySqlDbType)Num.S(1772), Num.S(1776));
            resultParameters[Num.S(1780)] = MySqlDb.SqlParam(Str.S(1534), (MySqlDbType)Num.S(1784), Num.S(1788));
            resultParameters[Num.S(1792)] = MySqlDb.SqlParam(Str.S(4602), (MySqlDbType)Num.S(1796), Num.S(1800));
            resultParameters[Num.S(1804)] = MySqlDb.SqlParam(Str.S(6707), (MySqlDbType)Num.S(1808), Num.S(1812));
            resultParameters[Num.S(1816)] = MySqlDb.SqlParam(Str.S(6720), (MySqlDbType)Num.S(1820), Num.S(1824));
            resultParameters[Num.S(1828)] = MySqlDb.SqlParam(Str.S(6733), (MySqlDbType)Num.S(1832), Num.S(1836));
            resultParameters[Num.S(1840)] = MySqlDb.SqlParam(Str.S(6748), (MySqlDbType)Num.S(1844), Num.S(1848));
            resultParameters[Num.S(1852)] = MySqlDb.SqlParam(Str.S(6763), (MySqlDbType)Num.S(1856), Num.S(1860));
            resultParameters[Num.S(1864)] = MySqlDb.SqlParam(Str.S(6776), (MySqlDbType)Num.S(1868), Num.S(1872));
            resultParameters[Num.S(1876)] = MySqlDb.SqlParam(Str.S(6789), (MySqlDbType)Num.S(1880), Num.S(1884));
            resultParameters[Num.S(1888)] = MySqlDb.SqlParam(Str.S(6802), (MySqlDbType)Num.S(1892), Num.S(1896));
            resultParameters[Num.S(1900)] = MySqlDb.SqlParam(Str.S(6815), (MySqlDbType)Num.S(1904), Num.S(1908));
            resultParameters[Num.S(1912)] = MySqlDb.SqlParam(Str.S(6830), (MySqlDbType)Num.S(1916), Num.S(1920));

            LoadThresholds(out int benefitLimit, out int minimumNetPay);
            // Reused for every deduction that is held back; only its value changes between
            // statements.
            MySqlParameter deductionParameter = MySqlDb.SqlParam(Str.S(6837), (MySqlDbType)Num.S(1924), Num.S(1928));

            foreach (KeyValuePair<uint, EmployeeKey> entry in employees)
            {
                // Rebuilt from the stored EmployeeKey with the same formula as the dictionary key,
                // so it matches the other maps.
                uint key = entry.Value.EmployeeId * (uint)Num.S(1932) + entry.Value.ClassId;
                if (excludedEmployees.Contains(key))
                    continue;

                EmployeeClass employeeClass = employeeClasses[entry.Value.ClassId];
                resultParameters[Num.S(1936)].Value = entry.Value.EmployeeId;
                resultParameters[Num.S(1940)].Value = entry.Value.ClassId;

                decimal initial = new decimal(Num.S(1944));
                decimal tax = initial;
                decimal otherDeductions = initial;
                decimal shareEr = initial;
                decimal shareEe = initial;
                decimal fundEr = initial;
                decimal fundEe = initial;
                decimal healthEr = initial;
                decimal healthEe = initial;
                decimal pensionEr = initial;
                decimal pensionEe = initial;

                // Earnings summed by kind; a Kind at or beyond the array length throws.
                decimal[] earningsByKind = new decimal[Num.S(1948)];
                if (earnings.TryGetValue(key, out Dictionary<byte, Earning> employeeEarnings))
                {
                    foreach (KeyValuePair<byte, Earning> earning in employeeEarnings)
                        earningsByKind[earning.Value.Kind] = earningsByKind[earning.Value.Kind] + earning.Value.Amount;
                }

                decimal nonTaxable = earningsByKind[Num.S(1952)];
                decimal basic = earningsByKind[Num.S(1956)];
                decimal cola = earningsByKind[Num.S(1960)];
                decimal benefits = earningsByKind[Num.S(1964)];
                decimal overtime = earningsByKind[Num.S(1968)];
                decimal holiday = earningsByKind[Num.S(1972)];
                decimal other = earningsByKind[Num.S(1976)];

                decimal adjustedBasic, adjustedCola, adjustedBenefits, adjustedOther, adjustedExtras;
                // Same pay-index rule as GetRates. Offset 0 uses the period amounts, offset 1
                // multiplies basic, COLA, benefits and other by a factor, and any other index adds
                // the first-half earnings when present. Overtime and holiday are never multiplied.
                switch (payIndex - Num.S(1980))
                {
                    case 0:
                        adjustedBasic = basic;
                        adjustedCola = cola;
                        adjustedBenefits = benefits;
                        adjustedOther = other;
                        adjustedExtras = overtime + holiday;
                        break;
                    case 1:
                        adjustedBasic = basic * new decimal(Num.S(1984));
                        adjustedCola = cola * new decimal(Num.S(1988));
                        adjustedBenefits = benefits * new decimal(Num.S(1992));
                        adjustedOther = other * new decimal(Num.S(1996));
                        adjustedExtras = overtime + holiday;
                        break;
                    default:
                        if (firstHalfEarnings.TryGetValue(key, out decimal[] firstHalf))
                        {
                            adjustedBasic = firstHalf[Num.S(2000)] + basic;
                            adjustedCola = firstHalf[Num.S(2004)] + cola;
                            adjustedBenefits = firstHalf[Num.S(2008)] + benefits;
                            adjustedOther = firstHalf[Num.S(2012)] + other;
                            adjustedExtras = firstHalf[Num.S(2016)] + firstHalf[Num.S(2020)] + overtime + holiday;
                        }
                        else
                        {
                            adjustedBasic = basic;
                            adjustedCola = cola;
                            adjustedBenefits = benefits;
                            adjustedOther = other;
                            adjustedExtras = overtime + holiday;
                        }

                        // Only this branch loads first-half deductions; without a record every
                        // first-half amount is reset so a previous employee's values are not
                        // carried over.
                        if (firstHalfDeductions.TryGetValue(key, out FirstHalfDeduction firstHalfDeduction))
                        {
                            firstHalfTax = firstHalfDeduction.Tax;
                            firstHalfPensionEe = firstHalfDeduction.PensionEe;
                            firstHalfPensionEr = firstHalfDeduction.PensionEr;
                            firstHalfHealthEe = firstHalfDeduction.HealthEe;
                            firstHalfHealthEr = firstHalfDeduction.HealthEr;
                            firstHalfFundEe = firstHalfDeduction.FundEe;
                            firstHalfFundEr = firstHalfDeduction.FundEr;
                            firstHalfShareEe = firstHalfDeduction.ShareEe;
                            firstHalfShareEr = firstHalfDeduction.ShareEr;
                        }
                        else
                        {
                            decimal none = new decimal(Num.S(2024));
                            firstHalfShareEr = none;
                            firstHalfShareEe = none;
                            firstHalfFundEr = none;
                            firstHalfFundEe = none;
                            firstHalfHealthEr = none;
                            firstHalfHealthEe = none;
                            firstHalfPensionEr = none;
                            firstHalfPensionEe = none;
                            firstHalfTax = none;
                        }
                        break;
                }

                // COLA enters the contribution bases only for classes whose ColaMode matches;
                // otherwise colaPart is the tested value.
                bool includeCola = employeeClass.ColaMode == Num.S(2052);
                // Gross uses the unscaled period earnings of every kind; it feeds the minimum-net
                // check and net pay, not the contribution bases.
                decimal gross = nonTaxable + basic + cola + benefits + overtime + holiday + other;
                // Null when the key has no overrides, which the checks below rely on.
                contributionOverrides.TryGetValue(key, out decimal[] overrides);
                decimal basicWithExtras = adjustedBasic + adjustedExtras;
                decimal colaPart = includeCola ? adjustedCola : new decimal(Num.S(2056));

                if (employeeClass.PensionSchedule == deductionPeriod || employeeClass.PensionSchedule == Num.S(2060))
                {
                    // With grossIns the base is all adjusted earnings; otherwise it is basic, with
                    // overtime and holiday when absIns is set, plus colaPart.
                    decimal pensionBase = grossIns ? adjustedBasic + adjustedCola + adjustedBenefits + adjustedOther : (absIns ? basicWithExtras : adjustedBasic) + colaPart;
                    if (isGovernment)
                        ComputeRateContribution(pensionBase, out pensionEe, out pensionEr);
                    else
                        ComputeBracketContribution(pensionBase, out pensionEe, out pensionEr);

                    if (overrides != null)
                    {
                        // A slot that differs from the tested value replaces only the employee
                        // share; the employer share stays as computed.
                        if (overrides[Num.S(2064)] != new decimal(Num.S(2068)))
                            pensionEe = overrides[Num.S(2072)];
                    }
                }

                if (employeeClass.HealthSchedule == deductionPeriod || employeeClass.HealthSchedule == Num.S(2076))
                {
                    ComputeHealthContribution((absPhic ? basicWithExtras : adjustedBasic) + colaPart, diffYeePhic, out healthEe, out healthEr);
                    if (overrides != null && overrides[Num.S(2080)] != new decimal(Num.S(2084)))
                        healthEe = overrides[Num.S(2088)];
                }

                if (employeeClass.FundSchedule == deductionPeriod || employeeClass.FundSchedule == Num.S(2092))
                {
                    ComputeFundContribution(entry.Value.EmployeeId, entry.Value.ClassId, (absPag ? basicWithExtras : adjustedBasic) + colaPart, out fundEe, out fundEr);
                    if (overrides != null)
                    {
                        if (overrides[Num.S(2096)] != new decimal(Num.S(2100)))
                            fundEe = overrides[Num.S(2104)];
                    }
                }

                if (employeeClass.ShareSchedule == deductionPeriod || employeeClass.ShareSchedule == Num.S(2108))
                {
                    ComputeShareContribution((absPer ? basicWithExtras : adjustedBasic) + colaPart, out shareEe, out shareEr);
                    if (overrides != null)
                    {
                        if (overrides[Num.S(2112)] != new decimal(Num.S(2116)))
                            shareEe = overrides[Num.S(2120)];
                    }
                }

                // Only tax-deductible deductions count toward otherDeductions, which lowers
                // taxable income and is stored. All deductions, deductible or not, are applied
                // against net pay further down.
                if (deductions.TryGetValue(key, out Dictionary<byte, Deduction> employeeDeductions))
                {
                    foreach (KeyValuePair<byte, Deduction> deduction in employeeDeductions)
                    {
                        if (deduction.Value.TaxDeductible)
                            otherDeductions = otherDeductions + deduction.Value.Amount;
                    }
                }

                // Tax is computed only on a matching schedule. A stored fixed tax wins; a class
                // TaxRate of zero uses the annual projection; any other rate uses a flat
                // percentage.
                if (employeeClass.TaxSchedule == deductionPeriod || employeeClass.TaxSchedule == Num.S(2124))
                {
                    if (fixedTaxes.TryGetValue(key, out decimal fixedTax))
                    {
                        tax = fixedTax;
                    }
                    else if (employeeClass.TaxRate == 0)
                    {
                        if (yearToDateEarnings.TryGetValue(key, out decimal[] ytd))
                        {
                            ytdTaxableA = ytd[Num.S(2132)];
                            ytdBenefits = ytd[Num.S(2140)];
                            ytdTaxableB = ytd[Num.S(2144)];
                            ytdTaxableC = ytd[Num.S(2148)];
                            ytdTaxableD = ytd[Num.S(2152)];
                        }
                        else
                        {
                            decimal none = new decimal(Num.S(2156));
                            ytdTaxableD = none;
                            ytdTaxableC = none;
                            ytdTaxableB = none;
                            ytdBenefits = none;
                            ytdTaxableA = none;
                        }

                        if (yearToDateDeductions.TryGetValue(key, out YearToDateDeduction ytdDeduction))
                        {
                            ytdTax = ytdDeduction.Tax;
                            ytdPension = ytdDeduction.Pension;
                            ytdHealth = ytdDeduction.Health;
                            ytdFund = ytdDeduction.Fund;
                            ytdShare = ytdDeduction.Share;
                            ytdOther = ytdDeduction.Other;
                        }
                        else
                        {
                            decimal none = new decimal(Num.S(2160));
                            ytdOther = none;
                            ytdShare = none;
                            ytdFund = none;
                            ytdHealth = none;
                            ytdPension = none;
                            ytdTax = none;
                        }

                        // Projects the year's taxable income: year-to-date taxable slots, plus
                        // this period's taxable earnings times remainingPeriods, minus
                        // year-to-date deductions and this period's deductions times
                        // remainingPeriods. For example, 120000 to date, 21000 per period, 18
                        // periods left, 10000 deducted to date and 1500 per period gives 120000 +
                        // 378000 - 10000 - 27000 = 461000.
                        decimal annualTaxable = ytdTaxableA + ytdTaxableD + ytdTaxableB + ytdTaxableC
                            + (adjustedBasic + adjustedOther + overtime + holiday) * remainingPeriods
                            - (ytdPension + ytdHealth + ytdFund + ytdShare + ytdOther
                                + (pensionEe + healthEe + fundEe + shareEe + otherDeductions) * remainingPeriods);
                        // Projected benefits above the limit become taxable. With benefits of
                        // 100000 against a limit of 90000, 10000 is added.
                        decimal annualBenefits = ytdBenefits + adjustedBenefits * remainingPeriods;
                        if (annualBenefits > benefitLimit)
                            annualTaxable = annualTaxable + (annualBenefits - benefitLimit);

                        if (employeeTaxStatus.TryGetValue(key, out byte taxStatus))
                        {
                            // The remaining annual tax is spread evenly over the remaining
                            // periods. An annual tax of 60000 with 24000 already withheld and 18
                            // periods gives 2000. A negative result is replaced by the given
                            // value. Then one pay index divides the result, and the other
                            // subtracts the first-half tax.
                            tax = Math.Round((ComputeWithholdingTax(annualTaxable, taxStatus) - ytdTax) / remainingPeriods, Num.S(2164));
                            if (tax < new decimal(Num.S(2168)))
                                tax = new decimal(Num.S(2172));
                            if (payIndex == Num.S(2176))
                                tax = tax / new decimal(Num.S(2180));
                            else
                                tax = tax - firstHalfTax;
                        }
                        else
                        {
                            // An employee with no tax status row gets the given amount and never
                            // reaches the exemption lookup, which would otherwise throw.
                            tax = new decimal(Num.S(2184));
                        }
                    }
                    else
                    {
                        // Flat-rate tax: this period's taxable earnings minus contributions and
                        // deductible amounts, times TaxRate, divided by the divisor and rounded.
                        tax = Math.Round((adjustedBasic + adjustedOther + overtime + holiday - (pensionEe + healthEe + fundEe + shareEe + otherDeductions)) * employeeClass.TaxRate / new decimal(Num.S(2188)), Num.S(2192));
                    }
                }

                // For the alternate schedule value, the full contribution is either divided for
                // one pay index or reduced by what the first half already took, so the two halves
                // add up to the computed amount.
                if (employeeClass.PensionSchedule == Num.S(2196))
                {
                    if (payIndex == Num.S(2200))
                    {
                        pensionEe = pensionEe / new decimal(Num.S(2204));
                        pensionEr = pensionEr / new decimal(Num.S(2208));
                    }
                    else
                    {
                        pensionEe = pensionEe - firstHalfPensionEe;
                        pensionEr = pensionEr - firstHalfPensionEr;
                    }
                }

                if (employeeClass.HealthSchedule == Num.S(2212))
                {
                    if (payIndex == Num.S(2216))
                    {
                        healthEe = healthEe / new decimal(Num.S(2220));
                        healthEr = healthEr / new decimal(Num.S(2224));
                    }
                    else
                    {
                        healthEe = healthEe - firstHalfHealthEe;
                        healthEr = healthEr - firstHalfHealthEr;
                    }
                }

                if (employeeClass.FundSchedule == Num.S(2228))
                {
                    if (payIndex == Num.S(2232))
                    {
                        fundEe = fundEe / new decimal(Num.S(2236));
                        fundEr = fundEr / new decimal(Num.S(2240));
                    }
                    else
                    {
                        fundEe = fundEe - firstHalfFundEe;
                        fundEr = fundEr - firstHalfFundEr;
                    }
                }

                if (employeeClass.ShareSchedule == Num.S(2244))
                {
                    if (payIndex == Num.S(2248))
                    {
                        shareEe = shareEe / new decimal(Num.S(2252));
                        shareEr = shareEr / new decimal(Num.S(2256));
                    }
                    else
                    {
                        shareEe = shareEe - firstHalfShareEe;
                        shareEr = shareEr - firstHalfShareEr;
                    }
                }

                // Tax and the four employee contributions are always taken in full; only other
                // deductions can be held back.
                decimal totalDeductions = tax + pensionEe + healthEe + fundEe + shareEe;
                if (employeeDeductions != null)
                {
                    // Deductions are tried in ascending Priority. Each is taken only if net pay
                    // stays at or above minimumNetPay. With a gross of 20000, mandatory deductions
                    // of 3000 and a minimum of 5000, a 10000 deduction fits, a following 3000 does
                    // not, and a later 1500 still fits. The loop does not stop at the first miss.
                    foreach (KeyValuePair<byte, Deduction> deduction in employeeDeductions.OrderBy(x => x.Value.Priority))
                    {
                        if (gross - (totalDeductions + deduction.Value.Amount) >= minimumNetPay)
                        {
                            totalDeductions = totalDeductions + deduction.Value.Amount;
                        }
                        else
                        {
                            // A held-back deduction gets its Applied flag reassigned and its
                            // record updated by id; included deductions keep the flag they were
                            // loaded with.
                            deduction.Value.Applied = Num.S(2260) != 0;
                            deductionParameter.Value = deduction.Value.RecordId;
                            MySqlParameter[] deductionParameters = new MySqlParameter[Num.S(2264)];
                            deductionParameters[Num.S(2268)] = deductionParameter;
                            connection.NonQuery(Str.S(6842), deductionParameters);
                        }
                    }
                }

                // Net pay is gross less the included deductions; the stored other-deductions value
                // is only the tax-deductible sum.
                decimal netPay = gross - totalDeductions;
                resultParameters[Num.S(2272)].Value = tax;
                resultParameters[Num.S(2276)].Value = pensionEe;
                resultParameters[Num.S(2280)].Value = pensionEr;
                resultParameters[Num.S(2284)].Value = healthEe;
                resultParameters[Num.S(2288)].Value = healthEr;
                resultParameters[Num.S(2292)].Value = fundEe;
                resultParameters[Num.S(2296)].Value = fundEr;
                resultParameters[Num.S(2300)].Value = shareEe;
                resultParameters[Num.S(2304)].Value = shareEr;
                resultParameters[Num.S(2308)].Value = otherDeductions;
                resultParameters[Num.S(2312)].Value = netPay;
                connection.NonQuery(Str.S(6931), resultParameters);
            }
        }

        /// <summary>
        /// Fixed taxes per key; a later row for the same key replaces an earlier one.
        /// </summary>
        private void LoadFixedTaxes()
        {
            fixedTaxes.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2316)];
            parameters[Num.S(2320)] = dateParam;
            parameters[Num.S(2324)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(7379), classFilter), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(2328)) * (uint)Num.S(2332) + reader.GetByte(Num.S(2336));
                    decimal amount = reader.GetDecimal(Num.S(2340));
                    fixedTaxes[key] = amount;
                }
            }
        }

        /// <summary>
        /// Builds four override slots per key. Slots no row supplies keep the values preset here,
        /// which ComputeDeductions compares against before using a slot. A kind that maps outside
        /// the four slots throws.
        /// </summary>
        private void LoadContributionOverrides()
        {
            contributionOverrides.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2344)];
            parameters[Num.S(2348)] = dateParam;
            parameters[Num.S(2352)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(7478), classFilter, Str.S(7612)), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(2356)) * (uint)Num.S(2360) + reader.GetByte(Num.S(2364));
                    byte kind = reader.GetByte(Num.S(2368));
                    decimal amount = reader.GetDecimal(Num.S(2372));
                    if (contributionOverrides.TryGetValue(key, out decimal[] values))
                    {
                        values[kind - Num.S(2376)] = amount;
                    }
                    else
                    {
                        values = new decimal[Num.S(2380)];
                        values[Num.S(2384)] = new decimal(Num.S(2388));
                        values[Num.S(2392)] = new decimal(Num.S(2396));
                        values[Num.S(2400)] = new decimal(Num.S(2404));
                        values[Num.S(2408)] = new decimal(Num.S(2412));
                        values[kind - Num.S(2416)] = amount;
                        contributionOverrides.Add(key, values);
                    }
                }
            }
        }

        /// <summary>
        /// Sums earnings from the year start up to the pay date less a set amount. Each row fills
        /// one slot of a fixed-size array chosen by the row's index.
        /// </summary>
        private void LoadYearToDateEarnings()
        {
            yearToDateEarnings.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2420)];
            parameters[Num.S(2424)] = MySqlDb.SqlParam(Str.S(7968), (MySqlDbType)Num.S(2428), yearStart);
            parameters[Num.S(2432)] = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(2436), payDate - Num.S(2440));
            parameters[Num.S(2444)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(7641), classFilterAlt, Str.S(7907)), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(2448)) * (uint)Num.S(2452) + reader.GetByte(Num.S(2456));
                    byte index = reader.GetByte(Num.S(2460));
                    decimal amount = Convert.ToDecimal(reader.GetValue(Num.S(2464)));
                    if (yearToDateEarnings.TryGetValue(key, out decimal[] values))
                    {
                        values[index] = amount;
                    }
                    else
                    {
                        values = new decimal[Num.S(2468)];
                        values[index] = amount;
                        yearToDateEarnings.Add(key, values);
                    }
                }
            }
        }

        /// <summary>
        /// Reads earnings for an earlier date derived from payDate, filling one slot per kind
        /// index; GetRates and the default branch of ComputeDeductions read specific slots.
        /// </summary>
        private void LoadFirstHalfEarnings()
        {
            firstHalfEarnings.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2472)];
            parameters[Num.S(2476)] = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(2480), payDate - Num.S(2484));
            parameters[Num.S(2488)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(7977), classFilterAlt, Str.S(7907)), parameters))
            {
                while (reader.Read())
                {
                    uint key = (uint)((int)reader.GetUInt32(Num.S(2492)) * Num.S(2496) + reader.GetByte(Num.S(2500)));
                    byte index = reader.GetByte(Num.S(2504));
                    decimal amount = Convert.ToDecimal(reader.GetValue(Num.S(2508)));
                    if (firstHalfEarnings.TryGetValue(key, out decimal[] values))
                    {
                        values[index] = amount;
                    }
                    else
                    {
                        values = new decimal[Num.S(2512)];
                        values[index] = amount;
                        firstHalfEarnings.Add(key, values);
                    }
                }
            }
        }

        /// <summary>
        /// Daily and hourly rates for one key. Period basic and COLA are scaled by payIndex the
        /// same way as in ComputeDeductions, then multiplied by a factor and divided by DaysPerYear
        /// for the daily rate, and divided by HoursPerDay for the hourly rate. For example, a daily
        /// basic rate of 1200 with 8 hours per day gives 150 per hour. A class with zero days or
        /// hours throws DivideByZeroException.
        /// </summary>
        private DailyHourlyRateRec GetRates(uint key, EmployeeClass employeeClass, decimal basic, decimal cola)
        {
            decimal periodBasic, periodCola;
            switch (payIndex - Num.S(2516))
            {
                case 0:
                    periodBasic = basic;
                    periodCola = cola;
                    break;
                case 1:
                    periodBasic = basic * new decimal(Num.S(2520));
                    periodCola = cola * new decimal(Num.S(2524));
                    break;
                default:
                    if (firstHalfEarnings.TryGetValue(key, out decimal[] firstHalf))
                    {
                        periodBasic = firstHalf[Num.S(2528)] + basic;
                        periodCola = firstHalf[Num.S(2532)] + cola;
                    }
                    else
                    {
                        periodBasic = basic;
                        periodCola = cola;
                    }
                    break;
            }

            decimal dailyBasic = Math.Round(periodBasic * new decimal(Num.S(2536)) / employeeClass.DaysPerYear, Num.S(2540));
            decimal dailyCola = Math.Round(periodCola * new decimal(Num.S(2544)) / employeeClass.DaysPerYear, Num.S(2548));
            return new DailyHourlyRateRec()
            {
                DailyRateBasic = dailyBasic,
                HourlyRateBasic = Math.Round(dailyBasic / employeeClass.HoursPerDay, Num.S(2552)),
                DailyRateCola = dailyCola,
                HourlyRateCola = Math.Round(dailyCola / employeeClass.HoursPerDay, Num.S(2556))
            };
        }

        /// <summary>
        /// Year-to-date tax and contributions per key over the same range as the year-to-date
        /// earnings; a later row for a key replaces an earlier one.
        /// </summary>
        private void LoadYearToDateDeductions()
        {
            yearToDateDeductions.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2560)];
            parameters[Num.S(2564)] = MySqlDb.SqlParam(Str.S(7968), (MySqlDbType)Num.S(2568), yearStart);
            parameters[Num.S(2572)] = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(2576), payDate - Num.S(2580));
            parameters[Num.S(2584)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(8205), classFilter, Str.S(8561)), parameters))
            {
                while (reader.Read())
                {
                    uint key = reader.GetUInt32(Num.S(2588)) * (uint)Num.S(2592) + reader.GetByte(Num.S(2596));
                    yearToDateDeductions[key] = new YearToDateDeduction()
                    {
                        Tax = Convert.ToDecimal(reader.GetValue(Num.S(2600))),
                        Pension = Convert.ToDecimal(reader.GetValue(Num.S(2604))),
                        Health = Convert.ToDecimal(reader.GetValue(Num.S(2608))),
                        Fund = Convert.ToDecimal(reader.GetValue(Num.S(2612))),
                        Share = Convert.ToDecimal(reader.GetValue(Num.S(2616))),
                        Other = Convert.ToDecimal(reader.GetValue(Num.S(2620)))
                    };
                }
            }
        }

        /// <summary>
        /// Earlier-period deductions per key, read for the same shifted date as the first-half
        /// earnings.
        /// </summary>
        private void LoadFirstHalfDeductions()
        {
            firstHalfDeductions.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2624)];
            parameters[Num.S(2628)] = MySqlDb.SqlParam(Str.S(2956), (MySqlDbType)Num.S(2632), payDate - Num.S(2636));
            parameters[Num.S(2640)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(8600), classFilter, Str.S(8561)), parameters))
            {
                while (reader.Read())
                {
                    uint key = (uint)((int)reader.GetUInt32(Num.S(2644)) * Num.S(2648) + reader.GetByte(Num.S(2652)));
                    firstHalfDeductions[key] = new FirstHalfDeduction()
                    {
                        Tax = Convert.ToDecimal(reader.GetValue(Num.S(2656))),
                        PensionEe = Convert.ToDecimal(reader.GetValue(Num.S(2660))),
                        PensionEr = Convert.ToDecimal(reader.GetValue(Num.S(2664))),
                        HealthEe = Convert.ToDecimal(reader.GetValue(Num.S(2668))),
                        HealthEr = Convert.ToDecimal(reader.GetValue(Num.S(2672))),
                        FundEe = Convert.ToDecimal(reader.GetValue(Num.S(2676))),
                        FundEr = Convert.ToDecimal(reader.GetValue(Num.S(2680))),
                        ShareEe = Convert.ToDecimal(reader.GetValue(Num.S(2684))),
                        ShareEr = Convert.ToDecimal(reader.GetValue(Num.S(2688))),
                        Other = Convert.ToDecimal(reader.GetValue(Num.S(2692)))
                    };
                }
            }
        }

        #endregion

        #region Output

        /// <summary>
        /// Builds the header row and fixes every column position. The layout is two leading
        /// captions, the used earning columns, gross, four fixed deduction captions, a fifth when
        /// IsPeraa, the used other-deduction columns, two trailing captions, and two more for the
        /// net-pay split.
        /// </summary>
        private void BuildHeaders()
        {
            bool isPeraa = setup.IsPeraa;
            output.Clear();
            headers.Add(Str.S(9078));
            headers.Add(Str.S(9095));
            // Adds the earning captions and assigns each used earning column its output position
            // in the same pass.
            AssignColumns(earningColumns, firstColumn, out earningColumnCount);
            headers.Add(Str.S(9136));
            headers.Add(string.Concat(Str.S(9155), setup.CapTax));
            headers.Add(string.Concat(Str.S(9155), setup.CapIns));
            headers.Add(string.Concat(Str.S(9155), setup.CapPhic));
            headers.Add(string.Concat(Str.S(9155), setup.CapPag));
            // Other deductions start after the earnings and the fixed deduction columns, one
            // position later when the extra share column is shown.
            deductionStartColumn = firstColumn + earningColumnCount + Num.S(2696);
            if (isPeraa)
            {
                headers.Add(string.Concat(Str.S(9155), setup.CapPer));
                deductionStartColumn += Num.S(2700);
            }
            AssignColumns(deductionColumns, deductionStartColumn, out deductionColumnCount);
            headers.Add(Str.S(9164));
            headers.Add(Str.S(9205));
            if (maxPay == Num.S(2704))
            {
                headers.Add(Str.S(9228));
                headers.Add(Str.S(9251));
            }
            // The header row is snapshotted into output before the positions below are computed;
            // nothing after this changes the captions.
            output.Add(headers.ToArray());

            // Gross sits right after the earnings, and tax through share follow at fixed offsets.
            // The totals column comes after the last fixed column plus the other-deduction
            // columns, net pay follows it, and columnCount adds room for the split columns.
            grossColumn = earningColumnCount + firstColumn;
            taxColumn = grossColumn + Num.S(2708);
            pensionColumn = grossColumn + Num.S(2712);
            healthColumn = grossColumn + Num.S(2716);
            fundColumn = grossColumn + Num.S(2720);
            shareColumn = grossColumn + Num.S(2724);
            totalDeductionColumn = (isPeraa ? shareColumn : fundColumn) + deductionColumnCount + Num.S(2728);
            netPayColumn = totalDeductionColumn + Num.S(2732);
            columnCount = netPayColumn + (maxPay == Num.S(2736) ? Num.S(2744) : Num.S(2740));
        }

        /// <summary>
        /// Assigns consecutive positions from start to used columns in their load order, and adds
        /// each caption at the same time so headers and positions stay aligned. Used columns with
        /// load order 2 and 5 and a start of 10 receive 10 and 11; unused and null entries get no
        /// position.
        /// </summary>
        private void AssignColumns(List<Column> columns, int start, out int count)
        {
            count = Num.S(2748);
            foreach (Column column in columns.OrderBy(x => x != null ? x.Index : Num.S(3164)))
            {
                if (column != null)
                {
                    if (column.Used)
                    {
                        int position = count;
                        count = position + Num.S(2752);
                        column.Index = start + position;
                        headers.Add(string.Concat(Str.S(9155), column.Caption.TrimEnd(new[] { (char)Num.S(2756) })));
                    }
                }
            }
        }

        /// <summary>
        /// Loads earning columns before the earnings, so AddEarning can index earningColumns by
        /// account.
        /// </summary>
        private void LoadEarnings()
        {
            earningColumns.Clear();
            earnings.Clear();
            LoadColumns(Str.S(182), ref earningColumns);

            MySqlParameter[] parameters = new MySqlParameter[Num.S(2760)];
            parameters[Num.S(2764)] = dateParam;
            parameters[Num.S(2768)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(9274), classFilterAlt), parameters))
            {
                while (reader.Read())
                {
                    // Earnings are keyed by the composite key, so BuildOutput and
                    // ComputeDeductions can look them up from either EmployeeKey or a PayrollRow.
                    uint key = reader.GetUInt32(Num.S(2772)) * (uint)Num.S(2776) + reader.GetByte(Num.S(2780));
                    byte account = reader.GetByte(Num.S(2784));
                    decimal amount = reader.GetDecimal(Num.S(2788));
                    byte kind = reader.GetByte(Num.S(2792));
                    AddEarning(key, account, kind, amount);
                }
            }
        }

        /// <summary>
        /// Marks the account's column used and sums amounts per account. An account with no column
        /// row throws. The kind is taken from the first row seen for the account.
        /// </summary>
        private void AddEarning(uint key, byte account, byte kind, decimal amount)
        {
            earningColumns[account].Used = Num.S(2796) != 0;
            if (earnings.TryGetValue(key, out Dictionary<byte, Earning> employeeEarnings))
            {
                if (employeeEarnings.TryGetValue(account, out Earning earning))
                {
                    earning.Amount = earning.Amount + amount;
                    return;
                }
                employeeEarnings.Add(account, new Earning() { Kind = kind, Amount = amount });
                return;
            }
            employeeEarnings = new Dictionary<byte, Earning>();
            employeeEarnings.Add(account, new Earning() { Kind = kind, Amount = amount });
            earnings.Add(key, employeeEarnings);
        }

        /// <summary>
        /// Loads deduction columns first, then the deduction records. When includeCondition is set,
        /// an extra condition fragment is appended to the query.
        /// </summary>
        private void LoadOtherDeductions(bool includeCondition)
        {
            deductionColumns.Clear();
            deductions.Clear();
            LoadColumns(Str.S(409), ref deductionColumns);

            string sql = string.Concat(Str.S(9510), classFilterAlt, includeCondition ? Str.S(9810) : "");
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2800)];
            parameters[Num.S(2804)] = dateParam;
            parameters[Num.S(2808)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(sql, parameters))
            {
                while (reader.Read())
                {
                    uint recordId = reader.GetUInt32(Num.S(2812));
                    uint key = (uint)((int)reader.GetUInt32(Num.S(2816)) * Num.S(2820) + reader.GetByte(Num.S(2824)));
                    byte account = reader.GetByte(Num.S(2828));
                    decimal amount = reader.GetDecimal(Num.S(2836));
                    byte priority = reader.GetByte(Num.S(2840));
                    byte deductibleFlag = reader.GetByte(Num.S(2844));
                    deductionColumns[account].Used = Num.S(2848) != 0;

                    // Amounts for the same key and account are summed. RecordId, Priority and
                    // TaxDeductible come from the first row only, so the update ComputeDeductions
                    // issues on hold-back targets that first record.
                    if (deductions.TryGetValue(key, out Dictionary<byte, Deduction> employeeDeductions))
                    {
                        if (employeeDeductions.TryGetValue(account, out Deduction deduction))
                        {
                            deduction.Amount = deduction.Amount + amount;
                        }
                        else
                        {
                            employeeDeductions.Add(account, new Deduction()
                            {
                                RecordId = recordId,
                                Priority = priority,
                                Amount = amount,
                                Applied = Num.S(2852) != 0,
                                TaxDeductible = deductibleFlag == Num.S(2856)
                            });
                        }
                    }
                    else
                    {
                        employeeDeductions = new Dictionary<byte, Deduction>();
                        employeeDeductions.Add(account, new Deduction()
                        {
                            RecordId = recordId,
                            Priority = priority,
                            Amount = amount,
                            Applied = Num.S(2860) != 0,
                            TaxDeductible = deductibleFlag == Num.S(2864)
                        });
                        deductions.Add(key, employeeDeductions);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the caption rows for the named table. The list is padded with nulls so that each
        /// account's column sits at its account number, and Index records the order of reading for
        /// AssignColumns to sort on.
        /// </summary>
        private void LoadColumns(string table, ref List<Column> columns)
        {
            columns.Clear();
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(607), table, Str.S(648)), new MySqlParameter[Num.S(2868)]))
            {
                byte index = (byte)Num.S(2872);
                while (reader.Read())
                {
                    byte account = reader.GetByte(Num.S(2876));
                    string caption = reader.GetString(Num.S(2880));
                    while (columns.Count <= account)
                        columns.Add(null);
                    columns[account] = new Column()
                    {
                        Used = Num.S(2884) != 0,
                        Index = index = (byte)(index + Num.S(2888)),
                        Caption = caption
                    };
                }
            }
        }

        /// <summary>
        /// Reads back the stored result rows together with code and name; their order becomes the
        /// order of the output rows.
        /// </summary>
        private void LoadPayrollRows()
        {
            payrollRows.Clear();
            MySqlParameter[] parameters = new MySqlParameter[Num.S(2892)];
            parameters[Num.S(2896)] = dateParam;
            parameters[Num.S(2900)] = classParam;
            using (MySqlDataReader reader = connection.ExecuteReader(string.Concat(Str.S(9845), classFilterAlt, Str.S(10145)), parameters))
            {
                while (reader.Read())
                {
                    payrollRows.Add(new PayrollRow()
                    {
                        EmployeeId = reader.GetUInt32(Num.S(2904)),
                        Tax = reader.GetDecimal(Num.S(2908)),
                        Pension = reader.GetDecimal(Num.S(2912)),
                        Health = reader.GetDecimal(Num.S(2916)),
                        Fund = reader.GetDecimal(Num.S(2920)),
                        Share = reader.GetDecimal(Num.S(2924)),
                        NetPay = reader.GetDecimal(Num.S(2928)),
                        ClassId = reader.GetByte(Num.S(2932)),
                        Code = reader.GetString(Num.S(2936)),
                        Name = reader.GetString(Num.S(2940))
                    });
                }
            }
        }

        /// <summary>
        /// Formats one string row per stored result, with every cell starting empty. Earnings land
        /// in their assigned columns and gross is recomputed from them rather than stored. The
        /// fixed deductions, the shown other deductions, total and net pay follow. Every amount is
        /// added to a totals array that becomes the final row.
        /// </summary>
        private void BuildOutput()
        {
            decimal[] totals = new decimal[columnCount];
            bool isPeraa = setup.IsPeraa;

            foreach (PayrollRow row in payrollRows)
            {
                uint key = row.EmployeeId * (uint)Num.S(2944) + row.ClassId;
                string[] line = new string[columnCount];
                for (int i = Num.S(2948); i < columnCount; i += Num.S(2952))
                    line[i] = string.Empty;
                line[Num.S(2956)] = row.Code;
                line[Num.S(2960)] = row.Name;

                decimal grossPay = new decimal(Num.S(2964));
                // Gross is the sum of this key's earnings; an employee with no earnings shows only
                // its stored deductions and net pay.
                if (earnings.TryGetValue(key, out Dictionary<byte, Earning> employeeEarnings))
                {
                    foreach (KeyValuePair<byte, Earning> earning in employeeEarnings)
                    {
                        int column = earningColumns[earning.Key].Index;
                        line[column] = CompilerServices.FormatAmount(earning.Value.Amount, Num.S(2968), Num.S(2972) != 0, Num.S(2976) != 0);
                        totals[column] += earning.Value.Amount;
                        grossPay = grossPay + earning.Value.Amount;
                    }
                }

                line[grossColumn] = CompilerServices.FormatAmount(grossPay, Num.S(2980), Num.S(2984) != 0, Num.S(2988) != 0);
                line[taxColumn] = CompilerServices.FormatAmount(row.Tax, Num.S(2992), Num.S(2996) != 0, Num.S(3000) != 0);
                line[pensionColumn] = CompilerServices.FormatAmount(row.Pension, Num.S(3004), Num.S(3008) != 0, Num.S(3012) != 0);
                line[healthColumn] = CompilerServices.FormatAmount(row.Health, Num.S(3016), Num.S(3020) != 0, Num.S(3024) != 0);
                line[fundColumn] = CompilerServices.FormatAmount(row.Fund, Num.S(3028), Num.S(3032) != 0, Num.S(3036) != 0);
                totals[grossColumn] += grossPay;
                totals[taxColumn] += row.Tax;
                totals[pensionColumn] += row.Pension;
                totals[healthColumn] += row.Health;
                totals[fundColumn] += row.Fund;
                // The share column exists only when IsPeraa; otherwise no share cell or total is
                // written.
                if (isPeraa)
                {
                    line[shareColumn] = CompilerServices.FormatAmount(row.Share, Num.S(3040), Num.S(3044) != 0, Num.S(3048) != 0);
                    totals[shareColumn] += row.Share;
                }

                decimal totalDeductions = row.Tax + row.Pension + row.Health + row.Fund + row.Share;
                if (deductions.TryGetValue(key, out Dictionary<byte, Deduction> employeeDeductions))
                {
                    // Only deductions whose Applied flag is set appear and count toward the row's
                    // total deductions.
                    foreach (KeyValuePair<byte, Deduction> deduction in employeeDeductions.Where(x => x.Value.Applied))
                    {
                        int column = deductionColumns[deduction.Key].Index;
                        line[column] = CompilerServices.FormatAmount(deduction.Value.Amount, Num.S(3052), Num.S(3056) != 0, Num.S(3060) != 0);
                        totals[column] += deduction.Value.Amount;
                        totalDeductions = totalDeductions + deduction.Value.Amount;
                    }
                }

                line[totalDeductionColumn] = CompilerServices.FormatAmount(totalDeductions, Num.S(3064), Num.S(3068) != 0, Num.S(3072) != 0);
                line[netPayColumn] = CompilerServices.FormatAmount(row.NetPay, Num.S(3076), Num.S(3080) != 0, Num.S(3084) != 0);
                totals[totalDeductionColumn] += totalDeductions;
                totals[netPayColumn] += row.NetPay;

                if (maxPay == Num.S(3088))
                {
                    // Net pay is split into two columns: the first is the rounded share, and the
                    // second is the remainder, so the two always add up to NetPay. If the first
                    // rounds to 500.02 out of 1000.05, the second gets 500.03.
                    decimal half = Math.Round(row.NetPay / new decimal(Num.S(3092)), Num.S(3096));
                    line[netPayColumn + Num.S(3100)] = CompilerServices.FormatAmount(half, Num.S(3104), Num.S(3108) != 0, Num.S(3112) != 0);
                    line[netPayColumn + Num.S(3116)] = CompilerServices.FormatAmount(row.NetPay - half, Num.S(3120), Num.S(3124) != 0, Num.S(3128) != 0);
                    totals[netPayColumn + Num.S(3132)] += half;
                    totals[netPayColumn + Num.S(3136)] += row.NetPay - half;
                }

                output.Add(line);
            }

            // A blank row separates the employees from the totals row.
            Program.AddBlank(output, columnCount);
            string[] totalLine = new string[columnCount];
            totalLine[Num.S(3140)] = "";
            totalLine[Num.S(3144)] = Str.S(1098);
            // Totals are formatted from the first amount column on; the cells before it hold the
            // blank and the totals caption.
            for (int i = firstColumn; i < columnCount; i += Num.S(3160))
                totalLine[i] = CompilerServices.FormatAmount(totals[i], Num.S(3148), Num.S(3152) != 0, Num.S(3156) != 0);
            output.Add(totalLine);
        }

        #endregion

        #region Helpers

        /// <summary>The Name of the row of a table with the Id.</summary>
        private static string NameOfId(TConnection cn, string table, object id) => Convert.ToString(cn.Scalar("SELECT Name FROM " + table + " WHERE Id=?Id", new MySqlParameter("?Id", id)));

        /// <summary>The semi-monthly pay period of a date in its year: 1 for January 1-15, ..., 24 for December 16-31.</summary>
        private static int SemiMonthlyPeriod(ref DateTime d) => (d.Month - 1) * 2 + (d.Day <= 15 ? 1 : 2);

        #endregion

        #region Types

        /// <summary>
        /// Caption record for one account. Used is set when any earning or deduction row references
        /// the account. Index first holds load order, then the output position.
        /// </summary>
        private class Column
        {
            public bool Used;
            public int Index = Num.S(3172);
            public string Caption = string.Empty;
        }

        /// <summary>
        /// Kind selects the earningsByKind slot in ComputeDeductions; Amount accumulates all rows
        /// for the account.
        /// </summary>
        private class Earning
        {
            public byte Kind;
            public decimal Amount;
        }

        /// <summary>
        /// One other deduction per key and account. Priority orders application, and Applied
        /// controls whether BuildOutput shows it. TaxDeductible decides whether it lowers taxable
        /// income.
        /// </summary>
        private class Deduction
        {
            public uint RecordId;
            public byte Priority;
            public decimal Amount;
            public bool Applied;
            public bool TaxDeductible;
        }

        /// <summary>
        /// Request body for the retrieve endpoint; the integer Date is bound directly as the date
        /// parameter.
        /// </summary>
        public class RequestRetrievePayroll
        {
            public int Date;
            public byte Class;
            public byte Govt;
            public byte MaxPay;
        }

        /// <summary>
        /// Request body for the compute endpoint. LockDate and LockHour reject requests once the
        /// lock has passed, and PayIndex selects both the deduction period and the scaling rule.
        /// </summary>
        public class RequestComputePayroll
        {
            public int Date;
            public byte PayIndex;
            public int YearStart;
            public byte Class;
            public byte Govt;
            public byte MaxPay;
            public int LockDate;
            public byte LockHour;
        }

        /// <summary>
        /// Returned by GetRates; the daily rates are rounded first and the hourly rates are derived
        /// from the rounded daily values.
        /// </summary>
        public struct DailyHourlyRateRec
        {
            public decimal DailyRateBasic;
            public decimal HourlyRateBasic;
            public decimal DailyRateCola;
            public decimal HourlyRateCola;
        }

        /// <summary>
        /// One tax bracket: the threshold the income must exceed, the tax at that threshold, and
        /// the rate applied to the excess.
        /// </summary>
        private struct TaxBracket
        {
            public int Over;
            public int BaseTax;
            public byte Rate;
        }

        /// <summary>
        /// A deferred absence: IsDaily picks the daily over the hourly rate and UseCola the COLA
        /// rate over basic.
        /// </summary>
        private struct AbsenceAdjustment
        {
            public byte Account;
            public bool IsDaily;
            public bool UseCola;
            public decimal Units;
        }

        private struct AbsenceGroup
        {
            public uint EmployeeId;
            public byte ClassId;
            public List<AbsenceAdjustment> Adjustments;
        }

        /// <summary>
        /// An income line to write; the employee id is the dictionary key, so only class, account
        /// and amount are stored.
        /// </summary>
        private struct IncomeItem
        {
            public byte Account;
            public byte ClassId;
            public decimal Amount;
        }

        /// <summary>
        /// Rate is either a rate or a flat premium, depending on the threshold test in
        /// ComputeHealthContribution.
        /// </summary>
        private struct HealthRate
        {
            public decimal Floor;
            public decimal Ceiling;
            public decimal Rate;
        }

        /// <summary>
        /// Earlier-period deductions, subtracted so that split contributions and tax add up across
        /// the two halves.
        /// </summary>
        private struct FirstHalfDeduction
        {
            public decimal Tax;
            public decimal PensionEe;
            public decimal PensionEr;
            public decimal HealthEe;
            public decimal HealthEr;
            public decimal FundEe;
            public decimal FundEr;
            public decimal ShareEe;
            public decimal ShareEr;
            public decimal Other;
        }

        /// <summary>
        /// Whole-number rates scaled at use; only the compensation part is capped, by
        /// CompensationCap.
        /// </summary>
        private struct ContributionRate
        {
            public byte EmployeeRate;
            public byte EmployerRate;
            public byte CompensationRate;
            public decimal CompensationCap;
        }

        private struct OvertimeGroup
        {
            public uint EmployeeId;
            public byte ClassId;
            public List<OvertimeAdjustment> Adjustments;
        }

        /// <summary>
        /// The pair of identifiers that make up the composite key; ComputeDeductions uses them for
        /// result rows and lookups.
        /// </summary>
        private struct EmployeeKey
        {
            public uint EmployeeId;
            public byte ClassId;
        }

        private struct OvertimeItem
        {
            public byte Account;
            public byte FactorIndex;
            public ushort Units;
        }

        /// <summary>
        /// Per-key basic and COLA totals that GetRates converts into rates.
        /// </summary>
        private struct BaseRate
        {
            public decimal Basic;
            public decimal Cola;
        }

        /// <summary>
        /// A salary range with employee and employer rates, each capped separately.
        /// </summary>
        private struct FundBracket
        {
            public decimal From;
            public decimal To;
            public byte EmployeeRate;
            public decimal EmployeeCap;
            public byte EmployerRate;
            public decimal EmployerCap;
        }

        /// <summary>
        /// Units here are already scaled by the premium factor; SaveAdjustments only multiplies by
        /// the hourly rate.
        /// </summary>
        private struct OvertimeAdjustment
        {
            public byte Account;
            public IncomeType Type;
            public decimal Units;
        }

        /// <summary>
        /// A bracket chosen by MinSalary that supplies flat shares; Compensation is added to the
        /// employer share.
        /// </summary>
        private struct ContributionBracket
        {
            public decimal MinSalary;
            public decimal EmployeeShare;
            public decimal EmployerShare;
            public decimal Compensation;
        }

        /// <summary>
        /// A stored result row plus code and name. Gross and other deductions are not stored here;
        /// BuildOutput rebuilds them from earnings and deductions.
        /// </summary>
        private struct PayrollRow
        {
            public uint EmployeeId;
            public string Code;
            public string Name;
            public decimal Tax;
            public decimal Pension;
            public decimal Health;
            public decimal Fund;
            public decimal Share;
            public decimal NetPay;
            public byte ClassId;
        }

        private struct AbsenceItem
        {
            public IncomeType Type;
            public ushort Units;
        }

        /// <summary>
        /// A scheduled deduction to write; IsRecorded marks items read from recorded rows, which
        /// stop the balance read from adding the same account and sequence again.
        /// </summary>
        private struct DeductionItem
        {
            public byte Account;
            public byte Sequence;
            public decimal Amount;
            public bool IsRecorded;
            public byte ClassId;
        }

        private struct YearToDateDeduction
        {
            public decimal Tax;
            public decimal Pension;
            public decimal Health;
            public decimal Fund;
            public decimal Share;
            public decimal Other;
        }

        /// <summary>
        /// Per-class settings. Each schedule byte is compared with deductionPeriod and with an
        /// alternate value; DaysPerYear and HoursPerDay are the divisors for daily and hourly
        /// rates.
        /// </summary>
        private struct EmployeeClass
        {
            public byte HoursPerDay;
            public ushort DaysPerYear;
            public byte ColaMode;
            public byte TaxSchedule;
            public byte TaxRate;
            public byte PensionSchedule;
            public byte HealthSchedule;
            public byte FundSchedule;
            public byte ShareSchedule;
        }

        private struct ShareRate
        {
            public decimal EmployeeRate;
            public decimal EmployerRate;
        }

        /// <summary>
        /// A fixed amount that replaces the income row's amount for the same account.
        /// </summary>
        private struct FixedIncome
        {
            public byte Account;
            public decimal Amount;
        }

        #endregion
    }
}
