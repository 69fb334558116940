/*
 * Defines the schema facts replication needs (foreign keys, column nullability, sequence values)
 * and implements them for Firebird by querying the RDB$ system tables over plain ADO.NET. Each
 * instance query goes through the private Read helper, which opens a connection from the injected
 * Spring IDbProvider, runs the command and passes each row to a callback before disposing
 * everything. IsUniqueException is static and needs no provider: it searches an exception's text
 * for the name of the violated unique constraint or index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Spring.Data.Common;

namespace DB.Database
{
    /// <summary>Сведения о схеме базы, которые нужны репликации.</summary>
    public interface IDatabase
    {
        IList<IForeignKey> GetForeignKeys();
        bool IsNullable(string table, string field);
        long GetNextSequenceValue(string sequence);
    }

    public interface IForeignKey
    {
        string Name { get; }
        string OwnTable { get; }
        string OwnField { get; }
        string ForeignTable { get; }
    }

    public class ForeignKey : IForeignKey
    {
        public string Name { get; set; }
        public string OwnTable { get; set; }
        public string OwnField { get; set; }
        public string ForeignTable { get; set; }
    }
}

namespace DB.Database.Firebird
{
    /// <summary>
    /// Схема базы Firebird по системным таблицам RDB$.
    /// </summary>
    public partial class FirebirdDatabase : IDatabase
    {
        /// <summary>
        /// Group 1 captures the quoted name, without its quotes, that follows either "UNIQUE KEY
        /// constraint" or "unique index".
        /// </summary>
        private static readonly Regex uniqueFinder = new Regex("(?:UNIQUE KEY constraint|unique index) \"([^\"]+)\"");

        /// <summary>
        /// Write-only from outside; it must be set before any instance method is called.
        /// </summary>
        public IDbProvider DbProvider { private get; set; }

        /// <summary>Имя уникального индекса (ограничения), нарушение которого вызвало ошибку; иначе null.</summary>
        public static string IsUniqueException(Exception e)
        {
            // e.ToString() includes the messages of inner exceptions, so a violation wrapped in
            // another exception is still found; the first match in the text is used.
            Match m = uniqueFinder.Match(e.ToString());
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Each row joins a constraint with one segment of its index, so a key over several columns
        /// yields one entry per column, all with the same name. Names come padded from the system
        /// tables, hence the Trim, and the list is ordered by owning table, then constraint name.
        /// </summary>
        public IList<IForeignKey> GetForeignKeys()
        {
            const string sql = @"select rc.RDB$CONSTRAINT_NAME, rc.RDB$RELATION_NAME, seg.RDB$FIELD_NAME, pk.RDB$RELATION_NAME
from RDB$RELATION_CONSTRAINTS rc
join RDB$REF_CONSTRAINTS ref on ref.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME
join RDB$RELATION_CONSTRAINTS pk on pk.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ
join RDB$INDEX_SEGMENTS seg on seg.RDB$INDEX_NAME = rc.RDB$INDEX_NAME
where rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'
order by rc.RDB$RELATION_NAME, rc.RDB$CONSTRAINT_NAME";
            var result = new List<IForeignKey>();
            Read(sql, null, r => result.Add(new ForeignKey
                                                {
                                                    Name = r.GetString(0).Trim(), OwnTable = r.GetString(1).Trim(),
                                                    OwnField = r.GetString(2).Trim(), ForeignTable = r.GetString(3).Trim()
                                                }));
            return result;
        }

        public bool IsNullable(string table, string field)
        {
            // NULL_FLAG set on the column takes priority over the flag on its domain; when neither
            // is set, coalesce gives 0, meaning nullable.
            const string sql = @"select coalesce(rf.RDB$NULL_FLAG, f.RDB$NULL_FLAG, 0)
from RDB$RELATION_FIELDS rf join RDB$FIELDS f on f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
where rf.RDB$RELATION_NAME = @t and rf.RDB$FIELD_NAME = @f";
            // Stays true when no row matches, so an unknown table or field is reported as
            // nullable.
            bool nullable = true;
            // Names are trimmed and upper-cased to match how the system tables store unquoted
            // identifiers.
            Read(sql, new object[] { table.Trim().ToUpper(), field.Trim().ToUpper() }, r => nullable = Convert.ToInt32(r.GetValue(0)) == 0);
            return nullable;
        }

        public long GetNextSequenceValue(string sequence)
        {
            long value = 0;
            // gen_id with step 1 advances the sequence and returns the new value, so every call
            // consumes a value.
            Read(string.Format("select gen_id({0}, 1) from RDB$DATABASE", sequence), null, r => value = Convert.ToInt64(r.GetValue(0)));
            return value;
        }

        private void Read(string sql, object[] values, Action<IDataReader> row)
        {
            using (IDbConnection connection = DbProvider.CreateConnection())
            {
                connection.Open();
                using (IDbCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    string[] names = { "t", "f" };
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        IDbDataParameter p = cmd.CreateParameter();
                        p.ParameterName = "@" + names[i];
                        p.Value = values[i];
                        cmd.Parameters.Add(p);
                    }
                    using (IDataReader reader = cmd.ExecuteReader())
                        while (reader.Read())
                            row(reader);
                }
            }
        }
    }
}
