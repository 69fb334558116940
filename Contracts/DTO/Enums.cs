using System;

namespace Contracts.DTO.Dictionaries
{
    /// <summary>Параллель; значения идут подряд в порядке классов.</summary>
    public enum ClassType : byte
    {
        IклассСпец = 0,
        Iкласс = 1,
        IIкласс = 2,
        IIIкласс = 3,
        IVкласс = 4,
        Vкласс = 5,
        VIкласс = 6,
        VIIкласс = 7,
        VIIIкласс = 8,
        IXкласс = 9,
        Xкласс = 10,
        XIкласс = 11,
        XIIкласс = 12,
    }

    public enum EducationFormType { Дневная = 0, Вечерняя = 1, СемейноеОбразование = 2, Экстернат = 3 }

    public enum LessonType { Учебное = 0, Консультация = 1, ПодготовкаКЭкзамену = 2, Факультатив = 3, Индивидуальное = 4, Кружок = 5 }

    public enum StudyPeriodType { NotSet = 0, Четверть = 1, Полугодие = 2, Триместр = 3 }

    public enum OuClass { School = 0, Gymnasium = 1, Lyceum = 2 }

    public enum ClassMasterType { Штатный = 0, Совместитель = 1 }

    public enum CorrectionClassType { VII = 7, VIII = 8 }

    public enum SmenaType { Первая = 1, Вторая = 2, Третья = 3 }

    public enum ClassProfileType { Общий = 0, Профильный = 1 }

    public enum ScheduleType { ПятиДневка = 5, ШестиДневка = 6 }

    public enum GroupSubject { РусскийЯзык = 1, Литература = 2, Математика = 3, ИностранныйЯзык = 4, Физика = 5, Химия = 6, Биология = 7, История = 8, Другое = 99 }

    public enum DocumentType { Свидетельство = 1, Паспорт = 2, Другой = 99 }

    public enum JobType { Основная = 0, Совместительство = 1 }

    public enum OrderType { Зачисление = 1, Выбытие = 2, Перевод = 3 }

    public enum TestParticipantsType { IXкласс = 9, XIкласс = 11 }

    public enum DevelopmentDeviationType { None = 0, S = 1 }

    public enum StudyType { Очная = 0, Заочная = 1, Семейная = 2, Экстернат = 3, Индивидуальная = 4 }

    /// <summary>
    /// Стандартный вид оценки урока: за учебный период (четверть, полугодие, триместр), годовая,
    /// экзаменационная, итоговая; None - вид, заведённый учителем. Годовая и итоговая носят по
    /// нескольку имён (разные версии кода), это одни и те же значения.
    /// </summary>
    public enum StandardMarkType
    {
        None = 0,
        Quarter1 = 1,
        Quarter2 = 2,
        Quarter3 = 3,
        Quarter4 = 4,
        Half1 = 11,
        Half2 = 12,
        Trimester1 = 21,
        Trimester2 = 22,
        Trimester3 = 23,
        YearMark = 31,
        AnnualOnly = YearMark,
        Exam = 32,
        Itog = 33,
        Final = Itog,
        FinalYearMark = Itog,
        TotalMarkOut = Itog,
        TotalAttestation = Itog,
    }

    [Serializable]
    public class ClassTypeEx : DtoEnumItem<ClassType>
    {
        public static implicit operator string(ClassTypeEx item)
        {
            return item == null ? null : item.Text;
        }
    }
    [Serializable] public class GroupSubjectEx : DtoEnumItem<GroupSubject> { }
    [Serializable] public class DocumentTypeEx : DtoEnumItem<DocumentType> { }
    [Serializable] public class JobTypeEx : DtoEnumItem<JobType> { }
    [Serializable] public class OrderTypeEx : DtoEnumItem<OrderType> { }
    [Serializable] public class TestParticipantsTypeEx : DtoEnumItem<TestParticipantsType> { }
}
