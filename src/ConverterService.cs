/*
 * Maps persistence objects from DB.Objects into the DTO types of Contracts and, for tests, copies
 * edits from a DTO back onto the entity. Injected DAOs and services are set through write-only
 * properties and must be assigned before any conversion runs. Several mappings query them for
 * values the entity does not hold, such as the student's current class, a test's editability or
 * student counts. Enum display dictionaries are loaded from DictionaryService on first use and
 * then kept for the instance's lifetime. Migration messages and stored reports carry UTF-8 XML
 * bodies that are parsed or deserialized here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Contracts;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.DTO.Reports;
using Contracts.DTO.Reports2009;
using Contracts.DTO.Reports2009.Rik83;
using Contracts.DTO.StudersPad;
using Contracts.DTO.StudyPlan;
using Contracts.DTO.Test;
using Contracts.DTO.WorkerCard;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;

using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;

namespace Server.Services {
    public class ConverterService : IConverterService {
        #region Dependencies

        /// <summary>
        /// Setters are public so a container can inject each dependency, while getters are private,
        /// so callers can supply a dependency but never read it back.
        /// </summary>
        public ITestDao TestDao {
            private get;
            set;
        }

        public IEgeSubjectDao EgeSubjectDao {
            private get;
            set;
        }

        public IDictionaryService DictionaryService {
            private get;
            set;
        }

        public IStudentInClassDao StudentInClassDao {
            private get;
            set;
        }

        public IStudentDao StudentDao {
            private get;
            set;
        }

        public ILessonDao LessonDao {
            private get;
            set;
        }

        public IContextService ContextService {
            private get;
            set;
        }

        #endregion

        /// <summary>
        /// Backing field for the lazily loaded class-type names; it stays null until ClassTypes is
        /// first read.
        /// </summary>
        private EnumDict<ClassType, ClassTypeEx> classTypes;
        /// <summary>
        /// Fetches the dictionary on the first read and reuses it afterwards. The four dictionary
        /// properties below follow the same pattern, so this instance does not see changes to the
        /// dictionary data made after that first access.
        /// </summary>
        private EnumDict<ClassType, ClassTypeEx> ClassTypes {
            get {
                if (classTypes == null) {
                    classTypes = DictionaryService.GetEnum<ClassType, ClassTypeEx>();
                }
                return classTypes;
            }
        }

        private EnumDict<JobType, JobTypeEx> jobTypes;
        private EnumDict<JobType, JobTypeEx> JobTypes {
            get {
                if (jobTypes == null) {
                    jobTypes = DictionaryService.GetEnum<JobType, JobTypeEx>();
                }
                return jobTypes;
            }
        }

        private EnumDict<TestParticipantsType, TestParticipantsTypeEx> testParticipantsTypes;
        private EnumDict<TestParticipantsType, TestParticipantsTypeEx> TestParticipantsTypes {
            get {
                if (testParticipantsTypes == null) {
                    testParticipantsTypes = DictionaryService.GetEnum<TestParticipantsType, TestParticipantsTypeEx>();
                }
                return testParticipantsTypes;
            }
        }

        private EnumDict<DocumentType, DocumentTypeEx> documentTypes;
        private EnumDict<DocumentType, DocumentTypeEx> DocumentTypes {
            get {
                if (documentTypes == null) {
                    documentTypes = DictionaryService.GetEnum<DocumentType, DocumentTypeEx>();
                }
                return documentTypes;
            }
        }

        private EnumDict<OrderType, OrderTypeEx> orderTypes;
        private EnumDict<OrderType, OrderTypeEx> OrderTypes {
            get {
                if (orderTypes == null) {
                    orderTypes = DictionaryService.GetEnum<OrderType, OrderTypeEx>();
                }
                return orderTypes;
            }
        }

        /// <summary>
        /// Builds the student DTO for an order, adding the class name and personal-file number as
        /// they stand at the order date. The class name prefers the real class text, then the name
        /// of the class type on the class record, then the student's temporary class type, and
        /// finally an empty string.
        /// </summary>
        public DtoOrderStudent ToDtoOrderStudent(Student student, DateTime orderDate) {
            // Both lookups use a moment five seconds after the order date, e.g. an order dated
            // 10:00:00 is checked at 10:00:05.
            DateTime now = orderDate.AddSeconds(5);
            DtoOrderStudent result = (DtoOrderStudent)student.ToDtoStudent(new DtoOrderStudent());

            StudentInClass studentInClass = StudentInClassDao.GetForStudent(student.Id, now);
            if (studentInClass != null) {
                // A class record without a SchoolClass still has a ClassType, so its display name
                // from the cached dictionary is used instead of a class text.
                result.SchoolClass = studentInClass.SchoolClass != null ? studentInClass.SchoolClass.Text : ClassTypes[studentInClass.ClassType];
            } else {
                result.SchoolClass = student.TempClassType.HasValue ? ClassTypes[student.TempClassType.Value] : string.Empty;
            }

            // The number is looked up for the organization unit of the current context, not for
            // any unit stored on the student.
            result.LkNumber = StudentDao.GetLkNumber(student.Id, now, ContextService.OuId);

            return result;
        }

        public DtoOu ToDto(Ou ou) {
            KAssert.IsNotNull(ou);

            // The code is passed to the constructor and assigned again by the initializer, so the
            // property holds ou.IxmenexCode either way.
            return new DtoOu(ou.Id, ou.OuName, ou.OuShortName, ou.IxmenexCode, ou.IsActive) { IxmenexCode = ou.IxmenexCode };
        }

        public DtoRik83DataHelper ToDto(Rik83DataHelper dataHelper, DateTime date) {
            var result = new DtoRik83DataHelper();
            result.Id = dataHelper.Id;
            result.WorkerId = dataHelper.Worker.Id;
            // Age is computed at the supplied date rather than the current time, so one worker can
            // show different ages for different reporting dates.
            result.Age = Utils.GetAge(dataHelper.Worker.Person.BirthDate, date);
            result.StudyYearId = dataHelper.StudyYear.Id;
            result.Fio = dataHelper.Worker.Person.Fio;
            result.ProfileSubject = dataHelper.ProfileSubject;
            result.Row36 = dataHelper.Row36;
            result.Row37 = dataHelper.Row37;
            result.Row39 = dataHelper.Row39;
            return result;
        }

        /// <summary>
        /// From DB.Object to DtoStavka
        /// </summary>
        public DtoStavka ToDto(Stavka stavka) {
            // Money amounts are wrapped in Money, the job goes through ToDto(Job), and the job
            // type becomes its entry in the cached JobTypes dictionary.
            DtoStavka result = new DtoStavka();
            result.Id = stavka.Id;
            result.ContractDate = stavka.ContractDate;
            result.ContractNumber = stavka.ContractNumber;
            result.Department = stavka.Department;
            result.ExtraMoney = new Money(stavka.ExtraMoney);
            result.Job = ToDto(stavka.Job);
            result.JobCharacter = stavka.JobCharacter;
            result.JobType = JobTypes[stavka.JobType];
            result.Money = new Money(stavka.Money);
            result.Qualification = stavka.Qualification;
            result.Rating = stavka.Rating;
            result.StavkaPercent = stavka.StavkaPercent;
            result.TrialPeriod = stavka.TrialPeriod;
            // Working start and end dates are taken from the contract's Period rather than from
            // separate fields.
            result.WorkingStartDate = stavka.Period.BeginDate;
            result.WorkingEndDate = stavka.Period.EndDate;

            return result;
        }

        public DtoJob ToDto(Job job) {
            DtoJob result = new DtoJob();
            result.Id = job.Id;
            result.Position = job.PositionName;
            result.JobGroup = job.JobGroup;

            return result;
        }

        public DtoCouncilDecision ToDto(TeacherCouncilDecision decision) {
            return new DtoCouncilDecision(decision.Date, decision.Number);
        }

        public DtoStudentGroupWithStudents ToDtoStudentGroupWithStudents(StudentGroup group) {
            DtoStudentGroupWithStudents result = new DtoStudentGroupWithStudents();
            result.SchoolClass = group.SchoolClass.ToDtoSchoolClass();
            result.GroupName = group.Text;
            result.Id = group.Id;
            result.IsDefault = group.IsDefault;
            // Only students whose class records are current at the context's Now are listed, each
            // converted with ToDtoStudent.
            result.Students = group.StudentInClasses.OnDate(ContextService.Now).ConvertToList(t => t.Student.ToDtoStudent());
            
            return result;
        }

        public IList<DtoStudentInLesson> ToDtoStudentInLesson(StudentGroup group, DateTime now) {
            // Applies the same date filter with an explicit date; every row pairs the group's name
            // with the student's full name.
            return group.StudentInClasses.OnDate(now).Select(t => new DtoStudentInLesson(group.Text, t.Student.Person.Fio)).ToList();
        }

        public DtoDocument ToDtoDocument(StudentDocument studentDocument) {
            return new DtoDocument {
                Number = studentDocument.Number,
                Seria = studentDocument.Seria,
                DocumentType = studentDocument.DocType,
                GivenDate = studentDocument.GivenDate,
                GivenBy = studentDocument.GivenBy,
                OtherDocumentName = studentDocument.OtherDocumentName,
                DocTypes = DocumentTypes
            };
        }

        /// <summary>
        /// Unlike the student overload, this one requests the document-type dictionary from
        /// DictionaryService on every call instead of using the cached DocumentTypes.
        /// </summary>
        public DtoDocument ToDtoDocument(WorkerDocument workerDocument) {
            return new DtoDocument {
                Number = workerDocument.Number,
                Seria = workerDocument.Seria,
                DocumentType = workerDocument.DocType,
                GivenDate = workerDocument.GivenDate,
                GivenBy = workerDocument.GivenBy,
                OtherDocumentName = workerDocument.OtherDocumentName,
                DocTypes = DictionaryService.GetEnum<DocumentType, DocumentTypeEx>()
            };
        }

        public DtoStudyPlan ToDtoStudyPlan(StudyPlan plan) {
            // A missing plan converts to null rather than throwing.
            if (plan == null)
                return null;
            return new DtoStudyPlan { Id = plan.Id, StudyYear = plan.StudyYear.ToDto() };
        }

        public DtoStudentBaseGridItem ToDtoStudentBaseGridItem(StudentInClass sic, bool isGraduate) {
            // The mental-development flag is set only when a deviation record exists and its
            // Development is S.
            var isMental = sic.Student.Deviation != null && sic.Student.Deviation.Development == DevelopmentDeviationType.S;
            // Graduates are labelled with the year their class period ended, e.g. a period ending
            // 31 May 2021 gives "2021"; all others get the class text.
            var className = !isGraduate ? sic.GetClassText() : sic.Period.EndDate.Value.Year.ToString();
            // Inside the period, the fifth argument is true only when the record has no
            // SchoolClass. Outside it, or when EndDate is null (a lifted comparison with null is
            // false), the argument is always true.
            if (ContextService.Now >= sic.Period.BeginDate && ContextService.Now <= sic.Period.EndDate)
                return new DtoStudentBaseGridItem(sic.Student.Id,
                                                   sic.Student.IxmenexCode,
                                                   sic.Student.Person.Fio,
                                                   className,
                                                   sic.SchoolClass == null,
                                                   sic.Student.Person.BirthDate,
                                                   isMental);
            return new DtoStudentBaseGridItem(sic.Student.Id,
                                               sic.Student.IxmenexCode,
                                               sic.Student.Person.Fio,
                                               className,
                                               true,
                                               sic.Student.Person.BirthDate,
                                               isMental);
        }

        public DtoMigrationMessage ToDtoMigrationMessage(MigrationMessage message) {
            var result = new DtoMigrationMessage();
            FillDtoMigrationMessage(message, result);
            return result;
        }

        public DtoMigrationMessageLight ToDtoMigrationMessageLight(MigrationMessage message) {
            var result = new DtoMigrationMessageLight();
            FillDtoMigrationMessage(message, result);
            return result;
        }

        /// <summary>
        /// Shared filler for both message DTOs. The light one gets id, delivered flag, type and
        /// title; the full one also receives the deserialized body. The title is parsed in both
        /// cases, so a body without a title element makes either conversion throw.
        /// </summary>
        private static void FillDtoMigrationMessage(MigrationMessage mm, DtoMigrationMessageLight mml) {
            mml.Id = mm.Id;
            mml.Read = mm.Delivered;
            mml.Type = mm.Type;
            mml.Title = GetMessageTitle(mm);

            // Only the full DTO type has a Message property, so the body is deserialized just for
            // it.
            if (mml is DtoMigrationMessage) {
                ((DtoMigrationMessage)mml).Message = GetMessageContent(mm);
            }
        }

        private static object GetMessageContent(MigrationMessage mm) {
            // mm.Type is treated as a type name inside the Contracts assembly; when GetType
            // resolves nothing it returns null, and the content is null without an exception.
            Type t = Type.GetType(Assembly.CreateQualifiedName("Contracts", mm.Type));

            if (t == null) {
                return null;
            }

            // The body is decoded as UTF-8 and deserialized with a serializer built for the
            // resolved type on each call.
            using (var sr = new StringReader(Encoding.UTF8.GetString(mm.Body))) {
                XmlSerializer s = new XmlSerializer(t);
                return s.Deserialize(sr);
            }
        }

        private static string GetMessageTitle(MigrationMessage mm) {
            using (StringReader sr = new StringReader(Encoding.UTF8.GetString(mm.Body))) {
                XmlDocument dom = new XmlDocument();
                // With no resolver, DTDs and external references in the body are not fetched while
                // loading.
                dom.XmlResolver = null;
                dom.Load(sr);
                // The root element must be named after the last dot-separated segment of mm.Type,
                // e.g. a type "A.B.Notice" gives the path /Notice/Message. With no dot,
                // LastIndexOf returns -1 and the whole name is used.
                XmlNode messageNode = dom.SelectSingleNode(string.Format("/{0}/Message", mm.Type.Substring(mm.Type.LastIndexOf('.') + 1)));

                if (messageNode != null) {
                    return messageNode.InnerText;
                }

                // A body without that element is treated as an error rather than as an empty
                // title.
                throw new IxmenexException("Невозможно получить данные о теме сообщения");
            }
        }

        public DtoEgeSubject ToDto(EgeSubject egeSubject) {
            var result = new DtoEgeSubject();

            result.Id = egeSubject.Id;
            result.Subject = egeSubject.Subject.ToDtoSubject();
            result.Text = egeSubject.Text;

            return result;
        }

        public DtoTest ToDto(Test test) {
            var result = new DtoTest();

            result.Id = test.Id;
            result.Code = test.Code;
            result.ParticipantsType = TestParticipantsTypes[test.ParticipantsType];
            result.Period = test.Period;
            result.ShortText = test.ShortText;
            result.Text = test.Text;
            // Editability is asked of TestDao at the current context time, which costs one query
            // per converted test.
            result.Editable = TestDao.TestEditable(test.Id, ContextService.Now);

            // Each subject goes through ToDto(EgeSubject), which also converts its linked subject.
            result.Subjects = test.Subjects.Select(t => ToDto(t)).ToList();

            result.Version = test.Version;

            return result;
        }

        /// <summary>
        /// Copies the editable fields back onto the entity; Id and Version are not written. The
        /// subjects collection is synchronized by Utils.UpdateIndependentObjectsCollection, which
        /// is given a lookup that loads each subject by the DTO's Id through EgeSubjectDao.
        /// </summary>
        public void UpdateFromDto(Test test, DtoTest dtoTest) {
            test.Code = dtoTest.Code;
            test.ParticipantsType = dtoTest.ParticipantsType.Key;
            test.Period = dtoTest.Period;
            test.ShortText = dtoTest.ShortText;
            test.Text = dtoTest.Text;

            Utils.UpdateIndependentObjectsCollection(test.Subjects, dtoTest.Subjects, dtoSubject => EgeSubjectDao.Get(dtoSubject.Id));
        }

        public DtoOrderInfo ToDtoOrderInfo(OrderInfo orderInfo) {
            var result = new DtoOrderInfo();

            result.Id = orderInfo.Id;
            // OrderDate is read with .Value, so the order must have a date.
            result.Date = orderInfo.OrderDate.Value;
            result.OrderType = OrderTypes[orderInfo.OrderType];
            result.Number = orderInfo.Number;
            result.StudyYear = orderInfo.StudyYear.ToString();
            result.OuId = orderInfo.Ou.Id;
            result.OuShortName = orderInfo.Ou.OuShortName;
            result.OuName = orderInfo.Ou.OuName;
            result.Signer = orderInfo.Boss != null ? ToDtoSigner(orderInfo.Boss) : null;
            // A cancelling order is converted by calling this method again on its OrderInfo. A
            // chain of cancellations therefore nests one DTO inside another until it reaches an
            // order with no canceller.
            result.CanceledBy = orderInfo.CancelledBy != null ? ToDtoOrderInfo(orderInfo.CancelledBy.OrderInfo) : null;
            return result;
        }

        public DtoSigner ToDtoSigner(Stavka stavka) {
            // The signer is described by the contract id, the job's position name and the worker's
            // full name.
            return new DtoSigner(stavka.Id, stavka.Job.PositionName, stavka.Worker.Person.Fio);
        }

        /// <summary>
        /// The per-group breakdown and the total come from two separate LessonDao queries keyed by
        /// the lesson id.
        /// </summary>
        public DtoLesson ToDtoLesson(Lesson lesson) {
            return new DtoLesson {
                HoursFederal = lesson.SubjectHours.HoursFederal,
                HoursRegional = lesson.SubjectHours.HoursRegional,
                HoursSchool = lesson.SubjectHours.HoursOu,
                Subject = lesson.Subject.Text,
                StudentsByGroups = LessonDao.GetStudentByGroupCount(lesson.Id),
                TotalStudents = LessonDao.GetTotalStudentsCount(lesson.Id)
            };
        }

        public DtoStudyPlanForClassPad ToDtoStudyPlanForClassPad(StudyPlanForClass studyPlanForClass) {
            return new DtoStudyPlanForClassPad {
                StudyPlanForClassId = studyPlanForClass.Id,
                Name = studyPlanForClass.Text,
                IsFiveDay = studyPlanForClass.IsFiveDaysWeek,
                ClassType = studyPlanForClass.ClassType
            };
        }

        public DtoOuDocument ToDto(FilialInfo filialInfo) {
            // A null FilialInfo yields null, and one without a document yields a DTO with only the
            // Id set.
            if (filialInfo == null) {
                return null;
            }

            DtoOuDocument result = new DtoOuDocument { Id = filialInfo.Id };
            if (filialInfo.Document != null) {
                result.Number = filialInfo.Document.Number;
                result.Seria = filialInfo.Document.Seria;
                result.WhoGaveIt = filialInfo.Document.WhoGaveIt;
                result.DocumentType = filialInfo.Document.DocumentType;
                result.BeginDate = filialInfo.Document.BeginDate;
                result.EndDate = filialInfo.Document.EndDate;
            } 
            return result;
        }

        /// <summary>
        /// Deserializes the stored report bytes, read as UTF-8 XML, into a DtoReport; malformed XML
        /// surfaces as the serializer's InvalidOperationException.
        /// </summary>
        public DtoReport ToDtoReport(CalculatedReport calculatedReport) {
            Assembly assembly = Assembly.GetAssembly(typeof(ReportType));
            KAssert.IsNotNull(assembly);

            XmlSerializer s = new XmlSerializer(typeof(DtoReport));

            string xml = Encoding.UTF8.GetString(calculatedReport.Report);

            using (StringReader sr = new StringReader(xml)) {
                return (DtoReport)s.Deserialize(sr);
            }
        }

		public DtoMuo ToDto(MuoPassport muoPassport) {
            // Server name and code come from the passport's ApplicationServer, which must be
            // present.
            return new DtoMuo(muoPassport.Id, muoPassport.ApplicationServer.Name, muoPassport.ApplicationServer.Code);
        }

        /// <summary>
        /// Optional references map to null when absent. Ukp becomes a DtoUkp holding its id and
        /// name, and the class master is converted with ToDtoWorker.
        /// </summary>
        public DtoNewSchoolClass ToDtoNewSchoolClass(SchoolClass schoolClass) {
            return new DtoNewSchoolClass() {
                ClassType = schoolClass.ClassType,
                Letter = schoolClass.Letter,
                Schedule = schoolClass.StudyingSchedule,
                Ukp = schoolClass.Ukp == null ? null : new DtoUkp { Id = schoolClass.Ukp.Id, Text = schoolClass.Ukp.Name },
                Properties = new DtoSchoolClassProperties {
                    ClassMaster = schoolClass.ClassMaster != null ? schoolClass.ClassMaster.ToDtoWorker() : null,
                    ClassMasterType = schoolClass.ClassMasterType,
                    CorrectionClassType = schoolClass.CorrectionType,
                    EducationFormType = schoolClass.EducationFormType,
                    IsCompensatoryClass = schoolClass.Compensatory,
                    Language = schoolClass.Language,
                    SmenaType = schoolClass.Smena,
                    StudyPeriodType = schoolClass.StudyPeriodType
                }
            };
        }
    }
}
