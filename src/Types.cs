/*
 * Declares shared types with no logic of their own: a holder for one static Type, a record of
 * setup strings and flags, and enums for pay schedules, personal data, SQL operations, users,
 * account classes, date ranges, income and salary kinds, and form identifiers. Most enums are
 * byte-backed and start at a zero None member.
 */
using PayrollServer;
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Web;
using System.Web.Hosting;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;


namespace PayrollServer
{
    internal sealed class TypeHolder
    {

        /// <summary>
        /// One static slot for the whole app domain; it is null until some code assigns it.
        /// </summary>
        internal static Type HeldType;
    }
    /// <summary>
    /// A struct, so assigning it copies every field; in a default instance the strings are null and
    /// the flags are false.
    /// </summary>
    public struct SetupRec
    {
        public string CapTax;
        public string CapIns;
        public string CapPhic;
        public string CapPag;
        public string CapPer;
        public bool AbsIns;
        public bool AbsPhic;
        public bool AbsPag;
        public bool AbsPer;
        public bool GrossIns;
        public bool IsPeraa;
        public bool DiffYeePhic;
    }
    public enum PaySched : byte
    {
        None,
        Monthly,
        FifteenthAndThirtieth,
        Fifteenth,
        Thirtieth
    }
    /// <summary>
    /// Numbering differs from PaySched: Fifteenth is 2 here but 3 there, so a direct cast between
    /// the two enums lands on a different member. G1 to G3 share values with the named members, so
    /// ToString on such a value may return either name.
    /// </summary>
    public enum PayIndex : byte
    {
        None,
        Monthly,
        Fifteenth,
        Thirtieth,
        G1 = Monthly,
        G2 = Fifteenth,
        G3 = Thirtieth
    }
    public enum Sex
    {
        None,
        Male,
        Female
    }
    public enum CivilStatus : byte
    {
        None,
        Single,
        Married,
        Widow,
        /// <summary>
        /// Widowed is an alias with value 3, so Divorced keeps 4 and parsing either name gives the
        /// same value.
        /// </summary>
        Widowed = Widow,
        Divorced,
        Annulled,
        Religious,
        LegallySeparated,
        Separated
    }
    public enum EducLevel : byte
    {
        None,
        Elementary,
        Secondary,
        Vocational,
        College,
        Graduate
    }
    public enum SqlTranType : byte { None, Insert, Update, Delete, NonQuery }
    public enum UserSql
    {
        None,
        Admin,
        Employee,
        Lending,
        Idle
    }
    public enum UserType
    {
        None,
        Admin,
        Employee,
        Lending
    }
    public enum CoaType : byte
    {
        None,
        Asset,
        Liability,
        Capital,
        Income,
        Expense
    }
    public enum DateRange : byte
    {
        None,
        Daily,
        Weekly,
        SemiMonthly,
        Monthly,
        Quarterly,
        SemiAnnually,
        Yearly,
        Custom
    }
    /// <summary>
    /// NonTaxable is 0, so default(IncomeType) and any unset field mean NonTaxable, not an empty
    /// value.
    /// </summary>
    public enum IncomeType : byte
    {
        NonTaxable,
        Basic,
        Cola,
        Bonus,
        Absence,
        Tardiness,
        Taxable
    }
    public enum AbsTarType : byte
    {
        None,
        Absence,
        Tardiness
    }
    public enum SalaryGradeType : byte
    {
        None,
        Hourly,
        Daily,
        Monthly,
        PerLoad,
        PerUnit,
        Fixed
    }
    public enum TranType { None, NothingYet }
    /// <summary>
    /// Members are numbered implicitly from 0, so inserting one mid-list renumbers every later
    /// member and changes any numeric value saved earlier.
    /// </summary>
    public enum UserActForm
    {
        None,
        Users,
        UserLevel,
        Emp,
        Coa,
        Branch,
        Lending,
        Dept,
        Division,
        Unit,
        Period,
        Class,
        Sg,
        Income,
        Deduct,
        Leaves,
        Overtime,
        Tax,
        TaxEx,
        TaxYr,
        Holiday,
        SgRates,
        Gsis,
        Sss,
        AbsTar,
        BonusNet,
        DedDet,
        EmpDoc,
        EmpTax,
        Exclude,
        IncDet,
        IncHour,
        OvrDed,
        OvrInc,
        OvrPrm,
        OvrTax,
        Pagibig,
        PagibigDet,
        Phic,
        LeaveApp,
        EmpSeminar,
        EmpWorkExp,
        EmpChildren,
        EmpEduc,
        EmpCivilService,
        EmpCivicOrg,
        EmpOtherInfo,
        EmpReference
    }
}
