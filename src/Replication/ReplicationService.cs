/*
 * Moves data changes between directly linked application-server databases as gzipped XML replicas,
 * which may also be encrypted. Outgoing, GenerateUpdate and GenerateUpdateExt check the link and
 * the generation chain in Validate, record a generated_update row, gather pending migration
 * records into temp tables, read them into a Replica and compress it, encrypting when the target's
 * public key is known. Incoming, EnqueueReplica only queues bytes. SercuredReceiveUpdate decodes
 * them through getReplicaFromBytes, checks sender, version, direction and reply GUID in
 * ValidateReplica, and then ReceiveReplica applies the changes and confirms the answered update in
 * one transaction. Other methods report migration history, queue contents, the server tree and the
 * orders inside a replica.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Common.Logging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Migration;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Replication;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Validation;
using DB.Dao.Interfaces;
using DB.Database;
using DB.Database.Firebird;
using DB.Objects;
using DB.Services.Interfaces;
using DB.SeverInfo;
using Spring.Data.Common;
using Spring.Transaction.Interceptor;
using Contracts;
using Contracts.DTO.Components;

namespace Server.Services.Replication
{
    public class ReplicationService : IServerReplicationService, IReplicationService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ReplicationService));
        /// <summary>
        /// One serializer is shared by every instance and used for both reading and writing
        /// replicas, so it is built only once.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Replica));
        private const bool decryptedDataAllowed = true;

        #region min \ max db version
        /// <summary>
        /// Inclusive range of database versions accepted from incoming replicas by ValidateReplica:
        /// 75 and 137 are refused, 76 and 136 are accepted. GenerateUpdateExt stamps outgoing
        /// replicas with MinDbVersion.
        /// </summary>
        public const int MinDbVersion = 76;
        public const int MaxDbVersion = 136;
        #endregion

        #region dependencies
        /// <summary>
        /// Dependencies are set by property injection and can be read only inside the class; none
        /// is null-checked, so each must be set before a method that uses it runs.
        /// </summary>
        public IDbProvider DbProvider { private get; set; }
        public IServerInfo ServerInfo { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }
        public IReasonToPlaceTypeDao ReasonToPlaceTypeDao { private get; set; }
        public IStudentDao StudentDao { private get; set; }
        public IDictionaryService DictionaryService { private get; set; }
        public IDatabase Database { private get; set; }
        public IUpdatesQueueService UpdatesQueueService { private get; set; }
        public IUpdateQueueItemDao UpdateQueueItemDao { private get; set; }
        public IQueuePersister QueuePersister { private get; set; }
        public IContextService ContextService { private get; set; }
        public IAuditService AuditService { private get; set; }
        public ISecurityKeyDao SecurityKeyDao { private get; set; }
        public ICryptoService CryptoService { private get; set; }
        #endregion

        #region migration
        /// <summary>
        /// Describes one unique constraint by table, constraint name and comma-separated column
        /// list, which is enough both to drop it and to recreate it with the same definition.
        /// </summary>
        class MyUniqueConstraint
        {
            public MyUniqueConstraint(string table, string name, string fields)
            {
                Table = table;
                Name = name;
                Fields = fields;
            }
            public String Table { get; set; }
            public String Name { get; set; }
            public String Fields { get; set; }
        }

        /// <summary>
        /// Constraints lifted while a group server applies a replica from a child (Direction.Up)
        /// and restored afterwards; the Fields text goes verbatim into the unique (...) clause of
        /// CreateSomeUniques.
        /// </summary>
        readonly MyUniqueConstraint[] uniqiesToDrop = new[]{
                    new MyUniqueConstraint("LESSONS_IN_GROUP","UNQ1_LESSON_IN_GROUP","LESSON_ID, STUDENT_GROUP_ID"),
                    new MyUniqueConstraint("STUDENT_IN_CLASS_GROUP","UNQ1_ST_IN_CLASS_GR","STUDENT_IN_CLASS_ID, STUDENT_GROUP_ID"),
                    new MyUniqueConstraint("WORKER_TO_SUBJECT","UNQ1_WORKER_TO_SUBJ","SUBJECT_ID, WORKER_ID"),
                };
        #endregion

        public bool CanExtract
        {
            // True on group and non-group servers; any other ServerType value yields false.
            get { return ServerInfo.ServerType == ApplicationServerType.NotGroupServer || ServerInfo.ServerType == ApplicationServerType.GroupServer; }
        }

        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        public void EnqueueReplica(string fromCode, byte[] data)
        {
            // A missing sender code is tolerated only for super users or on servers whose type is
            // not NotGroupServer. The sender is then read from the replica itself, by decoding the
            // bytes and looking up the code of its generating server; in every other case the call
            // throws ArgumentNullException.
            if (fromCode == null)
            {
                if (ContextService.CurrentUser.HasAnyPrivilege(new[] { Privilege.SuperUser }) 
                    || ContextService.ServerType != ApplicationServerType.NotGroupServer)
                {
                    var replica = getReplicaFromBytes(data);
                    fromCode = ApplicationServerDao.Get(replica.GeneratedByAppServerId).Code;
                }
                else
                    throw new ArgumentNullException("fromCode");
            }
            // The code is resolved to an id and then to the server record, and a replica from a
            // server marked as needing extraction is refused before anything is queued.
            var id = ApplicationServerDao.GetByIxmenexCode(fromCode);
            var from = ApplicationServerDao.Get(id);

            if (from.NeedExtract)
            {
                throw new IxmenexException("База требует выгрузки");
            }

            // Only the raw bytes are queued and audited; nothing is validated or applied here, so
            // a malformed payload gets through unless the sender code had to be derived above,
            // which required decoding it.
            UpdatesQueueService.Enqueue(fromCode, data);
            AuditService.Save(AuditEventType.AddedToUpdatesQueue, fromCode);
        }

        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        public IList<UpdateQueueItem> GetLastQueuedMigrationsList(int count)
        {
            return UpdateQueueItemDao.GetLastQueued(count);
        }

        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        public void ReReceiveUpdate(long queueItemId)
        {
            // Re-queues a stored received payload with fromCode passed as null, so the sender
            // comes from the replica and the caller must satisfy the super-user or server-type
            // rule in EnqueueReplica.
            var item = UpdateQueueItemDao.Get(queueItemId);
            var data = QueuePersister.GetRecievedContent(item);
            EnqueueReplica(null, data);
        }

        #region IReplicationService Members

        // Список миграций, который показывает состояние обновлений из всех БД
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        [TransactionAttribute]
        public IList<DtoMigrationRecord> GetMigrationList(long appServerId)
        {
            // Entries are kept ordered by a ComparableUpdate key built from a date and a
            // generation, so incoming and outgoing records interleave in one timeline;
            // SortedList.Add throws when two keys compare equal.
            var result = new SortedList(Comparer.Default);

            //Определяем серверы для отображения
            var thisId = ApplicationServerDao.GetDbOwnerId();
            // Входящие (протокол полученных обновлений)
            var received = ApplicationServerDao.GetReceivedUpdates(thisId, appServerId);
            //Исходящие (протокол созданных обновлений)
            var generated = ApplicationServerDao.GetGeneratedUpdates(appServerId, thisId);

            // Outgoing updates are keyed by generation date; if a receive record with the same
            // GUID exists, its receive date is attached for display.
            foreach (var gen in generated)
            {
                //Обновление может быть создано, но еще не отослано.
                var dtoGen = gen.ToDtoMigrationRecord();
                var rec = ApplicationServerDao.GetReceivedUpdateByGuid(gen.GUID);
                if (rec != null)
                    dtoGen.ReceiveDate = rec.ReceiveDate.ToString();    // To Show on client

                result.Add(new ComparableUpdate(gen.GenerationDate, gen.Generation), dtoGen);
            }

            // Incoming updates are keyed by receive date instead, so each one sits where it
            // entered this database.
            foreach (var rec in received)
                result.Add(new ComparableUpdate(rec.ReceiveDate, rec.Generation), rec.ToDtoMigrationRecord());

            // SortedList.Values yields values in key order, and that becomes the order of the
            // returned list.
            return result.Values.Cast<DtoMigrationRecord>().ToList();
        }

        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        [TransactionAttribute]
        public IList<UpdateQueueItem> GetQueuedMigrationList(string ixmenexCode, int first, int max)
        {
            return UpdateQueueItemDao.GetBySender(ixmenexCode, first, max);
        }

        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        [TransactionAttribute]
        public KeyValuePair<DtoMigrationRecord, byte[]> GetGeneratedContent(long generatedId)
        {
            // Loads the generated_update record and the payload that GenerateUpdate saved under
            // its GUID, and returns both together.
            var rec = ApplicationServerDao.GetGeneratedUpdate(generatedId);
            var data = QueuePersister.GetGeneratedContent(rec.GUID);
            return new KeyValuePair<DtoMigrationRecord, byte[]>(rec.ToDtoMigrationRecord(), data);
        }

        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        [TransactionAttribute(ReadOnly = true)]
        public IList<DtoAppServerForMigration> GetMigrationAppServerList()
        {
            // Builds one row per directly linked server: the parent first, then ungrouped children
            // and group masters; other group members appear only as "Code Name" strings under
            // their master's row.
            var thisServer = ApplicationServerDao.GetDbOwner();
            var appServers = new List<DtoAppServerForMigration>();
            var serversInGroups = new Dictionary<string, IList<string>>();

            // показываем серверы по дереву доступных серверов
            if (thisServer.Parent != null)
            {
                // Progress for every row is measured against this server's id.
                appServers.Add(CreateDtoAppServer(thisServer.Parent, thisServer.Id));
            }

            foreach (var appServer in thisServer.Children)
            {
                // Every grouped child is collected under its group code, the master included,
                // before it is decided whether the child gets its own row.
                var hasGroup = !string.IsNullOrEmpty(appServer.GroupCode);
                if (hasGroup)
                {
                    if (!serversInGroups.ContainsKey(appServer.GroupCode))
                    {
                        serversInGroups[appServer.GroupCode] = new List<string>();
                    }
                    serversInGroups[appServer.GroupCode].Add(string.Format("{0} {1}", appServer.Code, appServer.Name));
                }

                // Children A (no group), B (group G, master) and C (group G) give rows A and B,
                // and B's ChildAppServers becomes the strings for B and C.
                if (!hasGroup || appServer.IsGroupMaster)
                {
                    appServers.Add(CreateDtoAppServer(appServer, thisServer.Id));
                }
            }

            // для мастер серверов заполняем список рабочих станций
            foreach (var item in appServers)
            {
                // The dictionary indexer needs the row's group code to have been collected from
                // the children above, and this also applies to the parent row.
                if (!string.IsNullOrEmpty(item.GroupCode))
                {
                    item.ChildAppServers = serversInGroups[item.GroupCode];
                }
            }

            return appServers;
        }

        public string GetApplicationServerCode(long id)
        {
            return ApplicationServerDao.Get(id).Code;
        }

        /// <summary>
        /// Разбор состава обновления
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        public DtoReplicaInfo GetReplicaInfo(byte[] bytes)
        {
            // Decodes the payload exactly as receiving does, including decryption; a format error
            // is thrown before the try block, so it is not wrapped again here.
            var replica = getReplicaFromBytes(bytes);

            log.Debug("replica deserialized");
            var result = new DtoReplicaInfo();
            try
            {
                // Any failure from here on, such as an unknown server id or a missing order-detail
                // table, is logged and rethrown as IxmenexException with the original as inner
                // exception.
                var generatedBy = ApplicationServerDao.Get(replica.GeneratedByAppServerId).Name;
                var generatedFor = ApplicationServerDao.Get(replica.GeneratedForAppServerId).Name;
                string message;
                // Only ORDER_INFO rows are examined; a replica without that table yields an empty
                // order map and an explanatory message.
                if (replica.inserts.Tables.Contains("ORDER_INFO"))
                {
                    // заполнение инфы по приказам зачисления/прибытия/выбытия
                    message = string.Format("Обновление от '{0}' в '{1}'", generatedBy, generatedFor);
                    result.Data = FillOrdersInfo(replica);
                }
                else
                {
                    // не найдены приказы зачисления/прибытия/выбытия - показ пустого списка
                    message = string.Format("Обновление от '{0}' в '{1}' не содержит приказов зачисления/прибытия/выбытия",
                                            generatedBy, generatedFor);
                    result.Data = new Dictionary<DtoMigrationOrderInfo, List<DtoReplicaStudentInfo>>();
                }
                result.Info = string.Format("{0}\r\nОбновление {1}го поколения, создано '{2}' в ответ на обновление с кодом '{3}'",
                                            message, replica.Generation, replica.GenerationDate, replica.ReplyToCoded);
            }
            catch (Exception e)
            {
                string message = string.Format("Возникла ошибка {0}", e.Message);
                log.Error(message);
                throw new IxmenexException("Ошибка", e);
            }
            return result;
        }

        private IDictionary<DtoMigrationOrderInfo, List<DtoReplicaStudentInfo>> FillOrdersInfo(Replica replica)
        {
            // Display texts of the order types, indexed by OrderType in the switch below.
            var types = DictionaryService.GetEnum<OrderType, OrderTypeEx>();
            var result = new Dictionary<DtoMigrationOrderInfo, List<DtoReplicaStudentInfo>>();

            // The DataTable.Select expression keeps orders that are not cancelled and are of the
            // enter, leave or transferred-in type; the enum values are written as short numbers to
            // match the stored ORDER_TYPE column.
            const string orderFilter = "Cancelled_By_ID is null and ORDER_TYPE in ({0}, {1}, {2})";
            string filter = string.Format(orderFilter, (short)OrderType.DtoEnter, (short)OrderType.DtoLeave,
                                          (short)OrderType.DtoTransferredIn);

            var dataRows = replica.inserts.Tables["ORDER_INFO"].Select(filter);
            //
            //  Перебор найденных приказов
            //
            foreach (var orderRow in dataRows)
            {
                // Values are parsed through their string form, so a column may hold any numeric or
                // string type a DataTable produces; ORDER_DATE is parsed with the current culture.
                var orderId = GetLong(orderRow, "ID");
                var number = (string)orderRow["NUMBER_"];
                var date = DateTime.Parse(orderRow["ORDER_DATE"].ToString());
                var orderType = (OrderType)short.Parse(orderRow["ORDER_TYPE"].ToString());
                var info = string.Empty;

                // The filter lets only the three handled types through; any other type would leave
                // info empty.
                switch (orderType)
                {
                    //
                    //  Выбытие - заполнение инфы по кодам причины и места
                    //
                    case OrderType.DtoLeave:
                        // A leave order needs its ORD_LEAVE_OU row with the same ID and takes the
                        // first match, so both the table and a matching row must be present, or
                        // the exception ends GetReplicaInfo.
                        filter = string.Format("ID={0}", orderId);
                        var orderLeaveRows = replica.inserts.Tables["ORD_LEAVE_OU"].Select(filter);
                        var orderLeaveRow = orderLeaveRows[0];
                        var reasonId = GetLong(orderLeaveRow, "Reason_To_Place_ID");
                        // Reason and place texts come from the local reason-to-place record, so
                        // the reason id from the replica must also exist in this database.
                        var reason = ReasonToPlaceTypeDao.Get(reasonId);
                        var leavingReason = DictionaryService.GetEnum<LeavingReasonType, LeavingReasonTypeEx>();
                        var leavingPlace = DictionaryService.GetEnum<LeavingPlaceType, LeavingPlaceTypeEx>();

                        info = string.Format("{0}, причина: {1}, место: {2}.", types[OrderType.DtoLeave].Text,
                                  leavingReason[reason.LeavingReasonType], leavingPlace[reason.LeavingPlaceType]);
                        break;
                    //
                    //  Прибытие - пишем тип из справочника
                    //
                    case OrderType.DtoTransferredIn:
                        info = types[OrderType.DtoTransferredIn].Text;
                        break;
                    //
                    //  Зачисление - заполнение инфы по звене, где учился.
                    //
                    case OrderType.DtoEnter:
                        // An enter order takes Where_From from the matching ORD_Enter_Old row,
                        // with the same presence requirement as a leave order.
                        filter = string.Format("ID={0}", orderId);
                        var orderEnterRows = replica.inserts.Tables["ORD_Enter_Old"].Select(filter);
                        var orderEnterRow = orderEnterRows[0];
                        info = string.Format("{0}, откуда: {1}", types[OrderType.DtoEnter].Text, orderEnterRow["Where_From"]);
                        break;
                }

                // The order key carries only the display text, date and number; the order's
                // students are attached as its value.
                var dtoInfo = new DtoMigrationOrderInfo { Info = info, Date = date, Number = number };
                var studentListForOrder = new List<DtoReplicaStudentInfo>();
                //
                //  Заполнение списка студентов, присутствущих в приказах из справочника или в репликации
                //
                if (replica.inserts.Tables.Contains("STUDENT_TO_ORDER"))
                {
                    var studentOrderTable = replica.inserts.Tables["STUDENT_TO_ORDER"];
                    filter = string.Format("Student_Order_ID={0}", orderId);
                    var dataRowStudentIds = studentOrderTable.Select(filter);

                    foreach (var dataRow in dataRowStudentIds)
                    {
                        var studentId = GetLong(dataRow, "Student_ID");
                        studentListForOrder.Add(GetStudent(replica, studentId));
                    }
                }
                result.Add(dtoInfo, studentListForOrder);
            }

            return result;
        }

        private DtoReplicaStudentInfo GetStudent(Replica replica, long studentId)
        {
            // Defaults returned when the student is found nowhere: empty code, default Fio and
            // Found set to false.
            string ixmenexCode = string.Empty;
            Fio fio = new Fio();
            var studentFound = false;
            //
            //  Поиск студента в репликации
            //
            if (replica.inserts.Tables.Contains("STUDENT"))
            {
                // The replica's copy takes precedence over the local one, and only the first row
                // with the id is used.
                var studentDataTable = replica.inserts.Tables["STUDENT"];
                string filter = string.Format("ID={0}", studentId);
                var dataRows = studentDataTable.Select(filter);
                if (dataRows.Length > 0)
                {
                    var dataRow = dataRows[0];
                    ixmenexCode = (string)dataRow["IXMENEX_CODE"];
                    fio = new Fio(dataRow["FIO_FAMILY"].ToString(), dataRow["FIO_NAME"].ToString(), dataRow["FIO_SURNAME"].ToString());
                    studentFound = true;
                }
            }
            //
            //  Если не удалось найти студента в репликации, то пытаемся найти его в локальной таблице,
            //  т.к. возможна ситуация, при которой репликация пуста, но обновление от студента.
            //
            if (!studentFound)
            {
                // Local lookup by the same id; a null result leaves the defaults in place.
                var student = StudentDao.Get(studentId);
                if (student != null)
                {
                    ixmenexCode = student.IxmenexCode;
                    fio = student.Person.Fio;
                    studentFound = true;
                }
            }
            return new DtoReplicaStudentInfo { IxmenexCode = ixmenexCode, Fio = fio, Found = studentFound };
        }

        private static long GetLong(DataRow dataRow, string columnName)
        {
            // Converts through ToString and long.Parse, which works for numeric cells and digit
            // strings; a DBNull cell becomes an empty string, and long.Parse then throws
            // FormatException.
            var item = dataRow[columnName];
            return long.Parse(item.ToString());
        }

        private DtoAppServerForMigration CreateDtoAppServer(ApplicationServer appServer, long progressAppServerId)
        {
            var dtoAppServer = new DtoAppServerForMigration();

            dtoAppServer.Id = appServer.Id;
            dtoAppServer.Code = appServer.Code;
            // Group masters get a marker prefix on their display name.
            dtoAppServer.Name = appServer.IsGroupMaster ? string.Format("(г) {0}", appServer.Name) : appServer.Name;
            dtoAppServer.Progress = GetProgress(appServer.Id, progressAppServerId);
            // 0 stands for no parent.
            dtoAppServer.ParentId = appServer.Parent != null ? appServer.Parent.Id : 0;
            dtoAppServer.GroupMaster = appServer.IsGroupMaster;
            dtoAppServer.NeedExtract = appServer.NeedExtract;
            dtoAppServer.GroupCode = appServer.GroupCode;

            return dtoAppServer;
        }

        /// <param name="thisServer"></param>
        /// <param name="forServer"></param>
        /// <returns>Days passed from last update</returns>
        public int GetProgress(long thisServer, long forServer)
        {
            // Returns whole days since the creation date of the last received update found for
            // forServer and thisServer, passed in that order; 3 days 20 hours gives 3. Without
            // such an update or date, the result is 0.
            var lastUpdate = ApplicationServerDao.GetLastReceivedUpdate(forServer, thisServer);

            var result = 0;
            if (lastUpdate!=null && lastUpdate.CreationDate.HasValue)
            {
                var timespan = DateTime.Now - lastUpdate.CreationDate.Value;
                result = timespan.Days;
            }
            return result;
        }

        #endregion

        public ErrorList SercuredReceiveUpdate(string sender, byte[] bytes)
        {
            // Decoding comes first, so a payload that cannot be decrypted, decompressed or
            // deserialized throws IxmenexException to the caller instead of being reported in the
            // ErrorList.
            var replica = getReplicaFromBytes(bytes);

            // When a sender code is given, the replica must have been generated by that same
            // server, and that server must not need extraction; either failure is returned as an
            // ErrorList, not thrown. An empty sender skips both checks.
            if (!string.IsNullOrEmpty(sender))
            {
                var senderId = ApplicationServerDao.GetByIxmenexCode(sender);
                if (replica.GeneratedByAppServerId != senderId)
                {
                    var message = string.Format("Обновление от {0} прислано {1}", replica.GeneratedByAppServerId, senderId);
                    log.Error(message);
                    var errList = new ErrorList();
                    errList.AddError(message);
                    return errList;
                }

                var app = ApplicationServerDao.Get(replica.GeneratedByAppServerId);

                if (app.NeedExtract)
                {
                    var nErrors = new ErrorList();
                    nErrors.AddError(
                        String.Format("Невозможно принять обновление, т.к. {0} помечено как требующее выгрузки.", app.Code));
                    return nErrors;
                }
            }
            log.Debug("replica deserialized");
            var errors = new ErrorList();
            try
            {
                // The out parameter is written through at once, so an error ValidateReplica adds
                // before throwing is still in errors when the catch appends its own message.
                var direction = ValidateReplica(replica, out errors);
                log.Debug("Receiving");
                // ReceiveReplica can add unique-constraint restoration problems to the same list
                // even when applying succeeded.
                ReceiveReplica(replica, direction, errors);
                log.Info("Обновление принято");
            }
            catch (Exception e)
            {
                // Every exception here, validation failures included, becomes an error entry that
                // names the inner exception, and the method returns normally.
                var message = string.Format("Возникла ошибка {0}\n{1}", e.Message, e.InnerException);
                log.Error(message, e);
                errors.AddError(message);
                return errors;
            }
            return errors;
        }

        /// <summary>
        /// Validates a replica and throws IxmenexException if it is not valid.
        /// </summary>
        /// <returns>Replica generation direction</returns>
        private Direction ValidateReplica(Replica replica, out ErrorList errors)
        {
            // Checks run in this order: version, then addressee and link, then reply GUID; the
            // first failure throws.
            errors = new ErrorList();
            var generatedBy = ApplicationServerDao.Get(replica.GeneratedByAppServerId);
            var generatedFor = ApplicationServerDao.Get(replica.GeneratedForAppServerId);
            var thisServer = ApplicationServerDao.GetDbOwner();
            
            #region validations
            #region DB Version 
            if (replica.DbVersion < MinDbVersion || replica.DbVersion > MaxDbVersion)
            {
                throw new IxmenexException(string.Format("Невозможно принять обновление, созданное в версии базы {0}, допустимый диапазон {1}-{2}", replica.DbVersion, MinDbVersion, MaxDbVersion));
            }
            #endregion
            #region Direction
            Direction direction;
            string message;
            // Direction is Down when the generator is this server's parent and Up when it is this
            // server's child. A replica addressed elsewhere, or from a server not directly linked,
            // is refused, and an addressee mismatch is also added to errors before the throw.
            if (generatedFor.Id != thisServer.Id)
            {
                message = string.Format("Обновление предназначеное для: {0} невозможно принять в {1}", generatedFor.Name, thisServer.Name);
                errors.AddError(message);
                throw new IxmenexException(message);
            }
            else if (thisServer.Parent != null && thisServer.Parent.Id == generatedBy.Id)
            {
                direction = Direction.Down;
            }
            else if (generatedBy.Parent != null && generatedBy.Parent.Id == thisServer.Id)
            {
                direction = Direction.Up;
            }
            else
            {
                throw new IxmenexException(string.Format("Обмен обновлениями между {0} и {1} невозможен, серверы не связаны", generatedFor.Name, generatedBy.Name));

            }
            #endregion
            #region GUID
            // The replica must answer an update that this database generated, looked up by the
            // ReplyTo GUID together with the addressee id; that update must still be unconfirmed,
            // so the same answer cannot be applied twice.
            var reply = ApplicationServerDao.GetGeneratedUpdateByGUID(replica.ReplyTo, replica.GeneratedForAppServerId);
            if (reply == null)
            {
                throw new IxmenexException("Нарушен регламент репликации, обновление создано в ответ на обновление из другой базы данных.");
            }
            if (reply.Confirmed)
            {
                throw new IxmenexException("Нарушен порядок репликации, обновление этого поколения уже было принято.");
            }
            #endregion

            return direction;
            #endregion
        }

        /// <summary>
        /// Получение реплика из потока
        /// </summary>
        /// <param name="stream">Поток </param>
        /// <returns></returns>
        static Replica getReplicaFromStream(Stream stream)
        {
            try
            {
                // Any deserialization error is logged and surfaced as a format error, with the
                // original as inner exception.
                return (Replica)serializer.Deserialize(stream);
            }
            catch (Exception e)
            {
                log.Error(e);
                throw new IxmenexException("Неверный формат файла.", e);
            }
        }

        public Replica getReplicaFromBytes(byte[] bytes)
        {
            // Encrypted and plain payloads are both accepted, and CryptoService decides which one
            // the bytes are. The result is then gunzipped and deserialized, the reverse of
            // GenerateUpdateExt, which compresses and then optionally encrypts.
            if (CryptoService.IsCrypted(bytes))
            {
                bytes = CryptoService.Decrypt(bytes);
            }
            // Disposing the GZipStream by default also disposes the MemoryStream underneath it.
            using (var gzipStream = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            {
                return getReplicaFromStream(gzipStream);
            }
        }

        /// <summary>
        /// Receive replica and apply it to database
        /// </summary>
        /// <param name="replica">Replica to be received</param>                
        /// <param name="errors"></param>
        /// <param name="direction">Replica generation direction</param>
        private void ReceiveReplica(Replica replica, Direction direction, ErrorList errors)
        {
            // When the replica carries a public key, it is stored for the generating server, and
            // GenerateUpdateExt then encrypts later updates to that server. A new SecurityKey
            // without a private key is created if none exists, and saving is skipped when the key
            // is unchanged.
            if (!string.IsNullOrEmpty(replica.NewPublicKey))
            {
                var security = SecurityKeyDao.GetForAppServer(replica.GeneratedByAppServerId) ??
                               new SecurityKey { AppServer = ApplicationServerDao.Get(replica.GeneratedByAppServerId), PrivateKey = null };
                if (security.PublicKey != replica.NewPublicKey)
                {
                    security.PublicKey = replica.NewPublicKey;
                    SecurityKeyDao.Save(security);
                }
            }
            // SaveReceivedUpdate ignores ReceiveDate and stores the database clock instead;
            // CreationDate must be set, because its Value is read later.
            var receivedUpdate = new ReceivedUpdate
            {
                CreationDate = replica.GenerationDate,
                Generation = replica.Generation,
                GUID = replica.GUID,
                LastSequenceNumber = replica.LastSequenceNumber,
                ReceiveDate = DateTime.Now,
                ReceivedBy = ApplicationServerDao.Get(replica.GeneratedForAppServerId),
                ReceivedFrom = ApplicationServerDao.Get(replica.GeneratedByAppServerId)
            };
            // ChangesApplier gets the replica and runs in the transaction opened below, on a
            // connection of its own from DbProvider.
            var changesApplier = new ChangesApplier(replica) { Database = Database, DbProvider = DbProvider };

            using (var connection = DbProvider.CreateConnection())
            {
                connection.Open();
                // Only a group server receiving from a child lifts the listed unique constraints,
                // in a separate transaction committed before the apply transaction starts; the
                // finally block restores them whether applying succeeded or failed.
                var disableUnique = ServerInfo.ServerType == ApplicationServerType.GroupServer && direction == Direction.Up;
                if (disableUnique)
                {
                    DropSomeUniques(connection, uniqiesToDrop);
                }
                try
                {
                    // Applying the data, recording the received update, confirming the answered
                    // update and, for Up, moving the child's CURRENT_ID all commit together or
                    // roll back together.
                    using (var trans = connection.BeginTransaction())
                    {
                        try
                        {
                            log.Debug("Run apply");
                            changesApplier.Apply(trans);
                            log.Debug("Saving ReceivedUpdate");
                            SaveReceivedUpdate(receivedUpdate, trans);                            
                            //подтверждаем последнее отосланное обновление
                            log.Debug(string.Format("Confirm {0}", replica.ReplyTo));
                            // ConfirmUpdate needs the GENERATED_UPDATE row for ReplyTo; if it is
                            // missing, reading its LAST_SEQUENCE_NUMBER fails and everything rolls
                            // back.
                            ConfirmUpdate(replica, trans);
                            // Подтверждаем данные репликации
                            log.Debug(string.Format("Setting current id for AS {0} to {1}", replica.GeneratedByAppServerId, replica.LastSequenceNumber));
                            // Only a replica from a child records its last sequence number as that
                            // child's CURRENT_ID.
                            if (direction == Direction.Up)
                            {
                                UpdateAppServerLastId(replica.GeneratedByAppServerId, replica.LastSequenceNumber, trans);
                            }
                            log.Debug("Commit");
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                            log.Info("Rollback");
                            trans.Rollback();
                            throw new IxmenexException("Ошибка принятия миграции", ex);
                        }

                        // After a successful commit, cached objects for the two servers are
                        // refreshed from 30 days before the replica's creation time; a replica
                        // created at time T refreshes from T minus 30 days.
                        var date = receivedUpdate.CreationDate.Value.Subtract(new TimeSpan(30, 0, 0, 0));
                        ApplicationServerDao.RefreshObjects(date, replica.GeneratedByAppServerId, replica.GeneratedForAppServerId);

                    }
                }
                finally
                {
                    if (disableUnique)
                    {
                        // A restoration problem caused by duplicate data ends up in errors rather
                        // than as an exception, so the caller still gets a result.
                        CreateSomeUniques(connection, uniqiesToDrop, errors);
                    }
                }
                connection.Close();
            }                        
        }

        private static void DropSomeUniques(IDbConnection connection, IEnumerable<MyUniqueConstraint> uniqiesToDrop)
        {
            log.Debug("drop uniques");

            // All drops run in one transaction with a single reused command. An error whose text
            // contains "does not exis" is ignored, so an already missing constraint does not stop
            // the run; any other error rolls back and throws.
            using (var trans = connection.BeginTransaction())
            {
                var cmd = CreateCommandInTrans(trans);
                cmd.CommandType = CommandType.Text;

                foreach (var item in uniqiesToDrop)
                {
                    cmd.CommandText = string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", item.Table, item.Name);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        if (!e.ToString().Contains("does not exis"))
                        {
                            log.Error(e);
                            log.Info("Rollback");
                            trans.Rollback();
                            throw new IxmenexException("Ошибка ", e);
                        }
                    }
                }
                trans.Commit();
            }
        }

        private static void CreateSomeUniques(IDbConnection connection, IEnumerable<MyUniqueConstraint> uniques, ErrorList errors)
        {
            log.Debug("create uniques");

            // Each constraint is added back with its stored columns. Statement errors that
            // FirebirdDatabase.IsUniqueException recognizes as unique violations are skipped; any
            // other error rolls back and throws.
            using (var trans = connection.BeginTransaction())
            {
                var cmd = CreateCommandInTrans(trans);
                cmd.CommandType = CommandType.Text;

                foreach (var item in uniques)
                {
                    cmd.CommandText = string.Format("alter table {0} add constraint {1} unique ({2})", item.Table, item.Name, item.Fields);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        if (string.IsNullOrEmpty(FirebirdDatabase.IsUniqueException(e)))
                        {
                            log.Error(e);
                            log.Info("Rollback");
                            trans.Rollback();
                            throw new IxmenexException("Ошибка ", e);
                        }
                    }
                }
                // A unique violation can also surface only at commit; the constraint name then
                // goes into errors as a support message, and any other commit failure is rethrown.
                try
                {
                    trans.Commit();
                }
                catch (Exception e)
                {
                    var indexName = FirebirdDatabase.IsUniqueException(e);
                    if (!string.IsNullOrEmpty(indexName))
                    {
                        var res = string.Format("Ошибка при восстановление уникального ключа {0}, обратитесь в службу поддержки", indexName);
                        errors.AddError(res);
                    }
                    else
                        throw;
                }                
            }
        }

        private static string EscapeSqlString(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal, so a'b
            // becomes a''b; null stays null, which string.Format renders as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        private static void ConfirmUpdate(Replica replica, IDbTransaction transaction)
        {
            log.Debug("Confirming reply");
            // Marks as confirmed the outgoing update of this database that the replica answers.
            var query = string.Format("update GENERATED_UPDATE set CONFIRMED=1 where GUID='{0}'", EscapeSqlString(replica.ReplyTo));
            ExecuteNonQueryInTrans(query, transaction);

            // Deletes every still-unconfirmed update that the replica's addressee (this server)
            // generated for the replica's generator. This must come after the confirmation, or the
            // answered update would be deleted too.
            query = string.Format("delete from GENERATED_UPDATE where application_server_id={0} and generated_by_id={1} and confirmed<>1",
                                                        replica.GeneratedByAppServerId, replica.GeneratedForAppServerId);
            log.Debug("Removing stale generated");
            ExecuteNonQueryInTrans(query, transaction);

            // The confirmed update's LAST_SEQUENCE_NUMBER bounds the migration records now known
            // to be delivered: a value of 500 deletes the generator's records with id below 500. A
            // missing row gives a null scalar, and the ToString call then throws.
            query = string.Format("select LAST_SEQUENCE_NUMBER from GENERATED_UPDATE where GUID='{0}'", EscapeSqlString(replica.ReplyTo));
            var result = ExecuteScalarInTrans(query, transaction);
            var lastToServerGeneratedSeqNum = long.Parse(result.ToString());

            log.Debug(string.Format("deleting 'old' migration records for appServ={0} to lastSeq={1}",
                                    replica.GeneratedByAppServerId, lastToServerGeneratedSeqNum));
            query = string.Format("delete from migration_record where receiver_id={0} and id < {1}",
                                  replica.GeneratedByAppServerId, lastToServerGeneratedSeqNum);
            
            ExecuteNonQueryInTrans(query, transaction);
        }

        private void SaveReceivedUpdate(ReceivedUpdate update, IDbTransaction transaction)
        {
            // The row ID is a fresh HIBERNATE_SEQUENCE value and RECEIVE_DATE is the database
            // clock. CREATION_DATE is the DateTime's default string in the current culture, placed
            // in quotes, so the database must be able to parse that text.
            var query = string.Format(@"
insert into received_update
(
ID,
GUID,
GENERATION,
RECEIVE_DATE,
CREATION_DATE,
LAST_SEQUENCE_NUMBER,
RECEIVED_BY_ID,
APPLICATION_SERVER_ID
)
values
(
{0},
'{1}',
{2},
CURRENT_TIMESTAMP,
'{3}',
{4},
{5},
{6}
)", GetMaxId(), EscapeSqlString(update.GUID), update.Generation, update.CreationDate.Value,update.LastSequenceNumber,
                   update.ReceivedBy.Id, update.ReceivedFrom.Id);

            ExecuteNonQueryInTrans(query, transaction);
        }

        protected long GetMaxId()
        {
            // Returns the next value of HIBERNATE_SEQUENCE, not a maximum, so each call yields a
            // different id.
            return Database.GetNextSequenceValue("HIBERNATE_SEQUENCE");
        }

        protected static void ExecuteNonQueryInTrans(string sql, IDbTransaction transaction)
        {
            using (var cmd = CreateCommandInTrans(transaction))
            {
                cmd.CommandText = sql;
                var res = cmd.ExecuteNonQuery();
                log.Debug(string.Format("Exec SQL - {0} records aff {1}", res, sql));
            }
        }

        protected static object ExecuteScalarInTrans(string sql, IDbTransaction transaction)
        {
            object result;
            using (var cmd = CreateCommandInTrans(transaction))
            {
                cmd.CommandText = sql;
                result = cmd.ExecuteScalar();
                log.Debug(string.Format("ExecScalar SQL - {0} returned from {1}", result, sql));
            }
            return result;
        }

        protected static IDbCommand CreateCommandInTrans(IDbTransaction transaction)
        {
            // Commands are always bound to a transaction and to its connection, and a null
            // transaction is refused with an exception.
            if (transaction == null)
            {
                throw new IxmenexException("Попытка создания транзакционной команды без транзакции");
            }
            var command = transaction.Connection.CreateCommand();
            command.Transaction = transaction;
            return command;
        }

        private static void UpdateAppServerLastId(long server, long newid, IDbTransaction trans)
        {
            var query = string.Format(@"update APPLICATION_SERVER set CURRENT_ID={0} where ID={1}", newid, server);
            ExecuteNonQueryInTrans(query, trans);
        }

        /// <summary>
        /// Сгенерировать обновление реплики для БД с указанным ID
        /// </summary>
        /// <param name="forServerId"></param>
        /// <returns></returns>
        [RequireAnyPrivilege("", Privilege.Administration_ReplicationIn)]
        [TransactionAttribute]
        public byte[] GenerateUpdate(long forServerId)
        {
            // The target must exist and must not need extraction before anything is generated.
            var server = ApplicationServerDao.Get(forServerId);
            if (server == null)
            {
                throw new IxmenexException(forServerId + " не найден.");
            }
            if (server.NeedExtract)
            {
                throw new IxmenexException("Нельзя создать обновление для базы требующей выгрузки");
            }

            var update = GenerateUpdateExt(forServerId);
            // The payload, encrypted or not, is persisted under the update's GUID, and
            // GetGeneratedContent reads it back by that GUID.
            QueuePersister.SaveGeneratedContent(update.Guid, update.Data);

            AuditService.Save(AuditEventType.GenerateExtract, string.Format("{0}", server.Code));

            return update.Data;
        }

        /// <summary>
        /// Сгенерировать обновление реплики для БД с указанным ID
        /// </summary>
        /// <param name="forServerId"></param>
        /// <returns></returns>
        public GeneratedUpdateExt GenerateUpdateExt(long forServerId)
        {
            // This database's own key pair is created and saved only when it is missing or
            // invalid; its public key is put into every replica so that the receiver can store it.
            var securityKey = SecurityKeyDao.GetDbOwnerSecurityKey();
            if (!securityKey.HasValidPublicKey)
            {
                CryptoService.GenerateKey(securityKey);
                // сохраняем если появился ключ, если уже был то сохраняется вместе с репликацией.
                CryptoService.Save(securityKey);
            }

            // Replicas are stamped with MinDbVersion, the lowest version the receiving check
            // accepts.
            var replica = new Replica { DbVersion = MinDbVersion, NewPublicKey = securityKey.PublicKey };
            //Создает объект новой реплики
            var generatedFor = ApplicationServerDao.Get(forServerId);
            var thisServer = ApplicationServerDao.GetDbOwner();
            //извлекает из базы данных информацию о последней оригинальной реплике, созданной для рассматриваемой БД
            var lastConfirmedUpdate = ApplicationServerDao.GetLastConfirmedUpdate(thisServer.Id, generatedFor.Id);
            //извлекает из базы данных информацию о последней реплике, полученной от данной БД
            var lastReceivedUpdate = ApplicationServerDao.GetLastReceivedUpdate(thisServer.Id, generatedFor.Id);
            //Валидируем 
            var updateInfo = Validate(lastConfirmedUpdate, lastReceivedUpdate, thisServer, generatedFor);
            // SaveGeneratedUpdateObject writes ThisServerId as GENERATED_BY_ID.
            updateInfo.ThisServerId = thisServer.Id;
            using (var connection = DbProvider.CreateConnection())
            {
                connection.Open();
                // The generated_update row, the temp tables and the read all share this
                // transaction, so a failure also rolls back the recorded update.
                var trans = connection.BeginTransaction();
                var memory = new MemoryStream();
                // The replica is gzipped into memory. The StreamWriter in SaveReplicaToStream
                // disposes the GZipStream and the MemoryStream under it, which flushes the
                // compressed tail, and MemoryStream.ToArray still works after disposal.
                var serialize = new GZipStream(memory, CompressionMode.Compress);
                try
                {
                    //подготавливает данные для формирования репликации
                    PrepareChanges(updateInfo, trans);
                    //проверяет, что происходит между «старой» и «новой» репликациями
                    ReadChanges(replica, trans);
                    //Устанавливаем свойства для объекта реплики
                    updateInfo.Update.SetGeneratedUpdateProperties(replica);
                    log.Info("Формирование закончено, сохранение");
                    //сохраняет реплику
                    SaveReplicaToStream(replica, serialize);
                    log.Info("Сохранено");
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    trans.Rollback();
                    throw;
                }

                // xml нельзя делать потоковую передачу данных без довольно муторной работы, поэтому используем доп. поток                
                var date = lastReceivedUpdate != null ? lastReceivedUpdate.CreationDate.Value : DateTime.Now;
                // The refresh starts from the earlier of two dates, the last received update's
                // creation date and the last confirmed update's generation date, or from now when
                // neither exists.
                if (lastConfirmedUpdate != null && lastConfirmedUpdate.GenerationDate.Value < date)
                    date = lastConfirmedUpdate.GenerationDate.Value;
                ApplicationServerDao.RefreshObjects(date, replica.GeneratedByAppServerId, replica.GeneratedForAppServerId);

                // Output is encrypted for the target only when its stored public key is valid;
                // otherwise raw gzip bytes go out, which getReplicaFromBytes also accepts.
                var rawData = memory.ToArray();
                var sKeyForServer = SecurityKeyDao.GetForAppServer(forServerId);
                if (sKeyForServer != null && sKeyForServer.HasValidPublicKey)
                {
                    var sendData = CryptoService.Encrypt(rawData, forServerId);
                    return new GeneratedUpdateExt(sendData, replica.GUID);
                }
                return new GeneratedUpdateExt(rawData, replica.GUID);
            }
        }

        private static void SaveReplicaToStream(Replica replica, Stream stream)
        {
            log.Info("Сохраняем");
            // The serializer writes through a StreamWriter, which uses its default UTF-8 encoding.
            using (var stmWriter = new StreamWriter(stream))
            {
                serializer.Serialize(stmWriter, replica);
            }
        }


        private GeneratedUpdateInfo Validate(GeneratedUpdate lastConfirmedUpdate, ReceivedUpdate lastReceivedUpdate,
                                             ApplicationServer thisServer, ApplicationServer forServer)
        {
            // Decides the direction, the target ids, where reading of migration records starts and
            // the identity of the new update; throws if the two servers are not directly linked.
            log.Debug("Validate");

            Direction direction;
            IList<long> targets;
            // For Down, this server is the target's parent, and the targets are the target's child
            // servers plus the target itself. For Up, the target is this server's parent, and the
            // targets are the target's upper servers.
            if (forServer.Parent != null && thisServer.Id==forServer.Parent.Id)
            {
                targets = forServer.GetChildServerIds();
                targets.Add(forServer.Id);
                direction = Direction.Down;
            }
            else if (thisServer.Parent != null && thisServer.Parent.Id == forServer.Id)
            {
                targets = forServer.GetUpperServerIds();
                direction = Direction.Up;
            }
            else
            {
                throw new IxmenexException("Реплика создается только для непосредственно связанных серверов.");
            }

            // Without a confirmed update, a synthetic one with sequence number 0 stands in, so
            // startId is 0 and every migration record id above 0 qualifies.
            if (lastConfirmedUpdate == null)
            {
                lastConfirmedUpdate = new GeneratedUpdate
                {
                    Confirmed = true,
                    Generation = 1,
                    LastSequenceNumber = 0
                };
            }
            var startId = lastConfirmedUpdate.LastSequenceNumber;

            int prevGen;
            string guid;
            // With a last received generation of 4, prevGen is 5 and the new update's Generation
            // is 6. Without a received update, prevGen is 1, Generation is 2 and ReplyTo is the
            // text EMPTY.
            if (lastReceivedUpdate != null)
            {
                prevGen = lastReceivedUpdate.Generation + 1;
                guid = lastReceivedUpdate.GUID;
            }
            else
            {
                prevGen = 1;
                guid = "EMPTY";
                log.Error("Last received not found");
            }

            // The Id comes from the sequence and is reused as LastSequenceNumber, so once this
            // update is confirmed a later Validate starts reading after this value.
            var update = new GeneratedUpdate { Id = GetMaxId() };

            update.Confirmed = false;
            update.GeneratedFor = forServer;
            update.GenerationDate = DateTime.Now;
            update.Generation = prevGen + 1;
            update.GUID = Guid.NewGuid().ToString();
            update.ReplyTo = guid;
            update.LastSequenceNumber = update.Id;
            update.GeneratedBy = thisServer;
            log.Debug(string.Format("Validated, update.Id={0} update.GUID={1} update.ReplyTo={2}, update.LastSequenceNumber={3}",
                                    update.Id, update.GUID, update.ReplyTo, update.LastSequenceNumber));

            return new GeneratedUpdateInfo { Update = update, Direction = direction, Targets = targets, StartId = startId };
        }

        // prepares data for replica - copy records and reading them for replica completion
        private void PrepareChanges(GeneratedUpdateInfo updateInfo, IDbTransaction trans)
        {
            // The generated_update row is inserted first and the temp tables are filled after it,
            // both inside the caller's transaction.
            SaveGeneratedUpdateObject(updateInfo, trans);
            MakeTempTables(updateInfo.StartId, updateInfo.Targets, updateInfo.Direction, trans);
        }

        private void SaveGeneratedUpdateObject(GeneratedUpdateInfo updateInfo, IDbTransaction trans)
        {
            var upd = updateInfo.Update;
            // The row ID is another fresh sequence value, separate from upd.Id, while
            // LAST_SEQUENCE_NUMBER stores upd.Id; CONFIRMED starts at 0 and GENERATION_DATE is the
            // database clock.
            var query = string.Format(@"
insert into generated_update
(
ID,
LAST_SEQUENCE_NUMBER,
GUID,
GENERATION,
CONFIRMED,
GENERATION_DATE,
REPLY_TO,
GENERATED_BY_ID,
APPLICATION_SERVER_ID
) values
(
{0},
{1},
'{2}',
{3},
0,
CURRENT_TIMESTAMP,
'{4}',
{5},
{6}
)
",
                   GetMaxId(), upd.LastSequenceNumber, EscapeSqlString(upd.GUID), upd.Generation, EscapeSqlString(upd.ReplyTo),
                   updateInfo.ThisServerId, upd.GeneratedFor.Id);
            log.Debug(query);
            ExecuteNonQueryInTrans(query, trans);
        }

        //генерируем набор данных для формирования реплики - таблица записи по изменённым объектам, не синхронизированным с БД с указанными ID;
        private static void MakeTempTables(long startId, IEnumerable<long> targets, Direction direction, IDbTransaction transaction)
        {
            log.Info("Вычисляем измененные данные");
            //
            //  Если получаем обновление для группы, то сервер из группы должен получить своё обновление,
            //  в этом случае ставим ограничения - столбец receiver_id может быть не заполнен.
            //  По хорошему, список id должен содержать всех детей, в этом случае проблем бы не было.
            //
            log.Debug("Making temp tables, clearing temp");
            // Down updates also pick records with no receiver; Up updates take only records
            // addressed to the targets.
            const string directionString = "or receiver_id is null";
            // The temp tables are emptied first, so they hold only this run's segment.
            ExecuteNonQueryInTrans("delete from tmp_migr_sended_records", transaction);
            ExecuteNonQueryInTrans("delete from tmp_migr_segment", transaction);
            var sDirectionFilter = (direction == Direction.Up) ? string.Empty : directionString;
            // startId 500, targets 7 and 12 and Down give where (id > 500) and (receiver_id in (7,
            // 12) or receiver_id is null).
            var query = string.Format(@"insert into tmp_migr_segment
(ID, RECORD_TABLE, RECORD_ID, ACTION_TYPE, ACTOR_ID, RECEIVER_ID)
select 
 ID, RECORD_TABLE, RECORD_ID, ACTION_TYPE, ACTOR_ID, RECEIVER_ID
from MIGRATION_RECORD 
where (id > {0}) and (receiver_id in ({1}) {2})", startId, string.Join(", ", targets.Select(l => l.ToString()).ToArray()), sDirectionFilter);

            log.Debug(query);
            ExecuteNonQueryInTrans(query, transaction);
            //список измененных записей для каждой таблицы
            query = @"insert into tmp_migr_sended_records
(RECORD_TABLE, RECORD_ID, ACTION_TYPE)
select 
distinct RECORD_TABLE, RECORD_ID, ACTION_TYPE
from tmp_migr_segment where ACTION_TYPE='INSERT' or ACTION_TYPE='UPDATE'";
            // Each table, record and action combination is listed once, for inserts and updates
            // only.
            log.Debug(query);
            ExecuteNonQueryInTrans(query, transaction);

            query = @"delete from tmp_migr_sended_records r
where exists 
(select 1 
  from tmp_migr_segment s 
  where s.ACTION_TYPE='DELETE' and r.record_id = s.record_id and s.record_table=r.record_table)";
            // Any record deleted within the segment is removed from the list entirely.
            log.Debug(query);
            ExecuteNonQueryInTrans(query, transaction);
            
            query = @"delete from tmp_migr_sended_records r
where exists 
(select 1 
  from tmp_migr_segment s 
  where s.ACTION_TYPE='INSERT' and r.record_id = s.record_id and s.record_table=r.record_table)
and r.action_type='UPDATE'";

            // A record that was both inserted and updated keeps only its INSERT entry, so it is
            // sent once.
            log.Debug(query);
            ExecuteNonQueryInTrans(query, transaction);
        }

        //заполняем описатель реплики записями из БД
        private void ReadChanges(Replica replica, IDbTransaction transaction)
        {
            // ChangesReader reads through the same transaction, so it sees the temp tables that
            // MakeTempTables filled.
            var changes = new ChangesReader(transaction) { DbProvider = DbProvider };
            log.Info("Читаем измененные данные");
            changes.ReadChanges(replica);

            log.Debug("Read changes end");
        }
    }
}
