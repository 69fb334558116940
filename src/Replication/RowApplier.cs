/*
 * Writes rows of one DataTable into the database table of the same name, using parameterized
 * insert and update statements. The constructor builds both SQL texts from the table's columns. On
 * the first InsertRow or UpdateRow call, the text becomes a command with one input parameter per
 * column, and later calls reuse that command, only rebinding row values and the transaction. The
 * column named ID, in any case, keys the update's where clause and is never assigned by it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NHibernate.Util;
using Spring.Data.Common;
using System.Text;
using IDbProvider = Spring.Data.Common.IDbProvider;

namespace Server.Services.Replication
{
    public class RowApplier
    {
        /// <summary>
        /// UpdateRow only accepts rows that belong to this exact instance.
        /// </summary>
        private readonly DataTable table;
        private string insertSql;
        private string updateSql;
        private IDbCommand insertCmd;
        private IDbCommand updateCmd;
        /// <summary>
        /// Used only for its connection, which the commands created here are bound to; each call
        /// supplies the transaction it runs in.
        /// </summary>
        private IDbTransaction trans;
        private IDbProvider dbProvider;
        /// <summary>
        /// The SQL texts are built in the constructor with the first provider's prefix, so a
        /// provider set later only affects the parameter names of commands not yet created.
        /// </summary>
        public IDbProvider DbProvider { set { dbProvider = value; } }
        public RowApplier(DataTable table, IDbProvider dbProvider, IDbTransaction trans)
        {
            this.table = table;
            this.trans = trans;
            this.dbProvider = dbProvider;
            MakeCommandsText();
        }

        /// <summary>
        /// Example with prefix ':' and columns ID, Name of table T: the insert becomes 'insert into
        /// T (ID,Name) values (:ID,:NAME)' and the update becomes 'update T set Name=:NAME where
        /// ID=:ID'.
        /// </summary>
        private void MakeCommandsText()
        {
            var insertText = new StringBuilder("insert into ");
            var updateText = new StringBuilder("update ");

            insertText.Append(table.TableName);
            insertText.Append(" (");

            updateText.Append(table.TableName);
            updateText.Append(" set ");
            foreach( DataColumn column in table.Columns)            
            {
                insertText.Append(column.ColumnName);
                insertText.Append(',');
                if (column.ColumnName.ToUpper() != "ID")
                {
                    // Update and insert parameters use the upper-cased column name to match the
                    // names given in initializeParamForColumn; the column lists use the name as
                    // written.
                    updateText.AppendFormat("{0}={1}{2},", column.ColumnName, dbProvider.DbMetadata.ParameterNamePrefix, column.ColumnName.ToUpper());
                }
            }
            insertText.Remove(insertText.Length - 1, 1);
            // When ID is the only column there is nothing to set, so a self-assignment keeps the
            // update statement valid; otherwise the trailing comma of the set list is dropped.
            if (table.Columns.Count == 1 && table.Columns[0].ColumnName.ToUpper()=="ID")
            {
                updateText.Append(" ID=ID ");
            }
            else
            {
                updateText.Remove(updateText.Length - 1, 1);
            }

            insertText.Append(") values (");
            foreach (DataColumn column in table.Columns)
            {
                insertText.AppendFormat("{0}{1},", dbProvider.DbMetadata.ParameterNamePrefix, column.ColumnName.ToUpper());
            }
            insertText.Remove(insertText.Length - 1, 1);
            insertText.Append(')');

            updateText.AppendFormat(" where ID={0}ID", dbProvider.DbMetadata.ParameterNamePrefix);

            insertSql = insertText.ToString();
            updateSql = updateText.ToString();            
        }

        /// <summary>
        /// With the ':' prefix the name has no prefix, with any other prefix it gets '@'; in both
        /// cases it uses the upper-cased column name, matching the placeholders in the SQL texts.
        /// </summary>
        private void initializeParamForColumn(DataColumn column, IDbDataParameter param)
        {
            if (dbProvider.DbMetadata.ParameterNamePrefix != ":")
            {
                param.ParameterName = string.Format("@{0}", column.ColumnName.ToUpper());
            }
            else
            {
                param.ParameterName = column.ColumnName.ToUpper();
            }
            // Strings are bound as AnsiString, which ExecCmdWithRowParams uses to send empty text
            // as NULL. Any type not listed throws, so an unsupported column shows up on the first
            // insert or update, not in the constructor.
            switch (column.DataType.FullName)
            {
                case "System.Byte":
                    param.DbType = DbType.Byte;
                    break;
                case "System.Int16":
                    param.DbType = DbType.Int16;
                    break;
                case "System.Int32":
                    param.DbType = DbType.Int32;
                    break;
                case "System.Int64":
                    param.DbType = DbType.Int64;
                    break;
                case "System.String":
                    param.DbType = DbType.AnsiString;
                    break;
                case "System.DateTime":
                    param.DbType = DbType.DateTime;
                    break;
                case "System.Double":
                    param.DbType = DbType.Double;
                    break;
                case "System.Single":
                    param.DbType = DbType.Single;
                    break;
	                case "System.Byte[]":
                    // For the ':' prefix only, the TEXT column of table BASIC_ORDER is bound as
                    // AnsiString; every other byte array column is Binary.
                    if (dbProvider.DbMetadata.ParameterNamePrefix == ":")
                    {
                        if (column.ColumnName.ToUpper() == "TEXT" && column.Table.TableName.ToUpper() == "BASIC_ORDER")
                        {
                            param.DbType = DbType.AnsiString;
                            break;
                        }
                    }
                    param.DbType = DbType.Binary;
                    break;
                case "System.Decimal":
                    param.DbType = DbType.Decimal;
                    break;
                default:
                    throw new ArgumentException(string.Format( "invalid column type: column {0} type '{1}'", column.ColumnName, column.DataType.FullName));
            }
            // SourceColumn keeps the column name as written and is the key ExecCmdWithRowParams
            // reads the row value by.
            param.SourceColumn = column.ColumnName;
            param.Direction = ParameterDirection.Input;
        }

        private IDbCommand CreateCommand(string sql)
        {
            IDbCommand result = dbProvider.CreateCommand();
            result.CommandText = sql;
            result.Connection = trans.Connection;

            // Both commands get a parameter for every column, ID included, in column order.
            foreach (DataColumn column in table.Columns)
            {    
                var param = result.CreateParameter();
                initializeParamForColumn(column, param);
                result.Parameters.Add(param);
            }
            return result;
        }

        public void InsertRow(DataRow row, IDbTransaction trans)
        {
            // Rows are matched by table name here, so a row from another DataTable with the same
            // name is accepted.
            if (row.Table.TableName != table.TableName)
            {
                throw new ArgumentException("row from another table");
            }
            // Created on first use and reused for every later row.
            insertCmd = insertCmd ?? CreateCommand(insertSql);
            ExecCmdWithRowParams(insertCmd, trans, row);
        }

        /// <summary>
        /// Returns the affected row count; 0 means no row with the row's ID exists.
        /// </summary>
        public int UpdateRow(DataRow row, IDbTransaction trans)
        {
            if (row.Table != table)
            {
                throw new ArgumentException("row from another table");
            }
            updateCmd = updateCmd ?? CreateCommand(updateSql);
            return ExecCmdWithRowParams(updateCmd, trans, row);
        }

        private int ExecCmdWithRowParams(IDbCommand cmd, IDbTransaction trans, DataRow row)
        {
            // Reassigned on every call, because the cached command may run under a different
            // transaction each time.
            cmd.Transaction = trans;
            foreach (IDbDataParameter param in cmd.Parameters)
            {
                // An AnsiString value whose text is empty, whether an empty string or DBNull, is
                // sent as NULL; all other values pass through unchanged.
                if (param.DbType == DbType.AnsiString && row[param.SourceColumn].ToString() == string.Empty)
                {
                    param.Value = DBNull.Value;
                }
                else
                {
                    param.Value = row[param.SourceColumn];
                }
            }
            return cmd.ExecuteNonQuery();
        }
    }
}
