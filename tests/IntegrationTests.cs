/*
 * Checks IIntegrationService on a shared server fixture. The constructor switches the data owner
 * to OU1, logs in as the OU administrator and resets the context before each test. On the first
 * run it also builds the shared data and keeps its ids in static fields. The data is two
 * seventh-grade classes with namesake pupils, two lessons of the first class with a quarter mark,
 * a pupil with full personal data and a worker with position, service record and document. The
 * tests export rows for outside use and match imported students and lessons. They also write
 * imported marks, including confirming a changed one, and read the tab-separated student and
 * worker exports. Dispose sets the owner back to CENTER for the other classes sharing the fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.ProverimCom;
using Contracts.Services;
using DB.Objects;
using NHibernate;
using SharpCompress.Compressors.LZMA;
using Xunit;
using MarkType = DB.Objects.MarkType;
using Student = DB.Objects.Student;

namespace Server.Tests
{
    /// <summary>
    /// Export to Proverim, the mark import from it and the Chrono exports, through the wired IntegrationService on
    /// OU1's school server: classes 7Ъ and 7Ы with namesakes, a lesson with a teacher and a Quarter1 mark, a worker.
    /// </summary>
    [Collection("server")]
    public class IntegrationTests : IDisposable
    {
        /// <summary>
        /// A new instance is made for every test, so the ids live in static fields. The data is
        /// built only while pupilId is still zero, under this lock.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// pupilId doubles as the "data made" flag, because it stays zero until MakeData has saved
        /// everything.
        /// </summary>
        private static long pupilId, namesakeId, chronoId, lessonId, otherLessonId, markId;

        private readonly ServerFixture server;
        private readonly IIntegrationService integration;

        public IntegrationTests(ServerFixture server)
        {
            this.server = server;
            integration = server.Get<IIntegrationService>("IntegrationService");
            // Set before MakeData and before any service call, so the data and the calls both run
            // under the OU1 owner.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "OU1");
            lock (sync)
                if (pupilId == 0)
                    MakeData();
            // Logged in anew for every test, because the import test switches to the teacher
            // account partway through.
            server.Get<ILogonService>("LogonService").Login("ouadmin", "ouadmin");
            server.Get<IContextService>("ContextService").ResetNow();
        }

        public void Dispose()
        {
            // Undoes the owner set in the constructor, so the next test class on this fixture
            // starts from CENTER.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "CENTER");
        }

        /// <summary>
        /// Saves a student, a class record that began 30 days ago and is still open, and an OU
        /// record with the same period. The class record also goes into the group's list, so the
        /// group holds the student. The 30-day start is what keeps the pupil out of the export
        /// dated 60 days back.
        /// </summary>
        private static Student Pupil(ISession s, StudentGroup group, string family, string name)
        {
            var student = new Student();
            student.Person.Fio = new Fio { Family = family, Name = name };
            s.Save(student);
            var sic = new StudentInClass { Student = student, SchoolClass = group.SchoolClass, ClassType = group.SchoolClass.ClassType, Period = new Period(DateTime.Now.AddDays(-30), null) };
            s.Save(sic);
            group.StudentInClasses.Add(sic);
            s.Save(new StudentInOu { Student = student, Ou = group.SchoolClass.StudyPlan.Ou, Period = sic.Period });
            return student;
        }

        private void MakeData()
        {
            server.Session(s =>
                        {
                            var plan = s.Get<StudyPlan>(server.Data.Plan.Id);
                            // ToArray runs the lazy Select once, so each class and its default
                            // group is saved exactly once, right here.
                            var groups = new[] { "Ъ", "Ы" }.Select(letter =>
                                                                      {
                                                                          var c = new SchoolClass { ClassType = ClassType.VIIкласс, Letter = letter, StudyPlan = plan };
                                                                          s.Save(c);
                                                                          var g = new StudentGroup { Text = "7" + letter + ".Весь класс", IsDefault = true, SchoolClass = c };
                                                                          s.Save(g);
                                                                          return g;
                                                                      }).ToArray();
                            var teacher = s.Get<Worker>(server.Data.Teacher.Id);
                            // The hours come with a new plan for the seventh grade. The plan is
                            // saved before the hours that refer to it.
                            var hours = new SubjectHours { StudyPlan = new StudyPlanForClass { StudyPlan = plan, ClassType = ClassType.VIIкласс, Text = "7-Пр" } };
                            s.Save(hours.StudyPlan);
                            s.Save(hours);
                            // Both lessons belong only to the first class's group, so the second
                            // class has no lessons.
                            var lesson = new Lesson { Subject = new Subject { Text = "Алгебра-Пр" }, SubjectHours = hours, Teacher = teacher, Groups = { groups[0] } };
                            s.Save(lesson.Subject);
                            s.Save(lesson);
                            var other = new Lesson { Subject = new Subject { Text = "Химия-Пр" }, SubjectHours = hours, Teacher = teacher, Groups = { groups[0] } };
                            s.Save(other.Subject);
                            s.Save(other);
                            Student pupil = Pupil(s, groups[0], "Проверкин", "Пётр");
                            // A pupil with the same family and name goes into the second class, so
                            // that matching by name finds two candidates.
                            namesakeId = Pupil(s, groups[1], "Проверкин", "Пётр").Id;
                            // A Quarter1 mark of four on the first lesson. The import test expects
                            // this value as the old mark that it reports as changed.
                            var markType = new MarkType { Lesson = lesson, StandardMark = StandardMarkType.Quarter1, ShortText = "1ч" };
                            s.Save(markType);
                            var mark = new StudentMark { Student = pupil, MarkType = markType, Mark = MarkValue.Four };
                            s.Save(mark);

                            // A third pupil, in the second class, carries the birth date, sex,
                            // address, parent, document and contact that the student export checks
                            // column by column.
                            Student chrono = Pupil(s, groups[1], "Хронов", "Олег");
                            chrono.Person.BirthDate = new DateTime(2010, 3, 5);
                            chrono.Person.Sex = Sex.Мужской;
                            chrono.RegAddress = new Address { Settlement = "Ачинск", Street = "Ленина", House = "1", Building = "2" };
                            s.Save(chrono.RegAddress);
                            s.Save(new Parent { Student = chrono, ParentType = ParentType.Mother, Person = { Fio = new Fio { Family = "Хронова", Name = "Анна" } } });
                            s.Save(new StudentDocument { Student = chrono, DocType = DocumentType.BirthCertificate, Seria = "II-БА", Number = "123456" });
                            s.Save(new StudentContact { Student = chrono, ContactType = ContactType.Mobile, ContactResource = "89001112233" });

                            var worker = new Worker { Ou = s.Get<Ou>(server.Data.Ou.Id), INN = "246500000001", Education = EducationType.Высшее };
                            worker.Person.Fio = new Fio { Family = "Кадрова", Name = "Нина" };
                            s.Save(worker);
                            var job = new Job { PositionName = "Учитель химии" };
                            s.Save(job);
                            // An open position period that began a year ago, so the worker is
                            // counted as working now.
                            s.Save(new Stavka { Worker = worker, Job = job, Rating = "высшая", Period = new Period(DateTime.Now.AddYears(-1), null) });
                            // Total service of 12 years 3 months and 5 uninterrupted years. They
                            // appear as "12", "3", "0" and, two columns later, "5" in the worker
                            // export.
                            s.Save(new Stazh { Worker = worker, TotalStazh = new StazhRecord { Years = 12, Months = 3 }, Uninterrupted = new StazhRecord { Years = 5 } });
                            s.Save(new WorkerDocument { Worker = worker, DocType = DocumentType.Passport, Seria = "0405", Number = "654321" });
                            // The ids are copied out only after everything is saved, so a non-zero
                            // pupilId means complete data.
                            pupilId = pupil.Id;
                            chronoId = chrono.Id;
                            lessonId = lesson.Id;
                            otherLessonId = other.Id;
                            markId = mark.Id;
                            // The value is unused: server.Session takes a function with a result.
                            return 0;
                        });
        }

        /// <summary>
        /// Builds an imported student of the seventh grade with the shared first name. Callers vary
        /// the id (-1 for none), the class letter and the spelling of the family.
        /// </summary>
        private static ConflictingStudent Imported(long id, string letter, string family)
        {
            return new ConflictingStudent
                       {
                           Student = new Contracts.DTO.ProverimCom.Student { Id = id, ClassType = ClassType.VIIкласс, SchoolClassLetter = letter, Fio = new Fio { Family = family, Name = "Пётр" } }
                       };
        }

        private static LessonMark Mark(StandardMarkType type, MarkValue value)
        {
            // The mark type is keyed by its standard type, and its text is the enum name.
            return new LessonMark { Mark = value, MarkType = new Contracts.DTO.ProverimCom.MarkType { Key = type, Text = type.ToString(), ShortText = "ч" } };
        }

        [Fact]
        public void ExportForProverimDecompressesIntoTheSchoolData()
        {
            // Reads the export's layout. The first 5 bytes are the LZMA properties, bytes 5 to 12
            // hold the uncompressed length as an Int64, and the compressed data starts at byte 13.
            // A length of zero means an empty export, which returns no lines.
            Func<DateTime, string[]> export = date =>
                                                  {
                                                      byte[] bytes = integration.ExportForProverim(date);
                                                      long size = BitConverter.ToInt64(bytes, 5);
                                                      if (size == 0)
                                                          return new string[0];
                                                      string text;
                                                      using (var lzma = new LzmaStream(bytes.Take(5).ToArray(), new MemoryStream(bytes, 13, bytes.Length - 13), bytes.Length - 13, size))
                                                      using (var reader = new StreamReader(lzma, Encoding.UTF8))
                                                          text = reader.ReadToEnd();
                                                      // The declared length counts UTF-8 bytes, not
                                                      // characters, so the Cyrillic text is measured with
                                                      // GetByteCount.
                                                      Assert.Equal(size, Encoding.UTF8.GetByteCount(text));
                                                      return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                                                  };
            string[] lines = export(DateTime.Now);
            // The first lesson's row goes on past the teacher column, so only its start is
            // compared. The columns up to there are student id, family, name, an empty column,
            // grade, letter, lesson id, subject, group and the teacher's short name.
            Assert.Contains(lines, l => l.StartsWith(string.Format("{0};Проверкин;Пётр;;7;Ъ;{1};Алгебра-Пр;7Ъ.Весь класс;Учителев И.;1;", pupilId, lessonId)));
            // The second lesson has no marks for the pupil, so its whole row is known and ends in
            // empty columns.
            Assert.Contains(string.Format("{0};Проверкин;Пётр;;7;Ъ;{1};Химия-Пр;7Ъ.Весь класс;Учителев И.;;", pupilId, otherLessonId), lines);
            // on a date before the pupils came into their classes
            Assert.DoesNotContain(export(DateTime.Now.AddDays(-60)), l => l.StartsWith(pupilId + ";"));
        }

        [Fact]
        public void StudentsAreMatchedOrGivenVariants()
        {
            // The letter is lower case with a trailing space and the family is upper case. An
            // exact match still results, so case and surrounding spaces are ignored.
            ConflictingStudent exact = integration.CheckImportProverimComStudent(Imported(pupilId, "ъ ", "ПРОВЕРКИН"), new List<long>());
            Assert.Equal(pupilId, exact.Solution.Id);
            Assert.Empty(exact.Variants);

            // Id of a pupil of another class: a conflict, the variants are the parallel's pupils not yet used
            ConflictingStudent wrongClass = integration.CheckImportProverimComStudent(Imported(namesakeId, "Ъ", "Проверкин"), new List<long> { pupilId });
            // The namesake's id is given with the first class's letter, so no exact match is
            // found. pupilId is in the used list, so only the namesake in the second class is
            // offered.
            Assert.Null(wrongClass.Solution);
            Assert.Equal("Нет точных совпадений", wrongClass.Conflict);
            Assert.Contains(wrongClass.Variants, v => v.Id == namesakeId && v.SchoolClassLetter == "Ы");
            Assert.DoesNotContain(wrongClass.Variants, v => v.Id == pupilId);

            // An unknown id gives a fixed conflict text. A null used list is accepted.
            Assert.Equal("Ученик с заданным Id не найден", integration.CheckImportProverimComStudent(Imported(987654321, "Ъ", "Проверкин"), null).Conflict);

            // no Id: found by the name in the parallel, two namesakes or no one
            IList<StudentVariant> two = integration.CheckImportProverimComStudent(Imported(-1, "В", "Проверкин"), null).Variants;
            // The letter fits neither class, yet both namesakes are found by name across the
            // grade. The ids are sorted because the order of the variants is not fixed.
            Assert.Equal(new[] { pupilId, namesakeId }, two.Select(v => v.Id).OrderBy(id => id).ToArray());
            // A family nobody in the grade has yields no variants.
            Assert.Empty(integration.CheckImportProverimComStudent(Imported(-1, "Ъ", "Неизвестный"), null).Variants);
        }

        [Fact]
        public void LessonsAreMatchedBySubjectAndGroup()
        {
            ConflictingStudent student = Imported(pupilId, "Ъ", "Проверкин");
            // A chosen Solution marks the student as already resolved, which the lesson check
            // relies on.
            student.Solution = student.Student;
            // The leading space and mixed case still match the first lesson exactly.
            student.Lessons.Add(new ConflictingLesson { Lesson = new LessonVariant { Subject = " алгебра-пр", Group = "7Ъ.ВЕСЬ КЛАСС" } });
            student.Lessons.Add(new ConflictingLesson { Lesson = new LessonVariant { Subject = "Физика", Group = "7Ъ.Весь класс" } });

            ConflictingStudent checkedStudent = integration.CheckImportProverimComLesson(new List<ConflictingStudent> { student }).Single();

            Assert.Equal(lessonId, checkedStudent.Lessons[0].Solution.Id);
            Assert.Empty(checkedStudent.Lessons[0].Variants);
            Assert.Null(checkedStudent.Lessons[1].Solution);
            Assert.Equal("Нет точных совпадений", checkedStudent.Lessons[1].Conflict);
            // A subject with no lesson leaves the conflict open and offers both lessons of the
            // group, in any order.
            Assert.Equal(new[] { lessonId, otherLessonId }.OrderBy(id => id), checkedStudent.Lessons[1].Variants.Select(v => v.Id).OrderBy(id => id));
        }

        [Fact]
        public void ImportWritesNewMarksReportsChangedOnesAndSkipsIgnoredLessons()
        {
            ConflictingStudent student = Imported(pupilId, "Ъ", "Проверкин");
            student.Solution = student.Student;
            var algebra = new LessonVariant { Id = lessonId, Subject = "Алгебра-Пр", Group = "7Ъ.Весь класс" };
            // Quarter1 differs from the stored four, Quarter2 is new and Quarter3 is Unset. Only
            // the new mark is written, the changed one comes back for confirmation, and the Unset
            // one saves nothing.
            student.Lessons.Add(new ConflictingLesson
                                    {
                                        Lesson = algebra, Solution = algebra,
                                        Marks = { Mark(StandardMarkType.Quarter1, MarkValue.Three), Mark(StandardMarkType.Quarter2, MarkValue.Five), Mark(StandardMarkType.Quarter3, MarkValue.Unset) }
                                    });
            var chemistry = new LessonVariant { Id = otherLessonId };
            // With Ignore set, the second lesson's mark is never written.
            student.Lessons.Add(new ConflictingLesson { Lesson = chemistry, Solution = chemistry, Ignore = true, Marks = { Mark(StandardMarkType.Quarter1, MarkValue.Two) } });

            ConflictingStudentMark changed = integration.ImportMarksFromProverimCom(student).Single();

            Assert.Equal(markId, changed.Id);
            Assert.Equal(MarkValue.Four, changed.OldMarkValue);
            Assert.Equal(MarkValue.Three, changed.MarkValue.Mark);
            Assert.Equal("Учителев И.", changed.Teacher);
            // Reads the pupil's marks of one lesson in a fresh session, keyed by standard type.
            Func<long, Dictionary<StandardMarkType, MarkValue>> marks = id => server.Session(s => s.QueryOver<StudentMark>().Where(m => m.Student.Id == pupilId).List()
                                                                                       .Where(m => m.MarkType.Lesson.Id == id).ToDictionary(m => m.MarkType.StandardMark, m => m.Mark));
            // The first import leaves the old Quarter1 value in place and adds Quarter2. This
            // changes the shared data for the later tests.
            Assert.Equal(new Dictionary<StandardMarkType, MarkValue> { { StandardMarkType.Quarter1, MarkValue.Four }, { StandardMarkType.Quarter2, MarkValue.Five } }, marks(lessonId));
            Assert.Empty(marks(otherLessonId));

            server.Get<ILogonService>("LogonService").Login("teacher", "teacher");
            // Confirming a changed mark needs a privilege the teacher account lacks.
            Assert.Throws<Contracts.Exceptions.InsufficientPrivilegeException>(() => integration.ImportMarksFromProverimCom(changed));
            server.Get<ILogonService>("LogonService").Login("ouadmin", "ouadmin");
            // Re-sending the changed mark as the administrator overwrites the stored value and
            // returns true.
            Assert.True(integration.ImportMarksFromProverimCom(changed));
            Assert.Equal(MarkValue.Three, marks(lessonId)[StandardMarkType.Quarter1]);
            changed.Student.Solution = new Contracts.DTO.ProverimCom.Student { Id = namesakeId };
            // Pointed at the namesake, who has no such mark, the confirmation returns false.
            Assert.False(integration.ImportMarksFromProverimCom(changed));
        }

        [Fact]
        public void ChronoExportsHoldStudentsAndWorkers()
        {
            // The row is picked by the family between tabs, so a longer family containing it would
            // not match.
            string[] chrono = integration.ExportStudents().Single(l => l.Contains("\tХронов\t")).Split('\t');
            Assert.Equal(65, chrono.Length);
            // The first eight columns are: empty, class name (grade and letter), empty, family,
            // name, empty, birth date as day.month.year, and the first letter of the sex.
            Assert.Equal(new[] { "", "7Ы", "", "Хронов", "Олег", "", "05.03.2010", "М" }, chrono.Take(8));
            Assert.Equal(new[] { "II-БА", "123456" }, chrono.Skip(13).Take(2));
            // A contact is written as its value with its type name in parentheses.
            Assert.Equal("89001112233(Мобильный)", chrono[21]);
            Assert.Equal(new[] { "Ачинск", "Ленина", "1", "2" }, chrono.Skip(26).Take(4));
            Assert.Equal(new[] { "Хронова", "Анна" }, chrono.Skip(43).Take(2));

            string[] worker = integration.ExportWorkers().Single(l => l.Contains("\tКадрова\t")).Split('\t');
            Assert.Equal(62, worker.Length);
            Assert.Equal("246500000001", worker[7]);
            // "Основная" is not in the saved data. The export writes it on its own.
            Assert.Equal(new[] { "Учитель химии", "высшая", "", "Основная", "", "12", "3", "0", "", "5" }, worker.Skip(12).Take(10));
            Assert.Equal(new[] { "0405", "654321" }, worker.Skip(37).Take(2));
            Assert.Equal("Высшее", worker[50]);
            var audit = server.Get<IAuditService>("AuditService");
            // Each export leaves an audit record of its own event type.
            Assert.NotEmpty(audit.GetLog(new Contracts.DTO.DtoAuditFilter { EventType = AuditEventType.ExportStudents }));
            Assert.NotEmpty(audit.GetLog(new Contracts.DTO.DtoAuditFilter { EventType = AuditEventType.ExportWorkers }));
        }
    }
}
