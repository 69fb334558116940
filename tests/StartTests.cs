/*
 * Runs the built server as a separate mono process on a throwaway copy and drives it through
 * remoting proxies. Each test copies the build into a fresh temp folder with a free port, may
 * create and seed the database, starts the process, and waits until it answers and has logged a
 * new start. It then calls the services and finally stops the process with SIGTERM and deletes the
 * folder. xUnit runs tests of the "server" collection one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Configuration;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.StudersPad;
using System.Linq;
using DB.Mapping;
using Migrations.db.migrations;
using NHibernate;
using Spring.Data.Common;
using Contracts.Exceptions;
using Contracts.Services;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Starts Server.exe as the README does, on a new database in a copy of the build, and calls it
    /// over remoting as the client does.
    /// </summary>
    [Collection("server")]
    public partial class StartTests
    {
        private string root;
        private string exeDir;
        private string url;

        /// <summary>A copy of the build in root/a/b, so that its database is root/data/converted.fbd; a free port.</summary>
        private void CopyServer()
        {
            // A new random folder per call keeps tests from sharing files or a database.
            root = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            exeDir = Path.Combine(root, "a", "b");
            Directory.CreateDirectory(exeDir);
            // Log files are left out so that Started counts only lines written by this copy's
            // server.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith(".log")))
                File.Copy(file, Path.Combine(exeDir, Path.GetFileName(file)));
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string config = Path.Combine(exeDir, "Server.exe.config");
            // Only an attribute written exactly as port="8085" is rewritten.
            File.WriteAllText(config, File.ReadAllText(config).Replace("port=\"8085\"", "port=\"" + port + "\""));
            url = "tcp://localhost:" + port + "/";
            // The client channel uses port 0 because it only makes outgoing calls. It is
            // registered once per test process, since registering a second channel named tcp
            // throws.
            if (ChannelServices.GetChannel("tcp") == null)
                ChannelServices.RegisterChannel(new TcpChannel(0), false);
        }

        /// <summary>The copy's database, made and migrated here; its connection string.</summary>
        private string NewDatabase()
        {
            // The test's own Main connection string is pointed at the copy's data folder, and the
            // schema is migrated to the last version before any seeding.
            string connection = FirebirdDbProvider.ResolvePath(ConfigurationManager.ConnectionStrings["Main"].ConnectionString
                                                                   .Replace(@"..\..\data", Path.Combine(root, "data")));
            new Migrator.Migrator("NHibernate.Driver.FirebirdClientDriver", connection, typeof(IXMENEXMigration).Assembly, false).MigrateToLastVersion(0);
            return connection;
        }

        private Process StartServer(string user)
        {
            // Taken before launch so that only a start logged after it satisfies the second wait.
            int started = Started();
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir, "Server.exe") + "\"") { UseShellExecute = false });
            var logon = Remote<ILogonService>("LogonService");
            // Until the service listens, the remote call throws and WaitFor retries; once it
            // answers, a wrong password gives null.
            WaitFor(() => Assert.Null(logon.Login(user, "wrong")));
            // Services answer before Start has finished; a stop signal then would race the start.
            // The log keeps the lines of earlier starts in the same folder.
            WaitFor(() => Assert.True(Started() > started));
            return process;
        }

        private int Started()
        {
            string log = Path.Combine(exeDir, "server.log");
            // A log that does not exist yet counts as zero starts.
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("+++Сервер запущен+++")) : 0;
        }

        private T Remote<T>(string name)
        {
            // GetObject only builds a proxy and contacts nothing, so proxies can be made before
            // the server runs; each call then goes over the tcp channel.
            return (T)Activator.GetObject(typeof(T), url + name);
        }

        private void Stop(Process process)
        {
            // The server gets 20 seconds to shut down after SIGTERM; the copy is deleted only if
            // it exits within that time.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(20000));
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServerStartsOnANewDatabaseAndAClientLogsInOverRemoting()
        {
            CopyServer();
            var ping = Remote<IPingService>("PingService");
            Process process = StartServer("admin");
            try
            {
                ping.Ping();
                var logon = Remote<ILogonService>("LogonService");
                var context = (IContextService)Activator.GetObject(typeof(IContextService), url + "ContextService");
                var audit = (IAuditService)Activator.GetObject(typeof(IAuditService), url + "AuditService");
                var years = (IStudyYearService)Activator.GetObject(typeof(IStudyYearService), url + "StudyYearService");

                // Before login, reading the audit log fails with this exception; after the admin
                // logs in, the log already has entries.
                Assert.Throws<InsufficientPrivilegeException>(() => audit.GetLog());
                Assert.Equal("admin", logon.Login("admin", "admin").Name);
                Assert.Equal("admin", context.CurrentUser.Name);
                Assert.Equal(ApplicationServerType.Central, context.ServerType);
                Assert.NotEmpty(audit.GetLog());
                Assert.Empty(years.GetAll());
                logon.Logout();
                Assert.Null(context.CurrentUser);
                Assert.True(File.Exists(Path.Combine(root, "data", "converted.fbd")));
            }
            finally
            {
                Stop(process);
            }
        }

        [Theory]
        [InlineData("OU1", "ouadmin", ApplicationServerType.School, "Школа №1")]
        [InlineData("MUO1", "muoadmin", ApplicationServerType.Region, "Район")]
        public void SchoolAndDistrictServersStartOnTheirOwnDatabaseAndAuditUnderTheirCode(string code, string user, ApplicationServerType type, string owner)
        {
            CopyServer();
            string connection = NewDatabase();
            // The database is created and seeded in the test process, and the factory is disposed
            // before the server starts.
            using (ISessionFactory factory = NHibernateMapping.Configure(connection).BuildSessionFactory())
            {
                new SchoolData(factory);
                SchoolData.SetOwner(factory, code);
            }

            Process process = StartServer(user);
            try
            {
                var context = Remote<IContextService>("ContextService");
                Assert.Equal(type, context.ServerType);
                // A school reports its Ou short name and a district reports its passport name;
                // SchoolData set these to the expected values.
                string name = type == ApplicationServerType.School
                                  ? Remote<IOuService>("OuService").GetOwner().ShortName
                                  : Remote<IMuoService>("MuoService").GetOwner().Name;
                Assert.Equal(owner, name);

                // SchoolData sets each password to the user name. The login must be audited as
                // LogIn, with the owner server's code as the object code.
                Remote<ILogonService>("LogonService").Login(user, user);
                Assert.Contains(Remote<IAuditService>("AuditService").GetLog(), l => l.EventType == AuditEventType.LogIn && l.ObjectCode == code);
                if (type == ApplicationServerType.School)
                {
                    var classes = Remote<ISchoolClassService>("SchoolClassService");
                    // A first-year class with letter А is expected to be the only class and to be
                    // shown as 1А.
                    classes.SaveNewSchoolClass(new DtoNewSchoolClass { ClassType = ClassType.Iкласс, Letter = "А", Properties = new DtoSchoolClassProperties() });
                    Assert.Equal("1А", classes.GetSchoolClasses().Single().Text);
                }
            }
            finally
            {
                Stop(process);
            }
        }

        private static void WaitFor(Action call)
        {
            // Tries the call up to 181 times and sleeps half a second after each of the first 180
            // failures, about 90 seconds in all. The 181st failure is rethrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    call();
                    return;
                }
                catch (Exception)
                {
                    if (i == 180)
                        throw;
                    Thread.Sleep(500);
                }
            }
        }
    }
}
