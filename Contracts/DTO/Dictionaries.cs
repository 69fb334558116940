/*
 * Defines dictionary items that pair a numeric Value with a full and a short caption, a typed item
 * that turns that Value back into an enum member, and EnumDict, a read-only list of such items
 * looked up by enum key. The Components namespace adds the Period and Fio value types, and Reports
 * holds the report enums and the report table. EnumDict copies the given sequence once when it is
 * built, so later adds or removals on the source do not reach it, though the item objects
 * themselves are shared. Lookups scan that copy in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Contracts.Attributes;

namespace Contracts.DTO.Dictionaries
{
    /// <summary>
    /// Элемент справочника: числовое значение и его подписи.
    /// </summary>
    [Serializable]
    public class BaseDtoDictionaryItem
    {
        /// <summary>
        /// Key converts this number back to the item's enum type; a number with no matching member
        /// still converts and gives an unnamed enum value.
        /// </summary>
        public ulong Value { get; set; }
        public string Text { get; set; }
        public string ShortText { get; set; }

        public override string ToString()
        {
            // Lists and bindings that show an item through ToString display the full caption; the
            // result is null while Text is unset.
            return Text;
        }
    }

    /// <summary>
    /// Элемент справочника, подписывающий значение перечисления TEnum.
    /// </summary>
    [Serializable]
    public class DtoEnumItem<TEnum> : BaseDtoDictionaryItem
    {
        public TEnum Key
        {
            // Computed from Value on every read, with nothing cached: for example, Value 3 in a
            // DtoEnumItem<ClassType> gives ClassType.IIIкласс.
            get { return (TEnum)Enum.ToObject(typeof(TEnum), Value); }
        }
    }

    /// <summary>
    /// Справочник значений перечисления.
    /// </summary>
    [Serializable]
    public class EnumDict<TEnum, TEx> : IEnumerable<TEx> where TEx : DtoEnumItem<TEnum>
    {
        private readonly List<TEx> items;

        public EnumDict(IEnumerable<TEx> items)
        {
            // ToList takes a snapshot, so the dictionary keeps its own list; a null argument
            // throws ArgumentNullException here.
            this.items = items.ToList();
        }

        public TEx this[TEnum key]
        {
            // Linear scan that returns the first item whose Key equals key, so with duplicate keys
            // the earlier item wins; a key with no item makes First throw
            // InvalidOperationException rather than return null.
            get { return items.First(t => t.Key.Equals(key)); }
        }

        public IEnumerator<TEx> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator delegates to the generic one, so both ways of enumerating
        /// walk the same snapshot.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Numbers are grouped in blocks starting at 1, 20, 30, 40 and 50, with gaps between them.
    /// DtoAuditLog.ExportString writes the member name, so renaming a member changes exported text.
    /// </summary>
    public enum AuditEventType
    {
        LogIn = 1,
        LogOut = 2,
        LogClear = 3,
        WarnOtherError = 4,
        AddedToUpdatesQueue = 5,
        ExtractAppServerInfo = 6,
        GenerateExtract = 7,
        ExportStudents = 8,
        ExportWorkers = 9,
        QueryDesignerQuery = 10,
        AddSchoolClass = 20,
        EditSchoolClass = 21,
        DeleteSchoolClass = 22,
        AddStudentGroup = 23,
        EditStudentGroup = 24,
        DeleteStudentGroup = 25,
        CreateStudyPlan = 30,
        DeleteStudyPlan = 31,
        StudyPlanEdit = 32,
        AddLesson = 33,
        SaveLesson = 34,
        DeleteLesson = 35,
        CreateLessonMarks = 40,
        ModifyLessonMarks = 41,
        TestAdd = 42,
        TestEdit = 43,
        TestDel = 44,
        ModifyMuoPassport = 50,
        ModifyMuoProperty = 51,
        CreateFilial = 52,
        DeleteFilial = 53,
    }

    /// <summary>
    /// Caption items for ReportType and StatusType; wrapped in an EnumDict, they give a caption
    /// lookup by report or status value.
    /// </summary>
    [Serializable]
    public class ReportTypeEx : DtoEnumItem<Reports.ReportType> { }

    [Serializable]
    public class StatusTypeEx : DtoEnumItem<Reports.StatusType> { }
}

namespace Contracts.DTO.Components
{
    using System.Linq;

    /// <summary>
    /// Период; незаданный конец - период открыт.
    /// </summary>
    [Serializable]
    [Component]
    [RussianNames("Период")]
    public class Period
    {
        /// <summary>
        /// Leaves both dates null, which Contains treats as a period with no bounds.
        /// </summary>
        public Period() { }

        /// <summary>
        /// This constructor always sets a begin date; only the end can be left open.
        /// </summary>
        public Period(DateTime beginDate, DateTime? endDate)
        {
            BeginDate = beginDate;
            EndDate = endDate;
        }

        [RussianNames("Начало")]
        public DateTime? BeginDate { get; set; }
        [RussianNames("Конец")]
        public DateTime? EndDate { get; set; }

        /// <summary>Дата внутри периода, границы включительно; незаданная граница не ограничивает.</summary>
        public bool Contains(DateTime date)
        {
            // Both bounds are inclusive and compared with time of day. With BeginDate set and
            // EndDate null, every date at or after BeginDate is inside. An EndDate at midnight
            // excludes later times on that same day.
            return (BeginDate == null || BeginDate <= date) && (EndDate == null || date <= EndDate);
        }
    }

    /// <summary>
    /// Фамилия, имя, отчество.
    /// </summary>
    [Serializable]
    [Component]
    [RussianNames("ФИО")]
    public class Fio
    {
        /// <summary>
        /// Leaves all three parts null; LongFio is then an empty string and ShortFio is empty as
        /// well.
        /// </summary>
        public Fio() { }

        public Fio(string family, string name, string surname)
        {
            Family = family;
            Name = name;
            Surname = surname;
        }

        [RussianNames("Фамилия")]
        public string Family { get; set; }
        [RussianNames("Имя")]
        public string Name { get; set; }
        [RussianNames("Отчество")]
        public string Surname { get; set; }

        public string LongFio
        {
            // Null or empty parts are skipped along with their separating space, so parts "A", ""
            // and "C" give "A C" and not "A  C".
            get { return string.Join(" ", new[] { Family, Name, Surname }.Where(s => !string.IsNullOrEmpty(s)).ToArray()); }
        }

        public string ShortFio
        {
            get
            {
                // Keeps Family whole and cuts Name and Surname to their first letter plus a dot:
                // "A", "Bb", "Cc" gives "A B. C."; an empty part drops its leading space too.
                return Family + (string.IsNullOrEmpty(Name) ? "" : " " + Name[0] + ".")
                       + (string.IsNullOrEmpty(Surname) ? "" : " " + Surname[0] + ".");
            }
        }

        public override string ToString()
        {
            // Displays the full form, so lists show the same text as LongFio.
            return LongFio;
        }
    }
}

namespace Contracts.DTO.Reports
{
    /// <summary>
    /// Each member pairs with a ReportTypeEx caption item through its number, so these numbers must
    /// stay in step with that dictionary's data.
    /// </summary>
    public enum ReportType
    {
        Movemet = 1,
        SubjectTeacher = 2,
        ClassRuk = 3,
        StudentInClass = 4,
        ClassMaster = 5,
        StudyPeriodResult = 6,
        Ege = 7,
        OtherTest = 8,
        Rik83 = 9,
    }

    /// <summary>
    /// Starts at 0, so a default StatusType value is CREATED.
    /// </summary>
    public enum StatusType
    {
        CREATED = 0,
        ON_CALC = 1,
        CALCULATED = 2,
        TERMINATED = 3,
    }

    /// <summary>
    /// Сформированный отчёт.
    /// </summary>
    [Serializable]
    public class DtoReport
    {
        /// <summary>
        /// Both lists start empty so callers can add columns and rows without a null check; the
        /// public setters can still replace them, including with null.
        /// </summary>
        public DtoReport()
        {
            Columns = new List<string>();
            Rows = new List<DtoReportRow>();
        }

        public ReportType ReportType { get; set; }
        public string Caption { get; set; }
        /// <summary>Заголовки колонок таблицы.</summary>
        public List<string> Columns { get; set; }
        public List<DtoReportRow> Rows { get; set; }
    }
}
