using System;
using System.Collections.Generic;
using System.Linq;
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
        protected StuderObject()
        {
            Id = -1;
        }

        public virtual long Id { get; set; }
        public virtual long Version { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as StuderObject;
            if (other == null)
                return false;
            return Id == -1 || other.Id == -1 ? ReferenceEquals(this, other) : Id == other.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

    /// <summary>Человек: ФИО и дата рождения (часть учащегося или сотрудника).</summary>
    public class Person
    {
        public Person()
        {
            Fio = new Fio();
        }

        public virtual Fio Fio { get; set; }
        public virtual DateTime? BirthDate { get; set; }
        public virtual Sex? Sex { get; set; }

        public virtual string LongFio
        {
            get { return Fio.LongFio; }
        }

        public virtual string ShortFio
        {
            get { return Fio.ShortFio; }
        }
    }

    public class Deviation
    {
        public virtual DevelopmentDeviationType Development { get; set; }
    }

    public class Student : StuderObject
    {
        public Student()
        {
            Person = new Person();
        }

        public virtual Person Person { get; set; }
        public virtual string IxmenexCode { get; set; }
        public virtual ClassType? TempClassType { get; set; }
        public virtual Deviation Deviation { get; set; }

        public virtual DtoStudent ToDtoStudent()
        {
            return ToDtoStudent(new DtoStudent());
        }

        public virtual DtoStudent ToDtoStudent(DtoStudent target)
        {
            target.Id = Id;
            target.IxmenexCode = IxmenexCode;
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
    public class StudyPlan : StuderObject
    {
        public virtual Ou Ou { get; set; }
        public virtual StudyYear StudyYear { get; set; }
    }

    public class SchoolClass : StuderObject
    {
        public SchoolClass()
        {
            Period = new Period();
        }

        public virtual ClassType ClassType { get; set; }
        public virtual string Letter { get; set; }
        public virtual Worker ClassMaster { get; set; }
        public virtual ClassMasterType ClassMasterType { get; set; }
        public virtual Ukp Ukp { get; set; }
        public virtual StudyPlan StudyPlan { get; set; }
        public virtual Period Period { get; set; }
        public virtual StudyPeriodType StudyPeriodType { get; set; }
        public virtual CorrectionClassType? CorrectionType { get; set; }
        public virtual EducationFormType EducationFormType { get; set; }
        public virtual bool Compensatory { get; set; }
        public virtual string Language { get; set; }
        public virtual SmenaType Smena { get; set; }
        public virtual ClassProfileType ClassProfileType { get; set; }
        public virtual ScheduleType StudyingSchedule { get; set; }
        public virtual double MaxLoad { get; set; }
        public virtual double MinLoad { get; set; }

        /// <summary>Номер параллели и буква: "5А".</summary>
        public virtual string Text
        {
            get { return (int)ClassType + Letter; }
        }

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
        public ClassComplect()
        {
            Classes = new List<SchoolClass>();
        }

        public virtual ClassType ClassType { get; set; }
        public virtual string Text { get; set; }
        public virtual StudyPlan StudyPlan { get; set; }
        public virtual IList<SchoolClass> Classes { get; set; }

        public virtual void UpdateFromDto(DtoClassComplect dto)
        {
            Text = dto.Text;
            ClassType = dto.ClassType;
        }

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
    public class StudentInClass : StuderObject
    {
        public StudentInClass()
        {
            Period = new Period();
        }

        public virtual Student Student { get; set; }
        public virtual SchoolClass SchoolClass { get; set; }
        public virtual Period Period { get; set; }
        public virtual ClassType ClassType { get; set; }
        public virtual StudyType StudyType { get; set; }

        public virtual string GetClassText()
        {
            return SchoolClass != null ? SchoolClass.Text : ((int)ClassType).ToString();
        }
    }

    public class StudentGroup : StuderObject
    {
        public StudentGroup()
        {
            StudentInClasses = new List<StudentInClass>();
        }

        public virtual string Text { get; set; }
        public virtual bool IsDefault { get; set; }
        public virtual SchoolClass SchoolClass { get; set; }
        public virtual IList<StudentInClass> StudentInClasses { get; set; }

        public virtual DtoStudentGroup ToDtoStudentGroup(long schoolClassId)
        {
            return new DtoStudentGroup
                       {
                           Id = Id, Text = Text, IsDefault = IsDefault,
                           SchoolClassId = SchoolClass != null ? SchoolClass.Id : schoolClassId
                       };
        }
    }

    public class Subject : StuderObject
    {
        public virtual string Text { get; set; }
        public virtual string ShortText { get; set; }
        public virtual GroupSubject GroupSubject { get; set; }

        public virtual DtoSubject ToDtoSubject()
        {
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
    public class StudyPlanForClass : StuderObject
    {
        public StudyPlanForClass()
        {
            SubjectHourses = new List<SubjectHours>();
        }

        public virtual string Text { get; set; }
        public virtual string ShortText { get; set; }
        public virtual StudyPlan StudyPlan { get; set; }
        public virtual bool IsFiveDaysWeek { get; set; }
        public virtual ClassType ClassType { get; set; }
        public virtual ClassTypeInFederalPlan ClassTypeInFederalPlan { get; set; }
        public virtual IList<SubjectHours> SubjectHourses { get; set; }
    }

    /// <summary>Часы дисциплины в плане класса.</summary>
    public class SubjectHours : StuderObject
    {
        public SubjectHours()
        {
            Lessons = new List<Lesson>();
        }

        public virtual StudyPlanForClass StudyPlan { get; set; }
        public virtual GroupSubject GroupSubject { get; set; }
        public virtual double HoursFederal { get; set; }
        public virtual double HoursRegional { get; set; }
        public virtual double HoursOu { get; set; }
        public virtual IList<Lesson> Lessons { get; set; }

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
    public class Lesson : StuderObject
    {
        public Lesson()
        {
            Groups = new List<StudentGroup>();
        }

        public virtual Subject Subject { get; set; }
        public virtual SubjectHours SubjectHours { get; set; }
        public virtual Worker Teacher { get; set; }
        public virtual LessonType LessonType { get; set; }
        public virtual bool AdvancedLearning { get; set; }
        public virtual string AdvLearningType { get; set; }
        public virtual double Tariff { get; set; }
        public virtual IList<StudentGroup> Groups { get; set; }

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
    public class MarkType : StuderObject
    {
        public virtual Lesson Lesson { get; set; }
        public virtual string Description { get; set; }
        public virtual string ShortText { get; set; }
        public virtual StandardMarkType StandardMark { get; set; }
    }

    public class StudentMark : StuderObject
    {
        public virtual Student Student { get; set; }
        public virtual MarkType MarkType { get; set; }
        public virtual MarkValue Mark { get; set; }
        /// <summary>Пропуски по болезни, без причины и по уважительной причине.</summary>
        public virtual int AbsenceSickness { get; set; }
        public virtual int AbsenceWithoutReason { get; set; }
        public virtual int AbsenceWithReason { get; set; }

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

    public static class StudentInClassExtensions
    {
        /// <summary>Записи, действующие на дату.</summary>
        public static IEnumerable<StudentInClass> OnDate(this IEnumerable<StudentInClass> items, DateTime date)
        {
            return items.Where(s => s.Period.Contains(date));
        }
    }
}
