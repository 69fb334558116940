/*
 * Reads outgoing changes into a Replica inside the caller's transaction. tmp_migr_sended_records
 * lists the table, record id and action of each changed record. For INSERT and UPDATE, the current
 * rows of those records are loaded, one DataTable per table, and tmp_migr_segment is loaded whole
 * as the change log. Table names are normalized with ChangesApplier.CorrectTablesName so they
 * match the names the applier uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using DB.Database;
using Server.Services.Replication;
using NHibernate.Dialect;
using Contracts.DTO.Replication;
using Server.Services.Replication.Dependencies;
using Common.Logging;
using Spring.Data.Common;

namespace Server.Services.Replication
{
    public class ChangesReader
    {
        /// <summary>
        /// Must be set before ReadChanges; it is used only to create data adapters.
        /// </summary>
        public IDbProvider DbProvider { private get; set; }
        private readonly ILog log = LogManager.GetLogger(typeof(ChangesReader));

        private readonly IDbTransaction trans;

        public ChangesReader(IDbTransaction trans)
        {
            this.trans = trans;
        }

        public void ReadChanges(Replica replica)
        {
            TimeZoneChecker.CheckTimeZone();

            log.Debug("Reading inserts");
            FillAction("INSERT", replica.inserts);
            ChangesApplier.CorrectTablesName(replica.inserts);
            log.Debug("Reading updates");
            FillAction("UPDATE", replica.updates);
            ChangesApplier.CorrectTablesName(replica.updates);
            log.Debug("Reading changes log");
            FillChangesLog(replica.changesLog);
        }

        /// <summary>
        /// Table names are trimmed, upper-cased and collected in a SortedList, so each table loads
        /// once, in name order, even when it is stored with differing case or spaces.
        /// </summary>
        private void FillAction(string action, DataSet dataSet)
        {
            string getChangesTablesSql =
                string.Format("select distinct record_table from tmp_migr_sended_records where action_type = '{0}'", action);
            using (IDbCommand getChangesTablesCmd = CreateCommandInTrans(getChangesTablesSql))
            {
                using (IDataReader reader = getChangesTablesCmd.ExecuteReader())
                {
                    SortedList tableList = new SortedList();
                    while (reader.Read())
                    {
                        string tableName = reader.GetString(0);
                        tableName = tableName.Trim().ToUpper();
                        if (!tableList.Contains(tableName))
                        {
                            tableList.Add(tableName, 1);
                        }
                    }
                    foreach (string tableName in tableList.Keys)
                    {
                        AddTableChanges(action, dataSet, tableName);
                    }
                }
            }
        }

        private void AddTableChanges(string action, DataSet dataSet, string table)
        {
            // Selects the rows of one table whose ID is listed in the tracking table for this
            // action and table name.
            string sql = string.Format("select * from {0} t where exists (\r\n    select 1 from TMP_MIGR_SENDED_RECORDS r \r\n    where r.ACTION_TYPE='{1}' and t.ID=r.RECORD_ID and r.RECORD_TABLE='{0}')",
                table, action);
            log.Debug(table);
            IDbDataAdapter ad = DbProvider.CreateDataAdapter();
            using (IDbCommand cmd = CreateCommandInTrans(sql))
            {
                ad.SelectCommand = cmd;
                // Fill puts the result into a table named 'Table', which is renamed at once.
                // Without the rename, the next Fill into the same DataSet would add its rows to
                // that table instead of making a new one.
                ad.Fill(dataSet);
            }
            log.Debug(string.Format("Table {0} have {1} records", table,
                                    dataSet.Tables["Table"].Rows.Count));
            dataSet.Tables["Table"].TableName = table;
        }

        private void FillChangesLog(DataSet dataSet)
        {
            log.Debug("Reading changes");
            IDbDataAdapter ad = DbProvider.CreateDataAdapter();
            // Ordered by ID because ChangesApplier processes the log in row order, both to decide
            // which deletes to skip and to write migration_record.
            using (IDbCommand cmd = CreateCommandInTrans(@"select * from tmp_migr_segment order by ID"))
            {
                ad.SelectCommand = cmd;
                ad.Fill(dataSet);
            }
            dataSet.Tables["Table"].TableName = "MIGRATION_RECORD";
            log.Debug("Changes readed");
        }

        private IDbCommand CreateCommandInTrans(string sql)
        {
            // Commands come from the transaction's connection and are bound to that transaction.
            IDbCommand cmd = trans.Connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = trans;
            return cmd;
        }
    }
}
