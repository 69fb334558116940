/*
 * Exercises the query designer service as the administrator of school OU1. The constructor makes
 * OU1 the owner of the database and logs in, and Dispose puts CENTER back as owner. Queries start
 * through StartQueryAsync and run as tasks. Run polls TaskService until the task leaves Created or
 * Started, and Rows then asserts Finished and takes the returned rows. Students writes classes and
 * students straight through an NHibernate session so that queries have known rows to find. Tests
 * share one server, so the seeded codes start with "QD-" and every query filters on them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.QueryDesigner;
using Contracts.Services;
using DB.Objects;
using NHibernate;
using Xunit;
using TaskStatus = Contracts.DTO.TaskStatus;

namespace Server.Tests
{
    /// <summary>
    /// The query designer through the wired service, on OU1's school server as its administrator:
    /// the schema, queries run as tasks (rows read through TaskService), saved diagrams.
    /// </summary>
    [Collection("server")]
    public class QueryDesignerTests : IDisposable
    {
        /// <summary>
        /// Diagram text template: {0} becomes the Description that GetDiagramList reports back, and
        /// loads are compared against the whole formatted string.
        /// </summary>
        private const string Diagram = "<Diagram><Description>{0}</Description></Diagram>";
        private readonly ServerFixture server;
        private readonly IQueryDesignerService designer;
        private readonly ITaskService tasks;

        public QueryDesignerTests(ServerFixture server)
        {
            this.server = server;
            designer = server.Get<IQueryDesignerService>("QueryDesignerService");
            tasks = server.Get<ITaskService>("TaskService");
            // The owner is set before logging in so that the session and every query run as OU1's
            // server, which is what the current-school macro test relies on.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "OU1");
            // CreateDirectory leaves an existing folder alone; the file test writes into this
            // folder, and the path test checks that nothing lands one level above it.
            Directory.CreateDirectory(Path.Combine("..", "..", "diagrams"));
            server.Get<ILogonService>("LogonService").Login("ouadmin", "ouadmin");
        }

        public void Dispose()
        {
            // Puts back the default owner, so the other classes in the "server" collection are not
            // left running as OU1.
            SchoolData.SetOwner(server.Get<ISessionFactory>("SessionFactory"), "CENTER");
        }

        /// <summary>Students with these codes (family = code), each in a new class of OU1's plan with this letter.</summary>
        private void Students(string letter, params string[] codes)
        {
            using (ISession s = server.Get<ISessionFactory>("SessionFactory").OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                // The plan is loaded in this same session so the new class is saved against an
                // attached object.
                var schoolClass = new SchoolClass { ClassType = ClassType.XIIкласс, Letter = letter, StudyPlan = s.Get<StudyPlan>(server.Data.Plan.Id) };
                s.Save(schoolClass);
                foreach (string code in codes)
                {
                    var student = new Student { IxmenexCode = code };
                    // The family equals the code, so a query can filter on the code and compare
                    // the families it reads back with the same strings.
                    student.Person.Fio.Family = code;
                    // This date lies after the query's #01.01.2009# filter, and it is asserted
                    // back exactly.
                    student.Person.BirthDate = new DateTime(2010, 5, 1);
                    s.Save(student);
                    // An open-ended membership that began 30 days ago, so it counts as current.
                    s.Save(new StudentInClass { Student = student, SchoolClass = schoolClass, ClassType = schoolClass.ClassType, Period = new Period(DateTime.Now.AddDays(-30), null) });
                }
                // The commit has to happen before any query starts, because the task reads through
                // its own session.
                tx.Commit();
            }
        }

        /// <summary>
        /// Waits at most 600 × 50 ms, about 30 s, and returns the task in any final state,
        /// including Failed or Aborted. It throws TimeoutException carrying the query text if the
        /// task never finishes.
        /// </summary>
        private DtoTask Run(string query)
        {
            long id = designer.StartQueryAsync(query);
            for (int i = 0; i < 600; i++)
            {
                DtoTask task = tasks.GetTask(id);
                if (task.Status != TaskStatus.Started && task.Status != TaskStatus.Created)
                    return task;
                Thread.Sleep(50);
            }
            throw new TimeoutException(query);
        }

        private static System.Collections.Generic.List<object[]> Rows(DtoTask task)
        {
            // task.Error is the assertion message, so a failed query shows the server's error.
            Assert.True(task.Status == TaskStatus.Finished, task.Error);
            // Each row is an object[] whose cells follow the select list in order.
            return (System.Collections.Generic.List<object[]>)task.Result.Result;
        }

        [Fact]
        public void SchemaHoldsTheAttributedClassesPropertiesAndEnums()
        {
            Schema schema = designer.GetClassSchema();

            ClassMetadata student = schema.Classes.Single(c => c.Name == "Ученик");
            Assert.Contains(student.Properties, p => p.Name == "Человек.ФИО.Фамилия" && p.Aliases.Contains("Person.Fio.Family"));
            Assert.True(schema.Classes.Single(c => c.Name == "Человек").IsComponent);
            Assert.Equal("Класс", schema.Classes.Single(c => c.Name == "Ученик_в_классе").Properties.Single(p => p.Name == "Класс").PropertyType.Name);
            Assert.IsType<ListPropertyMetadata>(schema.Classes.Single(c => c.Name == "Занятие").Properties.Single(p => p.Name == "Группы"));
            Assert.Equal(typeof(ClassType), ((EnumMetadata)schema.Classes.Single(c => c.Name == "Параллель")).EnumType);
        }

        [Fact]
        public void EnumValuesComeWithTheirCaptions()
        {
            // Enum item values are ulong, so the enum member is cast before it is compared.
            Assert.Equal("5 класс", designer.GetEnum(typeof(ClassType)).Single(e => e.Value == (ulong)ClassType.Vкласс).Text);
            // The whole caption list is compared in order, not just its members.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "зач", "незач", "н/а", "осв" }, designer.GetEnum(typeof(MarkValue)).Select(e => e.Text).ToArray());
            Assert.Equal("Гимназия", designer.GetEnum(typeof(OuClass)).Single(e => e.Value == (ulong)OuClass.Gymnasium).Text);
        }

        [Fact]
        public void QueryRowsAndCountsComeBackThroughTheTask()
        {
            Students("В", "QD-Алексеев", "QD-Борисов");

            const string query = "выбрать у.Человек.ФИО.Фамилия, у.Человек.Дата_рождения из Ученик у " +
                                 "где у.Код в ('QD-Алексеев', 'QD-Борисов') и у.Человек.Дата_рождения > #01.01.2009#";
            var rows = Rows(Run(query));
            // The audit log holds the exact query text as it was sent.
            Assert.Contains(server.Get<IAuditService>("AuditService").GetLog(new DtoAuditFilter { EventType = AuditEventType.QueryDesignerQuery }), l => l.Message == query);
            // The query sets no order, so the families are sorted before the comparison.
            Assert.Equal(new[] { "QD-Алексеев", "QD-Борисов" }, rows.Select(r => (string)r[0]).OrderBy(f => f).ToArray());
            // Both students share one birth date, so either row's second cell can be checked.
            Assert.Equal(new DateTime(2010, 5, 1), rows[0][1]);

            // The count comes back as a long.
            Assert.Equal(2L, Rows(Run("выбрать колво(у.Ид) из Ученик у где у.Код в ('QD-Алексеев', 'QD-Борисов')")).Single()[0]);
            // 'В' in quotes is the class's letter, not the keyword "в"
            Assert.Equal("В", Rows(Run("выбрать к.Буква из Ученик_в_классе у соединить с у.Класс к где у.Ученик.Код = 'QD-Борисов' и к.Буква = 'В'")).Single()[0]);
        }

        [Fact]
        public void MacroTakesTheCurrentSchool()
        {
            // The macro resolves to the current school, which is OU1 because of the constructor.
            Assert.Equal("OU1", Rows(Run("выбрать о.Код из ОУ о где о.Ид = %%Текущее ОУ%%")).Single()[0]);
        }

        [Fact]
        public void QueryNamingNoKnownClassFailsItsTask()
        {
            DtoTask task = Run("выбрать н.Код из Непонятно н");

            Assert.Equal(TaskStatus.Failed, task.Status);
            Assert.Contains("Непонятно", task.Error);

            // English keywords are also parsed. A class name that is absent from the designer's
            // schema fails the task with an "unknown class" message, whether it appears in the
            // from clause or in a join.
            task = Run("select u.Name, u.PasswordHash from User u");
            Assert.Equal(TaskStatus.Failed, task.Status);
            Assert.Contains("Неизвестный класс 'User'", task.Error);
            Assert.Contains("Неизвестный класс 'User'", Run("select о.Код from ОУ о left join User u with 1 = 1").Error);
        }

        [Fact]
        public void StoppedQueryStops()
        {
            // Ten students cross-joined six times give 10^6 rows or more, enough to keep the task
            // running until it is stopped.
            Students("Ш", Enumerable.Range(1, 10).Select(i => "QD-S" + i).ToArray());
            long id = designer.StartQueryAsync("выбрать а.Ид, б.Ид, г.Ид, д.Ид, е.Ид, ж.Ид из Ученик а, Ученик б, Ученик г, Ученик д, Ученик е, Ученик ж");
            // Gives the task time to start before Stop is called.
            Thread.Sleep(300);

            tasks.Stop(id);

            DtoTask task = tasks.GetTask(id);
            Assert.Equal(TaskStatus.Aborted, task.Status);
            // Records who stopped the task: the user logged in by the constructor.
            Assert.Equal("ouadmin", task.Result.AbortedByUsername);
        }

        [Fact]
        public void SavedDiagramsAreListedLoadedAndTakeTheirNames()
        {
            designer.SaveDiagram("QD Ученики", string.Format(Diagram, "Все ученики"));
            designer.SaveDiagram("QD Классы", string.Format(Diagram, "Классы ОУ"));

            var list = designer.GetDiagramList();
            Assert.Contains(list, d => d.Name == "QD Ученики" && d.Description == "Все ученики");
            Assert.Contains(list, d => d.Name == "QD Классы" && d.Description == "Классы ОУ");
            Assert.Equal(string.Format(Diagram, "Классы ОУ"), designer.LoadDiagram("QD Классы"));
            // Name availability ignores case and surrounding spaces, so " qd ученики " collides
            // with "QD Ученики".
            Assert.False(designer.IsDiagramNameAvailable(" qd ученики "));
            Assert.True(designer.IsDiagramNameAvailable("QD Новое"));
        }

        [Fact]
        public void DiagramIsLoadedFromAFile()
        {
            string file = Path.GetFullPath(Path.Combine("..", "..", "diagrams", "QD Файл.qdd"));
            File.WriteAllText(file, string.Format(Diagram, "Из файла"));

            Assert.Equal(string.Format(Diagram, "Из файла"), designer.LoadDiagramFromFile(file));
        }

        [Fact]
        public void DiagramNameCannotLeaveTheFolder()
        {
            // A name that climbs out of the folder with .. throws ArgumentException, for both save
            // and load, whether it uses backslash or slash.
            Assert.Throws<ArgumentException>(() => designer.SaveDiagram(@"..\QD-вне", string.Format(Diagram, "")));
            Assert.Throws<ArgumentException>(() => designer.LoadDiagram("../../QD-вне"));
            // Confirms the refused save wrote no file where the escaping name would have pointed.
            Assert.False(File.Exists(Path.Combine("..", "..", "QD-вне.qdd")));
        }
    }
}
