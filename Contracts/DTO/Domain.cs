using System;
using System.Collections.Generic;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;

namespace Contracts.DTO
{
    [Serializable]
    public class DtoStudentGroup
    {
        public long Id { get; set; }
        /// <summary>
        /// Links the group to its class by id, not by object reference.
        /// </summary>
        public long SchoolClassId { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Marks a default group; nothing here limits how many groups of one class carry the flag.
        /// </summary>
        public bool IsDefault { get; set; }
    }

    [Serializable]
    public class DtoOuDocument
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a document can be recorded without a type; DtoDocument in WorkerCard uses a
        /// non-nullable DocumentType instead.
        /// </summary>
        public DocumentType? DocumentType { get; set; }
        public string Seria { get; set; }
        public string Number { get; set; }
        public string WhoGaveIt { get; set; }
        public DateTime? BeginDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    [Serializable]
    public class DtoLesson
    {
        /// <summary>
        /// Hours are doubles, so fractional values such as 0.5 fit.
        /// </summary>
        public double HoursFederal { get; set; }
        public double HoursRegional { get; set; }
        public double HoursSchool { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Counts keyed by a string group name. The dictionary is not created here, so it stays
        /// null until set.
        /// </summary>
        public IDictionary<string, int> StudentsByGroups { get; set; }
        /// <summary>
        /// Stored separately; nothing here derives it from StudentsByGroups, so the two stay
        /// consistent only if both are set together.
        /// </summary>
        public int TotalStudents { get; set; }
    }

    [Serializable]
    public class DtoMigrationMessageLight
    {
        public long Id { get; set; }
        /// <summary>
        /// The light form carries only header fields. DtoMigrationMessage adds the body as object,
        /// and that object must itself be serializable for the whole message to serialize.
        /// </summary>
        public bool Read { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
    }

    [Serializable]
    public class DtoMigrationMessage : DtoMigrationMessageLight
    {
        public object Message { get; set; }
    }
}

namespace Contracts.DTO.SchoolClass
{
    [Serializable]
    public class DtoSchoolClass
    {
        public long SchoolClassId { get; set; }

        /// <summary>Тот же SchoolClassId под другим именем.</summary>
        public long Id
        {
            // There is no setter, so code that writes properties back must target SchoolClassId;
            // Id only mirrors it.
            get { return SchoolClassId; }
        }

