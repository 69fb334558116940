/*
 * Applies a received Replica to the local database inside a transaction supplied by the caller.
 * Apply stores the transaction and normalizes table names in the inserts and updates DataSets. It
 * then runs deletes, then inserts and updates, then the change-log write, in that order. Deletes
 * and inserts/updates are each ordered by a DatabaseGraph built from the database's foreign keys.
 * For constraints the graph reports as removed, columns are nulled, either in the database before
 * deletes or in the incoming rows, and the saved values are written back afterwards. Database and
 * DbProvider must be set before Apply, and every helper and cached RowApplier reads the stored
 * trans field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Logging;
using Contracts.DTO.Replication;
using Contracts.Exceptions;
using DB.Database;
using Iesi.Collections.Generic;
using Server.Services.Replication.Dependencies;
using Spring.Data.Common;
using System.Data;

namespace Server.Services.Replication
{
    /// <summary>
    /// One instance handles one Replica: the graph, the applier cache and the temporary-null list
    /// are instance fields that only ever grow and are never cleared.
    /// </summary>
    public class ChangesApplier
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ChangesApplier));

        /// <summary>
        /// Injected through the public setter; it supplies the foreign keys, column nullability and
        /// the sequence value read before applying.
        /// </summary>
        public IDatabase Database { private get; set; }

        /// <summary>
        /// Vertices and edges used to order inserts and updates; filled by ApplyInsertsUpdates and
        /// never reset.
        /// </summary>
        private readonly Dependencies.DatabaseGraph insertsUpdatesGraph = new DatabaseGraph();
        public IDbProvider DbProvider { private get; set; }

        /// <summary>
        /// Maps a DataTable object to its RowApplier, keyed by the table object itself; see
        /// getRowApplier.
        /// </summary>
        private readonly Hashtable rowAppliers = new Hashtable();
        /// <summary>
        /// Each entry is an object[] of table name, column name, row Id and original value.
        /// SetTableColumnTemporaryNull records the entries and RestoreTemporaryNulls writes them
        /// back.
        /// </summary>
        private readonly IList temporaryNulled = new ArrayList();

        private readonly Replica replica;

        public ChangesApplier(Replica replica)
        {
            this.replica = replica;
        }


        private IList<IForeignKey> _foreignKeys;
        /// <summary>
        /// Loaded from Database on first use and shared by the delete pass and the insert/update
        /// pass.
        /// </summary>
        private IList<IForeignKey> foreignKeys
        {
            get
            {
                if (_foreignKeys == null)
                {
                    _foreignKeys = Database.GetForeignKeys();
                }
                return _foreignKeys;
            }
        }

        /// <summary>
        /// The transaction is stored first because CreateCommand callers, RestoreTemporaryNulls and
        /// every RowApplier created later read it from the trans field.
        /// </summary>
        public void Apply(IDbTransaction transaction)
        {
            TimeZoneChecker.CheckTimeZone();
            trans = transaction;
            TrimSpacesOnTableNames(replica);
            ApplyReplica(replica);
        }

        private static void TrimSpacesOnTableNames(Replica replica)
        {
            CorrectTablesName(replica.inserts);
            CorrectTablesName(replica.updates);
        }

        /// <summary>
        /// Normalizes every table name to trimmed upper case. If another table already has the
        /// normalized name, the rows are copied into it and the odd-named table is dropped;
        /// otherwise the table is renamed. Example: tables 'SUBJECT' and ' subject ' end as one
        /// 'SUBJECT' holding both sets of rows.
        /// </summary>
        public static void CorrectTablesName(DataSet dataSet)
        {
            IList itemsToRemove = new ArrayList();
            // Loops over a snapshot so that renaming tables does not disturb the enumeration;
            // removals are also deferred until after the loop.
            IList newTables = new ArrayList(dataSet.Tables);
            foreach (DataTable table in newTables)
            {
                string trimtableName = table.TableName.Trim().ToUpper();
                // DataTableCollection falls back to a case-insensitive match, so this lookup can
                // return the table itself; the identity check below tells that apart from a real
                // duplicate.
                DataTable tableToExmine = dataSet.Tables[trimtableName];
                if (trimtableName != table.TableName)
                {
                    if ((tableToExmine != null) && (tableToExmine != table))
                    {
                        tableToExmine.BeginLoadData();
                        foreach (DataRow row in table.Rows)
                        {
                            DataRow newRow = tableToExmine.NewRow();
                            foreach (DataColumn col in table.Columns)
                            {
                                // Copies by column name, so every column of the source table must
                                // exist in the target; the copied rows enter with state Added.
                                newRow[col.ColumnName] = row[col.ColumnName];
                            }
                            tableToExmine.Rows.Add(newRow);
                        }
                        tableToExmine.EndLoadData();
                        itemsToRemove.Add(table);
                    }
                    else
                    {
                        // A lone table, or one found only through the case-insensitive lookup, is
                        // renamed in place.
                        table.TableName = trimtableName;
                    }
                }
            }
            foreach (DataTable itemToRemove in itemsToRemove)
            {
                dataSet.Tables.Remove(itemToRemove);
            }
        }

        /// <summary>
        /// The sequence value is read before any change is made, and ApplyLog later uses it as the
        /// cut-off for clearing migration_record.
        /// </summary>
        private void ApplyReplica(Replica replica)
        {
            long maxId = Database.GetNextSequenceValue("HIBERNATE_SEQUENCE");
            ApplyDelete(replica, trans);
            ApplyInsertsUpdates(replica, trans);
            ApplyLog(replica, trans, maxId);
        }

        /// <summary>
        /// Deletes every migration_record row whose id is above maxId, then inserts each change-log
        /// row through a RowApplier. Example: with maxId 500, rows 501 and up are removed and rows
        /// up to 500 are kept.
        /// </summary>
        private void ApplyLog(Replica replica, IDbTransaction transaction, long maxId)
        {
            using (IDbCommand cmd = CreateCommand(transaction))
            {
                log.Debug("clearing migration_record");
                cmd.CommandText = string.Format("delete from migration_record where id>{0}", maxId);
                var cnt = cmd.ExecuteNonQuery();
                log.Debug(string.Format("cleared {0} migration records, maxId = {1}", cnt, maxId));
            }
            log.Debug("Process all log records");
            foreach (DataRow row in replica.changesLog.Tables[0].Rows)
            {
                ProcessLogRecord(row);
            }
        }

        /// <summary>
        /// Collects per-table ids from the change log, orders the delete tables by foreign key, and
        /// nulls removed-constraint columns. It then deletes each record, recovering from a foreign
        /// key violation when every referencing row is one the replica will write again.
        /// </summary>
        private void ApplyDelete(Replica replica, IDbTransaction transaction)
        {
            log.Debug("Process delete log records");
            Dictionary<string, List<long>> deletesDic = new Dictionary<string, List<long>>();
            DatabaseGraph deletesTableGraph = new DatabaseGraph();

            Dictionary<string, List<long>> insertsDic = new Dictionary<string, List<long>>();
            Dictionary<string, List<long>> updatesDic = new Dictionary<string, List<long>>();
            using (IDbCommand cmd = CreateCommand(transaction))
            {
                // Log order matters: a DELETE is dropped only if an INSERT for the same table and
                // id came earlier. Example: INSERT A/5 then DELETE A/5 gives no delete, while
                // DELETE A/5 then INSERT A/5 keeps it. Other action types are ignored, and
                // duplicate ids stay in the lists.
                foreach (DataRow row in replica.changesLog.Tables[0].Rows)
                {
                    string actionType = (string)row["ACTION_TYPE"];
                    string tableName = (string)row["RECORD_TABLE"];
                    tableName = tableName.Trim().ToUpper();
                    long id = Convert.ToInt64(row["RECORD_ID"]);
                    switch (actionType)
                    {
                        case "INSERT":
                            if (!insertsDic.ContainsKey(tableName))
                                insertsDic.Add(tableName, new List<long>());
                            insertsDic[tableName].Add(id);
                            break;
                        case "UPDATE":
                            if (!updatesDic.ContainsKey(tableName))
                                updatesDic.Add(tableName, new List<long>());
                            updatesDic[tableName].Add(id);
                            break;
                        case "DELETE":
                            bool exists = insertsDic.ContainsKey(tableName);
                            if ((!exists) || (!insertsDic[tableName].Contains(id)))
                            {
                                if (!deletesDic.ContainsKey(tableName))
                                    deletesDic.Add(tableName, new List<long>());
                                deletesDic[tableName].Add(id);
                            }
                            break;
                    }
                }

                // Only tables that have deletes become vertices. An edge returned as null was not
                // added, and only returned edges get their Nullable flag.
                foreach (string tableName in deletesDic.Keys)
                    deletesTableGraph.AddTableVertex(tableName);
                log.Debug("processing foreign keys");
                foreach (IForeignKey foreignKey in foreignKeys)
                {
                    ConstraintEdge edge = deletesTableGraph.AddConstraintEdge(foreignKey.OwnTable, foreignKey.ForeignTable, foreignKey.OwnField);
                    if (edge != null)
                    {
                        edge.Nullable = Database.IsNullable(foreignKey.OwnTable, foreignKey.OwnField);
                        log.Debug(string.Format("added constraint edge {0}", edge));
                    }
                }

                log.Debug("sorting deletes");
                // Every vertex in this order is looked up in deletesDic in the two loops below.
                IList sorted = deletesTableGraph.ReversedTopologicalSort();
                foreach (TableVertex vertex in sorted)
                {
                    log.Debug(vertex.ToString());
                }
                log.Debug("preparing for delete, set nulls");
                // All nulling runs before the first delete, so references held in
                // removed-constraint columns are already cleared when deleting starts.
                foreach (TableVertex vertex in sorted)
                {
                    if (vertex.RemovedConstraints.Count > 0)
                    {
                        log.Debug(string.Format("set null table {0}", vertex.Name));
                        foreach (long recordId in deletesDic[vertex.Name])
                        {
                            SetNullBeforeDelete(vertex.Name, recordId, vertex.RemovedConstraints, cmd);
                        }
                    }
                }
                log.Debug("Deleting");
                foreach (TableVertex vertex in sorted)
                {
                    log.Debug(string.Format("deleting {0} record from table {1}", deletesDic[vertex.Name].Count, vertex.Name));
                    foreach (long recordId in deletesDic[vertex.Name])
                    {

                        // SUBJECT records with an id below 10000000 are never deleted here.
                        if ((vertex.Name == "SUBJECT") && (recordId < 10000000))
                        {
                            continue;
                        }

                        bool retry;
                        // Each pass tries the delete once. A handled foreign key violation sets
                        // retry, and continue jumps to the while test, which repeats the delete.
                        do
                        {
                            retry = false;
                            try
                            {
                                DeleteRecordById(vertex, recordId, cmd);
                            }
                            catch(Exception ex)
                            {
                                string message = ex.Message;
                                // Takes the constraint name from the error text: first from the
                                // quoted 'violation of FOREIGN KEY constraint' form, then from the
                                // ORA-02292 form, where the name follows the schema dot inside
                                // parentheses.
                                Match m = fkFinder.Match(message);
                                if (!m.Success)
                                    m = fkFinderOra.Match(message);
                                if (m.Success)
                                {
                                    string constraint = m.Groups[1].Value;
                                    log.Debug(string.Format("начинаем обработку неудачного удаления, constraint={0}", constraint));
                                    // Compared case-insensitively with the cached keys. An unknown
                                    // name or an unmatched message falls through to rethrow the
                                    // original exception.
                                    var fk = foreignKeys.FirstOrDefault(key => key.Name.ToUpper() == constraint.ToUpper());
                                    if (fk != null)
                                    {
                                        Iesi.Collections.Generic.ISet<long> link = new Iesi.Collections.Generic.SortedSet<long>();
                                        using (IDbCommand search = CreateCommand(transaction))
                                        {
                                            // Ids of rows in the referencing table whose key
                                            // column points at the record being deleted.
                                            search.CommandText = string.Format("select D.id from {0} D where D.{1}={2}", fk.OwnTable, fk.OwnField, recordId);
                                            log.Debug(string.Format("поиск ссылок командой '{0}'",search.CommandText));
                                            using(var reader = search.ExecuteReader())
                                            {
                                                while(reader.Read())
                                                {
                                                    link.Add(reader.GetInt64(0));
                                                }
                                                reader.Close();
                                            }
                                        }
                                        log.Debug(string.Format("найдено {0} ссылок",link.Count));
                                        Iesi.Collections.Generic.ISet<long> modified = new Iesi.Collections.Generic.SortedSet<long>();
                                        if (insertsDic.ContainsKey(fk.OwnTable)) modified.AddAll(insertsDic[fk.OwnTable]);
                                        if (updatesDic.ContainsKey(fk.OwnTable)) modified.AddAll(updatesDic[fk.OwnTable]);
                                        // References are cleared only if every referencing row is
                                        // one the replica inserts or updates in that table, since
                                        // ApplyInsertsUpdates writes those rows again. Example:
                                        // deleting A/7 is blocked by B rows 3 and 4; if the log
                                        // updates B/3 and inserts B/4, both are nulled and the
                                        // delete is retried. A further B/9 that is not in the log
                                        // ends in IxmenexException.
                                        if (modified.ContainsAll(link))
                                        {
                                            log.Debug(string.Format("начинаем обнуление ссылок {0}", link.Count));
                                            using (IDbCommand update = CreateCommand(transaction))
                                            {
                                                // Nulls the key column in every referencing row at
                                                // once, by value rather than by row id.
                                                update.CommandText = string.Format("update {0} set {1}=null where {1}={2}", fk.OwnTable, fk.OwnField, recordId);
                                                log.Debug(string.Format("обнуление ссылок командой '{0}'", update.CommandText));
                                                update.ExecuteNonQuery();
                                            }
                                            log.Debug("снова пытаемся удалить запись");
                                            retry = true;
                                            continue;
                                        }
                                        // Lists the referencing ids that are missing from the
                                        // replica's changes before failing.
                                        log.Error(string.Format("({0}) не найдены в измененных записях",string.Join(", ",link.Minus(modified).Select(i => i.ToString()).ToArray())));
                                        throw new IxmenexException(string.Format("невозможно удалить запись с id={0} из таблицы {1}", recordId, vertex), ex);
                                    }
                                }
                                throw;
                            }
                        } while (retry);
                    }
                }
            }
        }


        /// <summary>
        /// Every command joins the caller's connection and transaction, so all deletes, updates and
        /// inserts commit or roll back together.
        /// </summary>
        private IDbCommand CreateCommand(IDbTransaction transaction)
        {
            IDbCommand result = DbProvider.CreateCommand();
            result.CommandType = CommandType.Text;
            result.Connection = transaction.Connection;
            result.Transaction = transaction;
            return result;
        }

        /// <summary>
        /// Sets each removed-constraint column to null on one record that is about to be deleted.
        /// delCmd is reused, and its text is replaced on every statement.
        /// </summary>
        private static void SetNullBeforeDelete(string tableName, long recordId, IList constraints, IDbCommand delCmd)
        {
            log.Debug(string.Format("SetNullBeforeDelete for table {0}", tableName));
            foreach (ConstraintEdge edge in constraints)
            {
                SetOneNullBeforeDelete(tableName, recordId, edge.FieldName, delCmd);
                log.Debug(string.Format("Setting null for column {0} in table {1}", edge.FieldName, tableName));
                delCmd.CommandText = string.Format("update {0} set {1}=null where ID={2}", tableName, edge.FieldName, recordId);
                delCmd.ExecuteNonQuery();
            }
        }

        private static void SetOneNullBeforeDelete(string tableName, long recordId, string constraintFieldName, IDbCommand delCmd)
        {
            log.Debug(string.Format("Setting null for column {0} in table {1}", constraintFieldName, tableName));
            delCmd.CommandText = string.Format("update {0} set {1}=null where ID={2}", tableName, constraintFieldName, recordId);
            delCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Orders every table from inserts and updates by foreign key. For each table in
        /// TopologicalSort order, it nulls removed-constraint columns in the incoming rows, then
        /// applies updates and then inserts. Once every table is written, the saved values are put
        /// back.
        /// </summary>
        private void ApplyInsertsUpdates(Replica replica, IDbTransaction transaction)
        {
            log.Debug("InsertsUpdates");
            foreach (DataTable table in replica.inserts.Tables)
            {
                insertsUpdatesGraph.AddTableVertex(table.TableName);
            }
            foreach (DataTable table in replica.updates.Tables)
            {
                insertsUpdatesGraph.AddTableVertex(table.TableName);
            }
            log.Debug("processing foreign keys");
            foreach (IForeignKey foreignKey in foreignKeys)
            {
                ConstraintEdge edge;
                // An edge that cannot be added is logged and skipped, so that key takes no part in
                // the ordering and the apply continues.
                try
                {
                    edge = insertsUpdatesGraph.AddConstraintEdge(foreignKey.OwnTable, foreignKey.ForeignTable, foreignKey.OwnField);
                    if (edge != null)
                    {
                        edge.Nullable = Database.IsNullable(foreignKey.OwnTable, foreignKey.OwnField);
                        log.Debug(string.Format("added constaint edge {0}", edge));
                    }
                }
                catch (Exception exception)
                {
                    log.Error(string.Format("edge not added foreignKey.OwnTable:{0}, foreignKey.ForeignTable:{1}, foreignKey.OwnField:{2} Exception:{3}",
                        foreignKey.OwnTable, foreignKey.ForeignTable, foreignKey.OwnField, exception));
                }
            }
            log.Debug("sorting changes");
            IList sorted = insertsUpdatesGraph.TopologicalSort();
            foreach (TableVertex vertex in sorted)
            {
                log.Debug(vertex.ToString());
            }

            log.Debug("preparing for apply and apply");
            foreach (TableVertex vertex in sorted)
            {
                // Nulling happens in the replica's own DataRows before they are written, so rows
                // enter the database without those references; the original values wait in
                // temporaryNulled.
                if (vertex.RemovedConstraints.Count > 0)
                {
                    if (replica.updates.Tables.Contains(vertex.Name))
                    {
                        SetTableColumnTemporaryNull(replica.updates.Tables[vertex.Name], vertex.RemovedConstraints);
                    }
                    if (replica.inserts.Tables.Contains(vertex.Name))
                    {
                        SetTableColumnTemporaryNull(replica.inserts.Tables[vertex.Name], vertex.RemovedConstraints);
                    }
                }
                // Within one table, updates are applied before inserts.
                if (replica.updates.Tables.Contains(vertex.Name))
                {
                    UpdateData(transaction, replica.updates.Tables[vertex.Name], DataRowState.Modified);
                }
                if (replica.inserts.Tables.Contains(vertex.Name))
                {
                    UpdateData(transaction, replica.inserts.Tables[vertex.Name], DataRowState.Added);
                }
            }
            // Runs only after every table has been written.
            RestoreTemporaryNulls();
        }

        /// <summary>
        /// For each removed constraint, records and clears the column in every row that holds a
        /// value. Rows that are already null are not recorded, so the restore touches only rows
        /// that had a value. The row key is read from the 'Id' column.
        /// </summary>
        private void SetTableColumnTemporaryNull(DataTable dataTable, IList constraints)
        {
            log.Debug(string.Format("SetTableColumnTemporaryNull for table {0}", dataTable.TableName));
            foreach (ConstraintEdge edge in constraints)
            {
                log.Debug(string.Format("Setting null for column {0} in table {1}", edge.FieldName, dataTable.TableName));
                DataColumn col = dataTable.Columns[edge.FieldName];
                foreach (DataRow dr in dataTable.Rows)
                {
                    if (dr[col] != DBNull.Value)
                    {
                        temporaryNulled.Add(new object[]
                                                {
                                                    dataTable.TableName, edge.FieldName,
                                                    dr[dataTable.Columns["Id"]], dr[col]
                                                });
                        dr[col] = DBNull.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Writes each saved value back with a parameterized update on the stored table, column and
        /// row id. One command is reused, so its parameters are cleared before each update.
        /// </summary>
        private void RestoreTemporaryNulls()
        {
            log.Debug(string.Format("Restoring {0} temporary nulls", temporaryNulled.Count));
            using (IDbCommand cmd = CreateCommand(trans))
            {
                foreach (object[] restore in temporaryNulled)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = string.Format("update {0} set {1}={2} where id={3}",
                                                    restore[0], restore[1],
                                                    DbProvider.CreateParameterName("fkvalue"),
                                                    DbProvider.CreateParameterName("rowid"));
                    AddParameter(cmd, "fkvalue", restore[3]);
                    AddParameter(cmd, "rowid", restore[2]);
                    log.Debug(string.Format("Restoring query: {0} ({1}, {2})", cmd.CommandText, restore[3], restore[2]));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The parameter name is built by the provider's CreateParameterNameForCollection from the
        /// same base name used in the command text.
        /// </summary>
        private void AddParameter(IDbCommand cmd, string name, object value)
        {
            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = DbProvider.CreateParameterNameForCollection(name);
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
        }

        /// <summary>
        /// The state argument, not each row's RowState, decides whether every row is inserted or
        /// updated. Tables named SECURITY_KEY, in any case, are skipped, and empty tables return
        /// before a RowApplier is created.
        /// </summary>
        private void UpdateData(IDbTransaction transaction, DataTable table, DataRowState state)
        {
            log.Debug(string.Format("{0} Table {1}({2})", state, table.TableName, table.Rows.Count));
            if (table.TableName.ToUpper() == "SECURITY_KEY")
            {
                log.Info("Changes in SECURITY_KEY skipped");
                return;
            }
            if (table.Rows.Count == 0) return;
            RowApplier applier = getRowApplier(table);
            foreach (DataRow dr in table.Rows)
            {
                if (state == DataRowState.Added)
                {
                    // A failed insert falls back to an update. The row counts as applied only when
                    // that update reports exactly one row; otherwise the insert exception is
                    // rethrown. An exception thrown by the fallback update itself propagates
                    // instead.
                    try
                    {
                        applier.InsertRow(dr, transaction);
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("Exception {0}\n on insert into table {1}, record {2}, trying update", ex,
                                               table.TableName, dr["ID"]));
                        if (applier.UpdateRow(dr, transaction) != 1)
                        {
                            log.Warn(string.Format("Update after insert failed, not affected one row table {0}, id {1}",
                                                   table.TableName, dr["ID"]));
                            throw;
                        }
                        log.Debug("Update success");
                    }
                }
                else
                {
                    try
                    {
                        var count = applier.UpdateRow(dr, transaction);
                        // Zero affected rows only produces a warning; an exception is logged and
                        // rethrown.
                        if (count == 0)
                        {
                            log.Warn("Updated 0 records.");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex.Message);
                        log.Warn(string.Format("Update failed: not affected one row table {0}, id {1}", table.TableName,
                                               dr["ID"]));
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// ID is set to null on the replica's own row before the insert, so the source id value is
        /// not written.
        /// </summary>
        private void ProcessLogRecord(DataRow row)
        {
            row["ID"] = DBNull.Value;
            getRowApplier(row.Table).InsertRow(row, trans);
        }

        /// <summary>
        /// Set by Apply and read by CreateCommand callers, RestoreTemporaryNulls, ProcessLogRecord
        /// and every RowApplier.
        /// </summary>
        private IDbTransaction trans;

        private static readonly Regex fkFinder = new Regex("violation of FOREIGN KEY constraint \"([^\"]+)\"");
        private static readonly Regex fkFinderOra = new Regex("ORA\\-02292: .* \\(\\w+\\.(\\w+)\\)");
        /// <summary>
        /// Issues one delete by ID. A count other than one, such as zero for a record that is
        /// already gone, only produces a warning. Exceptions propagate to the retry handler in
        /// ApplyDelete.
        /// </summary>
        private static void DeleteRecordById(TableVertex table, long id, IDbCommand cmd)
        {
            cmd.CommandText = string.Format("delete from {0} where ID={1}", table.Name, id);
            log.Debug(string.Format("DeleteRecordById(): {0}", cmd.CommandText));
            int ret = cmd.ExecuteNonQuery();
            if (ret != 1)
            {
                log.Warn(string.Format("{0} records deleted from {1}({2})", ret, table.Name, id));
            }
            else
            {
                log.Debug(string.Format("{0} records successfully deleted from {1}({2})", ret, table.Name, id));
            }
        }

        /// <summary>
        /// Builds one RowApplier per DataTable object on first use, passing the current trans, and
        /// reuses it afterwards.
        /// </summary>
        private RowApplier getRowApplier(DataTable table)
        {
            if (rowAppliers[table] == null)
            {
                rowAppliers[table] = new RowApplier(table,DbProvider,trans);
            }
            return (RowApplier)rowAppliers[table];
        }
    }
}
