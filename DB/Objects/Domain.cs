/*
 * Persistent domain classes that NHibernate maps by convention. Every entity derives from
 * StuderObject, which gives it an Id starting at -1 until it is saved and an equality based on
 * that Id. Constructors create components and collections up front, so neither mapped code nor
 * callers meet null lists. Properties are virtual so NHibernate can proxy them, and read-only
 * helpers such as Text or LongFio are never stored. The ToDto and UpdateFromDto methods copy
 * values between the entities and the Contracts DTOs; the conversions call one another, so lessons
 * convert their teacher, subject and groups too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudersPad;
using Contracts.DTO.StudyPlan;

namespace DB.Objects
{
    /// <summary>
    /// Сущность с Id (-1 - ещё не сохранена) и версией для проверки параллельной правки;
    /// сущности равны при равных Id.
    /// </summary>
    public abstract class StuderObject
    {
        /// <summary>
        /// -1 is the unsaved value that the mapping checks, so a new object is inserted rather than
        /// updated.
        /// </summary>
        protected StuderObject()
        {
            Id = -1;
        }

        [RussianNames("Ид")]
        public virtual long Id { get; set; }
        /// <summary>
        /// The mapping does not treat this as an NHibernate version, so it is read and written like
        /// any other column.
        /// </summary>
        public virtual long Version { get; set; }

        /// <summary>
        /// Unsaved objects, with Id -1, are equal only to themselves; saved objects are equal when
        /// their Ids match, even if they are different instances. For example, two new students are
        /// not equal, but two instances loaded with Id 42 are. The runtime type is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as StuderObject;
            if (other == null)
                return false;
            return Id == -1 || other.Id == -1 ? ReferenceEquals(this, other) : Id == other.Id;
        }

        /// <summary>
        /// The hash follows Id alone, so it changes when an object gets its Id on save.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

    /// <summary>Человек: ФИО и дата рождения (часть учащегося или сотрудника).</summary>
    [Component]
    [RussianNames("Человек")]
    public class Person
    {
        /// <summary>
        /// Fio starts as an empty object, so LongFio and ShortFio can be read without a null check.
        /// </summary>
        public Person()
        {
            Fio = new Fio();
        }

        [RussianNames("ФИО")]
        public virtual Fio Fio { get; set; }
        [RussianNames("Дата рождения")]
        public virtual DateTime? BirthDate { get; set; }
        public virtual string BirthPlace { get; set; }
        public virtual Sex? Sex { get; set; }

        /// <summary>
        /// No setter, so it is not persisted.
        /// </summary>
        public virtual string LongFio
        {
            get { return Fio.LongFio; }
        }

        public virtual string ShortFio
        {
            get { return Fio.ShortFio; }
        }
    }

    /// <summary>
    /// Listed as a component in the mapping, so Development is stored inside the student's table.
    /// </summary>
    public class Deviation
    {
        public virtual DevelopmentDeviationType Development { get; set; }
    }

    [RussianNames("Ученик")]
    public class Student : StuderObject
    {
        /// <summary>
        /// The collections are created empty so that a new student can be filled before it is
        /// saved; once the student is loaded, NHibernate replaces them with its own collections.
        /// </summary>
        public Student()
        {
            Person = new Person();
            PhysicalData = new List<PhysicalData>();
            Contacts = new List<StudentContact>();
            Parents = new Dictionary<ParentType, Parent>();
            Documents = new Dictionary<DocumentType, StudentDocument>();
        }

        [RussianNames("Человек")]
        public virtual Person Person { get; set; }
        [RussianNames("Код")]
        public virtual string IxmenexCode { get; set; }
        /// <summary>
        /// Being nullable, this maps to a column that allows NULL.
        /// </summary>
        public virtual ClassType? TempClassType { get; set; }
        public virtual Deviation Deviation { get; set; }
        /// <summary>Медосмотры в порядке их дат.</summary>
        public virtual IList<PhysicalData> PhysicalData { get; set; }
        public virtual IList<StudentContact> Contacts { get; set; }
        public virtual MedicalInsurance MedicalInsurance { get; set; }
        public virtual IDictionary<ParentType, Parent> Parents { get; set; }
        public virtual IDictionary<DocumentType, StudentDocument> Documents { get; set; }
        public virtual Address LiveAddress { get; set; }
        public virtual Address RegAddress { get; set; }

        /// <summary>
        /// Fills a fresh DTO through the overload below.
        /// </summary>
        public virtual DtoStudent ToDtoStudent()
        {
            return ToDtoStudent(new DtoStudent());
        }

        /// <summary>
        /// Writes into the given DTO and returns that same instance, so a caller can fill a
        /// subclass of DtoStudent; only Id, code, Fio and birth date are set.
        /// </summary>
        public virtual DtoStudent ToDtoStudent(DtoStudent target)
        {
            target.Id = Id;
            target.IxmenexCode = IxmenexCode;
            // Gives the DTO the same Fio reference the entity holds.
            target.Fio = Person.Fio;
            target.BirthDate = Person.BirthDate;
            return target;
        }
    }

    /// <summary>Учебно-консультационный пункт.</summary>
    public class Ukp : StuderObject
    {
        public virtual string Name { get; set; }
        public virtual Ou Ou { get; set; }
    }

    /// <summary>Рамочный учебный план ОУ на год.</summary>
    [RussianNames("Учебный план")]
    public class StudyPlan : StuderObject
    {
        [RussianNames("ОУ")]
        public virtual Ou Ou { get; set; }
        [RussianNames("Учебный год")]
        public virtual StudyYear StudyYear { get; set; }
    }

    [RussianNames("Класс")]
    public class SchoolClass : StuderObject
    {
        /// <summary>
        /// Period is created up front so its fields can be set without a null check.
        /// </summary>
        public SchoolClass()
        {
            Period = new Period();
        }

        [RussianNames("Параллель")]
        public virtual ClassType ClassType { get; set; }
        [RussianNames("Буква")]
        public virtual string Letter { get; set; }
        [RussianNames("Классный руководитель")]
        public virtual Worker ClassMaster { get; set; }
        public virtual ClassMasterType ClassMasterType { get; set; }
        public virtual Ukp Ukp { get; set; }
        [RussianNames("Учебный план")]
        public virtual StudyPlan StudyPlan { get; set; }
        [RussianNames("Период")]
        public virtual Period Period { get; set; }
        public virtual StudyPeriodType StudyPeriodType { get; set; }
        public virtual CorrectionClassType? CorrectionType { get; set; }
        [RussianNames("Форма обучения")]
        public virtual EducationFormType EducationFormType { get; set; }
        public virtual bool Compensatory { get; set; }
        [RussianNames("Язык обучения")]
        public virtual string Language { get; set; }
        [RussianNames("Смена")]
        public virtual SmenaType Smena { get; set; }
        public virtual ClassProfileType ClassProfileType { get; set; }
        public virtual ScheduleType StudyingSchedule { get; set; }
        public virtual double MaxLoad { get; set; }
        public virtual double MinLoad { get; set; }

        /// <summary>Номер параллели и буква: "5А".</summary>
        public virtual string Text
        {
            // The enum value is joined to the letter as a number; for example, ClassType 5 with
            // Letter "А" gives "5А".
            get { return (int)ClassType + Letter; }
        }

        /// <summary>
        /// Class type, letter and schedule are always copied. When dto.Properties is null, the
        /// other fields keep their current values instead of being reset.
        /// </summary>
        public virtual void UpdateFromDto(DtoNewSchoolClass dto)
        {
            ClassType = dto.ClassType;
            Letter = dto.Letter;
            StudyingSchedule = dto.Schedule;
            if (dto.Properties == null)
                return;
            ClassMasterType = dto.Properties.ClassMasterType;
            CorrectionType = dto.Properties.CorrectionClassType;
            EducationFormType = dto.Properties.EducationFormType;
            Compensatory = dto.Properties.IsCompensatoryClass;
            Language = dto.Properties.Language;
            Smena = dto.Properties.SmenaType;
            ClassProfileType = dto.Properties.ClassProfileType;
        }

        /// <summary>
        /// Version is not copied into this DTO.
        /// </summary>
        public virtual DtoSchoolClass ToDtoSchoolClass()
        {
            return new DtoSchoolClass
                       {
                           SchoolClassId = Id, Text = Text, ClassType = ClassType, Letter = Letter
                       };
        }
    }

    /// <summary>Класс-комплект: несколько классов, которые учатся вместе.</summary>
    public class ClassComplect : StuderObject
    {
        /// <summary>
        /// Classes is mapped as an IdBag through CLASS_COMPLECT_CLASS.
        /// </summary>
        public ClassComplect()
        {
            Classes = new List<SchoolClass>();
        }

        public virtual ClassType ClassType { get; set; }
        public virtual string Text { get; set; }
        public virtual StudyPlan StudyPlan { get; set; }
        public virtual IList<SchoolClass> Classes { get; set; }

        /// <summary>
        /// Only the text and class type are copied; Classes is left as it is.
        /// </summary>
        public virtual void UpdateFromDto(DtoClassComplect dto)
        {
            Text = dto.Text;
            ClassType = dto.ClassType;
        }

        /// <summary>
        /// Converting every class loads the whole Classes collection from the link table.
        /// </summary>
        public virtual DtoClassComplect ToDto()
        {
            return new DtoClassComplect
                       {
                           Id = Id, Version = Version, Text = Text, ClassType = ClassType,
                           DtoSchoolClasses = Classes.Select(c => c.ToDtoSchoolClass()).ToList()
                       };
        }
    }

    /// <summary>Пребывание учащегося в классе (или в параллели без класса) за период.</summary>
    [RussianNames("Ученик в классе")]
    public class StudentInClass : StuderObject
    {
        /// <summary>
        /// Period is created in the constructor so OnDate can call Contains on it without a null
        /// check.
        /// </summary>
        public StudentInClass()
        {
            Period = new Period();
        }

        [RussianNames("Ученик")]
        public virtual Student Student { get; set; }
        [RussianNames("Класс")]
        public virtual SchoolClass SchoolClass { get; set; }
        [RussianNames("Период")]
        public virtual Period Period { get; set; }
        [RussianNames("Параллель")]
        public virtual ClassType ClassType { get; set; }
        [RussianNames("Вид обучения")]
        public virtual StudyType StudyType { get; set; }

        /// <summary>
        /// Without a class it falls back to the parallel number alone; for example, ClassType 9
        /// gives "9".
        /// </summary>
        public virtual string GetClassText()
        {
            return SchoolClass != null ? SchoolClass.Text : ((int)ClassType).ToString();
        }
    }

    [RussianNames("Группа")]
    public class StudentGroup : StuderObject
    {
        /// <summary>
        /// StudentInClasses is an IdBag over STUDENT_IN_CLASS_GROUP.
        /// </summary>
        public StudentGroup()
        {
            StudentInClasses = new List<StudentInClass>();
        }

        [RussianNames("Название")]
        public virtual string Text { get; set; }
        [RussianNames("Весь класс")]
        public virtual bool IsDefault { get; set; }
        [RussianNames("Класс")]
        public virtual SchoolClass SchoolClass { get; set; }
        [RussianNames("Ученики")]
        public virtual IList<StudentInClass> StudentInClasses { get; set; }

        /// <summary>
        /// schoolClassId is used only when SchoolClass is null.
        /// </summary>
        public virtual DtoStudentGroup ToDtoStudentGroup(long schoolClassId)
        {
            return new DtoStudentGroup
                       {
                           Id = Id, Text = Text, IsDefault = IsDefault,
                           SchoolClassId = SchoolClass != null ? SchoolClass.Id : schoolClassId
                       };
        }
    }

    [RussianNames("Дисциплина")]
    public class Subject : StuderObject
    {
        [RussianNames("Название")]
        public virtual string Text { get; set; }
        [RussianNames("Краткое название")]
        public virtual string ShortText { get; set; }
        [RussianNames("Предметная область")]
        public virtual GroupSubject GroupSubject { get; set; }

        public virtual DtoSubject ToDtoSubject()
        {
            // GroupSubject is copied together with the texts.
            return new DtoSubject { Id = Id, Text = Text, ShortText = ShortText, GroupSubject = GroupSubject };
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public class FederalStudyPlan : StuderObject
    {
        public virtual string Text { get; set; }
    }

    /// <summary>Параллель федерального учебного плана: предельная нагрузка.</summary>
    public class ClassTypeInFederalPlan : StuderObject
    {
        public virtual FederalStudyPlan FederalPlan { get; set; }
        public virtual ClassType ClassType { get; set; }
        /// <summary>
        /// The limits are kept separately for five-day and six-day weeks.
        /// </summary>
        public virtual double MaxHours5Days { get; set; }
        public virtual double MaxHours6Days { get; set; }
        public virtual double SchoolComponent5Days { get; set; }
        public virtual double SchoolComponent6Days { get; set; }
    }

    public class AreaInFederalPlan : StuderObject
    {
        public virtual string Text { get; set; }
        public virtual ClassTypeInFederalPlan ClassInFederalPlan { get; set; }
    }

    /// <summary>Дисциплина области федерального плана: наименьшие и наибольшие часы.</summary>
    public class GroupInFederalPlan : StuderObject
    {
        public virtual AreaInFederalPlan AreaInFederalPlan { get; set; }
        public virtual GroupSubject GroupSubject { get; set; }
        public virtual double MinFederalHours { get; set; }
        public virtual double MinRegionalHours { get; set; }
        public virtual double MaxFederalHours { get; set; }
        public virtual double MaxRegionalHours { get; set; }
    }

    /// <summary>Учебный план класса (параллели).</summary>
    [RussianNames("Учебный план класса")]
    public class StudyPlanForClass : StuderObject
    {
        /// <summary>
        /// SubjectHourses cascades everything, including orphan deletion, so a row removed from
        /// this list is deleted.
        /// </summary>
        public StudyPlanForClass()
        {
            SubjectHourses = new List<SubjectHours>();
        }

        [RussianNames("Название")]
        public virtual string Text { get; set; }
        public virtual string ShortText { get; set; }
        [RussianNames("Учебный план")]
        public virtual StudyPlan StudyPlan { get; set; }
        [RussianNames("Пятидневка")]
        public virtual bool IsFiveDaysWeek { get; set; }
        [RussianNames("Параллель")]
        public virtual ClassType ClassType { get; set; }
        public virtual ClassTypeInFederalPlan ClassTypeInFederalPlan { get; set; }
        [RussianNames("Часы дисциплин")]
        public virtual IList<SubjectHours> SubjectHourses { get; set; }
    }

    /// <summary>Часы дисциплины в плане класса.</summary>
    [RussianNames("Часы дисциплины")]
    public class SubjectHours : StuderObject
    {
        /// <summary>
        /// Lessons cascade in the same way, so a lesson removed from this list is deleted.
        /// </summary>
        public SubjectHours()
        {
            Lessons = new List<Lesson>();
        }

        [RussianNames("Учебный план класса")]
        public virtual StudyPlanForClass StudyPlan { get; set; }
        [RussianNames("Предметная область")]
        public virtual GroupSubject GroupSubject { get; set; }
        [RussianNames("Федеральные часы")]
        public virtual double HoursFederal { get; set; }
        [RussianNames("Региональные часы")]
        public virtual double HoursRegional { get; set; }
        [RussianNames("Часы ОУ")]
        public virtual double HoursOu { get; set; }
        [RussianNames("Занятия")]
        public virtual IList<Lesson> Lessons { get; set; }

        /// <summary>
        /// Only the subject area and the three hour values are copied; the plan and the lessons
        /// stay as they are.
        /// </summary>
        public virtual void UpdateFromDto(DtoSubjectHours dto)
        {
            GroupSubject = dto.GroupSubject;
            HoursFederal = dto.HoursFederal;
            HoursRegional = dto.HoursRegional;
            HoursOu = dto.HoursOu;
        }

        public virtual DtoSubjectHours ToDtoSubjectHours()
        {
            return new DtoSubjectHours
                       {
                           Id = Id, GroupSubject = GroupSubject, HoursFederal = HoursFederal,
                           HoursRegional = HoursRegional, HoursOu = HoursOu
                       };
        }
    }

    /// <summary>Занятие плана: дисциплина, учитель, группы учащихся.</summary>
    [RussianNames("Занятие")]
    public class Lesson : StuderObject
    {
        /// <summary>
        /// Groups is an IdBag over LESSONS_IN_GROUP.
        /// </summary>
        public Lesson()
        {
            Groups = new List<StudentGroup>();
        }

        [RussianNames("Дисциплина")]
        public virtual Subject Subject { get; set; }
        [RussianNames("Часы дисциплины")]
        public virtual SubjectHours SubjectHours { get; set; }
        [RussianNames("Учитель")]
        public virtual Worker Teacher { get; set; }
        [RussianNames("Тип занятия")]
        public virtual LessonType LessonType { get; set; }
        public virtual bool AdvancedLearning { get; set; }
        public virtual string AdvLearningType { get; set; }
        [RussianNames("Тарификация")]
        public virtual double Tariff { get; set; }
        [RussianNames("Группы")]
        public virtual IList<StudentGroup> Groups { get; set; }

        /// <summary>
        /// A missing teacher or subject becomes null in the DTO. Groups are converted with 0L, so a
        /// group without a class gets SchoolClassId 0.
        /// </summary>
        public virtual DtoLessonInStudyPlan ToDtoLessonInStudyPlan()
        {
            return new DtoLessonInStudyPlan
                       {
                           Id = Id, Version = Version, AdvancedLearning = AdvancedLearning, Profile = AdvLearningType,
                           Tariff = Tariff, LessonType = LessonType,
                           Teacher = Teacher == null ? null : Teacher.ToDtoWorker(),
                           Subject = Subject == null ? null : Subject.ToDtoSubject(),
                           Groups = Groups.Select(g => g.ToDtoStudentGroup(0L)).ToList()
                       };
        }
    }

    /// <summary>Вид оценки занятия.</summary>
    [RussianNames("Вид оценки")]
    public class MarkType : StuderObject
    {
        [RussianNames("Занятие")]
        public virtual Lesson Lesson { get; set; }
        [RussianNames("Описание")]
        public virtual string Description { get; set; }
        [RussianNames("Краткое название")]
        public virtual string ShortText { get; set; }
        [RussianNames("Тип оценки")]
        public virtual StandardMarkType StandardMark { get; set; }
    }

    [RussianNames("Оценка")]
    public class StudentMark : StuderObject
    {
        [RussianNames("Ученик")]
        public virtual Student Student { get; set; }
        [RussianNames("Вид оценки")]
        public virtual MarkType MarkType { get; set; }
        [RussianNames("Отметка")]
        public virtual MarkValue Mark { get; set; }
        /// <summary>Пропуски по болезни, без причины и по уважительной причине.</summary>
        public virtual int AbsenceSickness { get; set; }
        public virtual int AbsenceWithoutReason { get; set; }
        public virtual int AbsenceWithReason { get; set; }

        /// <summary>
        /// MarkType has to be set, because its fields are read directly; a null MarkType throws
        /// NullReferenceException.
        /// </summary>
        public virtual DtoStudentMark ToDtoStudentMark()
        {
            return new DtoStudentMark
                       {
                           Id = Id,
                           Value = Mark,
                           DtoMarkType = new DtoMarkType
                                             {
                                                 Id = MarkType.Id, Description = MarkType.Description,
                                                 ShortText = MarkType.ShortText, StandardMarkType = MarkType.StandardMark
                                             }
                       };
        }
    }

    /// <summary>
    /// Extension methods for filtering class-membership records.
    /// </summary>
    public static class StudentInClassExtensions
    {
        /// <summary>Записи, действующие на дату.</summary>
        public static IEnumerable<StudentInClass> OnDate(this IEnumerable<StudentInClass> items, DateTime date)
        {
            // Keeps the records whose Period.Contains(date) returns true; the filter is lazy and
            // runs only when the result is enumerated.
            return items.Where(s => s.Period.Contains(date));
        }
    }
}
