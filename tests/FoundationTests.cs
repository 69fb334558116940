/*
 * Checks the services of the shared Central fixture: login and logout, web login, privileges and
 * audit, the session context, study years and the plan of each session. The logon, context and
 * audit proxies are taken once per test instance. Sessions are told apart by the "SID" value in
 * the logical CallContext, which Login sets, so putting an earlier value back there makes the
 * following calls act in that earlier session. Tests that change the session's school or clock set
 * it back or log out, because later tests share the same fixture data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Xunit;

namespace Server.Tests
{
    [Collection("server")]
    public class FoundationTests
    {
        private readonly ServerFixture server;
        private readonly ILogonService logon;
        private readonly IContextService context;
        private readonly IAuditService audit;

        public FoundationTests(ServerFixture server)
        {
            this.server = server;
            logon = server.Get<ILogonService>("LogonService");
            context = server.Get<IContextService>("ContextService");
            audit = server.Get<IAuditService>("AuditService");
        }

        [Fact]
        public void LoginGivesTheAdministratorAllPrivilegesAndLogoutEndsTheSession()
        {
            // A wrong password gives null instead of throwing, and no session is left behind.
            Assert.Null(logon.Login("admin", "wrong"));
            Assert.Null(context.CurrentUser);

            DtoUser user = logon.Login("admin", "admin");

            Assert.True(user.IsAdmin);
            Assert.True(user.HasAnyPrivilege(Privilege.EventsLogClear));
            Assert.Equal("admin", context.CurrentUser.Name);
            logon.Logout();
            Assert.Null(context.CurrentUser);

            // Logins from several clients at once get sessions of their own.
            var sids = new System.Collections.Concurrent.ConcurrentBag<object>();
            // 32 login and logout pairs run with up to 8 at once; each iteration reads the SID
            // that its own Login put into the logical call context.
            System.Threading.Tasks.Parallel.For(0, 32, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 8 },
                i => { logon.Login("admin", "admin"); sids.Add(CallContext.LogicalGetData("SID")); logon.Logout(); });
            // 32 distinct values means no two concurrent logins were given the same session.
            Assert.Equal(32, sids.Distinct().Count());
        }

        [Fact]
        public void WebLoginGoesThroughTheLinkedOperatorAndRefusesABlockedWebUser()
        {
            var webUsers = server.Get<IWebUserDao>("WebUserDao");
            // Both web users are linked by UserGuid to the operator admin, so a web login is
            // expected to succeed with that operator's password and fail with a wrong one.
            webUsers.Save(new WebUser { Name = "web", UserGuid = "admin" });
            webUsers.Save(new WebUser { Name = "blocked", UserGuid = "admin", IsBlocked = true });

            Assert.True(logon.WebLogin("web", "admin"));
            Assert.False(logon.WebLogin("web", "wrong"));
            // A blocked web user and an unknown name are refused as well, through a false result
            // rather than an exception.
            Assert.False(logon.WebLogin("blocked", "admin"));
            Assert.False(logon.WebLogin("nobody", "admin"));
        }

        [Fact]
        public void PrivilegedCallIsRefusedWithoutSessionAndAuditIsWrittenWithItsExpression()
        {
            // Before any login, the audit log is a privileged call that must be refused.
            Assert.Throws<InsufficientPrivilegeException>(() => audit.GetLog());

            logon.Login("admin", "admin");
            logon.Logout();

            string auditLog = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audit.log"));
            // The audit file beside the test binaries must show the login's audited expression
            // quoted, as 'Name = admin', and the refusal text from the call refused above.
            Assert.Contains("'Name = admin'", auditLog);
            Assert.Contains("недостаточно привелегий", auditLog);
        }

        [Fact]
        public void ContextTellsTheUserAndTheCentralServer()
        {
            logon.Login("admin", "admin");

            Assert.Equal("admin", context.CurrentUser.Name);
            Assert.Equal(ApplicationServerType.Central, context.ServerType);
            Assert.Equal("CENTER", context.AppServerCode);
            // The id reported by the context must equal what the DAO returns for the code CENTER.
            Assert.Equal(server.Get<IApplicationServerDao>("ApplicationServerDao").GetByIxmenexCode("CENTER"), context.GetAppServerId());
            // Without a change to the session clock, the difference from the server's time is
            // zero.
            Assert.Equal(TimeSpan.Zero, context.TimeDiff);
            logon.Logout();
        }

        [Fact]
        public void PingAnswers()
        {
            server.Get<IPingService>("PingService").Ping();
        }

        [Fact]
        public void AuditRecordsLoginAndLogoutExportsAndClears()
        {
            logon.Login("admin", "admin");
            logon.Logout();
            // Login, logout and login again leave at least one LogOut entry, and an open session
            // for the audit calls that need privileges.
            logon.Login("admin", "admin");

            var logouts = audit.GetLog(new DtoAuditFilter { EventType = AuditEventType.LogOut });
            Assert.NotEmpty(logouts);
            Assert.Contains(logouts, l => l.UserName == "admin");
            Assert.Contains(audit.GetLog(), l => l.EventType == AuditEventType.LogIn && l.ServerCode == "CENTER" && l.ObjectCode == "CENTER");

            string file = Path.GetTempFileName();
            long count = audit.ExportAll(file);
            string[] lines = File.ReadAllLines(file, System.Text.Encoding.Default);
            Assert.Equal(DtoAuditLog.ExportHeader, lines[0]);
            // The export writes a header line followed by one line for each record it counts,
            // hence count + 1 lines.
            Assert.Equal(count + 1, lines.Length);
            // A filtered export must write exactly as many records as the filtered GetLog
            // returned.
            Assert.Equal(logouts.Count, audit.ExportFiltered(file, new DtoAuditFilter { EventType = AuditEventType.LogOut }));

            audit.ClearLog(DateTime.Today);
            var left = audit.GetLog();
            // Clearing up to today removes even the entries written moments ago; the one row left
            // is expected to be a LogClear entry.
            Assert.Equal(AuditEventType.LogClear, left.Single().EventType);
            logon.Logout();
        }

        [Fact]
        public void StudyYearsAreListedAndFoundByNumber()
        {
            var service = server.Get<IStudyYearService>("StudyYearService");
            int year = server.Data.Year.YearNumber;

            // The fixture holds three study years, the current one and one on each side, listed in
            // that order.
            Assert.Equal(new[] { year - 1, year, year + 1 }, service.GetAll().Select(y => y.YearNumber).ToArray());
            Assert.Equal(server.Data.Year.Id, service.GetYearForNumber(year).Id);
            // A year number with no study year gives null rather than an exception.
            Assert.Null(service.GetYearForNumber(1990));
        }

        [Fact]
        public void ContextFollowsTheSessionClockAndTheChosenOuAndMuo()
        {
            SchoolData data = server.Data;
            logon.Login("admin", "admin");
            Assert.Equal(data.Muo.Id, context.MuoId);
            Assert.Equal(data.Ou.Id, context.OuId);
            Assert.Equal(data.Year.YearNumber, context.StudyYear.YearNumber);

            // Moving the session clock a year ahead switches the study year to the next one, and
            // TimeDiff grows past 360 days; ResetNow brings it back to zero.
            context.Now = DateTime.Now.AddYears(1);
            Assert.Equal(data.NextYear.YearNumber, context.StudyYear.YearNumber);
            Assert.True(context.TimeDiff > TimeSpan.FromDays(360));
            context.ResetNow();
            Assert.Equal(TimeSpan.Zero, context.TimeDiff);
            Assert.Equal(data.Year.Id, context.StudyYearId);
            Assert.Equal(data.Plan.Id, context.StudyPlanId);

            context.ChangeOu(data.Ou2.Id);
            Assert.Equal(data.Ou2.Id, context.OuId);
            context.ChangeMuo(data.Muo.Id);
            Assert.Equal(data.Muo.Id, context.MuoId);
            // The first school is chosen again, because later tests on the shared fixture expect
            // it.
            context.ChangeOu(data.Ou.Id);
            logon.Logout();
        }

        [Fact]
        public void EachSessionReadsThePlanOfItsOwnSchoolAndYear()
        {
            SchoolData data = server.Data;
            logon.Login("admin", "admin");
            // The first session's SID is kept so that the calls below can switch back to it.
            object first = CallContext.LogicalGetData("SID");
            Assert.Equal(data.Plan.Id, context.StudyPlanId);
            // A second Login puts a new SID in the call context; moving that session's clock a
            // year ahead gives plan id 0, so the next year has no plan.
            logon.Login("admin", "admin");
            context.Now = DateTime.Now.AddYears(1);
            Assert.Equal(0, context.StudyPlanId);
            logon.Logout();

            // Putting the first SID back routes the calls to the first session, whose plan is
            // untouched by the other session's clock.
            CallContext.LogicalSetData("SID", first);
            Assert.Equal(data.Plan.Id, context.StudyPlanId);
            context.ChangeOu(data.Ou2.Id);
            // The second school has no plan for the year, so the id is 0; the first school is then
            // chosen again before logout.
            Assert.Equal(0, context.StudyPlanId);
            context.ChangeOu(data.Ou.Id);
            logon.Logout();
        }
    }
}
