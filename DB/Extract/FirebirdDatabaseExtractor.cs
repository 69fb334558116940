/*
 * Produces a standalone Firebird database for one child server, or a full copy of the current
 * database for backup. Extract runs the pipeline: create the target schema; read source metadata
 * inside one snapshot transaction; choose the rows to keep; drop the target's foreign keys; empty
 * and refill the tables; set the target's id sequence; optionally seed the first replication
 * exchange; then restore the foreign keys. The public entry points differ only in where the file
 * ends up. A backup is staged in a temporary file held open in a static GUID-keyed map and drained
 * in chunks through ReadInfo; the file is deleted once its stream closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Contracts.DTO;
using DB.Database.Oracle;
using DB.Extract;
using FirebirdSql.Data.FirebirdClient;
using Migrations.db.migrations;
using Spring.Data.Common;

namespace DB.Database.Firebird
{
    /// <summary>
    /// Выгрузка базы дочернего сервера (МУО или школы) в отдельную базу Firebird и резервная копия своей базы.
    /// Схема - из образцовой базы (центр) или из миграций; строки копируются по таблицам, по метаданным базы:
    /// строки серверов - поддерево выгружаемого сервера и его предки; таблицы, ссылающиеся на них (через
    /// внешние ключи), - строки, все ссылки которых ведут на выгружаемые строки; учащиеся, сотрудники и адреса -
    /// те, на кого ссылаются выгружаемые строки, с зависящими от них строками; прочие таблицы (справочники,
    /// общие данные) - целиком. Новая база получает свой диапазон HIBERNATE_SEQUENCE.
    /// </summary>
    public class FirebirdDatabaseExtractor : IDatabaseExtractor
    {
        private const string Servers = "APPLICATION_SERVER";
        /// <summary>
        /// These tables are never added to the owned set; their rows survive only when a kept row
        /// of an owned table references them.
        /// </summary>
        private static readonly string[] Pulled = { "STUDENT", "WORKER", "ADDRESS" };
        /// <summary>
        /// Never copied into a child database. They are emptied there like every other table and
        /// stay empty, apart from the one RECEIVED_UPDATE row the first exchange inserts.
        /// </summary>
        private static readonly string[] Local = { "DTO_AUDIT_LOG", "UPDATE_QUEUE_ITEM", "JOB_LOG", "REPORT_JOB", "CALCULATED_REPORT",
                                                    "MIGRATION_RECORD", "GENERATED_UPDATE", "RECEIVED_UPDATE", "SECURITY_KEY" };
        /// <summary>
        /// Static, so it is shared by every instance and always accessed under a lock on itself.
        /// Each stream is opened with DeleteOnClose, so closing it removes its temporary file.
        /// </summary>
        private static readonly Dictionary<string, FileStream> backups = new Dictionary<string, FileStream>();

        public IDbProvider DbProvider { private get; set; }

        public void ExtractToFile(long appServerId, FileInfo file, bool createMigrationCycle)
        {
            // A TaskAsyncResult is built here only to obtain a Progress for Extract; the database
            // stays in the given file.
            var result = new TaskAsyncResult();
            result.Progress = new Progress(result, null);
            Extract(appServerId, Native(file.FullName), result.Progress, createMigrationCycle);
        }

        public void ExtractToFileAsync(long appServerId, FileInfo file, TaskAsyncResult asyncResult, bool createMigrationCycle)
        {
            string path = Native(file.FullName);
            Extract(appServerId, path, asyncResult.Progress, createMigrationCycle);
            // The file is only a staging area: the whole database is loaded into Result as bytes,
            // then the file is deleted.
            asyncResult.Result = File.ReadAllBytes(path);
            File.Delete(path);
        }

        public void PrepareDbBackupAsync(TaskAsyncResult asyncResult)
        {
            string guid = Guid.NewGuid().ToString("N");
            string path = Path.Combine(Path.GetTempPath(), guid + ".fbd");
            // A null server id copies the whole database; the returned GUID is the key that
            // callers pass to ReadInfo.
            Extract(null, path, asyncResult.Progress, false);
            lock (backups)
                backups[guid] = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose);
            asyncResult.Result = guid;
        }

        /// <summary>
        /// Returns the next chunk of at most size bytes. An empty array marks the end: the stream
        /// is then closed, deleting the file, and the entry is removed, so later calls with that
        /// GUID, like calls with an unknown GUID, throw KeyNotFoundException. For example, a
        /// 10-byte file read with size 4 gives 4, 4, 2 and then 0 bytes.
        /// </summary>
        public byte[] ReadInfo(string guid, int size)
        {
            lock (backups)
            {
                FileStream stream = backups[guid];
                var buffer = new byte[Math.Min(size, stream.Length - stream.Position)];
                stream.Read(buffer, 0, buffer.Length);
                if (buffer.Length == 0)
                {
                    stream.Close();
                    backups.Remove(guid);
                }
                return buffer;
            }
        }

        public DbBackupInfo PrepareDbFromBackup()
        {
            using (FbConnection connection = Open(DbProvider.ConnectionString))
                return new DbBackupInfo { AppServerCode = (string)Command(connection, null, "select CODE from APPLICATION_SERVER where IS_DB_OWNER = 1").ExecuteScalar() };
        }

        public void MakeDbFromBackup(DbBackupInfo dbBackupInfo)
        {
            // Writes the received bytes beside the configured database file, with the extension
            // changed to .new; the live database file is not touched here.
            File.WriteAllBytes(Path.ChangeExtension(new FbConnectionStringBuilder(DbProvider.ConnectionString).Database, ".new"), dbBackupInfo.Data);
        }

        /// <summary>Новая база со схемой текущей версии: копия образцовой, если сервер её держит, иначе по миграциям.</summary>
        protected virtual void CreateSchema(string path, string connectionString)
        {
            // Any existing file at path is deleted first. The schema comes from a copy of the
            // sample database named in OracleDatabaseExtractor's connection string when that file
            // exists; otherwise migrations build it through the target connection string.
            string sample = new FbConnectionStringBuilder(OracleDatabaseExtractor.ConnectionStringToFbDatabaseSample).Database;
            File.Delete(path);
            if (File.Exists(sample))
                File.Copy(sample, path);
            else
                new Migrator.Migrator("NHibernate.Driver.FirebirdClientDriver", connectionString, typeof(IXMENEXMigration).Assembly, false).MigrateToLastVersion(0);
        }

        /// <summary>Выгрузка поддерева сервера appServerId (null - вся база, для резервной копии) в файл path.</summary>
        private void Extract(long? appServerId, string path, Progress progress, bool createMigrationCycle)
        {
            progress.SetStep("Создание схемы новой базы");
            // The target reuses the source's connection settings with only the database path
            // replaced.
            string target = new FbConnectionStringBuilder(DbProvider.ConnectionString) { Database = path }.ToString();
            CreateSchema(path, target);
            using (FbConnection src = Open(DbProvider.ConnectionString))
            using (FbConnection dst = Open(target))
            {
                // Snapshot isolation gives metadata reading, row selection and copying one
                // consistent view of the source, even while other writers change it.
                FbTransaction read = src.BeginTransaction(IsolationLevel.Snapshot);
                Dictionary<string, List<string>> tables = Tables(src, read);
                List<ForeignKey> keys = ForeignKeys(src, read);
                progress.SetStep("Выбор данных для выгрузки");
                // For a backup, kept stays empty, so every table lands in the first copy loop, and
                // Refers, which has no keys to check, accepts every row.
                var kept = appServerId == null ? new Dictionary<string, HashSet<object>>() : Select(src, read, tables, keys, appServerId.Value, progress);

                // The target's foreign keys are recorded, dropped outside the write transaction,
                // and re-added at the end, so tables can be filled in any order.
                List<ForeignKey> dstKeys = ForeignKeys(dst, null);
                foreach (ForeignKey key in dstKeys)
                    Command(dst, null, string.Format("alter table \"{0}\" drop constraint \"{1}\"", key.Table, key.Name)).ExecuteNonQuery();
                FbTransaction write = dst.BeginTransaction();
                // Every table is emptied, including Local ones, since a sample copy or a migrated
                // schema may already hold rows.
                foreach (string table in tables.Keys)
                    Command(dst, write, string.Format("delete from \"{0}\"", table)).ExecuteNonQuery();
                progress.SetStep("Выгрузка справочников");
                var copied = tables.Keys.Where(t => appServerId == null ? t != "MIGRATION_RECORD" : !Local.Contains(t)).ToList();
                // The first pass copies tables with no foreign key into a selected table, such as
                // dictionaries and shared data, with rows filtered through Refers or kept. The
                // second pass copies tables that reference selected tables.
                foreach (string table in copied.Where(t => !keys.Any(k => k.Table == t && kept.ContainsKey(k.RefTable))))
                {
                    Copy(src, read, dst, write, table, tables[table], keys, kept);
                    progress.SetStep("%stat");
                }
                progress.SetStep("Выгрузка данных");
                foreach (string table in copied.Where(t => keys.Any(k => k.Table == t && kept.ContainsKey(k.RefTable))))
                {
                    Copy(src, read, dst, write, table, tables[table], keys, kept);
                    progress.SetStep("%dyn");
                }
                // Журнал изменений новой базы пуст, копии - журнал источника: записанное триггерами при копировании в ней уже есть
                Command(dst, write, "delete from MIGRATION_RECORD").ExecuteNonQuery();
                if (appServerId == null)
                    Copy(src, read, dst, write, "MIGRATION_RECORD", tables["MIGRATION_RECORD"], keys, kept);
                // gen_id with step 0 reads the current value without changing it; for a backup the
                // copy simply continues from the source's value.
                long sequence = Convert.ToInt64(Command(src, read, "select gen_id(HIBERNATE_SEQUENCE, 0) from RDB$DATABASE").ExecuteScalar());
                object parentId = null;
                string guid = Guid.NewGuid().ToString();
                if (appServerId != null)
                {
                    // Свой диапазон id новой базы: родитель пропускает его у себя
                    bool region = Convert.ToString(Command(src, read, "select CLASS from APPLICATION_SERVER where ID = @p0", appServerId).ExecuteScalar()) == "RegionAppServer";
                    long range = region ? 1000000000000L : 1000000000L;
                    // The source's generator jumps ahead by range, and the new database takes the
                    // skipped block. For example, with the source at 5,000 and a non-region
                    // server, gen_id returns 1,000,005,000 and sequence becomes 5,000; the child
                    // then issues ids from 5,001 while the source continues above 1,000,005,000.
                    sequence = Convert.ToInt64(Command(src, read, "select gen_id(HIBERNATE_SEQUENCE, cast(@p0 as bigint)) from RDB$DATABASE", range).ExecuteScalar()) - range;
                    // In the new database, only the extracted server is marked as owner.
                    Command(dst, write, "update APPLICATION_SERVER set IS_DB_OWNER = case when ID = cast(@p0 as bigint) then 1 else 0 end", appServerId).ExecuteNonQuery();
                    if (createMigrationCycle)
                    {
                        progress.SetStep("Генерация цикла миграции");
                        // The parent's packet records the source generator's value after the jump
                        // as the point from which its change log is read.
                        parentId = Cycle(DbProvider.ConnectionString, appServerId.Value, guid, sequence + range);
                    }
                }
                read.Commit();
                progress.SetStep("Формирование новой базы");
                long current = Convert.ToInt64(Command(dst, write, "select gen_id(HIBERNATE_SEQUENCE, 0) from RDB$DATABASE").ExecuteScalar());
                // Moves the target generator by the difference so it lands exactly on sequence.
                // For example, a target at 120 and a sequence of 5,000 give a step of +4,880;
                // negative steps are allowed.
                Command(dst, write, "select gen_id(HIBERNATE_SEQUENCE, cast(@p0 as bigint)) from RDB$DATABASE", sequence - current).ExecuteScalar();
                if (parentId != null)
                    Command(dst, write, @"insert into RECEIVED_UPDATE (ID, GUID, GENERATION, RECEIVE_DATE, CREATION_DATE, LAST_SEQUENCE_NUMBER, RECEIVED_BY_ID, APPLICATION_SERVER_ID)
values (gen_id(HIBERNATE_SEQUENCE, 1), @p0, 1, current_timestamp, current_timestamp, 0, @p1, @p2)", guid, appServerId, parentId).ExecuteNonQuery();
                write.Commit();
                // Adding a constraint validates existing rows, so a copied row that references a
                // row which was not copied makes this step throw.
                foreach (ForeignKey key in dstKeys)
                    Command(dst, null, string.Format("alter table \"{0}\" add constraint \"{1}\" foreign key (\"{2}\") references \"{3}\" (\"{4}\")",
                                                     key.Table, key.Name, key.Column, key.RefTable, key.RefColumn)).ExecuteNonQuery();
            }
            // Releases pooled connections so the new file is no longer held open before callers
            // read, delete or stream it.
            FbConnection.ClearAllPools();
        }

        /// <summary>
        /// Первый обмен репликации: у родителя - неподтверждённый пакет для выгруженного сервера (его журнал
        /// изменений читается с lastSequenceNumber), в новой базе - полученный пакет с тем же GUID; первым
        /// отвечает выгруженный сервер. Возвращает id родителя.
        /// </summary>
        private static object Cycle(string connectionString, long appServerId, string guid, long lastSequenceNumber)
        {
            using (FbConnection src = Open(connectionString))
            {
                // Runs in its own transaction on a fresh connection and commits independently of
                // the extraction's read transaction.
                FbTransaction parent = src.BeginTransaction();
                object parentId = Command(src, parent, "select ID from APPLICATION_SERVER where IS_DB_OWNER = 1").ExecuteScalar();
                // Removes the child's earlier packets and key at the parent, so a repeated
                // extraction starts the exchange from scratch.
                foreach (string table in new[] { "GENERATED_UPDATE", "RECEIVED_UPDATE", "SECURITY_KEY" })
                    Command(src, parent, string.Format("delete from {0} where APPLICATION_SERVER_ID = @p0", table), appServerId).ExecuteNonQuery();
                Command(src, parent, @"insert into GENERATED_UPDATE (ID, GUID, GENERATION, CONFIRMED, GENERATION_DATE, REPLY_TO, GENERATED_BY_ID, APPLICATION_SERVER_ID, LAST_SEQUENCE_NUMBER)
values (gen_id(HIBERNATE_SEQUENCE, 1), @p0, 1, 0, current_timestamp, 'EMPTY', @p1, @p2, @p3)", guid, parentId, appServerId, lastSequenceNumber).ExecuteNonQuery();
                Command(src, parent, "update APPLICATION_SERVER set NEED_EXTRACT = 0 where ID = @p0", appServerId).ExecuteNonQuery();
                parent.Commit();
                return parentId;
            }
        }

        /// <summary>Выгружаемые id таблиц, зависящих от серверов, учащихся, сотрудников и адресов.</summary>
        private static Dictionary<string, HashSet<object>> Select(FbConnection src, FbTransaction read, Dictionary<string, List<string>> tables,
                                                                  List<ForeignKey> keys, long appServerId, Progress progress)
        {
            // owned - таблицы, ссылками выходящие на серверы; их строки тянут за собой учащихся, сотрудников, адреса
            var owned = new HashSet<string> { Servers };
            // A fixed-point loop. Any returns true exactly when its Add side effect inserts a new
            // table, so the loop stops once no key adds anything. For example, if A references
            // APPLICATION_SERVER and B references A, both end up owned.
            while (keys.Any(k => owned.Contains(k.RefTable) && !Pulled.Contains(k.Table) && owned.Add(k.Table))) { }
            var filtered = new HashSet<string>(owned.Concat(Pulled));
            // Extends further to every table that reaches an owned or Pulled table through a chain
            // of keys, including chains that pass through Pulled tables.
            while (keys.Any(k => filtered.Contains(k.RefTable) && filtered.Add(k.Table))) { }

            var rows = new Dictionary<string, List<Dictionary<string, object>>>();
            foreach (string table in filtered.Where(t => tables.ContainsKey(t) && tables[t].Contains("ID")))
            {
                // Only ID and foreign-key columns are read, so APPLICATION_SERVER's PARENT_ID is
                // available below only because it is a key column.
                var columns = new[] { "ID" }.Concat(keys.Where(k => k.Table == table).Select(k => k.Column)).Distinct().ToList();
                rows[table] = Read(src, read, table, columns).ToList();
                progress.SetStep("%exp");
            }
            var kept = rows.ToDictionary(r => r.Key, r => new HashSet<object>(r.Value.Select(v => v["ID"])));
            var parents = rows[Servers].ToDictionary(r => r["ID"], r => r["PARENT_ID"]);
            // Keeps the server and every server whose ancestor chain passes through it. The loop
            // below adds its ancestors, so extracting M in a chain R → M → S keeps R, M and S but
            // none of M's siblings.
            kept[Servers] = new HashSet<object>(parents.Keys.Where(id => Ancestors(parents, id).Contains(appServerId)));
            for (object id = parents[appServerId]; id != null; id = parents[id])
                kept[Servers].Add(id);

            bool changed = true;
            // Each set starts with all ids, and every condition tests membership in sets that can
            // only shrink. Sets therefore never grow, equal counts mean equal sets, and the loop
            // ends once a full pass removes nothing.
            while (changed)
            {
                changed = false;
                foreach (string table in rows.Keys.Where(t => t != Servers))
                {
                    HashSet<object> referenced = null;
                    // A Pulled row is kept only when a kept row of an owned table points at it;
                    // references from other filtered tables do not pull rows in.
                    if (Pulled.Contains(table))
                        referenced = new HashSet<object>(keys.Where(k => k.RefTable == table && owned.Contains(k.Table) && rows.ContainsKey(k.Table))
                                                             .SelectMany(k => rows[k.Table].Where(r => kept[k.Table].Contains(r["ID"])).Select(r => r[k.Column])));
                    var now = rows[table].Where(r => (referenced == null || referenced.Contains(r["ID"])) && Refers(table, r, keys, kept)).Select(r => r["ID"]).ToList();
                    if (now.Count != kept[table].Count)
                    {
                        kept[table] = new HashSet<object>(now);
                        changed = true;
                    }
                }
            }
            return kept;
        }

        /// <summary>
        /// Yields the id itself, then each parent up to a null PARENT_ID.
        /// </summary>
        private static IEnumerable<object> Ancestors(Dictionary<object, object> parents, object id)
        {
            for (; id != null; id = parents[id])
                yield return id;
        }

        /// <summary>Все ссылки строки на выбираемые таблицы ведут на выгружаемые строки.</summary>
        private static bool Refers(string table, Dictionary<string, object> row, List<ForeignKey> keys, Dictionary<string, HashSet<object>> kept)
        {
            // Null references pass, and keys into tables that have no kept set are ignored, so
            // with an empty kept every row is accepted.
            return keys.Where(k => k.Table == table && kept.ContainsKey(k.RefTable))
                .All(k => row[k.Column] == null || kept[k.RefTable].Contains(row[k.Column]));
        }

        private static void Copy(FbConnection src, FbTransaction read, FbConnection dst, FbTransaction write, string table, List<string> columns,
                                 List<ForeignKey> keys, Dictionary<string, HashSet<object>> kept)
        {
            // One insert command is built per table and reused; the array of nulls only creates
            // the @p0…@pN parameters, whose values are set for each row.
            FbCommand insert = Command(dst, write, string.Format("insert into \"{0}\" (\"{1}\") values ({2})", table, string.Join("\", \"", columns),
                                                                 string.Join(", ", columns.Select((c, i) => "@p" + i))), new object[columns.Count]);
            foreach (Dictionary<string, object> row in Read(src, read, table, columns))
            {
                // Tables with a kept set filter by id; all others filter by whether their
                // references lead to kept rows.
                if (kept.ContainsKey(table) ? !kept[table].Contains(row["ID"]) : !Refers(table, row, keys, kept))
                    continue;
                for (int i = 0; i < columns.Count; i++)
                    insert.Parameters[i].Value = row[columns[i]] ?? DBNull.Value;
                insert.ExecuteNonQuery();
            }
        }

        private static IEnumerable<Dictionary<string, object>> Read(FbConnection connection, FbTransaction transaction, string table, List<string> columns)
        {
            // Lazy: the reader stays open while the caller iterates. Names are quoted, so their
            // case must match the system tables exactly.
            using (FbDataReader reader = Command(connection, transaction, string.Format("select \"{0}\" from \"{1}\"", string.Join("\", \"", columns), table)).ExecuteReader())
                while (reader.Read())
                    yield return columns.Select((c, i) => new { c, v = reader.IsDBNull(i) ? null : reader.GetValue(i) }).ToDictionary(x => x.c, x => x.v);
        }

        private static Dictionary<string, List<string>> Tables(FbConnection connection, FbTransaction transaction)
        {
            var tables = new Dictionary<string, List<string>>();
            // User tables only, excluding views, with columns in field-position order, which Copy
            // also uses as the insert column order.
            using (FbDataReader reader = Command(connection, transaction,
                                                 "select f.RDB$RELATION_NAME, f.RDB$FIELD_NAME from RDB$RELATION_FIELDS f join RDB$RELATIONS r on r.RDB$RELATION_NAME = f.RDB$RELATION_NAME " +
                                                 "where r.RDB$SYSTEM_FLAG = 0 and r.RDB$VIEW_BLR is null order by f.RDB$RELATION_NAME, f.RDB$FIELD_POSITION").ExecuteReader())
                while (reader.Read())
                {
                    string table = reader.GetString(0).Trim();
                    if (!tables.ContainsKey(table))
                        tables[table] = new List<string>();
                    tables[table].Add(reader.GetString(1).Trim());
                }
            return tables;
        }

        private static List<ForeignKey> ForeignKeys(FbConnection connection, FbTransaction transaction)
        {
            var keys = new List<ForeignKey>();
            // The referenced column comes from the index segments of the referenced unique or
            // primary constraint.
            using (FbDataReader reader = Command(connection, transaction,
                                                 "select c.RDB$CONSTRAINT_NAME, c.RDB$RELATION_NAME, s.RDB$FIELD_NAME, p.RDB$RELATION_NAME, ps.RDB$FIELD_NAME " +
                                                 "from RDB$RELATION_CONSTRAINTS c join RDB$REF_CONSTRAINTS r on r.RDB$CONSTRAINT_NAME = c.RDB$CONSTRAINT_NAME " +
                                                 "join RDB$RELATION_CONSTRAINTS p on p.RDB$CONSTRAINT_NAME = r.RDB$CONST_NAME_UQ " +
                                                 "join RDB$INDEX_SEGMENTS s on s.RDB$INDEX_NAME = c.RDB$INDEX_NAME join RDB$INDEX_SEGMENTS ps on ps.RDB$INDEX_NAME = p.RDB$INDEX_NAME " +
                                                 "where c.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'").ExecuteReader())
                while (reader.Read())
                    keys.Add(new ForeignKey
                                 {
                                     Name = reader.GetString(0).Trim(), Table = reader.GetString(1).Trim(), Column = reader.GetString(2).Trim(),
                                     RefTable = reader.GetString(3).Trim(), RefColumn = reader.GetString(4).Trim()
                                 });
            return keys;
        }

        private static FbCommand Command(FbConnection connection, FbTransaction transaction, string sql, params object[] values)
        {
            // Values are bound as @p0, @p1, … in argument order.
            var command = new FbCommand(sql, connection, transaction);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        private static FbConnection Open(string connectionString)
        {
            var connection = new FbConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>Путь для клиента Firebird: он не видит MONO_IOMAP, разделитель - '/'.</summary>
        private static string Native(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// Nested, so inside this class ForeignKey means this type rather than
        /// DB.Database.ForeignKey; it also carries the referenced column needed to re-create a
        /// constraint.
        /// </summary>
        private class ForeignKey
        {
            public string Name, Table, Column, RefTable, RefColumn;
        }
    }
}
