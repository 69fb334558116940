/*
 * Runs a school server as a separate process on a fresh database and uses its mark and test
 * services over remoting. MarkData seeds the database through a session factory of its own, in one
 * committed transaction, before the process starts. This way the server finds the class, its two
 * students, the lesson and the test subject already stored. The test then saves and reads back
 * quarter marks and absences, marks statistics, a test with participants and marks, a table import
 * and a deletion. The server process is stopped even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Test;
using Contracts.Services;
using DB.Mapping;
using DB.Objects;
using NHibernate;
using Xunit;

namespace Server.Tests
{
    public partial class StartTests
    {
        /// <summary>A class of OU1 in quarters, two students with documents, a lesson of the whole class and a test subject; ids: class, lesson, ege subject, the two class records.</summary>
        private static long[] MarkData(ISessionFactory factory, SchoolData data)
        {
            // Everything is committed in one transaction before the factory is closed, so the
            // separately started server sees it.
            using (ISession s = factory.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                var schoolClass = new SchoolClass { ClassType = ClassType.XIкласс, Letter = "А", StudyPlan = s.Get<StudyPlan>(data.Plan.Id), StudyPeriodType = StudyPeriodType.Четверть };
                s.Save(schoolClass);
                var group = new StudentGroup { Text = "Весь класс", IsDefault = true, SchoolClass = schoolClass, StudentInClasses = new List<StudentInClass>() };
                var ids = new List<long> { schoolClass.Id };
                foreach (string family in new[] { "Иванов", "Козлов" })
                {
                    // IxmenexCode and the passport number both take the family. The import table
                    // later finds the second student by series "04" and that number.
                    var student = new Student { IxmenexCode = family };
                    student.Person.Fio.Family = family;
                    s.Save(student);
                    var sic = new StudentInClass { Student = student, SchoolClass = schoolClass, ClassType = ClassType.XIкласс, Period = new Period(DateTime.Now.AddDays(-30), null) };
                    s.Save(sic);
                    group.StudentInClasses.Add(sic);
                    s.Save(new StudentDocument { Student = student, Seria = "04", Number = family, DocType = DocumentType.Паспорт });
                    s.Save(new StudentInOu { Student = student, Ou = s.Get<Ou>(data.Ou.Id), Period = new Period(DateTime.Now.AddDays(-30), null) });
                    ids.Add(sic.Id);
                }
                // The group is saved only after both class records have been added to its list.
                s.Save(group);
                var plan = new StudyPlanForClass { Text = "11", StudyPlan = s.Get<StudyPlan>(data.Plan.Id), ClassType = ClassType.XIкласс };
                s.Save(plan);
                var hours = new SubjectHours { StudyPlan = plan, GroupSubject = GroupSubject.Химия, HoursFederal = 2 };
                s.Save(hours);
                var subject = new Subject { Text = "Химия", ShortText = "Хим" };
                s.Save(subject);
                var lesson = new Lesson { Subject = subject, SubjectHours = hours };
                lesson.Groups.Add(group);
                s.Save(lesson);
                var ege = new EgeSubject { Subject = subject, Text = "Химия", Year = DateTime.Now.Year };
                s.Save(ege);
                tx.Commit();
                // After the loop the list is class, record 1, record 2. Inserting at index 1 makes
                // it class, lesson, ege subject, record 1, record 2.
                ids.InsertRange(1, new[] { lesson.Id, ege.Id });
                return ids.ToArray();
            }
        }

        [Fact]
        public void OnASchoolServerAClientKeepsMarksAndTestsOverRemoting()
        {
            CopyServer();
            string connection = NewDatabase();
            long[] ids;
            long ouServerId;
            // This factory is only for seeding and is disposed before the server process starts.
            using (ISessionFactory factory = NHibernateMapping.Configure(connection).BuildSessionFactory())
            {
                var data = new SchoolData(factory);
                // The owner is set before MarkData, so the data is made under OU1.
                SchoolData.SetOwner(factory, "OU1");
                ids = MarkData(factory, data);
                // Read while the factory is still open. Tests are later listed by this application
                // server.
                ouServerId = data.Ou.ApplicationServer.Id;
            }

            // The try/finally ensures the process is stopped even when an assertion fails.
            Process process = StartServer("ouadmin");
            try
            {
                Remote<ILogonService>("LogonService").Login("ouadmin", "ouadmin");
                var marks = Remote<IMarkService>("MarkService");
                DtoSchoolClassMarks classMarks = marks.GetMarksForSchoolClass(ids[0], ids[1]);
                // Id -1 marks a new mark type. One instance is shared by both students, so both
                // marks use one type.
                var type = new DtoMarkType { Id = -1, StandardMarkType = StandardMarkType.Quarter2, ShortText = "2ч" };
                for (int i = 0; i < 2; i++)
                {
                    // The first student gets five and the second three. Sick days are i + 1, so 1
                    // and 2. Marks are keyed by the standard type cast to uint.
                    classMarks.Marks[i].Marks[(uint)StandardMarkType.Quarter2] = new DtoStudentMark { Id = -1, Value = i == 0 ? MarkValue.Five : MarkValue.Three, DtoMarkType = type };
                    classMarks.Marks[i].Absences[StandardMarkType.Quarter2] = new Dictionary<AbsenceType, int> { { AbsenceType.AbsenceSickness, i + 1 }, { AbsenceType.AbsenceWithoutReason, 0 }, { AbsenceType.AbsenceWithReason, 0 } };
                }
                marks.SaveMarksForSchoolClass(classMarks);
                classMarks = marks.GetMarksForSchoolClass(ids[0], ids[1]);
                Assert.Equal(MarkValue.Three, classMarks.Marks[1].Marks[(uint)StandardMarkType.Quarter2].Value);
                Assert.Equal(2, classMarks.Marks[1].Absences[StandardMarkType.Quarter2][AbsenceType.AbsenceSickness]);
                // The statistics list the chemistry marks three and then five.
                Assert.Equal(new[] { MarkValue.Three, MarkValue.Five }, marks.GetMarksStat(StandardMarkType.Quarter2).Where(x => x.Subject == "Химия").Select(x => x.Mark).ToArray());

                var tests = Remote<ITestService>("TestService");
                var types = Remote<IDictionaryService>("DictionaryService").GetEnum<TestParticipantsType, TestParticipantsTypeEx>();
                var test = new DtoTest
                               {
                                   Id = -1, Code = "ЕГЭ-Х", Text = "ЕГЭ по химии", ShortText = "ЕГЭ-Х", ParticipantsType = types[TestParticipantsType.XIкласс],
                                   Period = new Period(DateTime.Today, DateTime.Today.AddDays(10)), Subjects = new List<DtoEgeSubject> { new DtoEgeSubject { Id = ids[2] } }
                               };
                tests.Save(test);
                // Single holds only because this is the only test on the fresh database.
                test = tests.GetAll(ouServerId).Single();
                DtoTestParticipants participants = tests.GetTestParticipants(test.Id, ids[2]);
                // All eleventh-grade candidates are taken, which here means both students.
                participants.Participants = tests.GetParticipants(TestParticipantsType.XIкласс);
                tests.SaveParticipants(participants);
                DtoTestMarks testMarks = tests.GetTestMarks(test.Id, ids[2]);
                testMarks.Marks[0].Mark5 = 5;
                tests.SaveMarks(testMarks);
                var table = new DataTable();
                foreach (string column in new[] { "Документ серия", "Документ номер", "Оценка", "Балл" })
                    table.Columns.Add(column);
                table.Rows.Add("04", "Козлов", "4", "68");
                // The row names the second student by the document saved in MarkData. An empty
                // result means no errors.
                Assert.Empty(tests.ImportMarks(test.Id, ids[2], table));
                testMarks = tests.GetTestMarks(test.Id, ids[2]);
                // The first mark, entered by hand, is kept, and the second comes from the import.
                Assert.Equal(new int?[] { 5, 4 }, testMarks.Marks.Select(m => m.Mark5).ToArray());
                Assert.Equal(68, testMarks.Marks[1].Mark100);

                // This test starts in five days and has no subjects, so it has not begun and may
                // be deleted.
                tests.Save(new DtoTest
                               {
                                   Id = -1, Code = "Проба", Text = "Пробный", ShortText = "Проба", ParticipantsType = types[TestParticipantsType.XIкласс],
                                   Period = new Period(DateTime.Today.AddDays(5), null), Subjects = new List<DtoEgeSubject>()
                               });
                test = tests.GetAll(ouServerId).Single(t => t.Code == "Проба");
                tests.Delete(test.Id);
                Assert.Equal(new[] { "ЕГЭ-Х" }, tests.GetAll(ouServerId).Select(t => t.Code).ToArray());
            }
            finally
            {
                Stop(process);
            }
        }
    }
}
