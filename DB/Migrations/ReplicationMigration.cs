using System;
using System.Linq;
using Migrator.Framework;

namespace Migrations.db.migrations
{
    /// <summary>
    /// Репликация: журнал изменений MIGRATION_RECORD с его триггерами, протоколы обмена
    /// (GENERATED_UPDATE, RECEIVED_UPDATE, SECURITY_KEY - по отображению), рабочие таблицы TMP_MIGR_*,
    /// уникальные ключи, которые снимает приём на групповом сервере.
    /// Держать последней: триггеры ставятся на все реплицируемые таблицы, что есть к её запуску
    /// (более поздняя миграция с новыми таблицами вызывает CreateChangeCaptureTriggers сама).
    /// </summary>
    [Migration(12)]
    public class ReplicationMigration : IXMENEXMigration
    {
        public override void Up()
        {
            UpdateSchema();
            // Новые флаги сервера не должны быть NULL: иначе NHibernate видит загруженный сервер
            // изменённым и пишет его при каждом сбросе сессии (блокируя строку).
            Database.ExecuteNonQuery("update APPLICATION_SERVER set NEED_EXTRACT = 0 where NEED_EXTRACT is null");
            Database.ExecuteNonQuery("update APPLICATION_SERVER set IS_GROUP_MASTER = 0 where IS_GROUP_MASTER is null");
            Database.ExecuteNonQuery(@"create table MIGRATION_RECORD (ID bigint not null primary key, RECORD_TABLE varchar(63) not null,
RECORD_ID bigint not null, ACTION_TYPE varchar(10) not null, ACTOR_ID bigint, RECEIVER_ID bigint)");
            Database.ExecuteNonQuery("create index IDX_MIGRATION_RECORD_RECEIVER on MIGRATION_RECORD (RECEIVER_ID)");
            // Строки журнала, вставленные без ID (пришедшие с пакетом), получают его здесь.
            Database.ExecuteNonQuery(@"create trigger MIGRATION_RECORD_ID for MIGRATION_RECORD before insert as
begin
  if (new.ID is null) then new.ID = gen_id(HIBERNATE_SEQUENCE, 1);
end");
            Database.ExecuteNonQuery(@"create global temporary table TMP_MIGR_SEGMENT (ID bigint, RECORD_TABLE varchar(63),
RECORD_ID bigint, ACTION_TYPE varchar(10), ACTOR_ID bigint, RECEIVER_ID bigint) on commit delete rows");
            Database.ExecuteNonQuery(@"create global temporary table TMP_MIGR_SENDED_RECORDS (RECORD_TABLE varchar(63),
RECORD_ID bigint, ACTION_TYPE varchar(10)) on commit delete rows");
            Database.ExecuteNonQuery("alter table LESSONS_IN_GROUP add constraint UNQ1_LESSON_IN_GROUP unique (LESSON_ID, STUDENT_GROUP_ID)");
            Database.ExecuteNonQuery("alter table STUDENT_IN_CLASS_GROUP add constraint UNQ1_ST_IN_CLASS_GR unique (STUDENT_IN_CLASS_ID, STUDENT_GROUP_ID)");
            // Связь учителя с предметом: своей сущности нет, таблица держит третий снимаемый ключ.
            Database.ExecuteNonQuery(@"create table WORKER_TO_SUBJECT (ID bigint not null primary key, WORKER_ID bigint not null references WORKER (ID),
SUBJECT_ID bigint not null references SUBJECT (ID), constraint UNQ1_WORKER_TO_SUBJ unique (SUBJECT_ID, WORKER_ID))");

            // Запись изменения: строка без получателя (для подчинённых серверов, вниз по дереву) и по
            // строке на каждый вышестоящий сервер владельца базы (вверх) - см. выборку пакета
            // ReplicationService.MakeTempTables.
            Database.ExecuteNonQuery(@"create procedure MIGR_LOG (TBL varchar(63), RID bigint, ACT varchar(10)) as
declare variable OWNER_ID bigint;
declare variable P bigint;
declare variable NP bigint;
begin
  select first 1 ID, PARENT_ID from APPLICATION_SERVER where IS_DB_OWNER = 1 into :OWNER_ID, :P;
  insert into MIGRATION_RECORD (RECORD_TABLE, RECORD_ID, ACTION_TYPE, ACTOR_ID, RECEIVER_ID) values (:TBL, :RID, :ACT, :OWNER_ID, null);
  while (P is not null) do
  begin
    insert into MIGRATION_RECORD (RECORD_TABLE, RECORD_ID, ACTION_TYPE, ACTOR_ID, RECEIVER_ID) values (:TBL, :RID, :ACT, :OWNER_ID, :P);
    NP = null;
    select PARENT_ID from APPLICATION_SERVER where ID = :P into :NP;
    P = NP;
  end
end");
            CreateChangeCaptureTriggers();
        }
    }

    public abstract partial class IXMENEXMigration
    {
        /// <summary>Таблицы с ID, которые не реплицируются: состояние своей базы и сам обмен.</summary>
        private static readonly string[] notReplicated =
            {
                "MIGRATION_RECORD", "GENERATED_UPDATE", "RECEIVED_UPDATE", "SECURITY_KEY", "UPDATE_QUEUE_ITEM",
                "APPLICATION_SERVER", "DICTIONARY_ITEM", "DTO_AUDIT_LOG", "JOB_LOG"
            };

        /// <summary>
        /// Триггер журнала изменений (MIGR_LOG_{RDB$RELATION_ID}) на каждую таблицу базы с колонкой ID,
        /// кроме нереплицируемых; уже стоящий заменяется.
        /// </summary>
        protected void CreateChangeCaptureTriggers()
        {
            object list = Database.ExecuteScalar(@"select list(trim(r.RDB$RELATION_NAME) || ':' || r.RDB$RELATION_ID, ',') from RDB$RELATIONS r
where coalesce(r.RDB$SYSTEM_FLAG, 0) = 0 and r.RDB$VIEW_BLR is null and coalesce(r.RDB$RELATION_TYPE, 0) = 0
and exists (select 1 from RDB$RELATION_FIELDS f where f.RDB$RELATION_NAME = r.RDB$RELATION_NAME and f.RDB$FIELD_NAME = 'ID')");
            foreach (string item in Convert.ToString(list).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split(':');
                string table = parts[0];
                if (notReplicated.Contains(table))
                    continue;
                Database.ExecuteNonQuery(string.Format(@"create or alter trigger MIGR_LOG_{1} for ""{0}"" after insert or update or delete as
begin
  if (inserting) then execute procedure MIGR_LOG('{0}', new.ID, 'INSERT');
  else if (updating) then execute procedure MIGR_LOG('{0}', new.ID, 'UPDATE');
  else execute procedure MIGR_LOG('{0}', old.ID, 'DELETE');
end", table, parts[1]));
            }
        }
    }
}