        public string Text { get; set; }
        /// <summary>
        /// ClassType has byte as its underlying type; its numbers run 0 to 12.
        /// </summary>
        public ClassType ClassType { get; set; }
        public string Letter { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassParallel
    {
        /// <summary>
        /// The parallel's caption item is required up front; SchoolClasses starts as an empty list.
        /// </summary>
        public DtoSchoolClassParallel(ClassTypeEx classType)
        {
            ClassType = classType;
            // Holds DtoNewSchoolClass entries, the shape that also carries schedule, Ukp and class
            // properties.
            SchoolClasses = new List<StudersPad.DtoNewSchoolClass>();
        }

        public ClassTypeEx ClassType { get; set; }
        public IList<StudersPad.DtoNewSchoolClass> SchoolClasses { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassView
    {
        public long Version { get; set; }
        public long SchoolClassId { get; set; }
        public string Letter { get; set; }
        public int Number { get; set; }
        public StudersPad.DtoSchoolClassProperties Properties { get; set; }
        public IList<DtoStudent> Students { get; set; }
        /// <summary>
        /// The same class's students in two shapes: full DtoStudent objects in Students and
        /// read-only grid rows here.
        /// </summary>
        public IList<StudersPad.DtoStudentBaseGridItem> StudentsBaseGrid { get; set; }
        public StudersPad.DtoSchoolClassGroups Groups { get; set; }
        public IList<StudersPad.DtoSchoolClassLesson> Lessons { get; set; }
        public StudersPad.DtoSchoolClassEducationLoad Education { get; set; }
    }

    [Serializable]
    public class DtoClassComplect
    {
        public DtoClassComplect()
        {
            // -1 and an empty class list give a new complect a marker Id and a ready collection;
            // Version stays 0.
            Id = -1;
            DtoSchoolClasses = new List<DtoSchoolClass>();
        }

        public long Id { get; set; }
        public long Version { get; set; }
        public string Text { get; set; }
        public ClassType ClassType { get; set; }
        public IList<DtoSchoolClass> DtoSchoolClasses { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassPad
    {
        public long SchoolClassId { get; set; }
        public string Text { get; set; }
        public ClassType ClassType { get; set; }
        /// <summary>
        /// A plain string here, while DtoSchoolClassProperties carries the class master as a
        /// DtoWorker.
        /// </summary>
        public string ClassMaster { get; set; }
        public int StudentsCount { get; set; }
    }
}

namespace Contracts.DTO.StudersPad
{
    [Serializable]
    public class DtoUkp
    {
        /// <summary>
        /// An Id and Text pair referenced from DtoNewSchoolClass.Ukp.
        /// </summary>
        public long Id { get; set; }
        public string Text { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassProperties
    {
        public DtoWorker ClassMaster { get; set; }
        public ClassMasterType ClassMasterType { get; set; }
        /// <summary>
        /// Nullable and separate from IsCorrectionClass; nothing here keeps the flag and the type
        /// in step.
        /// </summary>
        public CorrectionClassType? CorrectionClassType { get; set; }
        public EducationFormType EducationFormType { get; set; }
        public bool IsCompensatoryClass { get; set; }
        public bool IsCorrectionClass { get; set; }
        public string Language { get; set; }
        public StudyPeriodType StudyPeriodType { get; set; }
        public OuClass OuClass { get; set; }
        public SmenaType SmenaType { get; set; }
        public ClassProfileType ClassProfileType { get; set; }
        /// <summary>
        /// The same flag also appears on DtoSchoolClassGroups and DtoSchoolClassEducationLoad; each
        /// object carries its own copy.
        /// </summary>
        public bool IsClassMasterMode { get; set; }
    }

    [Serializable]
    public class DtoNewSchoolClass
    {
        public ClassType ClassType { get; set; }
        public string Letter { get; set; }
        public ScheduleType Schedule { get; set; }
        public DtoUkp Ukp { get; set; }
        public DtoSchoolClassProperties Properties { get; set; }
    }

    [Serializable]
    public class DtoStudentGroupWithStudents
    {
        /// <summary>
        /// Id -1 and an empty Students list; SchoolClass stays null until set.
        /// </summary>
        public DtoStudentGroupWithStudents()
        {
            Id = -1;
            Students = new List<DtoStudent>();
        }

        public long Id { get; set; }
        public string GroupName { get; set; }
        public bool IsDefault { get; set; }
        public DtoSchoolClass SchoolClass { get; set; }
        public IList<DtoStudent> Students { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassGroups
    {
        public DtoSchoolClassGroups()
        {
            // Only Groups is created; ClassStudents and SchoolClass stay null until set.
            Groups = new List<DtoStudentGroupWithStudents>();
        }

        public bool IsClassMasterMode { get; set; }
        public IList<DtoStudentGroupWithStudents> Groups { get; set; }
        public IList<DtoStudent> ClassStudents { get; set; }
        public DtoSchoolClass SchoolClass { get; set; }
    }

    [Serializable]
    public class DtoStudentInLesson
    {
        /// <summary>
        /// Both values are fixed at construction; the private setters keep the object read-only to
        /// other code.
        /// </summary>
        public DtoStudentInLesson(string groupName, Fio studentFio)
        {
            GroupName = groupName;
            StudentFio = studentFio;
        }

        public string GroupName { get; private set; }
        public Fio StudentFio { get; private set; }
    }

    [Serializable]
    public class DtoSchoolClassLesson
    {
        public long Id { get; set; }
        public long SchoolClassId { get; set; }
        public string SchoolClassName { get; set; }
        public string DeepStudy { get; set; }
        public double FederalHours { get; set; }
        public double RegionHours { get; set; }
        public double SchoolHours { get; set; }
        public Fio Fio { get; set; }
        public string LessonName { get; set; }
        public LessonType LessonType { get; set; }
        /// <summary>
        /// Both StudentLesson and TotalStudent are stored; nothing here counts one from the other,
        /// and the list stays null until set.
        /// </summary>
        public IList<DtoStudentInLesson> StudentLesson { get; set; }
        public int TotalStudent { get; set; }
    }

    [Serializable]
    public class DtoSchoolClassEducationLoad
    {
        public bool IsClassMasterMode { get; set; }
        /// <summary>
        /// Not created here, so it is null until set; MaxLoad and MinLoad are plain stored bounds,
        /// and nothing here checks loads against them.
        /// </summary>
        public IList<DtoStudentEducationLoad> EducationLoads { get; set; }
        public double MaxLoad { get; set; }
        public double MinLoad { get; set; }
    }

    [Serializable]
    public class DtoStudentEducationLoad
    {
        /// <summary>
        /// Reference back to the containing load object. When set, the object graph is cyclic, and
        /// any serializer used for it must handle reference cycles.
        /// </summary>
        public DtoSchoolClassEducationLoad Load { get; set; }
        public string Fio { get; set; }
        public string IxmenexCode { get; set; }
        public long StudentId { get; set; }
        public double HoursWithoutCircles { get; set; }
        public double LessonHours { get; set; }
        public double OtherHours { get; set; }
        public double IndHours { get; set; }
        public double CircleHours { get; set; }
    }

    [Serializable]
    public class DtoStudentBaseGridItem
    {
        /// <summary>
        /// All fields are set only here; the private setters keep a grid item read-only after
        /// construction.
        /// </summary>
        public DtoStudentBaseGridItem(long studentId, string ixmenexCode, Fio fio, string className, bool noClass,
                                      DateTime? birthDate, bool isMental)
        {
            StudentId = studentId;
            IxmenexCode = ixmenexCode;
            Fio = fio;
            ClassName = className;
            NoClass = noClass;
            BirthDate = birthDate;
            IsMental = isMental;
        }

        public long StudentId { get; private set; }
        public string IxmenexCode { get; private set; }
        public Fio Fio { get; private set; }
        public string ClassName { get; private set; }
        public bool NoClass { get; private set; }
        public DateTime? BirthDate { get; private set; }
        public bool IsMental { get; private set; }
    }
}

namespace Contracts.DTO.StudyPlan
{
    [Serializable]
    public class DtoStudyPlanForClassPad
    {
        public long StudyPlanForClassId { get; set; }
        public string Name { get; set; }
        public bool IsFiveDay { get; set; }
        /// <summary>
        /// Non-nullable here, while DtoAddStudyPlan.ClassType may be left null.
        /// </summary>
        public ClassType ClassType { get; set; }
    }

    [Serializable]
    public class DtoAddStudyPlan
    {
        public string Name { get; set; }
        public bool IsFiveDay { get; set; }
        public ClassType? ClassType { get; set; }
        /// <summary>
        /// A plain id, not an object reference.
        /// </summary>
        public long IdFederalPlan { get; set; }
    }

    [Serializable]
    public class DtoSubject
    {
        public long Id { get; set; }
        public string Text { get; set; }
        public string ShortText { get; set; }
        public GroupSubject GroupSubject { get; set; }
    }

    [Serializable]
    public class DtoSubjectHours
    {
        public DtoSubjectHours()
        {
            // Id -1 and an empty Lessons list; the GroupSubjects dictionary stays null until set.
            Id = -1;
            Lessons = new List<DtoLessonInStudyPlan>();
        }

        public long Id { get; set; }
        public GroupSubject GroupSubject { get; set; }
        public double HoursFederal { get; set; }
        public double HoursRegional { get; set; }
        public double HoursOu { get; set; }
        /// <summary>
        /// The maximums travel alongside the hours; nothing here checks HoursFederal or
        /// HoursRegional against them.
        /// </summary>
        public double MaxFederalHours { get; set; }
        public double MaxRegionalHours { get; set; }
        public IList<DtoLessonInStudyPlan> Lessons { get; set; }
        /// <summary>
        /// Caption items for subject areas, looked up by GroupSubject through the EnumDict indexer,
        /// which throws for a missing key.
        /// </summary>
        public EnumDict<GroupSubject, GroupSubjectEx> GroupSubjects { get; set; }
    }

    [Serializable]
    public class DtoLessonInStudyPlan
    {
        public DtoLessonInStudyPlan()
        {
            // Id -1 and an empty Groups list; Subject, Teacher and SubjectHours stay null until
            // set.
            Id = -1;
            Groups = new List<DtoStudentGroup>();
        }

        public long Id { get; set; }
        public long Version { get; set; }
        public DtoSubjectHours SubjectHours { get; set; }
        /// <summary>
        /// SubjectHours holds the chosen entry and this list the choices. Because
        /// DtoSubjectHours.Lessons can also hold this lesson, the graph may be cyclic.
        /// </summary>
        public IList<DtoSubjectHours> AvailableSubjectHours { get; set; }
        public bool AdvancedLearning { get; set; }
        public string Profile { get; set; }
        public double Tariff { get; set; }
        public DtoWorker Teacher { get; set; }
        public DtoSubject Subject { get; set; }
        public LessonType? LessonType { get; set; }
        public IList<DtoStudentGroup> Groups { get; set; }
    }

    [Serializable]
    public class DtoStudyPlanForClass
    {
        /// <summary>
        /// Unlike the other study-plan objects, the caller supplies the Id; Hours and NewGroups
        /// start as empty lists.
        /// </summary>
        public DtoStudyPlanForClass(long id)
        {
            Id = id;
            Hours = new List<DtoSubjectHours>();
            NewGroups = new List<DtoStudentGroup>();
        }

        public long Id { get; set; }
        public long Version { get; set; }
        public ClassType ClassType { get; set; }
        public string Text { get; set; }
        public double MaxHours { get; set; }
        public double MaxOuHours { get; set; }
        /// <summary>
        /// Declared as List&lt;T&gt; rather than IList&lt;T&gt;, so the setter accepts only a List.
        /// </summary>
        public List<DtoSubjectHours> Hours { get; set; }
        public IList<DtoStudentGroup> NewGroups { get; set; }
    }
}
