/*
 * Runs replication end to end between the shared Central database and a district database that
 * each test builds for itself. NewDistrict writes the district's server rows and an unconfirmed
 * package into the Central, migrates a new Firebird database, and seeds it with the same rows and
 * the matching received package. It then builds a Spring context on that database from the
 * server's own object definitions. SendUp and ReceiveDown move packages between the two contexts
 * through their update queues, and Applied polls until the queue thread has stamped the item. The
 * static counter and the set of started queues are shared by all tests, so each district gets its
 * own code, files and id range, and each context starts one queue thread. The last test checks
 * foreign-key ordering on the graph alone.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Contracts.DTO;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using FirebirdSql.Data.FirebirdClient;
using Migrations.db.migrations;
using NHibernate;
using Server.Services.Replication;
using Server.Services.Replication.Dependencies;
using Spring.Context;
using Spring.Context.Support;
using Spring.Data.Common;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Exchange between the Central server (the shared test database) and a district server of its own
    /// database, made per test as the extractor's cycle would leave it: the district's rows under the
    /// Central's ids, an unconfirmed GENERATED_UPDATE in the Central, a RECEIVED_UPDATE of the same GUID
    /// in the district, its own id range. Both run their updates queue thread.
    /// </summary>
    [Collection("server")]
    public class ReplicationTests
    {
        /// <summary>
        /// Counts the districts made in this process. Interlocked keeps each number distinct, and
        /// the number seeds both the district's code and its id range.
        /// </summary>
        private static int districts;
        private readonly ServerFixture server;

        public ReplicationTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// A handle on one district: its context, its code, its own server id and the Central's id.
        /// Both ids are taken from the Central database, so the two sides name the same rows.
        /// </summary>
        private class District
        {
            public IApplicationContext Context;
            public string Code;
            public long Id, CentralId;
        }

        /// <summary>
        /// Builds a district in an order that matters. The Central rows come first because their
        /// generated ids are copied into the district database. That database must be migrated
        /// before rows are written to it, and the context is created last so it opens a database
        /// already in this state.
        /// </summary>
        private District NewDistrict()
        {
            int n = Interlocked.Increment(ref districts);
            // The counter restarts with each process, so six hex digits of a new GUID keep the
            // code distinct. For n = 2 the code looks like REPL2-xxxxxx, and it also names the
            // district's .fbd and .xml files.
            var d = new District { Code = "REPL" + n + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) };
            var central = server.Get<ISessionFactory>("SessionFactory");
            // One GUID names both the Central's GENERATED_UPDATE and the district's
            // RECEIVED_UPDATE, which pairs them as one package sent and received.
            string guid = Guid.NewGuid().ToString();
            using (ISession s = central.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                // SingleOrDefault gives null when no CENTER row exists; the fixture is expected to
                // have created one.
                var center = s.QueryOver<ApplicationServer>().Where(a => a.Code == "CENTER").SingleOrDefault();
                var region = new RegionAppServer { Code = d.Code, Name = "Район " + d.Code, Parent = center };
                s.Save(region);
                s.Save(new MuoPassport { IxmenexCode = d.Code, MuoName = region.Name, ApplicationServer = region });
                // The package's last sequence number is a fresh value of the Central's
                // HIBERNATE_SEQUENCE, drawn by incrementing the generator in a one-row query.
                long lsn = Convert.ToInt64(s.CreateSQLQuery("select gen_id(HIBERNATE_SEQUENCE, 1) from RDB$DATABASE").UniqueResult());
                // Generation 1 with ReplyTo EMPTY is the Central's first package for this region.
                // It stays unconfirmed until the district's package comes back.
                s.Save(new GeneratedUpdate { GUID = guid, Generation = 1, GenerationDate = DateTime.Now, ReplyTo = "EMPTY",
                                             LastSequenceNumber = lsn, GeneratedBy = center, GeneratedFor = region });
                tx.Commit();
                // The ids are copied out because the district database receives the same rows
                // under the same ids.
                d.Id = region.Id;
                d.CentralId = center.Id;
            }

            // The district database sits in the same folder as the Central one and is named by the
            // code; every other connection setting is kept.
            var builder = new FbConnectionStringBuilder(server.Get<IDbProvider>("DbProvider").ConnectionString);
            builder.Database = Path.Combine(Path.GetDirectoryName(builder.Database), d.Code + ".fbd");
            // Builds the full schema before any row is written.
            new Migrator.Migrator("NHibernate.Driver.FirebirdClientDriver", builder.ToString(), typeof(IXMENEXMigration).Assembly, false).MigrateToLastVersion(0);
            using (var c = new FbConnection(builder.ToString()))
            {
                c.Open();
                // Restarts the district's generator in a range of its own, so the ids it makes
                // stay apart from the Central's and from other districts' while each makes fewer
                // than 100,000,000. For n = 1 the range starts at 1,100,000,000 and for n = 2 at
                // 1,200,000,000.
                Sql(c, "alter sequence HIBERNATE_SEQUENCE restart with " + (n * 100000000L + 1000000000L));
                // The district's own server row, under the id it has in the Central, marked as
                // owner of this database and as not needing extract. @p0 and @p1 bind to the
                // values in the order they are passed.
                Sql(c, "insert into APPLICATION_SERVER (ID, CLASS, CODE, NAME, IS_DB_OWNER, NEED_EXTRACT, IS_GROUP_MASTER) values (@p0, 'RegionAppServer', @p1, @p1, 1, 0, 0)", d.Id, d.Code);
                // Users are moved to the district's row first, so the delete below can remove
                // every other server row without leaving a user on one.
                Sql(c, "update USERS set APPLICATION_SERVER_ID = @p0", d.Id);
                // Leaves the district as the only server row, whatever the migrations put in.
                Sql(c, "delete from APPLICATION_SERVER where ID <> @p0", d.Id);
                // The Central is added under its id from the Central database, as a non-owner, and
                // is made the district's parent next.
                Sql(c, "insert into APPLICATION_SERVER (ID, CLASS, CODE, NAME, IS_DB_OWNER, NEED_EXTRACT, IS_GROUP_MASTER) values (@p0, 'CentralAppServer', 'CENTER', 'Центр', 0, 0, 0)", d.CentralId);
                Sql(c, "update APPLICATION_SERVER set PARENT_ID = @p0 where ID = @p1", d.CentralId, d.Id);
                // The passport's id is drawn from the restarted generator, so it falls in the
                // district's range.
                Sql(c, "insert into MUO_PASSPORT (ID, VERSION, IXMENEX_CODE, MUO_NAME, APPLICATION_SERVER_ID) values (gen_id(HIBERNATE_SEQUENCE, 1), 0, @p0, @p0, @p1)", d.Code, d.Id);
                // The received half of the package: the same GUID, generation 1, from the Central
                // to the district, with sequence number 0.
                Sql(c, @"insert into RECEIVED_UPDATE (ID, GUID, GENERATION, RECEIVE_DATE, CREATION_DATE, LAST_SEQUENCE_NUMBER, RECEIVED_BY_ID, APPLICATION_SERVER_ID)
values (gen_id(HIBERNATE_SEQUENCE, 1), @p0, 1, current_timestamp, current_timestamp, 0, @p1, @p2)", guid, d.Id, d.CentralId);
                Sql(c, "delete from MIGRATION_RECORD");
            }

            // The district's objects: the server's definitions on its own database, not exported.
            XDocument objects = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "objects.xml"));
            // Removes the remoting exporters so the district context exports no remote services.
            // Elements without a type attribute are kept.
            objects.Root.Elements().Where(e => ((string)e.Attribute("type") ?? "").StartsWith("Spring.Remoting.SaoExporter")).Remove();
            // Single throws if the definitions hold no DbProvider or more than one.
            XElement provider = objects.Root.Elements().Single(e => (string)e.Attribute("id") == "DbProvider");
            // The provider becomes TestDbProvider, whose only setting is ConnectionString. Its one
            // child element is therefore turned into that property, pointing at the district
            // database.
            provider.SetAttributeValue("type", typeof(TestDbProvider).AssemblyQualifiedName);
            provider.Elements().Single().SetAttributeValue("name", "ConnectionString");
            provider.Elements().Single().SetAttributeValue("value", builder.ToString());
            // The edited definitions are saved next to the database, because XmlApplicationContext
            // loads them from a file.
            string file = Path.Combine(Path.GetDirectoryName(builder.Database), d.Code + ".xml");
            objects.Save(file);
            d.Context = new XmlApplicationContext(file);
            return d;
        }

        private static void Sql(FbConnection c, string sql, params object[] values)
        {
            using (var cmd = new FbCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The replication service of the context, with its administrator logged in.</summary>
        private static IReplicationService Replication(IApplicationContext context)
        {
            // The service calls need a logged-in session; a null result from Login fails the test
            // here.
            Assert.NotNull(((ILogonService)context.GetObject("LogonService")).Login("admin", "admin"));
            return (IReplicationService)context.GetObject("ReplicationService");
        }

        /// <summary>
        /// Fetches any named object from the context, DAOs and services alike, cast to the
        /// requested type.
        /// </summary>
        private static T Dao<T>(IApplicationContext context, string name)
        {
            return (T)context.GetObject(name);
        }

        /// <summary>Waits until the queue thread of the context has taken the last item from the sender.</summary>
        private static readonly System.Collections.Generic.HashSet<IApplicationContext> queues = new System.Collections.Generic.HashSet<IApplicationContext>();

        /// <summary>Starts the updates queue thread of the context once, as IxmenexServer.Start does.</summary>
        private static void StartQueue(IApplicationContext context)
        {
            // HashSet.Add returns false for a context already started, so a second call starts no
            // second thread. The set is static, so this holds across every test in the process.
            if (queues.Add(context))
                new Thread(((UpdatesQueueService)context.GetObject("UpdatesQueueService")).Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Polls the sender's first queue item every 100 ms, up to 600 times (about a minute). It
        /// returns the item as soon as RecievedTime is set, with or without errors, so callers
        /// check Errors themselves.
        /// </summary>
        private static UpdateQueueItem Applied(IApplicationContext context, string sender)
        {
            for (int i = 0; i < 600; i++)
            {
                // Only the first item of the sender's list is examined; the tests count on it
                // being the one just enqueued.
                UpdateQueueItem item = Dao<IUpdateQueueItemDao>(context, "UpdateQueueItemDao").GetBySender(sender, 0, 1).FirstOrDefault();
                if (item != null && item.RecievedTime != null)
                    return item;
                Thread.Sleep(100);
            }
            throw new TimeoutException("queue item of " + sender + " not applied");
        }

        /// <summary>
        /// The district sends its changes up; the Central's queue thread applies them and writes its reply
        /// (for the district), which is returned.
        /// </summary>
        private byte[] SendUp(District d)
        {
            // The district's package, addressed to the Central's id, answers the unconfirmed
            // generation 1 that NewDistrict set up.
            byte[] up = Replication(d.Context).GenerateUpdate(d.CentralId);
            // The Central's queue thread must be running, or Applied would time out waiting for
            // it.
            StartQueue(server.Context);
            Replication(server.Context).EnqueueReplica(d.Code, up);
            Assert.Null(Applied(server.Context, d.Code).Errors);
            IReplicationService central = Replication(server.Context);
            // The reply is the Central's generated entry for this district with the highest
            // Generation.
            var reply = central.GetMigrationList(d.Id).Where(r => r.Generated).OrderByDescending(r => r.Generation).First();
            return central.GetGeneratedContent(reply.Id).Value;
        }

        /// <summary>The district's queue thread applies a package from the Central.</summary>
        private static void ReceiveDown(District d, byte[] down)
        {
            // Packages from the Central are enqueued under the code CENTER, which is also the
            // sender Applied polls for.
            StartQueue(d.Context);
            Replication(d.Context).EnqueueReplica("CENTER", down);
            Assert.Null(Applied(d.Context, "CENTER").Errors);
        }

        /// <summary>
        /// Saves or updates in a session and transaction of its own and returns the identifier; the
        /// entity is detached once the session closes.
        /// </summary>
        private static long Save(IApplicationContext context, object entity)
        {
            using (ISession s = Dao<ISessionFactory>(context, "SessionFactory").OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                s.SaveOrUpdate(entity);
                tx.Commit();
                return (long)s.GetIdentifier(entity);
            }
        }

        /// <summary>
        /// Reads in a fresh session, so the result reflects what was committed. Get gives null for
        /// a missing id, which the delete test relies on.
        /// </summary>
        private static T Load<T>(IApplicationContext context, long id)
        {
            using (ISession s = Dao<ISessionFactory>(context, "SessionFactory").OpenSession())
                return s.Get<T>(id);
        }

        /// <summary>
        /// A worker saved in the district travels up in the package. A worker saved straight into
        /// the Central travels down in the reply and keeps its Central id.
        /// </summary>
        [Fact]
        public void AChangeTravelsUpByPackageAndTheEncryptedReplyIsReadBack()
        {
            District d = NewDistrict();
            var worker = new Worker();
            worker.Person.Fio.Family = "Районов";
            long id = Save(d.Context, worker);
            var teacher = new Worker();
            teacher.Person.Fio.Family = "Центров";
            // Saved in the Central before the exchange, so the reply carries it.
            long teacherId = Save(server.Context, teacher);

            byte[] down = SendUp(d);
            // The district's id is kept on the Central, which is why the two id ranges must not
            // meet.
            Assert.Equal("Районов", Load<Worker>(server.Context, id).Person.Fio.Family);
            Assert.True(Dao<ICryptoService>(d.Context, "CryptoService").IsCrypted(down));
            Assert.Contains("Обновление от 'Центр'", Replication(d.Context).GetReplicaInfo(down).Info);

            IReplicationService replication = Replication(server.Context);
            // Three entries for the district: the package NewDistrict set up, the package
            // received, and the reply.
            Assert.Equal(3, replication.GetMigrationList(d.Id).Count);
            var entry = replication.GetMigrationAppServerList().Single(s => s.Code == d.Code);
            Assert.Equal(0, entry.Progress);
            Assert.False(entry.NeedExtract);
            Assert.Equal(d.Code, replication.GetApplicationServerCode(d.Id));
            Assert.Contains(replication.GetLastQueuedMigrationsList(10), i => i.Sender == d.Code);
            Assert.Single(replication.GetQueuedMigrationList(d.Code, 0, 10));
            Assert.False(replication.CanExtract);
            // The district's migration list holds one server besides its own row, and that server
            // is the Central.
            Assert.Equal(d.CentralId, Replication(d.Context).GetMigrationAppServerList().Single().Id);

            ReceiveDown(d, down);
            Assert.Equal("Центров", Load<Worker>(d.Context, teacherId).Person.Fio.Family);
        }

        /// <summary>
        /// The Central refuses three things: an unreadable package, the same package received a
        /// second time, and a package from a server marked as needing extract.
        /// </summary>
        [Fact]
        public void APackageAnsweringNoUnconfirmedPackageOrFromAServerNeedingExtractIsRefused()
        {
            District d = NewDistrict();
            // Generated first, so the same bytes can be enqueued again later.
            byte[] up = Replication(d.Context).GenerateUpdate(d.CentralId);
            IReplicationService central = Replication(server.Context);
            // Nothing received from the district yet, and no key of it: the package goes out plain.
            Assert.NotEmpty(central.GenerateUpdate(d.Id));
            StartQueue(server.Context);
            // A package that cannot be read fails alone; the queue goes on with the next one.
            central.EnqueueReplica(d.Code, new byte[] { 1, 2, 3 });
            // Enqueued after the bad bytes, so the newest item is the good one and Applied returns
            // it without errors, while the bad item keeps its own.
            central.EnqueueReplica(d.Code, up);
            Assert.Null(Applied(server.Context, d.Code).Errors);
            Assert.Single(central.GetQueuedMigrationList(d.Code, 0, 10), i => i.Errors != null);

            // The same package again answers a package the Central has had confirmed already.
            central.ReReceiveUpdate(Applied(server.Context, d.Code).Id);
            Assert.Contains("уже было принято", Applied(server.Context, d.Code).Errors);

            var factory = server.Get<ISessionFactory>("SessionFactory");
            using (ISession s = factory.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                // Marks the district as needing extract, after which the Central refuses its
                // packages.
                s.Get<ApplicationServer>(d.Id).NeedExtract = true;
                tx.Commit();
            }
            // EnqueueReplica refuses the package at once by throwing. The secured receive below
            // reports the refusal in the text of its result instead.
            Assert.Throws<IxmenexException>(() => Replication(server.Context).EnqueueReplica(d.Code, up));
            Assert.Contains("требующее выгрузки", server.Get<IServerReplicationService>("ReplicationService").SercuredReceiveUpdate(d.Code, up).ToString());
        }

        /// <summary>
        /// Rows must be inserted parent first on the way in and deleted child first on the way out,
        /// whatever order the district logged them in.
        /// </summary>
        [Fact]
        public void RowsOfAPackageComeInParentFirstAndGoChildFirst()
        {
            District d = NewDistrict();
            var year = new StudyYear { YearNumber = 1990 };
            long yearId = Save(d.Context, year);
            long planId = Save(d.Context, new StudyPlan { StudyYear = year });
            // A full round trip first, so both sides hold the year and the plan under the same
            // ids.
            ReceiveDown(d, SendUp(d));
            Assert.Equal(yearId, Load<StudyPlan>(server.Context, planId).StudyYear.Id);

            // The year's delete is logged before the plan's, which still refers to it on the Central.
            using (ISession s = Dao<ISessionFactory>(d.Context, "SessionFactory").OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                var plan = s.Get<StudyPlan>(planId);
                plan.StudyYear = null;
                // The flush sends the cleared reference before the year's delete, which the
                // district's own foreign key requires.
                s.Flush();
                s.Delete(s.Get<StudyYear>(yearId));
                s.Flush();
                // The plan's delete is logged last, yet the Central has to apply it before the
                // year's.
                s.Delete(plan);
                tx.Commit();
            }
            // Only the Central's state is checked here, so the reply is dropped.
            SendUp(d);
            Assert.Null(Load<StudyPlan>(server.Context, planId));
            Assert.Null(Load<StudyYear>(server.Context, yearId));
        }

        /// <summary>
        /// A and B point at each other and C points at A. The cycle can only be broken at B's
        /// nullable A_ID, so B comes first without that edge, then A, then C, and B keeps the
        /// removed A_ID edge.
        /// </summary>
        [Fact]
        public void ACycleOfForeignKeysIsBrokenOnItsNullableEdge()
        {
            var graph = new DatabaseGraph();
            graph.AddTableVertex("A");
            graph.AddTableVertex("B");
            graph.AddTableVertex("C");
            graph.AddConstraintEdge("A", "B", "B_ID").Nullable = false;
            graph.AddConstraintEdge("B", "A", "A_ID").Nullable = true;
            graph.AddConstraintEdge("C", "A", "A_ID").Nullable = false;

            IList order = graph.TopologicalSort();
            Assert.Equal(new[] { "B", "A", "C" }, order.Cast<TableVertex>().Select(v => v.Name).ToArray());
            TableVertex b = order.Cast<TableVertex>().First();
            Assert.Equal("A_ID", ((ConstraintEdge)b.RemovedConstraints.Cast<object>().Single()).FieldName);
            // "c " finds C, so names are matched regardless of case and trailing space.
            Assert.True(graph.ContainsTableVertex("c "));
            Assert.False(graph.ContainsTableVertex("D"));
        }
    }

    /// <summary>The Firebird provider on a connection string given in the object definitions.</summary>
    public class TestDbProvider : IDbProvider, IDbMetadata
    {
        /// <summary>
        /// Set from the object definitions that NewDistrict writes for the district.
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// The provider serves as its own metadata; every parameter name is prefixed with '@', as
        /// the Firebird client expects.
        /// </summary>
        public IDbMetadata DbMetadata { get { return this; } }
        public Type ConnectionType { get { return typeof(FbConnection); } }
        public string ParameterNamePrefix { get { return "@"; } }
        public IDbConnection CreateConnection() { return new FbConnection(ConnectionString); }
        public IDbCommand CreateCommand() { return new FbCommand(); }
        public IDbDataAdapter CreateDataAdapter() { return new FbDataAdapter(); }
        public string CreateParameterName(string name) { return "@" + name; }
        public string CreateParameterNameForCollection(string name) { return "@" + name; }
    }
}
