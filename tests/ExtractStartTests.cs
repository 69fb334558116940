/*
 * Drives Server.exe under mono as separate processes, the way a user runs it, against a newly
 * created database. The test seeds the database and a second district, runs "extract MUO1" and
 * starts the result as a Region server. Over remoting it takes a backup in chunks and feeds it
 * back as a restore, then checks at the next start that the restored database is in use. Last, it
 * runs "extractall" and starts a school's database. ChangeLog reads the MIGRATION_RECORD rows of a
 * Firebird file, so two files can be compared row for row. Run and Kill bound every wait with a
 * timeout that fails the test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Mapping;
using DB.Objects;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using Xunit;

namespace Server.Tests
{
    /// <summary>The extract commands of Server.exe and a backup over remoting, as a user runs them.</summary>
    public partial class StartTests
    {
        [Fact]
        public void ExtractedDistrictAndSchoolStartAsTheirServersAndABackupRestoresAtTheNextStart()
        {
            CopyServer();
            string data = Path.Combine(root, "data");
            string connection = NewDatabase();
            using (ISessionFactory factory = NHibernateMapping.Configure(connection).BuildSessionFactory())
            using (ISession s = factory.OpenSession())
            {
                // The object is not kept; it is built only for the rows it writes through the
                // factory.
                new SchoolData(factory);
                // A second district, X8P2 with school X8P3, sits beside MUO1 so the extraction has
                // another district's rows to leave out; the assertion on OU1 and OU2 below depends
                // on that.
                ExtractTests.District(s, s.QueryOver<ApplicationServer>().Where(a => a.Code == "CENTER").SingleOrDefault(), "X8P2", "X8P3", null, "Другой");
                // The session has no transaction, and disposing a session does not flush it, so
                // without this call the district's rows could be lost.
                s.Flush();
            }

            Run("extract MUO1");
            // The extracted file replaces data/converted.fbd, so the server started next runs on
            // the district's database; the Region server type asserted below shows that it did.
            File.Copy(Path.Combine(exeDir, "MUO1", "converted.fbd"), Path.Combine(data, "converted.fbd"), true);
            Process process = StartServer("muoadmin");
            var logon = Remote<ILogonService>("LogonService");
            logon.Login("muoadmin", "muoadmin");
            Assert.Equal(ApplicationServerType.Region, Remote<IContextService>("ContextService").ServerType);
            var muo = Remote<IMuoService>("MuoService");
            Assert.Equal(new[] { "OU1", "OU2" }, muo.GetOuList(muo.GetOwner().Id).Select(o => o.IxmenexCode));

            var extract = Remote<IExtractService>("ExtractService");
            var tasks = Remote<ITaskService>("TaskService");
            // The backup runs as a task: its status is polled every 200 ms while Started, and its
            // result is the name handed to ReadFromBackup.
            long taskId = extract.PrepareDbBackup();
            while (tasks.GetTask(taskId).Status == TaskStatus.Started)
                Thread.Sleep(200);
            var backup = new MemoryStream();
            // Chunks of at most 65536 bytes are appended until the server returns an empty array,
            // which ends the loop.
            for (byte[] chunk; (chunk = extract.ReadFromBackup((string)tasks.GetTask(taskId).Result.Result, 65536)).Length > 0; )
                backup.Write(chunk, 0, chunk.Length);
            logon.Logout();
            logon.Login("muoadmin", "muoadmin");
            DbBackupInfo info = extract.PrepareDbFromBackup();
            Assert.Equal("MUO1", info.AppServerCode);
            // PrepareDbFromBackup returns the description of the restore; the test fills in the
            // bytes it read and sends the description back with MakeDbFromBackup.
            info.Data = backup.ToArray();
            extract.MakeDbFromBackup(info);
            Kill(process);
            // After the restore, converted.new must sit beside converted.fbd and hold the same
            // MIGRATION_RECORD rows in the same ID order.
            Assert.Equal(ChangeLog(connection, Path.Combine(data, "converted.fbd")), ChangeLog(connection, Path.Combine(data, "converted.new")));

            process = StartServer("muoadmin");
            logon.Login("muoadmin", "muoadmin");
            // The backup was read before the logout above, so that logout's LogOut entry exists
            // only in the old database; its absence shows the server now runs on the restored
            // copy, and converted.bak must hold the old file.
            Assert.DoesNotContain(Remote<IAuditService>("AuditService").GetLog(), l => l.EventType == AuditEventType.LogOut);
            Assert.True(File.Exists(Path.Combine(data, "converted.bak")));
            Kill(process);

            // extractall writes one directory per school under exeDir; OU1's database is started,
            // and OU2's only has to exist.
            Run("extractall");
            File.Copy(Path.Combine(exeDir, "OU1", "converted.fbd"), Path.Combine(data, "converted.fbd"), true);
            process = StartServer("ouadmin");
            Assert.Equal(ApplicationServerType.School, Remote<IContextService>("ContextService").ServerType);
            Assert.Equal("Школа №1", Remote<IOuService>("OuService").GetOwner().ShortName);
            Assert.True(File.Exists(Path.Combine(exeDir, "OU2", "converted.fbd")));
            Stop(process);
        }

        /// <summary>
        /// Only the Database part of the connection string is swapped, so the file is opened with
        /// the test database's other settings; each row becomes its column values joined by spaces.
        /// </summary>
        private static string[] ChangeLog(string connection, string file)
        {
            using (var c = new FbConnection(new FbConnectionStringBuilder(connection) { Database = file }.ToString()))
            using (var cmd = new FbCommand("select ID, RECORD_TABLE, RECORD_ID, ACTION_TYPE, ACTOR_ID, RECEIVER_ID from MIGRATION_RECORD order by ID", c))
            {
                c.Open();
                using (FbDataReader reader = cmd.ExecuteReader())
                    return reader.Cast<System.Data.IDataRecord>().Select(r => string.Join(" ", Enumerable.Range(0, r.FieldCount).Select(r.GetValue))).ToArray();
            }
        }

        private void Run(string arguments)
        {
            // The server runs from exeDir, where the extract commands write their per-code
            // directories; a run that has not ended after 300000 ms (five minutes) fails the
            // assertion.
            var info = new ProcessStartInfo("mono", "Server.exe " + arguments) { UseShellExecute = false, WorkingDirectory = exeDir };
            Process process = Process.Start(info);
            Assert.True(process.WaitForExit(300000));
        }

        private void Kill(Process process)
        {
            // The kill command sends TERM, which, unlike the forced end of Process.Kill, the
            // server process can handle before it exits; the test then allows it 20 seconds.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(20000));
        }
    }
}
