// Stand-in for Migrator.NET: runs the migrations found in an assembly in version order and records
// each applied version in the table SCHEMA_INFO. Only the Firebird provider is available here; a
// missing database file is created.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using Migrator.Framework;

namespace Migrator.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MigrationAttribute : Attribute
    {
        public MigrationAttribute(long version)
        {
            Version = version;
        }

        public long Version { get; private set; }
    }

    public interface ITransformationProvider
    {
        string ConnectionString { get; }
        int ExecuteNonQuery(string sql);
        /// <summary>Inserts one row; the values go as parameters.</summary>
        int Insert(string table, string[] columns, object[] values);
        object ExecuteScalar(string sql);
    }

    public abstract class Migration
    {
        public ITransformationProvider Database { get; set; }
        public abstract void Up();
        public virtual void Down() { }
    }
}

namespace Migrator
{
    public class Migrator
    {
        private readonly string connectionString;
        private readonly Assembly assembly;

        /// <summary>
        /// The trace flag is ignored in this stub, whereas Migrator.NET uses it to log the SQL it
        /// runs.
        /// </summary>
        public Migrator(string provider, string connectionString, Assembly assembly, bool trace)
        {
            if (provider != "NHibernate.Driver.FirebirdClientDriver")
                throw new NotSupportedException("Migration provider " + provider + " is not available");
            this.connectionString = connectionString;
            this.assembly = assembly;
        }

        /// <summary>
        /// Applies every migration newer than the recorded version; a database with no record is
        /// taken to be at <paramref name="noRecordVersion"/>.
        /// </summary>
        public void MigrateToLastVersion(long noRecordVersion)
        {
            string file = new FbConnectionStringBuilder(connectionString).Database;
            if (!System.IO.File.Exists(file))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                FbConnection.CreateDatabase(connectionString);
            }
            var migrations = assembly.GetTypes()
                .Where(t => typeof(Migration).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new { Type = t, Attr = (MigrationAttribute)t.GetCustomAttributes(typeof(MigrationAttribute), false).FirstOrDefault() })
                .Where(m => m.Attr != null)
                .OrderBy(m => m.Attr.Version);
            using (var provider = new FirebirdProvider(connectionString))
            {
                long current = provider.GetVersion(noRecordVersion);
                // Migrator.NET wraps each migration in a transaction and rolls it back on failure.
                // This stub runs Up with no transaction, so a failing migration keeps the
                // statements that already ran and its version is not recorded.
                foreach (var m in migrations.Where(m => m.Attr.Version > current))
                {
                    var migration = (Migration)Activator.CreateInstance(m.Type);
                    migration.Database = provider;
                    migration.Up();
                    provider.SetVersion(m.Attr.Version);
                }
            }
        }

        private class FirebirdProvider : ITransformationProvider, IDisposable
        {
            private readonly FbConnection connection;

            public FirebirdProvider(string connectionString)
            {
                ConnectionString = connectionString;
                connection = new FbConnection(connectionString);
                connection.Open();
            }

            public string ConnectionString { get; private set; }

            public long GetVersion(long noRecordVersion)
            {
                var exists = ExecuteScalar("select count(*) from RDB$RELATIONS where RDB$RELATION_NAME = 'SCHEMA_INFO'");
                if (Convert.ToInt32(exists) == 0)
                    ExecuteNonQuery("create table SCHEMA_INFO (VERSION bigint not null)");
                object version = ExecuteScalar("select max(VERSION) from SCHEMA_INFO");
                return version == null || version == DBNull.Value ? noRecordVersion : Convert.ToInt64(version);
            }

            public void SetVersion(long version)
            {
                Insert("SCHEMA_INFO", new[] { "VERSION" }, new object[] { version });
            }

            public object ExecuteScalar(string sql)
            {
                using (var command = new FbCommand(sql, connection))
                    return command.ExecuteScalar();
            }

            public int ExecuteNonQuery(string sql)
            {
                using (var command = new FbCommand(sql, connection))
                    return command.ExecuteNonQuery();
            }

            public int Insert(string table, string[] columns, object[] values)
            {
                string sql = string.Format("insert into {0} ({1}) values ({2})", table, string.Join(", ", columns),
                                           string.Join(", ", columns.Select((c, i) => "@p" + i)));
                using (var command = new FbCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                    return command.ExecuteNonQuery();
                }
            }

            public void Dispose()
            {
                connection.Dispose();
            }
        }
    }
}
