/*
 * Runs a long task on the server and extracts a district's database on the Central server of the
 * shared fixture, always as the admin the constructor logs in. Wait polls the started tasks every
 * 100 ms, at most 1200 times (two minutes), then reads the task whatever its status, so a task
 * that never ends shows up as a failed status assertion rather than a hang. The task test checks a
 * finished result, a failure, an abort and unknown ids. The refusal test checks the calls Central
 * must decline. The extraction test writes two districts with District, extracts one, opens the
 * returned file through NHibernate and checks both that file and the parent database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Mapping;
using DB.Objects;
using NHibernate;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using TaskStatus = Contracts.DTO.TaskStatus;

namespace Server.Tests
{
    /// <summary>Long tasks and the extraction of a district's database on the Central server of the fixture.</summary>
    [Collection("server")]
    public class ExtractTests
    {
        private readonly ServerFixture server;

        public ExtractTests(ServerFixture server)
        {
            this.server = server;
            // xUnit creates a new instance of the class for every test, so each test starts with
            // its own admin login on the shared fixture.
            server.Get<ILogonService>("LogonService").Login("admin", "admin");
        }

        /// <summary>
        /// The proxy is fetched from the fixture on each use rather than kept in a field.
        /// </summary>
        private ITaskService Tasks
        {
            get { return server.Get<ITaskService>("TaskService"); }
        }

        private DtoTask Wait(long taskId)
        {
            for (int i = 0; i < 1200 && Tasks.GetStartedTasks().Any(t => t.Id == taskId); i++)
                Thread.Sleep(100);
            return Tasks.GetTask(taskId);
        }

        [Fact]
        public void TasksRunToTheirResultFailOrAreStopped()
        {
            // The two steps carry weights 10 and 5; after both have been set, Percent is expected
            // to be 10 + 5 = 15, while Step is expected to still read the first step's name.
            long done = Tasks.Start(r => { r.Progress.SetStep("Шаг"); r.Progress.SetStep("%"); r.Result = 42; }, null,
                                    new Dictionary<string, double> { { "Шаг", 10 }, { "%", 5 } });
            DtoTask task = Wait(done);
            Assert.Equal(TaskStatus.Finished, task.Status);
            Assert.Equal(42, task.Result.Result);
            Assert.Equal("Шаг", task.Result.Progress.Step);
            Assert.Equal(15, task.Result.Progress.Percent);
            // A task that has already finished cannot be stopped, so Stop must throw.
            Assert.Throws<TaskAlreadyFinishedException>(() => Tasks.Stop(done));

            // An exception thrown by the task body ends it as Failed, and its message is expected
            // to appear in Error.
            task = Wait(Tasks.Start(r => { throw new InvalidOperationException("сбой задачи"); }, null, null));
            Assert.Equal(TaskStatus.Failed, task.Status);
            Assert.Contains("сбой задачи", task.Error);

            var running = new ManualResetEvent(false);
            // The body signals and then sleeps forever, so the task can end only through Stop.
            long endless = Tasks.Start(r => { running.Set(); Thread.Sleep(Timeout.Infinite); }, null, null);
            // The task is listed as started as soon as Start returns, even before its body has
            // run.
            Assert.Contains(Tasks.GetStartedTasks(), t => t.Id == endless);
            // Waiting for the signal makes Stop hit a body that is already running rather than one
            // still waiting to start.
            running.WaitOne();
            var stopping = System.Diagnostics.Stopwatch.StartNew();
            Tasks.Stop(endless);
            Assert.Equal(TaskStatus.Aborted, Wait(endless).Status);
            // The infinite sleep must be cut short within 10 seconds of Stop; on failure the
            // message shows the time it took.
            Assert.True(stopping.Elapsed < TimeSpan.FromSeconds(10), stopping.Elapsed.ToString());
            // The abort is recorded under the user who called Stop, the admin logged in by the
            // constructor.
            Assert.Equal("admin", Tasks.GetTask(endless).Result.AbortedByUsername);

            // -1 is never an id of a started task, so both reading it and stopping it must report
            // the task as unknown.
            Assert.Throws<TaskUnknownException>(() => Tasks.GetTask(-1));
            Assert.Throws<TaskUnknownException>(() => Tasks.Stop(-1));
        }

        [Fact]
        public void CentralRefusesABackupAndTheExtractionOfAServerNotItsChild()
        {
            var extract = server.Get<IExtractService>("ExtractService");
            // Central, the fixture's own server, must refuse a backup, and must refuse to extract
            // the school's server, which is not its direct child.
            Assert.Throws<IxmenexException>(() => extract.PrepareDbBackup());
            Assert.Throws<IxmenexException>(() => extract.ExtractAppServer(server.Data.Ou.ApplicationServer.Id));

            // the restore, like the backup, is the administrator's
            server.Get<ILogonService>("LogonService").Logout();
            // With no session, both restore calls must fail the privilege check, even with an
            // empty DbBackupInfo.
            Assert.Throws<InsufficientPrivilegeException>(() => extract.PrepareDbFromBackup());
            Assert.Throws<InsufficientPrivilegeException>(() => extract.MakeDbFromBackup(new DbBackupInfo()));
        }

        [Fact]
        public void AnExtractedDistrictHoldsItsSchoolsAndStudentsAndNothingOfAnotherDistrict()
        {
            var factory = server.Get<ISessionFactory>("SessionFactory");
            long districtId, lastId;
            using (ISession s = factory.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                var center = s.QueryOver<ApplicationServer>().Where(a => a.Code == "CENTER").SingleOrDefault();
                // Two districts: X8M1 with schools X8S1 and X8S2 and one student, and X8M2 with
                // school X8S3 and another student, which the extraction of X8M1 must leave out.
                districtId = District(s, center, "X8M1", "X8S1", "X8S2", "Первый");
                District(s, center, "X8M2", "X8S3", null, "Второй");
                tx.Commit();
                // gen_id with an increment of 0 reads the generator's current value without moving
                // it, giving the last id used before the extraction.
                lastId = Convert.ToInt64(s.CreateSQLQuery("select gen_id(HIBERNATE_SEQUENCE, 0) from RDB$DATABASE").UniqueResult());
            }

            DtoTask task = Wait(server.Get<IExtractService>("ExtractService").ExtractAppServerAsync(districtId));
            Assert.True(task.Status == TaskStatus.Finished, task.Error);
            // The progress of the finished task still names its last step.
            Assert.Equal("Формирование новой базы", task.Result.Progress.Step);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".fbd");
            // The task's result is the whole new database as bytes; it is written to a uniquely
            // named temporary .fbd file.
            File.WriteAllBytes(file, (byte[])task.Result.Result);
            // The Main connection string is reused with only its Database swapped for the
            // temporary file.
            string connection = new FbConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Main"].ConnectionString) { Database = file }.ToString();
            using (ISessionFactory extracted = NHibernateMapping.Configure(connection).BuildSessionFactory())
            using (ISession s = extracted.OpenSession())
            {
                var servers = s.QueryOver<ApplicationServer>().List();
                Assert.Equal("X8M1", servers.Single(a => a.IsDbOwner).Code);
                // The extracted database holds its own district, its parent CENTER and both of its
                // schools, but not X8M2 or X8S3.
                Assert.Equal(new[] { "CENTER", "X8M1", "X8S1", "X8S2" }, servers.Select(a => a.Code).OrderBy(c => c));
                // Only the student placed in the first district's school comes across.
                Assert.Equal(new[] { "Первый" }, s.QueryOver<Student>().List().Select(st => st.Person.Fio.Family));
                Assert.NotEmpty(s.QueryOver<DictionaryItem>().List());
                long next = Convert.ToInt64(s.CreateSQLQuery("select gen_id(HIBERNATE_SEQUENCE, 1) from RDB$DATABASE").UniqueResult());
                // gen_id with an increment of 1 advances the extracted generator; its value must
                // lie above the parent's last id, so ids handed out there start past those already
                // used in the parent.
                Assert.True(next > lastId);
                // The extracted database starts with no outgoing updates and exactly one update
                // received from CENTER.
                Assert.Empty(s.QueryOver<GeneratedUpdate>().List());
                ReceivedUpdate received = s.QueryOver<ReceivedUpdate>().List().Single();
                Assert.Equal("CENTER", received.ReceivedFrom.Code);
                using (ISession parent = factory.OpenSession())
                {
                    // The parent's generator must have jumped more than a million past the
                    // extracted one: if next were 5000, the parent must be at 1005001 or more.
                    Assert.True(Convert.ToInt64(parent.CreateSQLQuery("select gen_id(HIBERNATE_SEQUENCE, 1) from RDB$DATABASE").UniqueResult()) > next + 1000000);
                    GeneratedUpdate cycle = parent.QueryOver<GeneratedUpdate>().Where(u => u.GeneratedFor.Id == districtId).List().Single();
                    // The parent holds one update for the district, which is the same update the
                    // extracted database lists as received, matched by GUID, and not yet
                    // confirmed.
                    Assert.Equal(received.GUID, cycle.GUID);
                    Assert.False(cycle.Confirmed);
                }
            }
            // Pooled Firebird connections keep the file open, so they are closed before the
            // temporary file is deleted.
            FbConnection.ClearAllPools();
            File.Delete(file);
        }

        /// <summary>A district with its schools, and a student in the first school.</summary>
        internal static long District(ISession s, ApplicationServer center, string code, string school, string school2, string student)
        {
            var region = new RegionAppServer { Code = code, Name = code, Parent = center };
            s.Save(region);
            s.Save(new MuoPassport { IxmenexCode = code, MuoName = code, ApplicationServer = region });
            var schoolServer = new SchoolAppServer { Code = school, Name = school, Parent = region };
            s.Save(schoolServer);
            var ou = new Ou { IxmenexCode = school, OuName = school, OuShortName = school, IsActive = true, ApplicationServer = schoolServer };
            s.Save(ou);
            // The second school gets only an application server and no Ou, so no student can be
            // placed in it.
            if (school2 != null)
                s.Save(new SchoolAppServer { Code = school2, Name = school2, Parent = region });
            var pupil = new Student();
            pupil.Person.Fio.Family = student;
            s.Save(pupil);
            // The student is placed in the first school for one year from today; the caller must
            // flush or commit the session for these rows to be written.
            s.Save(new StudentInOu { Student = pupil, Ou = ou, Period = new Period(DateTime.Today, DateTime.Today.AddYears(1)) });
            return region.Id;
        }
    }
}
