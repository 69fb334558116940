using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;

namespace Contracts.Services
{
    /// <summary>
    /// Уровень сервера. Одно значение встречается в коде под несколькими именами.
    /// GroupServer - школьный сервер, обслуживающий группу ОУ.
    /// </summary>
    public enum ApplicationServerType
    {
        Central = 0,
        Region = 1,
        MUO = Region,
        Muo = Region,
        REGION_SERVER = Region,
        School = 2,
        OU = School,
        Secondary = School,
        NotGroupServer = School,
        GroupServer = 3,
    }

    public interface IPingService
    {
        void Ping();
    }

    public interface ILogonService
    {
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
    }

    public interface IMuoService : IServerService
    {
        DtoMuo GetOwner();
        DtoMuo GetCurrent();
    }

    public interface IDictionaryService
    {
        EnumDict<TEnum, TEx> GetEnum<TEnum, TEx>() where TEx : DtoEnumItem<TEnum>, new();
    }

    public interface IReplicationService
    {
    }
}
