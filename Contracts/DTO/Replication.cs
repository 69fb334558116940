using System;
using System.Collections.Generic;
using System.Data;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.Replication
{
    /// <summary>
    /// Пакет обновления: вставленные и изменённые строки (по таблице на имя), журнал изменений
    /// (MIGRATION_RECORD) и заголовок обмена. Передаётся как XML (XmlSerializer), сжатый GZip.
    /// </summary>
    [Serializable]
    public class Replica
    {
        public DataSet inserts;
        public DataSet updates;
        public DataSet changesLog;

        public Replica()
        {
            inserts = new DataSet("inserts");
            updates = new DataSet("updates");
            changesLog = new DataSet("changesLog");
        }

        public long GeneratedByAppServerId { get; set; }
        public long GeneratedForAppServerId { get; set; }
        public string GUID { get; set; }
        /// <summary>GUID последнего обновления, полученного от адресата ("EMPTY", если не было).</summary>
        public string ReplyTo { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string ReplyToCoded
        {
            get { return ReplyTo; }
            set { ReplyTo = value; }
        }
        public int Generation { get; set; }
        public DateTime? GenerationDate { get; set; }
        public long LastSequenceNumber { get; set; }
        public int DbVersion { get; set; }
        public string NewPublicKey { get; set; }
    }

    /// <summary>Состав пакета для просмотра: приказы и их учащиеся.</summary>
    [Serializable]
    public class DtoReplicaInfo
    {
        public string Info { get; set; }
        public IDictionary<DtoMigrationOrderInfo, List<DtoReplicaStudentInfo>> Data { get; set; }
    }

    [Serializable]
    public class DtoMigrationOrderInfo
    {
        public string Info { get; set; }
        public DateTime Date { get; set; }
        public string Number { get; set; }
    }

    [Serializable]
    public class DtoReplicaStudentInfo
    {
        public string IxmenexCode { get; set; }
        public Components.Fio Fio { get; set; }
        public bool Found { get; set; }
    }
}

namespace Contracts.DTO.Migration
{
    /// <summary>Запись протокола обмена: созданное (Generated) или полученное обновление.</summary>
    [Serializable]
    public class DtoMigrationRecord
    {
        public long Id { get; set; }
        public string GUID { get; set; }
        public int Generation { get; set; }
        public bool Generated { get; set; }
        public bool Confirmed { get; set; }
        public string ReplyTo { get; set; }
        public DateTime? CreationDate { get; set; }
        public string ReceiveDate { get; set; }
    }

    /// <summary>Сервер, с которым идёт обмен: родитель или подчинённый (мастер группы - с её членами).</summary>
    [Serializable]
    public class DtoAppServerForMigration
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>Дней с создания последнего полученного от сервера обновления.</summary>
        public int Progress { get; set; }
        public long ParentId { get; set; }
        public bool GroupMaster { get; set; }
        public bool NeedExtract { get; set; }
        public string GroupCode { get; set; }
        public IList<string> ChildAppServers { get; set; }
    }
}

namespace Contracts.DTO.Dictionaries
{
    public enum LeavingReasonType { Окончание = 1, Переезд = 2, Другая = 99 }

    public enum LeavingPlaceType { ОУ = 1, ДругойРегион = 2, Другое = 99 }

    [Serializable] public class LeavingReasonTypeEx : DtoEnumItem<LeavingReasonType> { }
    [Serializable] public class LeavingPlaceTypeEx : DtoEnumItem<LeavingPlaceType> { }
}
