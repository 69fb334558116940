using System;
using System.Collections.Generic;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using DB.Objects;

namespace DB.Dao.Interfaces
{
    public interface IBaseDao<T>
    {
        T Get(long id);
        /// <summary>Ссылка на объект без чтения из базы.</summary>
        T Load(long id);
        IList<T> GetAll();
        void Save(T entity);
        T Merge(T entity);
        void Delete(T entity);
        IDisposable InitializeDbContext(bool open = true);
    }

    public partial interface IApplicationServerDao : IBaseDao<ApplicationServer>
    {
        ApplicationServer GetDbOwner();
        long GetDbOwnerId();
        string GetDbOwnerCode();
        /// <summary>Id сервера с кодом; 0, если такого нет.</summary>
        long GetByIxmenexCode(string code);
        /// <summary>ОУ школьных серверов, подчинённых серверу.</summary>
        IList<Ou> GetChildOus(long appServerId);
        /// <summary>Серверы МУО с числом учащихся их ОУ на дату.</summary>
        IList<Contracts.DTO.Statistics.DtoRegionWithCount> GetAllRegionsWithCount(DateTime date);
    }

    public interface IUserDao : IBaseDao<User>
    {
        /// <summary>Пользователь сервера с этим именем и хешем пароля; null, если нет.</summary>
        User Get(string name, string passwordHash, ApplicationServer appServer);
    }

    public interface IWebUserDao : IBaseDao<WebUser>
    {
        WebUser Get(string name);
    }

    public interface IPrivilegeDescriptionDao
    {
        /// <summary>Описания привилегий (из справочника "Privilege"; без записи - имя привилегии).</summary>
        IList<string> GetAll(Privilege[] privileges);
    }

    public interface IStudyYearDao : IBaseDao<StudyYear>
    {
        StudyYear GetYearForNumber(int yearNumber);
        StudyYear GetLastExistingYear();
        /// <summary>Учебный год, в который входит дата; null, если такого нет.</summary>
        StudyYear GetByDate(DateTime date);
    }

    public interface IOuDao : IBaseDao<Ou>
    {
        Ou Get(ApplicationServer schoolAppServer);
        /// <summary>ОУ для отчёта: школы, подчинённые серверу appServerId (или сам его ОУ).</summary>
        IList<Ou> GetOuList(long appServerId, ReportType reportType, bool excludeNonstate);
        /// <summary>ОУ для отчёта из выбранных клиентом.</summary>
        IList<Ou> GetOuList(IList<DtoOu> ous, ReportType reportType, bool excludeNonstate);
        /// <summary>Вид ОУ (школа, гимназия, лицей); null, если не указан.</summary>
        OuClass? GetOuClass(long ouId);
        /// <summary>ОУ района МУО (паспорт muoId).</summary>
        IList<DtoOu> GetRegionOus(long muoId);
        /// <summary>ОУ района (сервер МУО) с числом учащихся на дату.</summary>
        IList<Contracts.DTO.Statistics.DtoOuWithCount> GetOuListWithStudentsCount(long regionAppServerId, DateTime date);
        /// <summary>
        /// Данные для Проверим: по строке на учащегося класса ОУ на дату, его занятие (группа) и стандартную оценку
        /// (без оценок - одна строка с пустой оценкой): Id учащегося, фамилия, имя, отчество, параллель, буква,
        /// Id занятия, дисциплина, группа, учитель, вид оценки, оценка.
        /// </summary>
        IList<object[]> GetDataForProverimExport(long ouId, DateTime date);
    }

    public interface IMuoPassportDao : IBaseDao<MuoPassport>
    {
        MuoPassport GetByAppServerId(long appServerId);
    }

    public interface IAuditDao
    {
        /// <summary>Проверяет доступность журнала аудита.</summary>
        void Init();
        void Save(AuditEventType eventType, string serverCode, string objectCode, DateTime saveTime,
                  DateTime eventTime, string user, string message);
        IList<DtoAuditLog> GetLog();
        IList<DtoAuditLog> GetLog(DtoAuditFilter filter);
        /// <summary>Удаляет записи, сделанные не позже upTo.</summary>
        void Clear(DateTime upTo);
    }

    public partial interface IUpdateQueueItemDao : IBaseDao<UpdateQueueItem>
    {
        IList<UpdateQueueItem> GetQueued();
    }

    public interface IJobLogDao : IBaseDao<JobLog>
    {
        IList<JobLog> Get(DateTime? from, DateTime? to, int? count);
    }

    public interface IDictionaryDao
    {
        /// <summary>Элементы справочника перечисления TEnum.</summary>
        IList<TEx> GetAll<TEnum, TEx>() where TEx : DtoEnumItem<TEnum>, new();
        /// <summary>Характеристики МУО, лежащие в папке.</summary>
        IList<MuoPropertyTypeEx> GetMuoPropertyTypes(MuoPropertyFolder folder);
        /// <summary>Элементы справочника перечисления enumType.</summary>
        IList<DtoEnumDict> GetUntyped(Type enumType);
    }
}
