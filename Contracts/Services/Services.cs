/*
 * Declares the core server contracts: server levels, ping, login and session context, audit, study
 * years, the OU and MUO owner services, address lookups, portal search, statistics, students,
 * dictionaries and replication. IContextService exposes the session's current user, server type,
 * study year and plan, and the selected OU and MUO, which ChangeOu and ChangeMuo switch.
 * IOuService and IMuoService both extend IServerService, so each also gets OnStart. Replication
 * moves update packages as byte arrays that a client carries between servers.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Dictionaries.Kladr;
using Contracts.DTO.FilialHierarchy;
using Contracts.DTO.Muo;
using Contracts.DTO.Portal;
using Contracts.DTO.Statistics;

namespace Contracts.Services
{
    /// <summary>
    /// Уровень сервера. Одно значение встречается в коде под несколькими именами.
    /// GroupServer - школьный сервер, обслуживающий группу ОУ.
    /// </summary>
    public enum ApplicationServerType
    {
        /// <summary>
        /// Aliases share values, so Region, MUO, Muo and REGION_SERVER are one value. A switch may
        /// list only one of them, and ToString on that value may return any of the names, while
        /// Enum.Parse accepts every alias.
        /// </summary>
        Central = 0,
        Region = 1,
        MUO = Region,
        Muo = Region,
        REGION_SERVER = Region,
        School = 2,
        OU = School,
        Secondary = School,
        NotGroupServer = School,
        /// <summary>
        /// GroupServer is the only level with the value 3, and it has no alias.
        /// </summary>
        GroupServer = 3,
    }

    public interface IPingService
    {
        void Ping();
    }

    public interface ILogonService
    {
        /// <summary>
        /// Login returns the user with its roles; WebLogin answers only with a bool.
        /// </summary>
        DtoUser Login(string username, string password);
        void Logout();
        bool WebLogin(string username, string password);
    }

    public interface IContextService
    {
        DtoUser CurrentUser { get; }
        ApplicationServerType ServerType { get; }
        DateTime Now { get; set; }
        TimeSpan TimeDiff { get; }
        void ResetNow();
        DtoStudyYear StudyYear { get; }
        long StudyYearId { get; }
        long StudyPlanId { get; }
        long OuId { get; }
        long MuoId { get; }
        string AppServerCode { get; }
        long GetAppServerId();
        /// <summary>
        /// Takes a single privilege, while DtoUser.HasAnyPrivilege accepts several.
        /// </summary>
        bool HasPrivilege(Privilege privilege);
        void ChangeOu(long ouId);
        void ChangeMuo(long muoId);
    }

    public interface IAuditService
    {
        void Save(AuditEventType eventType);
        void Save(AuditEventType eventType, string message);
        IList<DtoAuditLog> GetLog();
        IList<DtoAuditLog> GetLog(DtoAuditFilter auditFilter);
        /// <summary>
        /// All three exports write to fileName and return a long. One takes an already fetched
        /// list, one takes a filter, and one takes the whole log.
        /// </summary>
        long Export(string fileName, IList<DtoAuditLog> auditLog);
        long ExportFiltered(string fileName, DtoAuditFilter auditFilter);
        long ExportAll(string fileName);
        void ClearLog(DateTime dateTime);
    }

    public interface IStudyYearService
    {
        IList<DtoStudyYear> GetAll();
        DtoStudyYear GetYearForNumber(int yearNumber);
    }

    /// <summary>
    /// Сервис владельца базы, запускаемый при старте сервера.
    /// </summary>
    public interface IServerService
    {
        void OnStart();
    }

    public interface IOuService : IServerService
    {
        DtoOu GetOwner();
        DtoOu GetCurrent();
        /// <summary>Переносит свойства ОУ на новый учебный год.</summary>
        void CopyProperties();
        DtoOuPassport GetPassport(long ouId);
    }

    public interface IMuoService : IServerService
    {
        IList<DtoMuoProperty> GetPropertiesForFolder(long muoPassportId, DtoMuoPropertyFolder folder, long studyYearId);
        void SaveProperties(IList<DtoMuoProperty> properties);
        DtoMuoPropertyFolder GetRootPropertyFolder();
        DtoMuoPassport GetPassport(long muoPassportId);
        long SavePassport(DtoMuoPassport dto);
        IList<MuoPropertyTypeEx> GetPropertyTypesForFolder(MuoPropertyFolder folder);
        DtoFilialsHierarchy GetFilialsHierarchy();
        void MakeOuFromFilial(long filialId);
        void MakeFilialFromOu(long filialOuId, long ouId, DtoOuDocument filialDocument);
        void MoveFilialToOtherOu(long filialId, long ouId);
        DtoOuDocument GetFilialDocument(long ouId);
        void SaveFilialDocument(DtoOuDocument doc);
        DtoMuo GetCurrent();
        IList<DtoMuo> GetAll();
        DtoMuo GetOwner();
        IList<DtoOu> GetOuList(long muoId);
        void TempMethod_CopyProperties();
        void CopyProperties();
    }

    public interface IKladrService
    {
        /// <summary>
        /// Each level is narrowed by the names of the levels above it: districts by region,
        /// settlements by region and district, streets by all three.
        /// </summary>
        IList<KladrRegion> GetRegions();
        IList<KladrDistrict> GetDistricts(string regionName);
        IList<KladrSettlement> GetSettlements(string regionName, string districtName);
        IList<KladrStreet> GetStreets(string regionName, string districtName, string settlementName);
    }

    public interface IPortalService
    {
        DtoRequestedStudents FindStudents(string family, string name, string surname, string seria, string number);
        /// <summary>
        /// Takes the same search fields plus a studentId and returns a string paired with bytes,
        /// the same pair shape as IStudentService.SaveXmlStudentCard.
        /// </summary>
        KeyValuePair<string, byte[]> GetStudent(string family, string name, string surname, string seria, string number, long studentId);
    }

    public interface IStatisticsService
    {
        IList<DtoRegionWithCount> GetRegionAppServersStats(DateTime date);
        IList<DtoOuWithCount> GetOuList(long regionAppServerId, DateTime date);
        IList<DtoSchoolClassInfo> GetSchoolClassListInfo(long ouId, DateTime date);
        DtoOuInfo GetOuInfo(long ouId);
        IList<DtoRegionMovement> GetRegionAppServersMovement();
        DtoRegionMovementInfo GetRegionMovementInfo(string regionId);
    }

    public interface IStudentService
    {
        /// <summary>Карточка учащегося в XML: имя файла и содержимое.</summary>
        KeyValuePair<string, byte[]> SaveXmlStudentCard(long studentId);
        /// <summary>Класс учащегося на текущую дату ("5А", для параллели без класса - её номер); пусто, если его нет.</summary>
        string GetSchoolClassName(long studentId);
    }

    public interface IDictionaryService
    {
        /// <summary>
        /// The constraint lets an implementation create items with new TEx() and fill them as
        /// DtoEnumItem&lt;TEnum&gt;.
        /// </summary>
        EnumDict<TEnum, TEx> GetEnum<TEnum, TEx>() where TEx : DtoEnumItem<TEnum>, new();
        MuoPropertyFolderEx GetRootMuoFolder();
        IList<MuoPropertyFolderEx> GetChildrenFolders(MuoPropertyFolder folder);
        /// <summary>Значения перечисления enumType с подписями из его справочника.</summary>
        IList<DtoEnumDict> GetUntyped(Type enumType);
    }

    /// <summary>
    /// Обмен обновлениями (репликация) между центром, МУО и ОУ: пакеты переносятся клиентом.
    /// </summary>
    public interface IReplicationService
    {
        bool CanExtract { get; }
        /// <summary>
        /// Returns the package bytes for the target server. EnqueueReplica takes such bytes
        /// together with the sender's code.
        /// </summary>
        byte[] GenerateUpdate(long forServerId);
        KeyValuePair<Contracts.DTO.Migration.DtoMigrationRecord, byte[]> GetGeneratedContent(long generatedId);
        void EnqueueReplica(string fromCode, byte[] data);
        void ReReceiveUpdate(long queueItemId);
        /// <summary>
        /// The queue can be listed in two ways: the latest count items, or a page given by first
        /// and max for one server code.
        /// </summary>
        IList<UpdateQueueItem> GetLastQueuedMigrationsList(int count);
        IList<UpdateQueueItem> GetQueuedMigrationList(string ixmenexCode, int first, int max);
        IList<Contracts.DTO.Migration.DtoMigrationRecord> GetMigrationList(long appServerId);
        IList<Contracts.DTO.Migration.DtoAppServerForMigration> GetMigrationAppServerList();
        /// <summary>
        /// Progress is measured between two servers, passed as this server and the target server.
        /// </summary>
        int GetProgress(long thisServer, long forServer);
        string GetApplicationServerCode(long id);
        Contracts.DTO.Replication.DtoReplicaInfo GetReplicaInfo(byte[] bytes);
    }
}
