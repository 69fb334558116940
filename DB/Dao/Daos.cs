/*
 * Provides data access over an NHibernate session for application servers, users, OUs, study
 * years, the audit log, the update queue, background job logs and enum dictionaries. Each method
 * passes a lambda to the inherited Do, which hands it a session s. Queries are built with
 * NHibernate.Linq and usually materialized with ToList inside the lambda, with any later
 * projection done in memory. Student counts share one helper, OuDao.StudentsOnDate. It returns one
 * row per enrolment, which ApplicationServerDao groups by region and OuDao groups by OU.
 * PrivilegeDescriptionDao reads its texts through DictionaryDao, which must be assigned through
 * its property before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Dao
{
    public partial class ApplicationServerDao : BaseDao<ApplicationServer>, IApplicationServerDao
    {
        /// <summary>
        /// Single throws when no server or more than one server has IsDbOwner set, so exactly one
        /// owner row is required. GetDbOwnerId and GetDbOwnerCode both go through this method and
        /// inherit that rule.
        /// </summary>
        public ApplicationServer GetDbOwner()
        {
            // Unproxied, so that callers can tell its kind with "is".
            return Do(s => (ApplicationServer)s.GetSessionImplementation().PersistenceContext.Unproxy(s.Query<ApplicationServer>().Single(a => a.IsDbOwner)));
        }

        public long GetDbOwnerId()
        {
            return GetDbOwner().Id;
        }

        public string GetDbOwnerCode()
        {
            return GetDbOwner().Code;
        }

        /// <summary>
        /// Returns the id of the first server whose Code equals code. When none matches it returns
        /// 0, because FirstOrDefault over long yields the type's default.
        /// </summary>
        public long GetByIxmenexCode(string code)
        {
            return Do(s => s.Query<ApplicationServer>().Where(a => a.Code == code).Select(a => a.Id).FirstOrDefault());
        }

        /// <summary>
        /// Matches OUs two levels down: the OU's own server must have the given server as its
        /// Parent.
        /// </summary>
        public IList<Ou> GetChildOus(long appServerId)
        {
            return Do(s => s.Query<Ou>().Where(o => o.ApplicationServer.Parent.Id == appServerId).ToList());
        }

        public IList<Contracts.DTO.Statistics.DtoRegionWithCount> GetAllRegionsWithCount(DateTime date)
        {
            return Do(s =>
                          {
                              // Each StudentInOu row active on date adds one to the region of its
                              // OU's parent server, so a student enrolled in two OUs on that date
                              // counts twice. Example: rows for OUs A, A and B, with A and B under
                              // region 5, give counts[5] = 3.
                              var counts = OuDao.StudentsOnDate(s, date).GroupBy(o => o.ApplicationServer.Parent.Id).ToDictionary(g => g.Key, g => g.Count());
                              // Regions are listed from RegionAppServer rows sorted by name. A
                              // region absent from counts gets 0 rather than being dropped.
                              return s.Query<RegionAppServer>().OrderBy(r => r.Name).ToList()
                                  .Select(r => new Contracts.DTO.Statistics.DtoRegionWithCount
                                                   {
                                                       RegionAppServerId = r.Id, Name = r.Name,
                                                       StudentsCount = counts.ContainsKey(r.Id) ? counts[r.Id] : 0
                                                   }).ToList();
                          });
        }
    }

    public class UserDao : BaseDao<User>, IUserDao
    {
        public User Get(string name, string passwordHash, ApplicationServer appServer)
        {
            // Name, hash and server must all match; otherwise the result is null.
            return Do(s => s.Query<User>().FirstOrDefault(u => u.Name == name && u.PasswordHash == passwordHash
                                                               && u.ApplicationServer == appServer));
        }
    }

    public class WebUserDao : BaseDao<WebUser>, IWebUserDao
    {
        public WebUser Get(string name)
        {
            return Do(s => s.Query<WebUser>().FirstOrDefault(u => u.Name == name));
        }
    }

    public class PrivilegeDescriptionDao : IPrivilegeDescriptionDao
    {
        /// <summary>
        /// Must be set before GetAll is called; the getter is private, so only this class reads it.
        /// </summary>
        public IDictionaryDao DictionaryDao { private get; set; }

        public IList<string> GetAll(Privilege[] privileges)
        {
            var texts = DictionaryDao.GetAll<Privilege, DtoEnumItem<Privilege>>();
            // Keeps the input order and duplicates. Each privilege takes the Text of the first
            // dictionary entry with that Key, and falls back to the enum name when no entry exists
            // or its Text is null.
            return privileges.Select(p => texts.Where(t => t.Key == p).Select(t => t.Text).FirstOrDefault() ?? p.ToString()).ToList();
        }
    }

    public class StudyYearDao : BaseDao<StudyYear>, IStudyYearDao
    {
        public StudyYear GetYearForNumber(int yearNumber)
        {
            // Null when no year has that number.
            return Do(s => s.Query<StudyYear>().FirstOrDefault(y => y.YearNumber == yearNumber));
        }

        public StudyYear GetLastExistingYear()
        {
            // Highest YearNumber, or null when the table is empty.
            return Do(s => s.Query<StudyYear>().OrderByDescending(y => y.YearNumber).FirstOrDefault());
        }

        public StudyYear GetByDate(DateTime date)
        {
            // Both period bounds are inclusive and are compared as stored. A year with a null
            // bound never matches in SQL, unlike the open-ended checks used for enrolments.
            return Do(s => s.Query<StudyYear>().FirstOrDefault(y => y.Period.BeginDate <= date && y.Period.EndDate >= date));
        }

        public override IList<StudyYear> GetAll()
        {
            // Overrides the base listing to sort by YearNumber ascending.
            return Do(s => s.Query<StudyYear>().OrderBy(y => y.YearNumber).ToList());
        }
    }

    public class OuDao : BaseDao<Ou>, IOuDao
    {
        public Ou Get(ApplicationServer schoolAppServer)
        {
            // Compares by server id, so any instance carrying the right Id works.
            return Do(s => s.Query<Ou>().FirstOrDefault(o => o.ApplicationServer.Id == schoolAppServer.Id));
        }

        /// <summary>ОУ каждого учащегося, числящегося в нём на дату (по строке на учащегося).</summary>
        internal static IList<Ou> StudentsOnDate(NHibernate.ISession s, DateTime date)
        {
            // A null BeginDate or EndDate leaves that side open, and both bounds are inclusive.
            // The OU is returned once per matching enrolment, so the list length is a head count,
            // not a number of distinct OUs.
            return s.Query<StudentInOu>()
                .Where(x => (x.Period.BeginDate == null || x.Period.BeginDate <= date) && (x.Period.EndDate == null || x.Period.EndDate >= date))
                .Select(x => x.Ou).ToList();
        }

        public IList<DtoOu> GetRegionOus(long muoId)
        {
            return Do(s =>
                          {
                              // muoId is a MuoPassport id, not a server id. s.Get returns null for
                              // an unknown id, and the next line then throws.
                              var muo = s.Get<MuoPassport>(muoId);
                              long regionId = muo.ApplicationServer.Id;
                              // Lists OUs whose server's Parent is the passport's server, sorted
                              // by full name, and converts them to DtoOu after loading.
                              return s.Query<Ou>().Where(o => o.ApplicationServer.Parent.Id == regionId).OrderBy(o => o.OuName).ToList()
                                  .Select(o => new DtoOu(o.Id, o.OuName, o.OuShortName, o.IxmenexCode, o.IsActive)).ToList();
                          });
        }

        public IList<Contracts.DTO.Statistics.DtoOuWithCount> GetOuListWithStudentsCount(long regionAppServerId, DateTime date)
        {
            return Do(s =>
                          {
                              // Counts the same way as
                              // ApplicationServerDao.GetAllRegionsWithCount, but grouped by OU id.
                              // An OU with no active enrolments gets 0.
                              var counts = StudentsOnDate(s, date).GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.Count());
                              return s.Query<Ou>().Where(o => o.ApplicationServer.Parent.Id == regionAppServerId).OrderBy(o => o.OuName).ToList()
                                  .Select(o => new Contracts.DTO.Statistics.DtoOuWithCount
                                                   {
                                                       OuId = o.Id, Name = o.OuName, StudentsCount = counts.ContainsKey(o.Id) ? counts[o.Id] : 0
                                                   }).ToList();
                          });
        }

        public OuClass? GetOuClass(long ouId)
        {
            return Do(s => s.Query<Ou>().Where(o => o.Id == ouId).Select(o => o.OuClass).FirstOrDefault());
        }

        public IList<object[]> GetDataForProverimExport(long ouId, DateTime date)
        {
            return Do(s =>
                          {
                              var rows = new List<object[]>();
                              // Takes the active class memberships of the OU on date, ordered by
                              // class type, letter, family name and given name, so the export
                              // comes out grouped by class. Student and SchoolClass are fetched in
                              // the same query.
                              var sics = StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.SchoolClass.StudyPlan.Ou.Id == ouId), date)
                                  .OrderBy(sic => sic.SchoolClass.ClassType).ThenBy(sic => sic.SchoolClass.Letter)
                                  .ThenBy(sic => sic.Student.Person.Fio.Family).ThenBy(sic => sic.Student.Person.Fio.Name)
                                  .Fetch(sic => sic.Student).Fetch(sic => sic.SchoolClass).ToList();
                              foreach (StudentInClass sic in sics)
                              {
                                  long studentId = sic.Student.Id;
                                  // Person без единого заполненного поля NHibernate читает как null
                                  Fio fio = (sic.Student.Person ?? new Person()).Fio;
                                  // Runs one pass per entry from IntegrationDao.LessonsOf for this
                                  // membership. The key supplies the lesson id, subject and
                                  // teacher, and the value supplies the text written after the
                                  // subject.
                                  foreach (var lg in IntegrationDao.LessonsOf(s, sic))
                                  {
                                      long lessonId = lg.Key.Id;
                                      // Only marks tied to a standard mark type are exported, each
                                      // as the pair of its StandardMark and Mark enum values cast
                                      // to int.
                                      var marks = s.Query<StudentMark>().Where(m => m.Student.Id == studentId && m.MarkType.Lesson.Id == lessonId
                                                                                    && m.MarkType.StandardMark != StandardMarkType.None)
                                          .Select(m => new object[] { (int)m.MarkType.StandardMark, (int)m.Mark }).ToList();
                                      // A lesson without such marks still yields one row with
                                      // nulls in the last two columns, so every student–lesson
                                      // pair appears in the export.
                                      if (marks.Count == 0)
                                          marks.Add(new object[] { null, null });
                                      // Each row has twelve columns: student id, family, name,
                                      // surname, class type, letter, lesson id, subject text, the
                                      // LessonsOf value text, teacher short name or null, standard
                                      // mark type and mark. Example: two marks on one lesson give
                                      // two rows that differ only in the last two columns.
                                      foreach (object[] mark in marks)
                                          rows.Add(new object[]
                                                       {
                                                           studentId, fio.Family, fio.Name, fio.Surname, (int)sic.SchoolClass.ClassType, sic.SchoolClass.Letter,
                                                           lessonId, lg.Key.Subject.Text, lg.Value.Text, lg.Key.Teacher != null ? lg.Key.Teacher.ShortFio : null,
                                                           mark[0], mark[1]
                                                       });
                                  }
                              }
                              return rows;
                          });
        }

        public IList<Ou> GetOuList(long appServerId, ReportType reportType, bool excludeNonstate)
        {
            // Returns OUs attached directly to the server or to one of its child servers, in
            // database order.
            return Do(s => s.Query<Ou>().Where(o => o.ApplicationServer.Id == appServerId
                                                    || o.ApplicationServer.Parent.Id == appServerId).ToList());
        }

        public IList<Ou> GetOuList(IList<DtoOu> ous, ReportType reportType, bool excludeNonstate)
        {
            // Ids are copied out first so that Contains in the query becomes an IN list. Results
            // are sorted by full name, and ids with no OU are simply absent.
            List<long> ids = ous.Select(o => o.Id).ToList();
            return Do(s => s.Query<Ou>().Where(o => ids.Contains(o.Id)).OrderBy(o => o.OuName).ToList());
        }
    }

    public class MuoPassportDao : BaseDao<MuoPassport>, IMuoPassportDao
    {
        public MuoPassport GetByAppServerId(long appServerId)
        {
            // Null when no passport belongs to that server.
            return Do(s => s.Query<MuoPassport>().FirstOrDefault(m => m.ApplicationServer.Id == appServerId));
        }
    }

    public class AuditDao : BaseDao<DtoAuditLog>, IAuditDao
    {
        private static readonly Common.Logging.ILog log = Common.Logging.LogManager.GetLogger(typeof(AuditDao));

        public void Init()
        {
            // Logs how many audit records exist; the count runs as a single query.
            log.Info(string.Format("Журнал аудита: {0} записей", Do(s => s.Query<DtoAuditLog>().Count())));
        }

        public void Save(AuditEventType eventType, string serverCode, string objectCode, DateTime saveTime,
                         DateTime eventTime, string user, string message)
        {
            // Written through SaveInOwnSession rather than the base Save, as JobLogDao.Save also
            // does.
            SaveInOwnSession(new DtoAuditLog
                     {
                         EventType = eventType, ServerCode = serverCode, ObjectCode = objectCode, SaveTime = saveTime,
                         EventTime = eventTime, UserName = user, Message = message
                     });
        }

        public IList<DtoAuditLog> GetLog()
        {
            // A new filter has no fields set, so this returns the whole log in Id order.
            return GetLog(new DtoAuditFilter());
        }

        public IList<DtoAuditLog> GetLog(DtoAuditFilter filter)
        {
            // Each set field of filter adds one condition, and the conditions combine with AND.
            // From and To are inclusive on SaveTime, and a null or empty UserName means no user
            // condition.
            return Do(s =>
                          {
                              var query = s.Query<DtoAuditLog>();
                              if (filter.From.HasValue)
                                  query = query.Where(a => a.SaveTime >= filter.From.Value);
                              if (filter.To.HasValue)
                                  query = query.Where(a => a.SaveTime <= filter.To.Value);
                              if (filter.EventType.HasValue)
                                  query = query.Where(a => a.EventType == filter.EventType.Value);
                              if (!string.IsNullOrEmpty(filter.UserName))
                                  query = query.Where(a => a.UserName == filter.UserName);
                              return query.OrderBy(a => a.Id).ToList();
                          });
        }

        public void Clear(DateTime upTo)
        {
            // Bulk-deletes every record saved at or before upTo in one statement, without loading
            // the entities.
            Do(s => s.Query<DtoAuditLog>().Where(a => a.SaveTime <= upTo).Delete());
        }
    }

    public partial class UpdateQueueItemDao : BaseDao<UpdateQueueItem>, IUpdateQueueItemDao
    {
        public IList<UpdateQueueItem> GetQueued()
        {
            // Returns items with no RecievedTime yet, oldest EnqueueTime first.
            return Do(s => s.Query<UpdateQueueItem>().Where(i => i.RecievedTime == null).OrderBy(i => i.EnqueueTime).ToList());
        }
    }

    public class JobLogDao : BaseDao<JobLog>, IJobLogDao
    {
        /// <summary>Своя сессия: конец фонового отчёта пишется из сессии генератора, которая только читает.</summary>
        public override void Save(JobLog entity)
        {
            SaveInOwnSession(entity);
        }

        public IList<JobLog> Get(DateTime? from, DateTime? to, int? count)
        {
            return Do(s =>
                          {
                              var query = s.Query<JobLog>();
                              if (from.HasValue)
                                  query = query.Where(j => j.Time >= from.Value);
                              if (to.HasValue)
                                  query = query.Where(j => j.Time <= to.Value);
                              // Sorts newest first, and Take comes after the ordering, so count
                              // keeps the latest entries within the window. Example: count 10
                              // gives the ten newest; a null count returns them all.
                              query = query.OrderByDescending(j => j.Time);
                              return (count.HasValue ? query.Take(count.Value) : query).ToList();
                          });
        }
    }

    public class DictionaryDao : BaseDao<DictionaryItem>, IDictionaryDao
    {
        public IList<MuoPropertyTypeEx> GetMuoPropertyTypes(MuoPropertyFolder folder)
        {
            // Loads all MuoPropertyType entries, then filters them in memory by the Folder() of
            // each key.
            return GetAll<MuoPropertyType, MuoPropertyTypeEx>().Where(t => t.Key.Folder() == folder).ToList();
        }

        public IList<TEx> GetAll<TEnum, TEx>() where TEx : DtoEnumItem<TEnum>, new()
        {
            // Rows are keyed by the enum's simple type name without its namespace, so every enum
            // with that name reads the same rows.
            string typeName = typeof(TEnum).Name;
            // The query ends with ToList inside Do, and the TEx objects are built afterwards from
            // the loaded rows, sorted by Value. Value is cast to ulong for DtoEnumItem.
            return Do(s => s.Query<DictionaryItem>().Where(d => d.TypeName == typeName).OrderBy(d => d.Value).ToList())
                .Select(d => new TEx { Value = (ulong)d.Value, Text = d.Text, ShortText = d.ShortText })
                .ToList();
        }

        public IList<DtoEnumDict> GetUntyped(Type enumType)
        {
            string typeName = enumType.Name;
            // Reads the same rows as GetAll, but each Value becomes an instance of enumType
            // through Enum.ToObject, which also accepts values that have no named member.
            return Do(s => s.Query<DictionaryItem>().Where(d => d.TypeName == typeName).OrderBy(d => d.Value).ToList())
                .Select(d => new DtoEnumDict(Enum.ToObject(enumType, d.Value), d.Text))
                .ToList();
        }
    }
}
