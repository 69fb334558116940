/*
 * Exercises the class services on a school server. Each test logs in as the school administrator,
 * creates its own classes under type and letter pairs that no other test uses, so they all fit in
 * the shared database, and reads them back through the listing and view methods. Helpers write
 * what the services do not expose, such as enrolled students, lessons and marks, straight through
 * a fixture session. The constructor makes OU1 the owner and Dispose hands ownership back to
 * CENTER, so every test runs between those two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudersPad;
using Contracts.DTO.StudyPlan;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Objects;
using NHibernate;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Classes of OU1's plan for this year, their complects, groups and lessons, through the wired
    /// services, on OU1's school server (OU1 made the owner of the database), as its administrator
    /// and as a class master.
    /// </summary>
    [Collection("server")]
    public class SchoolClassTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly ILogonService logon;
        private readonly ISchoolClassService classes;
        private readonly IContextService context;

        public SchoolClassTests(ServerFixture server)
        {
            this.server = server;
            logon = server.Get<ILogonService>("LogonService");
            classes = server.Get<ISchoolClassService>("SchoolClassService");
            context = server.Get<IContextService>("ContextService");
            // xUnit creates an instance per test, so ownership is set again before every test.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "OU1");
        }

        public void Dispose()
        {
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "CENTER");
        }

        /// <summary>Each test logs in itself: the session id lives in the test's own call context.</summary>
        private void LoginAdmin()
        {
            // The administrator logs in with the user name as the password, and the context's
            // current time is reset after the login.
            logon.Login("ouadmin", "ouadmin");
            context.ResetNow();
        }

        /// <summary>
        /// Saves the class through the service and then finds it by type and letter, since saving
        /// does not return it. Single throws if another class already has the same type and letter.
        /// </summary>
        private DtoSchoolClass NewClass(ClassType type, string letter, EducationFormType form = EducationFormType.Дневная, long? classMasterId = null)
        {
            classes.SaveNewSchoolClass(new DtoNewSchoolClass
                                           {
                                               ClassType = type, Letter = letter,
                                               Properties = new DtoSchoolClassProperties
                                                                {
                                                                    EducationFormType = form,
                                                                    ClassMaster = classMasterId.HasValue ? new DtoWorker { Id = classMasterId.Value } : null
                                                                }
                                           });
            return classes.GetSchoolClasses(type).Single(c => c.Letter == letter);
        }

        /// <summary>
        /// Enrols a student from 30 days ago with no end date, both in the class and in its default
        /// group. If the class has no default group, SingleOrDefault returns null and the Add
        /// throws.
        /// </summary>
        private void Enrol(long schoolClassId, string family)
        {
            server.Session(s =>
                        {
                            var student = new Student { IxmenexCode = family };
                            student.Person.Fio.Family = family;
                            s.Save(student);
                            var schoolClass = s.Get<SchoolClass>(schoolClassId);
                            var sic = new StudentInClass { Student = student, SchoolClass = schoolClass, ClassType = schoolClass.ClassType, Period = new Period(DateTime.Now.AddDays(-30), null) };
                            s.Save(sic);
                            s.QueryOver<StudentGroup>().Where(g => g.SchoolClass.Id == schoolClassId && g.IsDefault).SingleOrDefault().StudentInClasses.Add(sic);
                            return student;
                        });
        }

        [Fact]
        public void ClassesAreCreatedListedViewedAndSaved()
        {
            LoginAdmin();
            // Type V with letter А gives the text 5А.
            DtoSchoolClass created = NewClass(ClassType.Vкласс, "А");

            Assert.Equal("5А", created.Text);
            Assert.Contains(classes.GetSchoolClasses(), c => c.SchoolClassId == created.SchoolClassId);
            Assert.Contains(classes.GetSchoolClassesByDate(DateTime.Now), c => c.SchoolClassId == created.SchoolClassId);
            Assert.Contains(classes.GetSchoolClasses(server.Data.Plan.Id, DateTime.Now), c => c.SchoolClassId == created.SchoolClassId);
            // A null class type lists no classes.
            Assert.Empty(classes.GetSchoolClasses((ClassType?)null));
            Assert.Contains("А", classes.GetExistLettersForParrallels()[ClassType.Vкласс]);
            Assert.Equal("5А", classes.GetDtoSchoolClass(created.SchoolClassId).Text);
            Assert.Contains(classes.GetSchoolClassesForPad(server.Data.Plan.Id, DateTime.Now), c => c.SchoolClassId == created.SchoolClassId);

            Enrol(created.SchoolClassId, "Петров");
            DtoSchoolClassView view = classes.GetDtoSchoolClassView(created.SchoolClassId);
            Assert.Equal("Петров", view.Students.Single().Fio.Family);
            // A new class has only one group, the whole class, named after the class text.
            DtoStudentGroupWithStudents whole = view.Groups.Groups.Single();
            Assert.Equal("5А.Весь класс", whole.GroupName);
            Assert.Equal("Петров", whole.Students.Single().Fio.Family);

            // The new load, the emptied group and its new name are saved together; the student
            // stays in the class.
            view.Education.MaxLoad = 30;
            whole.Students.Clear();
            whole.GroupName = "5А.Все";
            // The save returns the new version, and the next read reports the same version.
            long version = classes.SaveSchoolClass(view);
            DtoSchoolClassView saved = classes.GetDtoSchoolClassView(created.SchoolClassId);
            Assert.Equal(version, saved.Version);
            Assert.Equal(30, saved.Education.MaxLoad);
            Assert.Empty(saved.Groups.Groups.Single(g => g.GroupName == "5А.Все").Students);

            // A version that differs from the stored one is refused, so a stale view cannot
            // overwrite the class.
            view.Version = version + 1;
            Assert.Throws<ObjectVersionException>(() => classes.SaveSchoolClass(view));

            // a new class with no properties; a user who sees and edits only the education load (no properties section)
            classes.SaveNewSchoolClass(new DtoNewSchoolClass { ClassType = ClassType.Xкласс, Letter = "Н" });
            Assert.Contains(classes.GetSchoolClasses(ClassType.Xкласс), c => c.Letter == "Н");
            // A user on the school's server with only the two education load privileges.
            server.Session(s => SchoolData.NewUser(s, "load", "Нагрузка класса", null, s.Get<Ou>(server.Data.Ou.Id).ApplicationServer,
                                                   Privilege.SchoolClassEducationLoad, Privilege.UpdateSchoolClassEducationLoad));
            logon.Logout();
            logon.Login("load", "load");
            view = classes.GetDtoSchoolClassView(created.SchoolClassId);
            // Without the privileges for properties, the view has no properties, yet the load can
            // still be saved.
            Assert.Null(view.Properties);
            view.Education.MaxLoad = 32;
            classes.SaveSchoolClass(view);
            Assert.Equal(32, classes.GetDtoSchoolClassView(created.SchoolClassId).Education.MaxLoad);
        }

        /// <summary>
        /// Adding a group saves. A later save that removes that group and also adds an unknown
        /// student throws, and the group is still there afterwards, so nothing from the failed save
        /// was written.
        /// </summary>
        [Fact]
        public void AFailedSaveLeavesNothingWritten()
        {
            LoginAdmin();
            DtoSchoolClass created = NewClass(ClassType.VIкласс, "З");
            DtoSchoolClassView view = classes.GetDtoSchoolClassView(created.SchoolClassId);
            view.Groups.Groups.Add(new DtoStudentGroupWithStudents { GroupName = "6З.Группа", SchoolClass = created });
            classes.SaveSchoolClass(view);
            view = classes.GetDtoSchoolClassView(created.SchoolClassId);
            Assert.Equal(2, view.Groups.Groups.Count);

            view.Groups.Groups.Remove(view.Groups.Groups.Single(g => g.GroupName == "6З.Группа"));
            // An id with no student behind it, which makes the save fail.
            view.Groups.Groups.Single().Students.Add(new DtoStudent { Id = 123456789 });
            Assert.Throws<Contracts.Exceptions.ObjectDeletedException>(() => classes.SaveSchoolClass(view));

            Assert.Contains(classes.GetDtoSchoolClassView(created.SchoolClassId).Groups.Groups, g => g.GroupName == "6З.Группа");
        }

        /// <summary>
        /// Delete returns true only for a class without students; deleting the same class a second
        /// time returns false.
        /// </summary>
        [Fact]
        public void OnlyAClassWithoutStudentsIsDeleted()
        {
            LoginAdmin();
            DtoSchoolClass empty = NewClass(ClassType.IIкласс, "Д");
            DtoSchoolClass full = NewClass(ClassType.IIкласс, "Е");
            Enrol(full.SchoolClassId, "Сидоров");

            Assert.True(classes.DeleteSchoolClass(empty.SchoolClassId));
            Assert.False(classes.DeleteSchoolClass(full.SchoolClassId));
            Assert.False(classes.DeleteSchoolClass(empty.SchoolClassId));
            Assert.DoesNotContain(classes.GetSchoolClasses(ClassType.IIкласс), c => c.Letter == "Д");
            Assert.Contains(classes.GetSchoolClasses(ClassType.IIкласс), c => c.Letter == "Е");
        }

        /// <summary>
        /// Next year's structure lists every class type and moves each of this year's classes one
        /// type up. The eleventh grade has no type above it, so its class does not reach the
        /// twelfth.
        /// </summary>
        [Fact]
        public void NextYearStructureMovesLastYearsClassesUpAGrade()
        {
            LoginAdmin();
            NewClass(ClassType.IIIкласс, "Ж");
            NewClass(ClassType.XIкласс, "Ж");

            IList<DtoSchoolClassParallel> structure = classes.GetClassStructure(server.Data.NextYear.Id);

            // One parallel for each ClassType value.
            Assert.Equal(Enum.GetValues(typeof(ClassType)).Length, structure.Count);
            Assert.Contains(structure.Single(p => p.ClassType.Key == ClassType.IVкласс).SchoolClasses,
                            c => c.Letter == "Ж" && c.ClassType == ClassType.IVкласс);
            Assert.DoesNotContain(structure.Single(p => p.ClassType.Key == ClassType.XIIкласс).SchoolClasses, c => c.Letter == "Ж");
        }

        /// <summary>
        /// A complect groups classes of one type under a text. A blank text is refused, a class
        /// already in a complect cannot join another, and a class of another education form is
        /// refused.
        /// </summary>
        [Fact]
        public void ComplectsAreValidatedFilledCountedAndRemoved()
        {
            LoginAdmin();
            DtoSchoolClass a = NewClass(ClassType.VIIкласс, "А");
            DtoSchoolClass b = NewClass(ClassType.VIIкласс, "Б");
            DtoSchoolClass evening = NewClass(ClassType.VIIкласс, "В", EducationFormType.Вечерняя);
            long plan = server.Data.Plan.Id;
            // The count before any complect exists, used for comparison later.
            long before = classes.GetClassesAndComplectsCountByRange(plan, ClassType.VIIкласс, ClassType.VIIкласс);

            Assert.Throws<ServerValidationException>(() => classes.SaveClassComplect(new DtoClassComplect { Text = " ", ClassType = ClassType.VIIкласс }));
            var dto = new DtoClassComplect { Text = "7АБ", ClassType = ClassType.VIIкласс };
            dto.DtoSchoolClasses.Add(a);
            classes.SaveClassComplect(dto);
            DtoClassComplect complect = classes.GetClassComplectList().Single(c => c.Text == "7АБ");

            // Adding returns null on success and a message otherwise. Adding the same class twice,
            // or adding the evening class, both return a message.
            Assert.Null(classes.AddClassToClassComplect(b.SchoolClassId, complect.Id));
            Assert.NotNull(classes.AddClassToClassComplect(b.SchoolClassId, complect.Id));
            Assert.NotNull(classes.AddClassToClassComplect(evening.SchoolClassId, complect.Id));
            Assert.Equal(2, classes.GetClassComplectList().Single(c => c.Id == complect.Id).DtoSchoolClasses.Count);
            // Two classes in one complect count as one, so the total drops by one.
            Assert.Equal(before - 1, classes.GetClassesAndComplectsCountByRange(plan, ClassType.VIIкласс, ClassType.VIIкласс));
            Assert.Equal(before - 1, classes.GetClassesAndComplectsCountWithOutCorrByRange(plan, ClassType.VIIкласс, ClassType.VIIкласс));

            var other = new DtoClassComplect { Text = "7Б", ClassType = ClassType.VIIкласс };
            other.DtoSchoolClasses.Add(b);
            // b is already in 7АБ, so a complect containing it is refused.
            Assert.Throws<ServerValidationException>(() => classes.SaveClassComplect(other));

            classes.RemoveClassComplect(complect.Id);
            Assert.DoesNotContain(classes.GetClassComplectList(), c => c.Id == complect.Id);
        }

        [Fact]
        public void AClassMasterSeesOnlyTheClassesHeLeads()
        {
            LoginAdmin();
            long teacher = server.Data.Teacher.Id;
            // The class master is the fixture's teacher, who logs in as teacher.
            DtoSchoolClass his = NewClass(ClassType.VIIIкласс, "А", classMasterId: teacher);
            DtoSchoolClass other = NewClass(ClassType.VIIIкласс, "Б");
            Assert.Contains(classes.GetClassesByClassMaster(teacher, server.Data.Plan.Id), c => c.SchoolClassId == his.SchoolClassId);
            // The administrator is not this class's master, so the check is false even for the new
            // class.
            Assert.False(classes.IsCurrentUserClassMaster(his.SchoolClassId));
            logon.Logout();

            logon.Login("teacher", "teacher");
            Assert.True(classes.IsCurrentUserClassMaster(his.SchoolClassId));
            Assert.False(classes.IsCurrentUserClassMaster(other.SchoolClassId));
            // For a class master, the pad list holds only his own class, while the full class list
            // needs a privilege he does not have.
            Assert.Equal(new[] { his.SchoolClassId }, classes.GetSchoolClassesForPad(server.Data.Plan.Id, DateTime.Now).Select(c => c.SchoolClassId).ToArray());
            Assert.NotNull(classes.GetDtoSchoolClassView(his.SchoolClassId).Properties);
            Assert.Throws<InsufficientPrivilegeException>(() => classes.GetSchoolClasses());
        }

        /// <summary>
        /// Checks the default group's lessons, and whether a lesson, its hours and its plan report
        /// having lessons and marks.
        /// </summary>
        [Fact]
        public void GroupsAndLessonsAnswerForTheirLessonsAndMarks()
        {
            LoginAdmin();
            DtoSchoolClass created = NewClass(ClassType.IXкласс, "А");
            var groups = server.Get<IStudentGroupService>("StudentGroupService");
            var lessons = server.Get<ILessonService>("LessonService");
            DtoStudentGroup whole = groups.GetDefault(created.SchoolClassId);
            Assert.Equal("9А.Весь класс", whole.Text);
            Assert.Contains(groups.GetForClassType(ClassType.IXкласс), g => g.Id == whole.Id);
            Assert.Empty(groups.GetForClassType(null));

            // The plan, hours, subject and a lesson on the default group are written directly; the
            // ids come back in the order lesson, hours, plan.
            long[] ids = server.Session(s =>
                                     {
                                         var plan = new StudyPlanForClass { Text = "9 класс", StudyPlan = s.Get<StudyPlan>(server.Data.Plan.Id), ClassType = ClassType.IXкласс };
                                         s.Save(plan);
                                         var hours = new SubjectHours { StudyPlan = plan, GroupSubject = GroupSubject.Математика, HoursFederal = 5 };
                                         s.Save(hours);
                                         var subject = new Subject { Text = "Алгебра", ShortText = "Алг" };
                                         s.Save(subject);
                                         var lesson = new Lesson { Subject = subject, SubjectHours = hours };
                                         lesson.Groups.Add(s.Get<StudentGroup>(whole.Id));
                                         s.Save(lesson);
                                         return new[] { lesson.Id, hours.Id, plan.Id };
                                     });
            Assert.Equal(new[] { "Алг" }, groups.GetLessonsGroupAssignedTo(whole.Id).ToArray());
            Enrol(created.SchoolClassId, "Уроков");
            // A student enrolled after the lesson exists still appears in that lesson's list of
            // students.
            Assert.Equal("Уроков", classes.GetDtoSchoolClassView(created.SchoolClassId).Lessons.Single().StudentLesson.Single().StudentFio.Family);
            Assert.True(lessons.SubjectHoursHasLessons(ids[1]));
            Assert.True(lessons.StudyPlanHasLessons(ids[2]));
            Assert.False(lessons.LessonHasMarks(ids[0]));
            Assert.False(lessons.SubjectHoursHasMarks(ids[1]));
            Assert.False(lessons.StudyPlanHasMarks(ids[2]));

            // A single mark, even for a student outside the class, makes the lesson, its hours and
            // its plan all report marks.
            server.Session(s =>
                        {
                            var markType = new MarkType { Lesson = s.Get<Lesson>(ids[0]), ShortText = "Ч1" };
                            s.Save(markType);
                            var student = new Student();
                            s.Save(student);
                            s.Save(new StudentMark { MarkType = markType, Student = student, Mark = MarkValue.Five });
                            return markType;
                        });
            Assert.True(lessons.LessonHasMarks(ids[0]));
            Assert.True(lessons.SubjectHoursHasMarks(ids[1]));
            Assert.True(lessons.StudyPlanHasMarks(ids[2]));
        }

        /// <summary>
        /// A lesson added to a plan's hours through the study plan service is stored with its
        /// teacher and subject, and clearing the list removes it again.
        /// </summary>
        [Fact]
        public void LessonsAddedToAndRemovedFromAPlanAreSavedAndReadBack()
        {
            LoginAdmin();
            var plans = server.Get<IStudyPlanService>("StudyPlanService");
            var lessons = server.Get<ILessonService>("LessonService");
            // The ids come back in the order plan, hours, subject.
            long[] ids = server.Session(s =>
                                     {
                                         var federal = new ClassTypeInFederalPlan { ClassType = ClassType.VIIIкласс, MaxHours6Days = 36 };
                                         s.Save(federal);
                                         var plan = new StudyPlanForClass { Text = "8 класс", StudyPlan = s.Get<StudyPlan>(server.Data.Plan.Id), ClassType = ClassType.VIIIкласс, ClassTypeInFederalPlan = federal };
                                         s.Save(plan);
                                         var hours = new SubjectHours { StudyPlan = plan, GroupSubject = GroupSubject.Математика, HoursFederal = 4 };
                                         s.Save(hours);
                                         var subject = new Subject { Text = "Геометрия", ShortText = "Геом" };
                                         s.Save(subject);
                                         return new[] { plan.Id, hours.Id, subject.Id };
                                     });

            DtoStudyPlanForClass dto = plans.GetStudyPlanForClass(ids[0]);
            // The lesson names its subject only by id; reading it back fills in the short text.
            dto.Hours.Single().Lessons.Add(new DtoLessonInStudyPlan
                                               {
                                                   Subject = new DtoSubject { Id = ids[2] }, LessonType = LessonType.Учебное,
                                                   Teacher = server.Data.Teacher.ToDtoWorker()
                                               });
            plans.Save(dto);
            Assert.True(lessons.SubjectHoursHasLessons(ids[1]));
            dto = plans.GetStudyPlanForClass(ids[0]);
            DtoLessonInStudyPlan saved = plans.GetLessonInStudyPlan(dto.Hours.Single().Lessons.Single().Id);
            // The saved teacher comes back with the family of the fixture's teacher.
            Assert.Equal("Учителев", saved.Teacher.Fio.Family);
            Assert.Equal("Геом", saved.Subject.ShortText);

            // Saving the plan with an empty list removes the lesson, so the hours no longer report
            // any lessons.
            dto.Hours.Single().Lessons.Clear();
            plans.Save(dto);
            Assert.False(lessons.SubjectHoursHasLessons(ids[1]));
        }
    }
}
