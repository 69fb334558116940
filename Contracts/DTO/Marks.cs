using System;
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.Dictionaries
{
    /// <summary>Оценка; Unset (0) - оценки нет.</summary>
    public enum MarkValue
    {
        Unset = 0,
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        /// <summary>Зачтено.</summary>
        Passed = 6,
        /// <summary>Не зачтено.</summary>
        NotPassed = 7,
        /// <summary>Не аттестован.</summary>
        NotAttested = 8,
        /// <summary>Освобождён.</summary>
        Released = 9,
    }

    /// <summary>Пропуски уроков за период, по причине.</summary>
    public enum AbsenceType
    {
        AbsenceSickness = 1,
        AbsenceWithoutReason = 2,
        AbsenceWithReason = 3,
    }

    public static class MarkExtensions
    {
        private static readonly string[] markTexts = { "", "1", "2", "3", "4", "5", "зач", "незач", "н/а", "осв" };

        /// <summary>Оценка так, как её пишут в журнале.</summary>
        public static string ToStringValue(this MarkValue mark)
        {
            return markTexts[(int)mark];
        }

        /// <summary>Стандартный вид оценки (не заведённый учителем).</summary>
        public static bool IsStandard(this StandardMarkType type)
        {
            return type != StandardMarkType.None;
        }

        /// <summary>Оценка за год и после него (годовая, экзаменационная, итоговая): пропусков у неё нет.</summary>
        public static bool IsItog(this StandardMarkType type)
        {
            return type == StandardMarkType.YearMark || type == StandardMarkType.Exam || type == StandardMarkType.Itog;
        }
    }
}

namespace Contracts.DTO
{
    /// <summary>Вид оценки урока; ключ словаря у всех учеников, поэтому равенство по значению.</summary>
    [Serializable]
    public class DtoMarkType
    {
        public long Id { get; set; }
        public string Description { get; set; }
        public string ShortText { get; set; }
        public StandardMarkType StandardMarkType { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as DtoMarkType;
            return other != null && other.Id == Id && other.StandardMarkType == StandardMarkType
                   && other.Description == Description && other.ShortText == ShortText;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode() ^ StandardMarkType.GetHashCode() ^ (Description ?? "").GetHashCode() ^ (ShortText ?? "").GetHashCode();
        }
    }

    /// <summary>Оценка ученика; Id = -1 - ещё не сохранена.</summary>
    [Serializable]
    public class DtoStudentMark
    {
        public long Id { get; set; }
        public MarkValue Value { get; set; }
        public DtoMarkType DtoMarkType { get; set; }
    }

    /// <summary>Оценки и пропуски ученика по уроку: ключ - (uint)StandardMarkType стандартного вида, иначе Id вида.</summary>
    [Serializable]
    public class DtoStudentWithMarks
    {
        public long StudentId { get; set; }
        public string StudentFio { get; set; }
        public StudyPeriodType StudyPeriodType { get; set; }
        public Dictionary<long, DtoStudentMark> Marks { get; set; }
        public Dictionary<StandardMarkType, Dictionary<AbsenceType, int>> Absences { get; set; }
    }

    /// <summary>Оценки учеников класса по уроку.</summary>
    [Serializable]
    public class DtoSchoolClassMarks
    {
        public IList<DtoStudentWithMarks> Marks { get; set; }
        public StudyPeriodType StudyPeriodType { get; set; }
        public long LessonId { get; set; }
        public long SchoolClassId { get; set; }
    }
}

namespace Contracts.DTO.ProverimCom
{
    /// <summary>Число оценок вида по дисциплине на дату (статистика успеваемости).</summary>
    [Serializable]
    public class ProverimComStat
    {
        public string Subject { get; set; }
        public MarkValue Mark { get; set; }
        public int Count { get; set; }
    }
}
