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
        }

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
