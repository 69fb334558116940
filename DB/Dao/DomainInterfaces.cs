using System;
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudyPlan;
using DB.Dao.Objects;
using DB.Objects;

namespace DB.Dao.Interfaces
{
    public interface IStudyPlanDao : IBaseDao<StudyPlan>
    {
        StudyPlan Get(long ouId, long studyYearId);
        void CreateStudyPlan(StudyPlan studyPlan);
    }

    public interface IStudyPlanForClassDao : IBaseDao<StudyPlanForClass>
    {
        IList<StudyPlanForClass> GetStudyPlans(long studyPlanId);
        IList<DtoSubjectHours> GetSubjHoursList(long studyPlanForClassId);
        void Delete(long id);
    }

    public interface ISubjectHoursDao : IBaseDao<SubjectHours>
    {
        /// <summary>Наибольшие федеральные часы дисциплины по федеральному плану параллели плана класса.</summary>
        double GetFederalHours(long studyPlanForClassId, GroupSubject groupSubject);
        double GetRegionalHours(long studyPlanForClassId, GroupSubject groupSubject);
        void SaveAll(IEnumerable<SubjectHours> hours);
    }

    public interface IClassTypeInFederalPlanDao : IBaseDao<ClassTypeInFederalPlan>
    {
        ClassTypeInFederalPlan Get(long federalPlanId, ClassType classType);
    }

    public interface IFederalPlanDao : IBaseDao<FederalStudyPlan>
    {
        IEnumerable<GroupInFederalPlan> GetGroupInFederalPlan(long classTypeInFederalPlanId);
    }

    public interface ISubjectDao : IBaseDao<Subject> { }

    public interface IUkpDao : IBaseDao<Ukp> { }

    public interface IWorkerDao : IBaseDao<Worker> { }

    public interface IEgeSubjectDao : IBaseDao<EgeSubject> { }

    public interface ITestDao : IBaseDao<Test>
    {
        /// <summary>Испытание можно править, пока оно не началось; новое (-1) - всегда.</summary>
        bool TestEditable(long testId, DateTime now);
        /// <summary>Участников можно менять, пока испытание не закончилось.</summary>
        bool TestParticipantsEditable(long testId, DateTime now);
        /// <summary>Оценки можно ставить, когда испытание началось.</summary>
        bool TestMarksEditable(long testId, DateTime now);
        /// <summary>Испытания, проводимые сервером и серверами над ним.</summary>
        IList<Test> GetAll(ApplicationServer appServer);
        /// <summary>Испытания для отчётов: ещё и проводимые серверами под ним.</summary>
        IList<Test> GetAllForReport(ApplicationServer appServer);
        /// <summary>Удаляет испытание вместе с его связями с дисциплинами.</summary>
        void Delete(long testId);
        /// <summary>Есть ли участники у дисциплины испытания.</summary>
        bool CheckParticipantInSubject(long testId, long subjectId);
    }

    public interface ISchoolClassDao : IBaseDao<SchoolClass>
    {
        /// <summary>Классы плана, действующие на дату, по параллели (null - все), по названию.</summary>
        IList<DtoSchoolClass> GetDtoList(long studyPlanId, DateTime now, ClassType? classType);
        IList<DtoSchoolClass> GetDtoListByDate(DateTime date);
        IList<SchoolClass> GetClassesByStudyPlan(long studyPlanId);
        IList<SchoolClass> GetListByDate(long ouId, DateTime date);
        IList<SchoolClass> GetClassesByClassMaster(long workerId, long studyPlanId);
        bool HasStudentInClassRecords(long schoolClassId);
        /// <summary>Удаляет класс и его группы сразу, чтобы нарушение ссылок проявилось здесь.</summary>
        void DeleteEmptyClass(long schoolClassId);
        void PrecacheClassEntities(long schoolClassId);
        bool IsWorkerClassMaster(long schoolClassId, long workerId);
        IList<DtoSchoolClassPad> GetClassListForPad(long studyPlanId, DateTime date);
        IList<DtoSchoolClassPad> GetClassListForPadForClassMaster(long studyPlanId, DateTime date, long workerId);
        /// <summary>Дневные классы без коррекции в диапазоне параллелей.</summary>
        IList<SchoolClass> GetDayClassesWithoutCorrection(long studyPlanId, ClassType min, ClassType max);
        /// <summary>Дневные классы, в том числе коррекционные, в диапазоне параллелей.</summary>
        IList<SchoolClass> GetDayClassesWithCorrection(long studyPlanId, ClassType min, ClassType max);
        /// <summary>Классы ОУ, действующие на дату, с классным руководителем и числом учащихся.</summary>
        IList<Contracts.DTO.Statistics.DtoSchoolClassInfo> GetSchoolClassListInfo(long ouId, DateTime date);
    }

