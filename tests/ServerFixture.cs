using System;
using System.IO;
using DB.Dao.Interfaces;
using Spring.Context;
using Spring.Context.Support;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The server's objects in this process, on a new database (bin/data beside the test output):
    /// migrated and wired as IxmenexServer.Start does (Start itself runs in StartTests, as a process).
    /// </summary>
    public class ServerFixture
    {
        public ServerFixture()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.GetFullPath(Path.Combine("..", "..", "data"));
            if (Directory.Exists(dataDir))
                Directory.Delete(dataDir, true);
            IxmenexServer.IxmenexServer.GetMigrator().MigrateToLastVersion(0);
            Context = ContextRegistry.GetContext();
            Get<IAuditDao>("AuditDao").Init();
            Data = new SchoolData(Get<NHibernate.ISessionFactory>("SessionFactory"));
            Keep(Get<Spring.Data.Common.IDbProvider>("DbProvider").ConnectionString);
        }

        /// <summary>
        /// Keeps an attachment to the database open for the whole run. Firebird 3.0.11 sets up a database's shared
        /// files anew whenever a process attaches it after its last detach, and that setup can loop for ever on an
        /// errno left at EINTR (seen with the replication threads); held open, it is set up once.
        /// </summary>
        public static void Keep(string connectionString)
        {
            var connection = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionString);
            connection.Open();
            kept.Add(connection);
        }

        private static readonly System.Collections.Generic.List<IDisposable> kept = new System.Collections.Generic.List<IDisposable>();

        public SchoolData Data { get; private set; }

        public IApplicationContext Context { get; private set; }

        public T Get<T>(string name)
        {
            return (T)Context.GetObject(name);
        }

        /// <summary>Work on the test database in a transaction of its own.</summary>
        public T Session<T>(Func<NHibernate.ISession, T> work)
        {
            using (NHibernate.ISession s = Get<NHibernate.ISessionFactory>("SessionFactory").OpenSession())
            using (NHibernate.ITransaction tx = s.BeginTransaction())
            {
                T result = work(s);
                tx.Commit();
                return result;
            }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
