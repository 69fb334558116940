/*
 * Runs the report service over one school's data, built once for the whole class. A district and a
 * school sit under the Central; a class has two current students and one who left after a day; a
 * teacher gives year marks; and an EGE test is taken by two students. The data lives in static
 * fields filled under a lock by the first constructor, so every test sees the same ids. Each
 * constructor then switches the owner and logs in, and Dispose hands ownership back to CENTER.
 * Rows are found by their first cell through Row, and most tests compare whole rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Objects;
using DB.Services.Interfaces;
using NHibernate;
using Server.Services;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Reports through the wired ReportService on the district server MUO1 (its administrator), over a school
    /// OU13 of a district MUO13 of their own: class 5Р with two students now and one who left, their teacher (a lesson with year
    /// marks 5 and 4, class master), an EGE test with both; and the report jobs of the Central server.
    /// </summary>
    [Collection("server")]
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// Makes the null check and the build of the data one step, so the data is built once.
        /// </summary>
        private static readonly object dataLock = new object();
        /// <summary>
        /// Static because xUnit creates a new instance for each test; filled by MakeData and read
        /// by every test.
        /// </summary>
        private static RegionAppServer region;
        private static Ou ou;
        private static SchoolClass schoolClass;
        private static Worker teacher;
        private static Stavka stavka;
        private static Student ivanov;
        private static Test ege;

        private readonly ServerFixture server;
        private readonly IReportService reports;
        /// <summary>
        /// The single school every report in this class is asked for.
        /// </summary>
        private readonly IList<DtoOu> ous;
        /// <summary>
        /// The bounds of the fixture year, used as the period for the period reports.
        /// </summary>
        private readonly DateTime begin, end;

        public ReportTests(ServerFixture server)
        {
            this.server = server;
            reports = server.Get<IReportService>("ReportService");
            // A set ou marks the data as already built.
            lock (dataLock)
                if (ou == null)
                    server.Session(MakeData);
            ous = new List<DtoOu> { new DtoOu { Id = ou.Id } };
            begin = server.Data.Year.Period.BeginDate.Value;
            end = server.Data.Year.Period.EndDate.Value;
            // Logs in last, once the data exists, so the reports run for the district
            // administrator.
            Login("MUO1", "muoadmin");
        }

        public void Dispose()
        {
            // Gives ownership back to CENTER, so the next test class in the collection starts from
            // it.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "CENTER");
        }

        /// <summary>
        /// Sets the owning server first, then logs in with the user name as the password, then
        /// resets the context's current time.
        /// </summary>
        private void Login(string owner, string user)
        {
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), owner);
            server.Get<ILogonService>("LogonService").Login(user, user);
            server.Get<IContextService>("ContextService").ResetNow();
        }

        /// <summary>
        /// Creates a student with a fixed birth date and places them in both the school and the
        /// class for the same period; a null end keeps them there open-ended.
        /// </summary>
        private static Student NewStudent(ISession s, string family, Sex sex, DateTime from, DateTime? to)
        {
            var student = new Student { IxmenexCode = family };
            student.Person.Fio.Family = family;
            student.Person.Sex = sex;
            student.Person.BirthDate = new DateTime(2014, 3, 1);
            s.Save(student);
            s.Save(new StudentInOu { Student = student, Ou = ou, Period = new Period(from, to) });
            var sic = new StudentInClass { Student = student, SchoolClass = schoolClass, ClassType = schoolClass.ClassType, Period = new Period(from, to) };
            s.Save(sic);
            return student;
        }

        /// <summary>
        /// Builds the whole data set in one session supplied by the fixture. Each object is saved
        /// before anything that points at it. It returns null because only the side effects matter.
        /// </summary>
        private object MakeData(ISession s)
        {
            StudyYear year = server.Data.Year;
            region = new RegionAppServer { Code = "MUO13", Name = "Район 13", Parent = s.QueryOver<ApplicationServer>().Where(a => a.Code == "CENTER").SingleOrDefault() };
            s.Save(region);
            var appServer = new SchoolAppServer { Code = "OU13", Name = "Школа №13", Parent = region };
            s.Save(appServer);
            ou = new Ou { IxmenexCode = "OU13", OuName = "Школа №13", OuShortName = "Школа №13", IsActive = true, ApplicationServer = appServer };
            s.Save(ou);
            var plan = new StudyPlan { Ou = ou, StudyYear = year };
            s.Save(plan);
            teacher = new Worker();
            teacher.Person.Fio.Family = "Предметников";
            teacher.Person.BirthDate = new DateTime(1970, 1, 1);
            s.Save(teacher);
            var job = new Job { PositionName = "Учитель" };
            s.Save(job);
            stavka = new Stavka { Worker = teacher, Job = job, StavkaPercent = 1, Period = new Period(new DateTime(2000, 9, 1), null) };
            s.Save(stavka);
            // The class spans the fixture year.
            schoolClass = new SchoolClass { ClassType = ClassType.Vкласс, Letter = "Р", ClassMaster = teacher, StudyPlan = plan, Period = new Period(year.Period.BeginDate.Value, year.Period.EndDate) };
            s.Save(schoolClass);
            DateTime first = year.Period.BeginDate.Value;
            // Two students stay and the third leaves a day after the year begins, giving the class
            // two current students and one who left for the report rows to count.
            ivanov = NewStudent(s, "Иванов", Sex.Мужской, first, null);
            Student petrova = NewStudent(s, "Петрова", Sex.Женский, first, null);
            NewStudent(s, "Сидоров", Sex.Мужской, first, first.AddDays(1));

            // The default group carries the lesson; no students are added to it here.
            var group = new StudentGroup { Text = "5Р.Весь класс", IsDefault = true, SchoolClass = schoolClass };
            s.Save(group);
            var planForClass = new StudyPlanForClass { StudyPlan = plan, ClassType = ClassType.Vкласс, Text = "5" };
            s.Save(planForClass);
            var hours = new SubjectHours { StudyPlan = planForClass, GroupSubject = GroupSubject.Математика };
            s.Save(hours);
            var math = new Subject { Text = "Математика" };
            s.Save(math);
            var lesson = new Lesson { Subject = math, SubjectHours = hours, Teacher = teacher, Groups = new List<StudentGroup> { group } };
            s.Save(lesson);
            // The year marks, 5 for one student and 4 for the other, are what the teacher, class
            // and school reports count and average.
            var yearMark = new MarkType { Lesson = lesson, ShortText = "Год", StandardMark = StandardMarkType.YearMark };
            s.Save(yearMark);
            s.Save(new StudentMark { Student = ivanov, MarkType = yearMark, Mark = MarkValue.Five });
            s.Save(new StudentMark { Student = petrova, MarkType = yearMark, Mark = MarkValue.Four });

            // The EGE subject is dated to the year after the study year's number.
            var egeMath = new EgeSubject { Subject = math, Text = "Математика", Year = year.YearNumber + 1 };
            s.Save(egeMath);
            ege = new Test { Code = "ЕГЭ13", Text = "ЕГЭ", ParticipantsType = TestParticipantsType.XIкласс, Period = new Period(year.Period.BeginDate.Value.AddDays(2), null),
                             Subjects = new List<EgeSubject> { egeMath } };
            s.Save(ege);
            // Only the first two students of the class take the test. Ivanov gets 5 and 80 and the
            // other 4 and 60, giving averages of 4.5 and 70.
            foreach (StudentInClass sic in s.QueryOver<StudentInClass>().Where(c => c.SchoolClass == schoolClass).List().Take(2))
                s.Save(new TestParticipant { Test = ege, Subject = egeMath, StudentInClass = sic, Mark5 = sic.Student == ivanov ? 5 : 4, Mark100 = sic.Student == ivanov ? 80 : 60 });
            return null;
        }

        /// <summary>
        /// Returns the cells of the one row whose first cell matches; throws if no row or more than
        /// one matches.
        /// </summary>
        private static string[] Row(DtoReport report, string first)
        {
            return report.Rows.Single(r => r.Cells[0] == first).Cells.ToArray();
        }

        [Fact]
        public void ReportListsHoldTheGeneratorsOfEachGroup()
        {
            Assert.Equal(8, reports.GetReportList(ReportGroupType.Other).Count);
            Assert.Empty(reports.GetReportList(ReportGroupType.Gos));
            Assert.Equal("РИК-83", reports.GetReportList(ReportGroupType.Gos2009).Single().Text);
        }

        [Fact]
        public void YearPeriodAndDateReportsAreComputedForTheSchools()
        {
            Assert.Equal(new[] { "Школа №13", "5Р", "2", "1", "1" }, Row(reports.GenerateOtherReport(ReportType.StudentInClass, ous, server.Data.Year.Id), "Школа №13"));
            Assert.Equal(new[] { "Школа №13", "3", "1" }, Row(reports.GeneratePeriodReport(ReportType.Movemet, ous, begin, end), "Школа №13"));
            Assert.Equal(new[] { "Школа №13", "2", "2", "1", "1", "0", "0", "100" },
                         Row(reports.GenerateDateReport(ReportType.StudyPeriodResult, ous, DateTime.Today), "Школа №13"));
            Assert.Equal("1", Row(reports.GenerateGosReport2009(ReportType.Rik83, ous, DateTime.Today), "Школа №13")[1]);
            // Rik83 goes through the 2009 entry point; the other one refuses it with a validation
            // error.
            Assert.Throws<ServerValidationException>(() => reports.GenerateGosReport(ReportType.Rik83, ous, server.Data.Year.Id));
        }

        [Fact]
        public void SpecialReportsReadClassesTeachersMarksAndTests()
        {
            // The school is chosen in the context before the special reports are requested.
            server.Get<IContextService>("ContextService").ChangeOu(ou.Id);
            Assert.Equal(new[] { "Школа №13", "0", "0" }, Row(reports.GenerateMovementReport(true, false, true, begin, end, ous), "Школа №13"));
            Assert.Equal(new[] { "Предметников", "Математика", "5Р", "2", "1", "1", "0", "0", "100", "100" },
                         Row(reports.GenerateSubjectTeacherReport(teacher.Id, StandardMarkType.YearMark, DateTime.Today), "Предметников"));
            // On the day before the year begins, the teacher's report has no rows.
            Assert.Empty(reports.GenerateSubjectTeacherReport(teacher.Id, StandardMarkType.YearMark, begin.AddDays(-1)).Rows);
            DtoReport classRuk = reports.GenerateClassRukReport(false, stavka.Id, DateTime.Today);
            Assert.Equal(new[] { "5Р", "Предметников" }, Row(classRuk, "5Р"));
            Assert.Equal(new[] { "Учитель", "Предметников" }, Row(classRuk, "Учитель"));
            // The pattern 'п*' finds a family starting with a capital П, so matching ignores case.
            Assert.Equal("Петрова", reports.GenerateStudentInClassReport(schoolClass.Id, Sex.Женский, false, null, "п*").Rows.Single().Cells[1]);
            // With no class or sex given, only the period and the flag decide, and two rows come
            // back.
            Assert.Equal(2, reports.GenerateStudentInClassReport(null, null, true, new Period(new DateTime(2014, 1, 1), null), "").Rows.Count);
            DtoReport classMarks = reports.GenerateClassMasterReport(schoolClass.Id, StandardMarkType.YearMark);
            Assert.Equal(new[] { "ФИО", "Математика" }, classMarks.Columns.ToArray());
            Assert.Equal(new[] { "Петрова", "4" }, Row(classMarks, "Петрова"));
            Assert.Equal("1", Row(reports.GenerateStudyPeriodResultReport(ous, DateTime.Today, StandardMarkType.YearMark), "Школа №13")[3]);
            // Two participants with averages of 70 points and 4.5 marks; the mark is written with
            // a decimal comma.
            Assert.Equal(new[] { "Математика", "2", "70", "4,5", "0" }, Row(reports.GenerateEgeReport(ous, true), "Математика"));
            Assert.Equal(new[] { "Школа №13", "2", "70", "4,5", "0" }, Row(reports.GenerateOtherTestReport(ous, false, ege.Id), "Школа №13"));
        }

        [Fact]
        public void PersonalReportsHoldThatPersonsData()
        {
            // Personal cards keep their labels in the first column and the values in the second.
            DtoReport card = reports.GeneratePrintStuderCardReport(ivanov.Id);
            Assert.Equal("Мужской", Row(card, "Пол")[1]);
            Assert.StartsWith("5Р с ", Row(card, "Класс")[1]);
            Assert.StartsWith("Учитель, Основная, ставка 1", Row(reports.GenerateT2Report(teacher.Id), "Должность")[1]);
            Assert.Equal(new[] { "Математика", "5" }, Row(reports.GenerateStudentTabelReport(ivanov.Id), "Математика"));
        }

        [Fact]
        public void SumAddsTheNumbersOfReportsOfOneType()
        {
            DtoReport movement = reports.GeneratePeriodReport(ReportType.Movemet, ous, begin, end);
            // Summing a report with itself doubles each number (3 and 1 become 6 and 2) and keeps
            // the school name.
            Assert.Equal(new[] { "Школа №13", "6", "2" }, Row(reports.SumReports(new[] { movement, movement }), "Школа №13"));
        }

        [Fact]
        public void Rik83HelpersAreSavedAndReadBack()
        {
            server.Get<IContextService>("ContextService").ChangeOu(ou.Id);
            // The school's only teacher gives the only helper. Saving assigns it an id, and it is
            // then found again by worker id.
            var helper = reports.GetRik83DataHelpers().Single();
            Assert.Equal(teacher.Id, helper.WorkerId);
            helper.Row36 = 18;
            helper.ProfileSubject = "Математика";
            reports.SaveRik83DataPreview(new[] { helper });
            var saved = reports.GetRik83DataHelpers(new List<long> { teacher.Id }).Single();
            Assert.Equal(18, saved.Row36);
            Assert.Equal("Математика", saved.ProfileSubject);
            Assert.True(saved.Id > 0);
        }

        [Fact]
        public void RefusedAndEmptyRequests()
        {
            // The refusals differ in type: a privilege exception, a null result for an empty
            // school list, and a validation error for a type not valid in date reports.
            Assert.Throws<InsufficientPrivilegeException>(() => reports.GenerateGosReport2009(ReportType.Movemet, ous, DateTime.Today));
            Assert.Null(reports.GenerateOtherReport(ReportType.StudentInClass, new List<DtoOu>(), server.Data.Year.Id));
            Assert.Throws<ServerValidationException>(() => reports.GenerateDateReport(ReportType.Movemet, ous, DateTime.Today));
        }

        [Fact]
        public void ReportJobsOnCentralAreCalculatedAndReadBack()
        {
            // Report jobs are run on the Central, so this test switches there; Dispose restores
            // CENTER either way.
            Login("CENTER", "admin");
            // Saves a CREATED job for the district from MakeData and the fixture year, and returns
            // its id.
            Func<ReportType, long> job = type => server.Session(s => (long)s.Save(new ReportJob
                                                                               {
                                                                                   ReportType = type, StatusType = StatusType.CREATED, QueryDate = DateTime.Now,
                                                                                   AppServerId = region.Id, StudyYearId = server.Data.Year.Id
                                                                               }));
            long rik83 = job(ReportType.Rik83), movement = job(ReportType.Movemet);
            ReportJobExecutor executor = ReportJobExecutor.Instance;
            executor.ApplicationContext = server.Context;
            // One Tick starts the work, and the loop then waits up to about 10 seconds for the
            // Rik83 job to become CALCULATED.
            executor.Tick();
            for (int i = 0; i < 100 && server.Session(s => s.Get<ReportJob>(rik83).StatusType) != StatusType.CALCULATED; i++)
                Thread.Sleep(100);

            server.Session(s =>
                        {
                            var calculated = s.Get<ReportJob>(rik83);
                            Assert.Equal(StatusType.CALCULATED, calculated.StatusType);
                            DtoReport report = server.Get<IConverterService>("ConverterService").ToDtoReport(calculated.CalculatedReport);
                            Assert.Equal("1", Row(report, "Школа №13")[1]);
                            var unsupported = s.Get<ReportJob>(movement);
                            // The movement job stays CREATED with a remark, because the executor
                            // does not take that type.
                            Assert.Equal(StatusType.CREATED, unsupported.StatusType);
                            Assert.Contains("не поддерживает", unsupported.Remark);
                            return unsupported;
                        });
            // The job logger records the end of the Rik83 generation together with its final
            // status.
            Assert.Contains(server.Get<Server.Services.Interfaces.IJobLogger>("JobLogger").Get(null, null, null),
                            l => l.Message.StartsWith("Завершена генерация отчета 'РИК-83'") && l.Message.EndsWith("со статусом 'Сформировано'"));
        }
    }
}