    public interface IClassComplectDao : IBaseDao<ClassComplect>
    {
        IList<ClassComplect> Get(long studyPlanId, ClassType min, ClassType max);
        /// <summary>Ни один из классов не входит в другой класс-комплект, чем complectId.</summary>
        bool AllClassesUnboundOrFromComplect(IList<DtoSchoolClass> classes, long complectId);
    }

    public interface IStudentGroupDao : IBaseDao<StudentGroup>
    {
        IList<StudentGroup> GetForClass(long schoolClassId);
        IList<StudentGroup> GetForClassType(long studyPlanId, ClassType classType);
        StudentGroup GetDefault(long schoolClassId);
        /// <summary>Занятия, к которым приписана группа.</summary>
        IList<Lesson> GetForStudentGroup(long studentGroupId);
        void SaveAll(IEnumerable<StudentGroup> groups);
    }

    public interface IStudentInClassDao : IBaseDao<StudentInClass>
    {
        StudentInClass GetForStudent(long studentId, DateTime date);
        StudentInClass GetForStudent(long studentId, long schoolClassId, DateTime date);
    }

    public interface IStudentDao : IBaseDao<Student>
    {
        /// <summary>Номер личного дела: код учащегося в ОУ, если он числится в нём на дату.</summary>
        string GetLkNumber(long studentId, DateTime date, long ouId);
        /// <summary>Учащиеся класса на дату.</summary>
        IList<Student> GetByClass(long schoolClassId, DateTime date);
        /// <summary>Все записи о пребывании в классе.</summary>
        IList<StudentInClass> GetAllByClass(long schoolClassId);
        IList<StudentDocument> GetDocuments(long studentId);
        IList<StudentInOu> GetOus(long studentId);
        /// <summary>Учащиеся класса в группах урока, пришедшие в класс к дате (и выбывшие из него после).</summary>
        IList<Student> GetByClassAndLesson(long schoolClassId, long lessonId, DateTime date);
    }

    public interface ILessonDao : IBaseDao<Lesson>
    {
        IDictionary<string, int> GetStudentByGroupCount(long lessonId);
        int GetTotalStudentsCount(long lessonId);
        IList<Lesson> GetForClass(long schoolClassId);
        /// <summary>Занятия учащихся на дату (через их группы): Id учащегося - вид занятия и часы.</summary>
        IDictionary<long, IList<StudentLessonHours>> GetForStudentsLite(IList<Student> students, DateTime date);
        bool LessonHasMarks(long lessonId);
        bool SubjectHoursHasMarks(long subjectHoursId);
        bool SubjectHoursHasLessons(long subjectHoursId);
        bool StudyPlanHasLessons(long studyPlanId);
        bool StudyPlanHasMarks(long studyPlanId);
        /// <summary>Число оценок стандартного вида по дисциплинам и значениям в учебном году даты.</summary>
        IList<Contracts.DTO.ProverimCom.ProverimComStat> GetMarksStat(StandardMarkType standardMarkType, DateTime date);
    }
}

namespace DB.Dao.Objects
{
    /// <summary>Вид занятия и его недельные часы.</summary>
    public class StudentLessonHours
    {
        public LessonType LessonType { get; set; }
        public double Hours { get; set; }
    }
}
