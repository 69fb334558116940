/*
 * Checks class marks and tests through MarkService and TestService on a shared server fixture, as
 * the OU1 administrator. Nothing is shared between tests. Each one builds its own class with a
 * distinct letter through ClassWithLesson, so the tests don't collide in the common database. That
 * helper returns ids in a fixed order: class, lesson, test subject, then each student's id and
 * class record id. NewTest creates a test and finds its id by code. Tests set a test's period
 * straight in the database to move it from not begun to begun, which decides what may still be
 * edited. Dispose sets the owner back to CENTER.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.MigrationMessages.Xml;
using Contracts.DTO.StudersPad;
using Contracts.DTO.Test;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Objects;
using DB.Services.Interfaces;
using NHibernate;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Marks of a class's lesson and tests (participants, marks, import) through the wired MarkService and
    /// TestService, on OU1's school server as its administrator.
    /// </summary>
    [Collection("server")]
    public class MarkTests : IDisposable
    {
        private readonly ServerFixture server;
        private readonly IMarkService marks;
        private readonly ITestService tests;

        public MarkTests(ServerFixture server)
        {
            this.server = server;
            marks = server.Get<IMarkService>("MarkService");
            tests = server.Get<ITestService>("TestService");
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "OU1");
            server.Get<ILogonService>("LogonService").Login("ouadmin", "ouadmin");
            // Each test starts as the OU1 administrator, which the privilege checks and the
            // district test depend on.
            server.Get<IContextService>("ContextService").ResetNow();
        }

        public void Dispose()
        {
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "CENTER");
        }

        /// <summary>A class of OU1 divided into quarters, its students (with a document each, in OU1) and a lesson of its whole class.</summary>
        private long[] ClassWithLesson(ClassType type, string letter, params string[] families)
        {
            // The class is created through the service, so its default group comes from there.
            // Without that group the SingleOrDefault below would return null and the loop would
            // fail.
            var classes = server.Get<ISchoolClassService>("SchoolClassService");
            classes.SaveNewSchoolClass(new DtoNewSchoolClass { ClassType = type, Letter = letter, Properties = new DtoSchoolClassProperties() });
            long classId = classes.GetSchoolClasses(type).Single(c => c.Letter == letter).SchoolClassId;
            return server.Session(s =>
                               {
                                   var schoolClass = s.Get<SchoolClass>(classId);
                                   schoolClass.StudyPeriodType = StudyPeriodType.Четверть;
                                   var group = s.QueryOver<StudentGroup>().Where(g => g.SchoolClass.Id == classId && g.IsDefault).SingleOrDefault();
                                   var ids = new List<long> { classId };
                                   foreach (string family in families)
                                   {
                                       var student = new Student { IxmenexCode = family };
                                       student.Person.Fio.Family = family;
                                       s.Save(student);
                                       var sic = new StudentInClass { Student = student, SchoolClass = schoolClass, ClassType = type, Period = new Period(DateTime.Now.AddDays(-30), null) };
                                       s.Save(sic);
                                       group.StudentInClasses.Add(sic);
                                       // The document series is the class letter and the number is
                                       // the family. MarksTable rows find the students by exactly
                                       // these two values.
                                       s.Save(new StudentDocument { Student = student, Seria = letter, Number = family, DocType = DocumentType.Паспорт });
                                       s.Save(new StudentInOu { Student = student, Ou = s.Get<Ou>(server.Data.Ou.Id), Period = new Period(DateTime.Now.AddDays(-30), null) });
                                       ids.Add(student.Id);
                                       ids.Add(sic.Id);
                                   }
                                   var plan = new StudyPlanForClass { Text = letter, StudyPlan = s.Get<StudyPlan>(server.Data.Plan.Id), ClassType = type };
                                   s.Save(plan);
                                   var hours = new SubjectHours { StudyPlan = plan, GroupSubject = GroupSubject.Физика, HoursFederal = 2 };
                                   s.Save(hours);
                                   var subject = new Subject { Text = "Физика " + letter, ShortText = "Ф" + letter };
                                   s.Save(subject);
                                   var lesson = new Lesson { Subject = subject, SubjectHours = hours };
                                   lesson.Groups.Add(group);
                                   s.Save(lesson);
                                   // Inserted in front of the students, so the lesson is always at
                                   // index 1 and the test subject at index 2.
                                   ids.Insert(1, lesson.Id);
                                   var ege = new EgeSubject { Subject = subject, Text = "ЕГЭ " + letter, Year = DateTime.Now.Year };
                                   s.Save(ege);
                                   ids.Insert(2, ege.Id);
                                   return ids.ToArray();
                               });
        }

        private static Dictionary<AbsenceType, int> Absences(int sickness, int without, int with)
        {
            // The three absence counts in a fixed order: sickness, without reason, with reason.
            return new Dictionary<AbsenceType, int> { { AbsenceType.AbsenceSickness, sickness }, { AbsenceType.AbsenceWithoutReason, without }, { AbsenceType.AbsenceWithReason, with } };
        }

        [Fact]
        public void MarksAndAbsencesOfAClassAreSavedReadBackCountedAndRemoved()
        {
            // ids: class, lesson, ege subject, then student and its class record for each family
            long[] ids = ClassWithLesson(ClassType.VIIкласс, "М", "Алексеев", "Борисов");
            // A fresh class lists its students in family order, with no marks yet.
            DtoSchoolClassMarks empty = marks.GetMarksForSchoolClass(ids[0], ids[1]);
            Assert.Equal(new[] { "Алексеев", "Борисов" }, empty.Marks.Select(m => m.StudentFio).ToArray());
            Assert.All(empty.Marks, m => Assert.Empty(m.Marks));

            var quarter = new DtoMarkType { Id = -1, StandardMarkType = StandardMarkType.Quarter1, ShortText = "1ч" };
            // A mark type with StandardMarkType.None is the teacher's own type. Id -1 makes it
            // new, like the quarter type.
            var own = new DtoMarkType { Id = -1, StandardMarkType = StandardMarkType.None, ShortText = "кр", Description = "Контрольная" };
            empty.Marks[0].Marks[(uint)StandardMarkType.Quarter1] = new DtoStudentMark { Id = -1, Value = MarkValue.Five, DtoMarkType = quarter };
            // The own type goes under a negative key, apart from the keys made from standard
            // types.
            empty.Marks[0].Marks[-2] = new DtoStudentMark { Id = -1, Value = MarkValue.Three, DtoMarkType = own };
            empty.Marks[0].Absences[StandardMarkType.Quarter1] = Absences(2, 1, 0);
            empty.Marks[1].Marks[(uint)StandardMarkType.Quarter1] = new DtoStudentMark { Id = -1, Value = MarkValue.Four, DtoMarkType = quarter };
            empty.Marks[1].Absences[StandardMarkType.Quarter1] = Absences(0, 0, 3);
            marks.SaveMarksForSchoolClass(empty);

            DtoSchoolClassMarks saved = marks.GetMarksForSchoolClass(ids[0], ids[1]);
            DtoStudentWithMarks first = saved.Marks[0], second = saved.Marks[1];
            Assert.Equal(MarkValue.Five, first.Marks[(uint)StandardMarkType.Quarter1].Value);
            // After saving, the own type's mark is found by its StandardMarkType rather than by
            // the key it was written under.
            Assert.Equal("кр", first.Marks.Values.Single(m => m.DtoMarkType.StandardMarkType == StandardMarkType.None).DtoMarkType.ShortText);
            Assert.Equal(MarkValue.Four, second.Marks[(uint)StandardMarkType.Quarter1].Value);
            Assert.Equal(2, first.Absences[StandardMarkType.Quarter1][AbsenceType.AbsenceSickness]);
            Assert.Equal(3, second.Absences[StandardMarkType.Quarter1][AbsenceType.AbsenceWithReason]);
            Assert.Contains(marks.GetMarksStat(StandardMarkType.Quarter1), x => x.Subject == "Физика М" && x.Mark == MarkValue.Five && x.Count == 1);

            // reading all marks lets a teacher save only the marks of the classes he leads
            server.Session(s => SchoolData.NewUser(s, "reader", "Чтение оценок", s.Get<Worker>(server.Data.Teacher.Id), s.Get<ApplicationServer>(server.Data.Ou.ApplicationServer.Id),
                                                   Contracts.Privilege.ReadMarks, Contracts.Privilege.SaveOwnMarksAlways));
            server.Get<ILogonService>("LogonService").Login("reader", "reader");
            Assert.Throws<InsufficientPrivilegeException>(() => marks.SaveMarksForSchoolClass(saved));
            server.Get<ILogonService>("LogonService").Login("ouadmin", "ouadmin");

            // the mark of the first student removed, the teacher's own mark type left out: it goes with its marks
            first.Marks[(uint)StandardMarkType.Quarter1].Value = MarkValue.Unset;
            foreach (DtoStudentWithMarks student in saved.Marks)
                foreach (var key in student.Marks.Where(m => m.Value.DtoMarkType.StandardMarkType == StandardMarkType.None).Select(m => m.Key).ToList())
                    student.Marks.Remove(key);
            marks.SaveMarksForSchoolClass(saved);

            DtoSchoolClassMarks after = marks.GetMarksForSchoolClass(ids[0], ids[1]);
            Assert.Equal(MarkValue.Unset, after.Marks[0].Marks[(uint)StandardMarkType.Quarter1].Value);
            // Only the Quarter1 entry is left, because the own type was removed together with its
            // mark.
            Assert.Single(after.Marks[0].Marks);
            Assert.Equal(MarkValue.Four, after.Marks[1].Marks[(uint)StandardMarkType.Quarter1].Value);
            // Once the five is unset, the statistics no longer count it.
            Assert.DoesNotContain(marks.GetMarksStat(StandardMarkType.Quarter1), x => x.Subject == "Физика М" && x.Mark == MarkValue.Five);
        }

        private DtoTest NewTest(string code, long egeSubjectId, DateTime begin)
        {
            // Participants are eleventh-graders, and the test runs for 30 days from begin with one
            // test subject.
            var types = server.Get<IDictionaryService>("DictionaryService").GetEnum<TestParticipantsType, TestParticipantsTypeEx>();
            var dto = new DtoTest
                          {
                              Id = -1, Code = code, Text = "Испытание " + code, ShortText = code, ParticipantsType = types[TestParticipantsType.XIкласс],
                              Period = new Period(begin, begin.AddDays(30)), Subjects = new List<DtoEgeSubject> { new DtoEgeSubject { Id = egeSubjectId } }
                          };
            // Save returns the version, not the id, so the id is looked up by the test's unique
            // code.
            dto.Version = tests.Save(dto);
            dto.Id = tests.GetAll(server.Data.Ou.ApplicationServer.Id).Single(t => t.Code == code).Id;
            return dto;
        }

        [Fact]
        public void TestsAreMadeListedReadAndDeletedButNotOnceBegun()
        {
            long[] ids = ClassWithLesson(ClassType.XIкласс, "Е");
            DtoTest test = NewTest("T9-E", ids[2], DateTime.Today.AddDays(10));
            // A test saved for the first time has version 1.
            Assert.Equal(1, test.Version);
            Assert.Equal("ЕГЭ Е", tests.Get(test.Id).Subjects.Single().Text);
            Assert.True(tests.Get(test.Id).Editable);
            Assert.Contains(tests.GetAllForReport(server.Data.Region.Id), t => t.Code == "T9-E");
            tests.Delete(test.Id);
            Assert.DoesNotContain(tests.GetAll(server.Data.Ou.ApplicationServer.Id), t => t.Code == "T9-E");

            DtoTest begun = NewTest("T9-B", ids[2], DateTime.Today.AddDays(10));
            // Moving the start to yesterday, straight in the database, makes the test begun.
            server.Session(s => s.Get<Test>(begun.Id).Period = new Period(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(5)));
            begun = tests.Get(begun.Id);
            Assert.False(begun.Editable);
            begun.Text = "Другое";
            // Once begun, the test can be neither changed nor deleted.
            Assert.Throws<TestNotEditableException>(() => tests.Save(begun));
            Assert.Throws<TestNotEditableException>(() => tests.Delete(begun.Id));
        }

        private static DataTable MarksTable(params string[][] rows)
        {
            var table = new DataTable();
            foreach (string column in new[] { "Документ серия", "Документ номер", "Оценка", "Балл" })
                table.Columns.Add(column);
            foreach (string[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        [Fact]
        public void ParticipantsAreChosenMarkedAndImported()
        {
            // ids: class, lesson, ege subject, then student and class record of Веселов, Громов, Демин
            long[] ids = ClassWithLesson(ClassType.XIкласс, "Т", "Веселов", "Громов", "Демин");
            DtoTest test = NewTest("T9-T", ids[2], DateTime.Today.AddDays(10));
            Assert.Contains(tests.GetParticipants(TestParticipantsType.XIкласс), p => p.StudentInClassId == ids[4] && p.Fio == "Веселов");
            // False while the test has no participants yet.
            Assert.False(tests.CheckParticipants(test.Id, ids[2]));

            DtoTestParticipants participants = tests.GetTestParticipants(test.Id, ids[2]);
            Assert.True(participants.Editable);
            // ids[4] and ids[6] are the class records of the first two students. The third stays
            // out.
            participants.Participants = new List<DtoTestParticipant> { new DtoTestParticipant { StudentInClassId = ids[4] }, new DtoTestParticipant { StudentInClassId = ids[6] } };
            tests.SaveParticipants(participants);
            Assert.Equal(new[] { "Веселов", "Громов" }, tests.GetTestParticipants(test.Id, ids[2]).Participants.Select(p => p.Fio).ToArray());
            Assert.True(tests.CheckParticipants(test.Id, ids[2]));

            // marks only once the test has begun
            Assert.Throws<TestNotEditableException>(() => tests.SaveMarks(tests.GetTestMarks(test.Id, ids[2])));
            server.Session(s => s.Get<Test>(test.Id).Period = new Period(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(5)));
            DtoTestMarks testMarks = tests.GetTestMarks(test.Id, ids[2]);
            // Marks[0] is the first participant, in family order.
            testMarks.Marks[0].Mark5 = 5;
            testMarks.Marks[0].Mark100 = 90;
            tests.SaveMarks(testMarks);
            Assert.Equal(90, tests.GetTestMarks(test.Id, ids[2]).Marks[0].Mark100);

            // a document of no student, then one of a student who is not a participant: nothing is saved
            IDictionary<XmlTestMark, string> errors = tests.ImportMarks(test.Id, ids[2], MarksTable(new[] { "Т", "Громов", "4", "70" }, new[] { "Т", "Никто", "3", "40" }));
            Assert.Equal("Ученик не принадлежит известным ОУ", errors.Single(e => e.Key.DocNumber == "Никто").Value);
            // Now the bad row names a student who is not a participant.
            errors = tests.ImportMarks(test.Id, ids[2], MarksTable(new[] { "Т", "Громов", "4", "70" }, new[] { "Т", "Демин", "2", "10" }));
            Assert.Equal("Ученик не найден в тестировании", errors.Single(e => e.Key.DocNumber == "Демин").Value);
            // The valid row in that import was not saved either, so one bad row rejects the whole
            // table.
            Assert.Null(tests.GetTestMarks(test.Id, ids[2]).Marks[1].Mark5);

            // The same valid row alone gives no errors and is saved.
            Assert.Empty(tests.ImportMarks(test.Id, ids[2], MarksTable(new[] { "Т", "Громов", "4", "70" })));
            DtoTestParticipantMark imported = tests.GetTestMarks(test.Id, ids[2]).Marks[1];
            Assert.Equal("Громов", imported.Fio.Family);
            Assert.Equal(4, imported.Mark5);
            Assert.Equal(70, imported.Mark100);

            // participants taken out keep no row; the rest keep their marks
            participants = tests.GetTestParticipants(test.Id, ids[2]);
            // Only the second participant is kept, and his imported mark survives the change.
            participants.Participants = participants.Participants.Where(p => p.StudentInClassId == ids[6]).ToList();
            tests.SaveParticipants(participants);
            Assert.Equal(70, tests.GetTestMarks(test.Id, ids[2]).Marks.Single().Mark100);
        }

        [Fact]
        public void ImportOnTheDistrictServerSendsTheMarksToTheSchool()
        {
            long[] ids = ClassWithLesson(ClassType.XIкласс, "Р", "Жуков");
            // The test began yesterday, so marks can be imported at once.
            DtoTest test = NewTest("T9-R", ids[2], DateTime.Today.AddDays(-1));
            var factory = server.Get<ISessionFactory>("SessionFactory");
            // The owner and the login switch to the district server. Dispose sets the owner back.
            SchoolData.SetOwner(factory, "MUO1");
            server.Get<ILogonService>("LogonService").Login("muoadmin", "muoadmin");

            // On the district server the import itself succeeds with no errors.
            Assert.Empty(tests.ImportMarks(test.Id, ids[2], MarksTable(new[] { "Р", "Жуков", "5", "99" })));
            // The import leaves one message addressed to the school's application server.
            MigrationMessage message = server.Session(s => s.QueryOver<MigrationMessage>().List().Single(m => m.Receiver != null && m.Receiver.Id == server.Data.Ou.ApplicationServer.Id));
            var dto = server.Get<IConverterService>("ConverterService").ToDtoMigrationMessage(message);
            Assert.Equal("Испытание T9-R", dto.Title);
            // The message carries the test id and the marks as XML containing the student's
            // family.
            var sent = (Contracts.DTO.MigrationMessages.TestMarksMessage)dto.Message;
            Assert.Equal(test.Id, sent.TestId);
            Assert.Contains("Жуков", sent.XmlMarks);
        }
    }
}
